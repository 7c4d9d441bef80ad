/*
 * Reads the quota and used keys of a JSON reply into unsigned 64-bit counts, so values above int
 * range fit.
 */
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class QuotaInformation
    {
        [DataMember(Name = "quota")]
        public ulong Quota
        {
            get;
            set;
        }
        [DataMember(Name = "used")]
        public ulong Used
        {
            get;
            set;
        }
    }
}
