/*
 * A lazily created singleton that redirects a fixed set of resource keys to their "_BAIDU"
 * counterparts when the current culture is Chinese, then resolves the resulting key through
 * LocaleMgr. The culture is checked once, when the instance is first built, so a later culture
 * change does not alter the mapping.
 */
using System.Collections.Generic;
using System.Globalization;
namespace QuateLix.Utilities
{
    using LormeVia;

    /// <summary>
    /// SmartWare wrapper around LormeVia
    /// </summary>
    public class SmartWareLocaleMgr
    {
        static SmartWareLocaleMgr instance;

        public static SmartWareLocaleMgr Instance
        {
            get
            {
                if (instance == null)
                    instance = new SmartWareLocaleMgr();

                return instance;
            }
        }

        /// <summary>
        /// Under any culture other than Chinese the map is empty, so every key passes through
        /// unchanged.
        /// </summary>
        private SmartWareLocaleMgr()
        {
            if (LocaleMgr.IsChinese(CultureInfo.CurrentCulture))
                StringMap = new Dictionary<string, string>()
                    {
                        {"ACTIVATION_FREE_TRIAL_BEGINS_DESC", "ACTIVATION_FREE_TRIAL_BEGINS_DESC_BAIDU"},
                        {"ACTIVATION_RESULT_MSG_100", "ACTIVATION_RESULT_MSG_100_BAIDU"},
                        {"ACTIVATION_RESULT_MSG_101", "ACTIVATION_RESULT_MSG_101_BAIDU"},
                        {"ACTIVATION_RESULT_MSG_102", "ACTIVATION_RESULT_MSG_102_BAIDU"},
                        {"ACTIVATION_RESULT_MSG_103", "ACTIVATION_RESULT_MSG_103_BAIDU"},
                        {"ACTIVATION_ENABLE_PRO_DESC", "ACTIVATION_ENABLE_PRO_DESC_BAIDU"},
                        {"ACTIVATION_TRIAL_ENDED_DESC", "ACTIVATION_TRIAL_ENDED_DESC_BAIDU"},
                        {"SUPPORT_INFO_URL_OVERVIEW", "SUPPORT_INFO_URL_OVERVIEW_BAIDU"},
                        {"SUPPORT_INFO_URL_BACKUP", "SUPPORT_INFO_URL_BACKUP_BAIDU"},
                        {"HOME_INFO_URL_FP_HOME", "HOME_INFO_URL_FP_HOME_BAIDU"},
                        {"INSTALL_INFO_URL_INST5", "INSTALL_INFO_URL_INST5_BAIDU"},
                        {"INSTALL_INFO_URL_INST7", "INSTALL_INFO_URL_INST7_BAIDU"},
                        {"INSTALL_INFO_URL_INST9", "INSTALL_INFO_URL_INST9_BAIDU"},
                        {"SETTINGS_INFO_URL_FP_SETS2A", "SETTINGS_INFO_URL_FP_SETS2A_BAIDU"},
                        {"SETTINGS_INFO_URL_FP_SETS2G", "SETTINGS_INFO_URL_FP_SETS2G_BAIDU"},
                    };
            else
                StringMap = new Dictionary<string,string>();
        }
        /// <summary>
        /// Example: "ACTIVATION_RESULT_MSG_100" maps to "ACTIVATION_RESULT_MSG_100_BAIDU" under a
        /// Chinese culture. A key that is not in the map is returned as given.
        /// </summary>
        public string GetLookupKey(string key)
        {
            string resKey = key;
            if (StringMap.ContainsKey(key))
                resKey = StringMap[key];
            return resKey;
        }
        /// <summary>
        /// The key is redirected before LocaleMgr resolves it, so callers use the ordinary key
        /// names.
        /// </summary>
        public string LookupString(string key)
        {
            string resKey = GetLookupKey(key);
            return LocaleMgr.Instance.LookupString(resKey, null);
        }

        protected Dictionary<string, string> StringMap { get; set; }
    }
}
