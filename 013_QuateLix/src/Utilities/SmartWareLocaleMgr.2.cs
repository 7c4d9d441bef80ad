/*
 * A lazily created singleton that redirects resource keys before lookup. When the culture is
 * Chinese at construction time, a fixed set of activation, support, home, install and settings
 * keys maps to variants ending in "_BAIDU"; otherwise the map is empty and every key passes
 * through unchanged. LookupString resolves the possibly redirected key through LormeVia.LocaleMgr.
 */
using System.Collections.Generic;
using System.Globalization;

namespace QuateLix.Utilities
{
    public class SmartWareLocaleMgr
    {

        #region Singleton Stuff

        static SmartWareLocaleMgr instance;
        public static SmartWareLocaleMgr Instance
        {
            get
            {
                if ( instance == null )
                {
                    instance = new SmartWareLocaleMgr();
                }
                return instance;
            }
        }

        /// <summary>
        /// The culture is checked only once, so a culture change after the first access does not
        /// change the map.
        /// </summary>
        private SmartWareLocaleMgr()
        {
            if (LormeVia.LocaleMgr.IsChinese(CultureInfo.CurrentCulture))
            {
                // Only replace strings in chinese locale
                StringMap = new Dictionary<string, string>
                {
                    { "ACTIVATION_FREE_TRIAL_BEGINS_DESC", "ACTIVATION_FREE_TRIAL_BEGINS_DESC_BAIDU"},
                    
                    // ACTIVATION_RESULT_MSG_100 ... ACTIVATION_RESULT_MSG_103
                    { "ACTIVATION_RESULT_MSG_100", "ACTIVATION_RESULT_MSG_100_BAIDU" },
                    { "ACTIVATION_RESULT_MSG_101", "ACTIVATION_RESULT_MSG_101_BAIDU" },
                    { "ACTIVATION_RESULT_MSG_102", "ACTIVATION_RESULT_MSG_102_BAIDU" },
                    { "ACTIVATION_RESULT_MSG_103", "ACTIVATION_RESULT_MSG_103_BAIDU" },
                    
                    { "ACTIVATION_ENABLE_PRO_DESC", "ACTIVATION_ENABLE_PRO_DESC_BAIDU" },

                    { "ACTIVATION_TRIAL_ENDED_DESC", "ACTIVATION_TRIAL_ENDED_DESC_BAIDU" },
                    { "SUPPORT_INFO_URL_OVERVIEW", "SUPPORT_INFO_URL_OVERVIEW_BAIDU" },
                    { "SUPPORT_INFO_URL_BACKUP", "SUPPORT_INFO_URL_BACKUP_BAIDU" },
                    { "HOME_INFO_URL_FP_HOME", "HOME_INFO_URL_FP_HOME_BAIDU" },
                    { "INSTALL_INFO_URL_INST5", "INSTALL_INFO_URL_INST5_BAIDU" },
                    { "INSTALL_INFO_URL_INST7", "INSTALL_INFO_URL_INST7_BAIDU" },
                    { "INSTALL_INFO_URL_INST9", "INSTALL_INFO_URL_INST9_BAIDU" },
                    { "SETTINGS_INFO_URL_FP_SETS2A", "SETTINGS_INFO_URL_FP_SETS2A_BAIDU" },
                    { "SETTINGS_INFO_URL_FP_SETS2G", "SETTINGS_INFO_URL_FP_SETS2G_BAIDU" }
                };
            }
            else
            {
                StringMap = new Dictionary<string, string>();
            }
        }

        #endregion

        /// <summary>
        /// Returns the mapped key or the input unchanged. Under a Chinese culture
        /// "ACTIVATION_RESULT_MSG_101" becomes "ACTIVATION_RESULT_MSG_101_BAIDU", while an unmapped
        /// key such as "HOME_TITLE" comes back as is.
        /// </summary>
        public string GetLookupKey(string key)
        {
            string baidu_key = key;
            // A null key throws ArgumentNullException from the dictionary.
            if (StringMap.ContainsKey(key))
            {
                baidu_key = StringMap[key];
            }
            return baidu_key;
        }

        /// <summary>
        /// Return a string based on the key and the current language/locale, using the baidu specific resource key if there is one.
        /// </summary>
        /// <param name="key">The key to look up.</param>
        /// <returns>The localized string for the key.</returns>
        public string LookupString(string key)
        {
            // Redirecting before the lookup lets callers keep using the ordinary keys in every
            // locale.
            string baidu_key = GetLookupKey(key);
            return LormeVia.LocaleMgr.Instance.LookupString( baidu_key , null);
        }

        /// <summary>
        /// Set once by the private constructor and never null afterwards.
        /// </summary>
        protected Dictionary<string, string> StringMap
        {
            get;
            set;
        }
    }
}
