/*
 * Carries the key and secret that are posted as JSON to obtain an access token.
 */
using System.Runtime.Serialization;

namespace Fensanix.Sbo.Logex.Solvitix.DataObjects
{
    [DataContract]
    public class WebServiceAuthRequest 
    {
        [DataMember(Order = 1)]
        public string api_key;
        [DataMember(Order = 2)]
        public string api_secret;
    }
}
