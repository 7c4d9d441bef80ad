using System;
using System.Linq;
using ElsaVio.DataContracts;

namespace ElsaVio
{
    /// <summary>
    /// Builds the sign-in link and exchanges or refreshes tokens. Every token request carries
    /// CLIENT_ID and CLIENT_SECRET, added in CreateRestCaller.
    /// </summary>
    public class Authorize
    {
        #region Constructor

        public Authorize()
        {
            // Url used to get an authorisation token from the user
            AuthorizationUrl = String.Format("{0}/authorize?" +
                "response_type=code&client_id={1}&redirect_uri=oob&scope=basic+netdisk",
                BaiduRestCaller.ServerUrl(BaiduRestCaller.OAuth2Url),
                CLIENT_ID);
        }

        #endregion

        #region Public Properties

        // Give this to the user so they click on it and get the code for our next function
        // Or use it to launch a web server to capture the response automatically
        public string AuthorizationUrl { get; set; }

        #endregion

        #region Public Functions

        // User has clicked on AuthorizationUrl and gained authorisation, use it to exchange with the access token
        public AuthorizationInformation GetAccessToken(String authorizationCode)
        {
            // Exchange authorization code for access token
            BaiduRestCaller caller = CreateRestCaller();
            caller.QueryParameters["grant_type"] = "authorization_code";
            caller.QueryParameters["code"] = authorizationCode;
            // This must stay equal to the redirect_uri in AuthorizationUrl, because OAuth2 checks
            // that the two match.
            caller.QueryParameters["redirect_uri"] = "oob";
            // Web errors arrive as BaiduApiException and nothing is retried.
            AuthorizationInformation authorizationInfo = caller.GetRequest(typeof(AuthorizationInformation)) as AuthorizationInformation;

            return authorizationInfo;
        }

        /// <summary>
        /// Returns a new object and leaves the argument unchanged. A null argument throws before
        /// any request is sent.
        /// </summary>
        public AuthorizationInformation RefreshToken(AuthorizationInformation authorizationInformation)
        {
            // Refresh the authorisation
            BaiduRestCaller caller = CreateRestCaller();
            caller.QueryParameters["grant_type"] = "refresh_token";
            caller.QueryParameters["refresh_token"] = authorizationInformation.RefreshToken;
            // The scope is sent back exactly as it was received, so the refresh asks for the same
            // scope.
            caller.QueryParameters["scope"] = authorizationInformation.Scope;
            AuthorizationInformation authorizationInfo = caller.GetRequest(typeof(AuthorizationInformation)) as AuthorizationInformation;

            return authorizationInfo;
        }

        #endregion

        #region Protected Functions

        protected BaiduRestCaller CreateRestCaller()
        {
            // Set API information for this call
            BaiduRestCaller caller = new BaiduRestCaller(null);
            caller.ApiUrl = BaiduRestCaller.OAuth2Url;
            caller.Operation = "token";
            caller.QueryParameters["client_id"] = CLIENT_ID;
            caller.QueryParameters["client_secret"] = CLIENT_SECRET;
            return caller;
        }

        #endregion

        #region Constantss

        // Your application information - Needed in order to connect to the service through the API
        protected const string CLIENT_ID = "YOUR_CLIENT_ID";
        protected const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";

        #endregion
    }
}
