using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MIVIRIO;

namespace WDBackupService
{
    /// <summary>
    /// The backup service's manager: backs up on request, keeps the schedules, the version depth,
    /// the update settings, and passes activation requests on to the licence server.
    /// </summary>
    [Guid("81213AB4-5937-4340-88CD-66B4BC80DF73")]
    public class WDBackupManager : IWDBackupManager2
    {
        private static readonly HashSet<string> _activeDestinations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        static WDBackupManager()
        {
        }

        /// <summary>
        /// Raised when a backup to a destination starts or ends.
        /// </summary>
        public static event BackupStatusHandler BackupStatus;

        private static void Log(string function, Exception ex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Backs the source up to the destination now; returns when the backup has ended.
        /// </summary>
        public void BackupNow(string bstrSource, string bstrDestination)
        {
            throw new NotImplementedException();
        }

        public bool GetBackupStatus(string bstrDestination)
        {
            throw new NotImplementedException();
        }

        public void ScheduleHourly(string bstrSource, string bstrDestination)
        {
            throw new NotImplementedException();
        }

        private static DateTime At(int hour, int minute)
        {
            throw new NotImplementedException();
        }

        public void ScheduleDaily(string bstrSource, string bstrDestination, int hour, int minute, uint recurs)
        {
            throw new NotImplementedException();
        }

        public void ScheduleWeekly(string bstrSource, string bstrDestination, int hour, int minute, ushort days)
        {
            throw new NotImplementedException();
        }

        public void ScheduleMonthly(string bstrSource, string bstrDestination, int hour, int minute, ushort days, ushort weeks)
        {
            throw new NotImplementedException();
        }

        public void GetSchedule(string bstrSource, string bstrDestination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks)
        {
            throw new NotImplementedException();
        }

        public void DeleteSchedule(string bstrSource, string bstrDestination)
        {
            throw new NotImplementedException();
        }

        public void GetNextRunTime(string bstrSource, string bstrDestination, out _SYSTEMTIME nextRunTime)
        {
            throw new NotImplementedException();
        }

        public void GetMostRecentBackupTime(string bstrSource, string bstrDestination, out _SYSTEMTIME lastRunTime)
        {
            throw new NotImplementedException();
        }

        public short MaxVersions
        {
            get { throw new NotImplementedException(); }
            // A negative short becomes a large ushort. For example, -1 becomes 65535.
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The path of a directory of the volume's manifest.
        /// </summary>
        public string GetDirectory(string bstrVolume, long directoryId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the rules of one backup pair of an older version: the dictionary holds the
        /// pair, its categories and whether it is enabled.
        /// </summary>
        public void UpgradeFrom12(bool active, object punk)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Imports LegacyRules.db3 when it exists; when absent this does nothing.
        /// </summary>
        public void UpgradeFrom13(object punk)
        {
            throw new NotImplementedException();
        }

        internal static string LegacyRulesPath
        {
            get { throw new NotImplementedException(); }
        }

        #region Activation

        // Activation, trials, free upgrades, licence counts and the purchase address are the
        // licence server's answers; Licensing.LicenceServer stands in for it and refuses all.

        public int ActivateSoftware(string bstrKey, string bstrEmail)
        {
            throw new NotImplementedException();
        }

        public int DeactivateSoftware()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The state the local trial values hold: the days of the trial left and whether it was
        /// started. The software is activated only when the licence server accepts the stored
        /// activation code.
        /// </summary>
        public void GetActivationInfo(out int freeDays, out bool trialStarted, out bool activated)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The trial is started by the licence server; a refusal is thrown as its HRESULT.
        /// </summary>
        public void StartFreeTrial()
        {
            throw new NotImplementedException();
        }

        public int ActivateFreeUpgrade(string bstrFirstName, string bstrLastName, string bstrEmail, string bstrPID, string bstrModel, string bstrSerial, string bstrCulture)
        {
            throw new NotImplementedException();
        }

        public bool ShowFreeTrialExpired
        {
            set { throw new NotImplementedException(); }
        }

        public bool ShowFreeTrialCountdown
        {
            set { throw new NotImplementedException(); }
        }

        public WDBackupUserRequestResult GetPurchaseURL(string bstrCulture, out string url)
        {
            throw new NotImplementedException();
        }

        public void GetRemainingLicenses(string bstrPID, string bstrModel, string bstrSerial, out string licenses, out int errorCode)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Software update

        /// <summary>
        /// Whether updates are looked for, at which hour, every how many days, and when last.
        /// </summary>
        public void GetUpdateConfiguration(out bool enabled, out uint hour, out uint interval, out _SYSTEMTIME lastUpdate)
        {
            throw new NotImplementedException();
        }

        public void SetUpdateConfiguration(bool enabled, uint hour, uint interval, _SYSTEMTIME lastUpdate)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
