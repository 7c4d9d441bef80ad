/*
 * Keeps only the md5 key of a JSON reply, as Md5Signature; other keys are ignored.
 */
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class UploadInformation
    {
        [DataMember(Name = "md5")]
        public string Md5Signature
        {
            get;
            set;
        }
    }
}
