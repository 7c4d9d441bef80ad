/*
 * Retrieves the logged-in user's details by building a rest caller for "getLoggedInUser" and
 * pointing it at the separate users endpoint before the GET.
 */
using ElsaVio.DataContracts;

namespace ElsaVio
{
    public class Users : SessionContainer
    {
        #region Constructors
        public Users(Session session) : base(session) { }
        #endregion

        public UserInformation GetUserInformation()
        {
           
            var client = CreateRestCaller("getLoggedInUser", string.Empty);

            // Replaces the default URL the caller was built with.
            client.ApiUrl = BaiduRestCaller.UsersUrl;
            var userInformation = client.GetRequest(typeof(UserInformation)) as UserInformation;
            return userInformation;
        }
    }
}
