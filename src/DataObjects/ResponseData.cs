/*
 * Holds rows of untyped values plus a log text for data-contract serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fensanix.Sbo.Logex.Solvitix.DataObjects
{
    [DataContract]
    public class ResponseData
    {
        [DataMember]
        public List<object[]> data;
        [DataMember]
        public string logtext;
    }
}
