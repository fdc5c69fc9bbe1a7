/*
 * Maps one stored access token to a table row: the token text, when it was requested, its lifetime
 * in minutes and the moment it expires. Each value sits in a private field and is exposed through
 * a property tagged with its column name, and the class attributes tie the type to its table and
 * name its provider type. No property checks or derives another, so ExpiresOn is stored exactly as
 * set and is never computed from RequestedOn and ExpiresInMinutes.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Logex.Solvitix.Providers;
using System;

namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects
{
    /// <summary>
    /// Stored token record kept in the TORDENIA_NOV_MOTO table.
    /// </summary>
    [SboObjectType("TORDENIA_NOV_MOTO")]
    [SboTableDefinition("TORDENIA_NOV_MOTO")]
    [SboBusinessObject(typeof(TordeniaMovilitasTokenSolvitixProvider), false, TordeniaBoStyleVersion = 2)]
    public class TordeniaMovilitasTokenNOV : TordeniaDataInternalKey
    {

        private string m_Token;
        private DateTime m_RequestedOn;
        private int m_ExpiresInMinutes;
        private DateTime m_ExpiresOn;

        [SboColumnDefinition("Token")]
        public string Token
        {
            get { return m_Token; }
            set { m_Token = value; }
        }

        [SboColumnDefinition("RequestedOn")]
        public DateTime RequestedOn
        {
            get { return m_RequestedOn; }
            set { m_RequestedOn = value; }
        }

        [SboColumnDefinition("ExpiresInMinutes")]
        public int ExpiresInMinutes
        {
            get { return m_ExpiresInMinutes; }
            set { m_ExpiresInMinutes = value; }
        }

        [SboColumnDefinition("ExpiresOn")]
        public DateTime ExpiresOn
        {
            get { return m_ExpiresOn; }
            set { m_ExpiresOn = value; }
        }

    }
}
