using System;
using System.Collections.Generic;
using LormeVia;
using QuateLix.Model;

namespace QuateLix.Collections
{
    /// <summary>
    /// Represents the set of availible list of sleeper time
    /// information to be use with sleeper time ui
    /// </summary>
    public class SleeperTimeInfoCollection : List<SleeperTimeInfo>
    {
        /// <summary>
        /// Internal variable to determine where
        /// our selected time lies in the list.
        /// </summary>
        private static uint _findTime;
        /// <summary>
        /// The search value is held in static fields shared by all instances, so concurrent
        /// FindItem calls can interfere with each other.
        /// </summary>
        private static string _findDescription;

        public SleeperTimeInfoCollection()
        {
            
        }

        /// <summary>
        /// Load our predefined set list items
        /// </summary>
        public void Load()
        {
            SleeperTimeInfo info;
            // This is a format string with one placeholder that receives the localized number
            // text.
            string current = LocaleMgr.Instance.LookupString("SETTINGS_MENUITEM_AFTERNMINUTES");

            // AfterxxMinutes (X = 10, 15, 30, 45, 90)
            info = new SleeperTimeInfo(string.Format(current, LocaleMgr.Instance.LookupString("GENERIC_NUMBER_10")), 10);
            Add(info);
            info = new SleeperTimeInfo(string.Format(current, LocaleMgr.Instance.LookupString("GENERIC_NUMBER_15")), 15);
            Add(info);
            info = new SleeperTimeInfo(string.Format(current, LocaleMgr.Instance.LookupString("GENERIC_NUMBER_30")), 30);
            Add(info);
            info = new SleeperTimeInfo(string.Format(current, LocaleMgr.Instance.LookupString("GENERIC_NUMBER_45")), 45);
            Add(info);
            info = new SleeperTimeInfo(string.Format(current, LocaleMgr.Instance.LookupString("GENERIC_NUMBER_90")), 90);
            Add(info);

            // uint.MaxValue stands for the "never sleep" choice.
            info = new SleeperTimeInfo(LocaleMgr.Instance.LookupString("SETTINGS_MENUITEM_NEVER"), uint.MaxValue);
            Add(info);
        }

        /// <summary>
        /// Find Item in the set list that matches the item argument
        /// </summary>
        /// <param name="actualTime">item to find in the list</param>
        public int FindItem(uint actualTime)
        {            
            // Returns -1 if no entry has this exact time.
            _findTime = actualTime;
            int result = FindIndex(FindByActualTime);
            return result;
        }

        public int FindItem(string description)
        {
            // The match is exact and case-sensitive, so it only works with the same localized text
            // that Load produced.
            _findDescription = description;
            int result = FindIndex(FindByDescription);
            return result;
        }

        /// <summary>
        /// Find SleeperTimeInfo by description on SleeperTimeInfo.
        /// </summary>
        private static bool FindByDescription(SleeperTimeInfo info)
        {
            bool bFind = false;
            bFind = info.Description.Equals(_findDescription);
            return bFind;
        }

        /// <summary>
        /// Find SleeperTimeInfo by ActualTime on SleeperTimeInfo.
        /// </summary>
        private static bool FindByActualTime(SleeperTimeInfo info)
        {
            bool bFind = false;
            bFind = (info.ActualTime == _findTime);
            return bFind;
        }
    }
}
