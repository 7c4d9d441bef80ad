/*
 * Holds the token endpoint's JSON reply that Authorize gets; each DataMember Name is the JSON key,
 * and a key absent from the reply leaves its property null or zero.
 */
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class AuthorizationInformation
    {
        [DataMember(Name = "expires_in")]
        public int ExpiresIn
        {
            get;
            set;
        }
        /// <summary>
        /// Authorize.RefreshToken sends this and Scope back as refresh_token and scope.
        /// </summary>
        [DataMember(Name = "refresh_token")]
        public string RefreshToken
        {
            get;
            set;
        }
        [DataMember(Name = "access_token")]
        public string AccessToken
        {
            get;
            set;
        }
        [DataMember(Name = "session_secret")]
        public string SessionSecret
        {
            get;
            set;
        }
        [DataMember(Name = "session_key")]
        public string SessionKey
        {
            get;
            set;
        }
        [DataMember(Name = "scope")]
        public string Scope
        {
            get;
            set;
        }
    }
}
