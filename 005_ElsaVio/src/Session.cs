/*
 * Holds the authorization state for a client and hands out rest callers, logging the time each one
 * is created. Reading AccessToken refreshes the token once it is within ten seconds of expiry, and
 * a refresh raises TokenRefreshedEvent. CheckThrottling reads the same queue of creation times to
 * block until a four-minute window has room.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ElsaVio.DataContracts;

namespace ElsaVio
{
    public class Session
    {
        #region Events
        public delegate void TokenRefreshedHandler();

        public event TokenRefreshedHandler TokenRefreshedEvent;
        #endregion

        #region Constructors
        public Session(AuthorizationInformation authorizationInformation, DateTime tokenExpirationTime, string appPath)
        {
            AuthorizationInformation = authorizationInformation;
            TokenExpirationTime = tokenExpirationTime;
            AppPath = appPath;
            RequestTimes = new Queue<DateTime>();
        }
        #endregion

        #region Object construction

        
        /// <summary>
        /// Returns a BaiduRestCaller object that allows the user to call API methods.
        /// </summary>
        public virtual BaiduRestCaller CreateRestCaller()
        {
           
            var result = new BaiduRestCaller(AppPath);

            // Each caller created counts as one request in RequestTimes, the queue that
            // CheckThrottling trims and measures.
            RequestTimes.Enqueue(DateTime.Now);
                     
            return result;
        }
        #endregion
       
        #region Token
        /// <summary>
        /// Requests a new token and sets it on the Session object.
        /// </summary>
        public void RefreshToken()
        {
           
            // Captured before the network call, so the time the call takes shortens the computed
            // lifetime rather than lengthening it.
            var now = DateTime.Now;

            var authorize = new Authorize();
            AuthorizationInformation = authorize.RefreshToken(AuthorizationInformation);

            // Example: an ExpiresIn of 3600 at 10:00:00 gives an expiry of 11:00:00.
            TokenExpirationTime = now + TimeSpan.FromSeconds(AuthorizationInformation.ExpiresIn);

            if (TokenRefreshedEvent != null)
            {
                // Raised after both fields are updated, so handlers read the new token and expiry.
                TokenRefreshedEvent();
            }
        }
        #endregion

        #region Properties
        protected Queue<DateTime> RequestTimes { get; set; }
        public AuthorizationInformation AuthorizationInformation { get; set; }
        /// <summary>
        /// Returns the access token if the current session. Refreshes it automatically if it is expired.
        /// </summary>
        public string AccessToken
        {
            get
            {
                // it is too close, we assume it has expired
                var now = DateTime.Now + TimeSpan.FromSeconds(10);
                
              
                // DateTime.MinValue means no known expiry, so no refresh happens. Example: with an
                // expiry of 12:00:00, a read at 11:59:52 shifts to 12:00:02, which is past it, so
                // the token is refreshed before it is returned.
                if (TokenExpirationTime != DateTime.MinValue && now > TokenExpirationTime)
                {                    
                    RefreshToken();                    
                }

                return AuthorizationInformation.AccessToken;
            }
        }
        /// <summary>
        /// Time that the token held in AccessCode expires.
        /// </summary>
        public DateTime TokenExpirationTime { get; set; }
        public string AppPath { get; protected set; }
        #endregion
      
        #region Throttling
        /// <summary>
        /// 限制4分钟内最多16次请求，超出时等待
        /// </summary>
        protected void CheckThrottling()
        {
            TimeSpan time = TimeSpan.FromMinutes(4);
            // Only the 16 most recent entries matter, so older ones are dropped first.
            while (RequestTimes.Count > 16)
            {
                RequestTimes.Dequeue();
            }

            DateTime maxRequestTime = DateTime.Now - time;

            if (RequestTimes.Count == 16)
            {
                // Example: the oldest of 16 entries is 10:00:00 and now is 10:02:30, so the cutoff
                // is 09:58:30 and the thread sleeps 1m30s until that request is four minutes old.
                TimeSpan sleep = RequestTimes.Peek() - maxRequestTime;
                
                if (sleep > TimeSpan.Zero)
                {  
                    Thread.Sleep(sleep);
                }
            }

            // Entries older than the cutoff are then removed; the cutoff was computed before any
            // sleep.
            while (RequestTimes.Count > 0 && RequestTimes.Peek() < maxRequestTime)
            {
                RequestTimes.Dequeue();
            }
            
        }
        #endregion

   }
}
