/*
 * Fetches quota information by building a rest caller for the "quota" resource and "info" method
 * through the session container, then deserializing the GET response into QuotaInformation.
 */
using ElsaVio.DataContracts;

namespace ElsaVio
{
    public class Quota : SessionContainer
    {
        #region Constructors
        public Quota(Session session) : base(session)
        {
        }
        #endregion

        #region Get quota information
        /// <summary>
        /// Use this method to get quota information.
        /// </summary>
        /// <returns>Quota information</returns>
        public QuotaInformation GetQuotaInformation()
        {
            var client = CreateRestCaller("quota", "info");
            // The as cast yields null instead of throwing if GetRequest returns another type.
            var quotaInformation = client.GetRequest(typeof(QuotaInformation)) as QuotaInformation;
            return quotaInformation;
        }
        #endregion
    }
}
