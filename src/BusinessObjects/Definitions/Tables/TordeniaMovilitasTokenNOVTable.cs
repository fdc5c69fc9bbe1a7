/*
 * Defines names for the table TORDENIA_NOV_MOTO, which stores a token together with when it was
 * requested, its lifetime in minutes and when it expires. The XML definition lists the same four
 * columns and inherits the columns of TordeniaDataInternalKeyColumnsV2. The nested Columns class
 * derives from that base's Columns, so the base column names can be reached through it as well.
 * Program passes this type to CreateUpdateTableNotInTransaction to create or update the table.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions.Tables
{
    [SboCertificationDocGenColumnDescr(typeof(TordeniaDataInternalKeyColumnsV2Table.Columns))]
    public class TordeniaMovilitasTokenNOVTable
    {
        public const string NAME = "TORDENIA_NOV_MOTO";
        public const string DESCR = "Movilitas token";
        /// <summary>
        /// The column names, the Token length of 500 and the inherited base here match the
        /// constants and InheritedType below.
        /// </summary>
        public const string TableDefXml = @"<TableDefXml name=""TORDENIA_NOV_MOTO"" objectName=""TordeniaMovilitasTokenNOV"" descr=""Movilitas token""><inherits>TordeniaDataInternalKeyColumnsV2</inherits><columnDef name=""Token"" type=""NVARCHAR"" length=""500"" propertyName=""Token"" descr=""Token"" /><columnDef name=""RequestedOn"" type=""TIMESTAMP"" propertyName=""RequestedOn"" descr=""RequestedOn"" /><columnDef name=""ExpiresInMinutes"" type=""INTEGER"" propertyName=""ExpiresInMinutes"" descr=""The ExpiresInMinutes"" /><columnDef name=""ExpiresOn"" type=""TIMESTAMP"" propertyName=""ExpiresOn"" descr=""The ExpiresOn"" /></TableDefXml>";

        public static System.Type InheritedType = typeof(TordeniaDataInternalKeyColumnsV2Table);

        /// <summary>
        /// Each nested class gives one column's name and description, and a length where the column
        /// has one.
        /// </summary>
        public class Columns : TordeniaDataInternalKeyColumnsV2Table.Columns
        {
            public class Token
            {
                public const string NAME = "Token";
                public const string DESCR = "Token";
                public const int LENGTH = 500;
            }

            public class RequestedOn
            {
                public const string NAME = "RequestedOn";
                public const string DESCR = "RequestedOn";
            }

            public class ExpiresInMinutes
            {
                public const string NAME = "ExpiresInMinutes";
                public const string DESCR = "The ExpiresInMinutes";
            }

            public class ExpiresOn
            {
                public const string NAME = "ExpiresOn";
                public const string DESCR = "The ExpiresOn";
            }
        }
    }
}
