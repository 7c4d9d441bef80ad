/*
 * Maps a JSON user reply: uid to a 64-bit UserID, uname to UserName and portrait to Portrait;
 * absent keys leave defaults.
 */
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class UserInformation
    {
        [DataMember(Name = "uid")]
        public long UserID
        {
            get;
            set;
        }
        [DataMember(Name = "uname")]
        public string UserName
        {
            get;
            set;
        }
        [DataMember(Name = "portrait")]
        public string Portrait
        {
            get;
            set;
        }
    }
}
