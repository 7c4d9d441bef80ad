/*
 * Declares the manager's contract: immediate backups and their status, schedules kept per source
 * and destination pair, version depth, directory lookup and upgrades from older versions.
 * IWDBackupManager2 adds activation, trial and licence requests and the update settings. The shown
 * service host forwards calls to other processes through the base interface only.
 */
using System;

namespace WDBackupService
{
    public interface IWDBackupManager
    {
        void BackupNow(string bstrSource, string bstrDestination);

        bool GetBackupStatus(string bstrDestination);

        void ScheduleHourly(string bstrSource, string bstrDestination);

        void ScheduleDaily(string bstrSource, string bstrDestination, int hour, int minute, uint recurs);

        void ScheduleWeekly(string bstrSource, string bstrDestination, int hour, int minute, ushort days);

        void ScheduleMonthly(string bstrSource, string bstrDestination, int hour, int minute, ushort days, ushort weeks);

        /// <summary>
        /// Hour and minute come back unsigned, although the Schedule methods take them as int.
        /// </summary>
        void GetSchedule(string bstrSource, string bstrDestination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks);

        void DeleteSchedule(string bstrSource, string bstrDestination);

        void GetNextRunTime(string bstrSource, string bstrDestination, out _SYSTEMTIME nextRunTime);

        void GetMostRecentBackupTime(string bstrSource, string bstrDestination, out _SYSTEMTIME lastRunTime);

        /// <summary>
        /// The shown implementation casts the setter's value to ushort, so a negative value such as
        /// -1 is stored as 65535.
        /// </summary>
        short MaxVersions { get; set; }

        string GetDirectory(string bstrVolume, long directoryId);

        /// <summary>
        /// The shown implementation casts punk to WDDictionary, so any other object throws
        /// InvalidCastException.
        /// </summary>
        void UpgradeFrom12(bool active, object punk);

        void UpgradeFrom13(object punk);
    }

    public interface IWDBackupManager2 : IWDBackupManager
    {
        int ActivateSoftware(string bstrKey, string bstrEmail);

        int DeactivateSoftware();

        void GetActivationInfo(out int freeDays, out bool trialStarted, out bool activated);

        void StartFreeTrial();

        int ActivateFreeUpgrade(string bstrFirstName, string bstrLastName, string bstrEmail, string bstrPID, string bstrModel, string bstrSerial, string bstrCulture);

        bool ShowFreeTrialExpired { set; }

        bool ShowFreeTrialCountdown { set; }

        /// <summary>
        /// Success means the licence server call returned 0. Any other code gives Failed.
        /// </summary>
        WDBackupUserRequestResult GetPurchaseURL(string bstrCulture, out string url);

        void GetRemainingLicenses(string bstrPID, string bstrModel, string bstrSerial, out string licenses, out int errorCode);

        void GetUpdateConfiguration(out bool enabled, out uint hour, out uint interval, out _SYSTEMTIME lastUpdate);

        void SetUpdateConfiguration(bool enabled, uint hour, uint interval, _SYSTEMTIME lastUpdate);
    }
}
