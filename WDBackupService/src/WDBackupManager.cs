using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Microsoft.Win32;
using MIVIRIO;
using Licensing;
using WDBackupLibrary;
using WDBackupLibrary.Scheduler;
using WDCollections;
using WDRegistry;

namespace WDBackupService
{
    /// <summary>
    /// The backup service's manager: backs up on request, keeps the schedules, the version depth,
    /// the update settings, and passes activation requests on to the licence server.
    /// While the service host serves it (Serve), BackupNow in any other process runs in the host,
    /// and GetBackupStatus there reports the host's backups.
    /// </summary>
    [Guid("81213AB4-5937-4340-88CD-66B4BC80DF73")]
    public class WDBackupManager : MarshalByRefObject, IWDBackupManager2
    {
        private const string ObjectUri = "WDBackupManager";
        private static bool _serving;
        private static IpcClientChannel _client;
        private static readonly object _clientLock = new object();

        /// <summary>
        /// The IPC port of the service host of this product (the ProductName setting): a named
        /// pipe on Windows, a Unix socket of that name in the temp folder under Mono.
        /// </summary>
        private static string PortName
        {
            get { return "WDBackupService-" + SpecialFolderPath.ProductName(); }
        }

        /// <summary>
        /// Called once by the service host: serves this class to the other processes of the
        /// machine at ipc://PortName/WDBackupManager, and from then on backs up in this process.
        /// </summary>
        public static void Serve()
        {
            ChannelServices.RegisterChannel(new IpcServerChannel(PortName), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(WDBackupManager), ObjectUri, WellKnownObjectMode.SingleCall);
            _serving = true;
        }

        /// <summary>
        /// Makes the call on the service host's manager; false when no host answers.
        /// </summary>
        private static bool InService(Action<IWDBackupManager> call)
        {
            lock (_clientLock)
            {
                if (null == _client)
                {
                    _client = new IpcClientChannel();
                    ChannelServices.RegisterChannel(_client, false);
                }
            }
            IWDBackupManager service = (IWDBackupManager)Activator.GetObject(typeof(IWDBackupManager), "ipc://" + PortName + "/" + ObjectUri);
            try
            {
                call(service);
                return true;
            }
            catch (RemotingException)
            {
                return false;
            }
        }

        private static readonly HashSet<string> _activeDestinations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        static WDBackupManager()
        {
            // The backups of this process report here whether a destination is being backed up.
            WDBackupLibrary.BackupManager.DestinationBackupActive += (destination, isActive) =>
            {
                lock (_activeDestinations)
                {
                    if (isActive)
                    {
                        _activeDestinations.Add(destination);
                    }
                    else
                    {
                        _activeDestinations.Remove(destination);
                    }
                }
                BackupStatusHandler handler = BackupStatus;
                if (null != handler)
                {
                    handler(destination, isActive);
                }
            };
        }

        /// <summary>
        /// Raised when a backup to a destination starts or ends.
        /// </summary>
        public static event BackupStatusHandler BackupStatus;

        private static void Log(string function, Exception ex)
        {
            EventLogger.Singleton.LogError("CWDBackupManager::" + function, ex.Message);
        }

        /// <summary>
        /// Backs the source up to the destination now, in the service host when one runs;
        /// returns when the backup has ended. A source or destination the backup cannot find
        /// fails the call with DirectoryNotFoundException (HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND)).
        /// </summary>
        public void BackupNow(string bstrSource, string bstrDestination)
        {
            // The backup reports a missing folder through these events, on the calling thread.
            System.Threading.Thread caller = System.Threading.Thread.CurrentThread;
            string missing = null;
            SourceNotFoundHandler onSourceNotFound = (source) => { if (caller == System.Threading.Thread.CurrentThread) missing = bstrSource; };
            DestinationNotFoundHandler onDestinationNotFound = (destination) => { if (caller == System.Threading.Thread.CurrentThread) missing = bstrDestination; };
            WDBackupLibrary.BackupManager.SourceNotFound += onSourceNotFound;
            WDBackupLibrary.BackupManager.DestinationNotFound += onDestinationNotFound;
            try
            {
                if (!_serving && InService(service => service.BackupNow(bstrSource, bstrDestination)))
                {
                    return;
                }
                WDBackupLibrary.BackupManager.OnBackupNow(bstrSource, bstrDestination);
                if (null != missing)
                {
                    throw new System.IO.DirectoryNotFoundException(missing);
                }
            }
            catch (Exception ex)
            {
                Log("BackupNow", ex);
                throw;
            }
            finally
            {
                WDBackupLibrary.BackupManager.SourceNotFound -= onSourceNotFound;
                WDBackupLibrary.BackupManager.DestinationNotFound -= onDestinationNotFound;
            }
        }

        /// <summary>
        /// Whether a backup to the destination runs: in the service host when one runs, else in
        /// this process.
        /// </summary>
        public bool GetBackupStatus(string bstrDestination)
        {
            bool active = false;
            if (!_serving && InService(service => active = service.GetBackupStatus(bstrDestination)))
            {
                return active;
            }
            lock (_activeDestinations)
            {
                return _activeDestinations.Contains(bstrDestination);
            }
        }

        public void ScheduleHourly(string bstrSource, string bstrDestination)
        {
            try
            {
                BackupScheduler.ScheduleHourly(bstrSource, bstrDestination);
            }
            catch (Exception ex)
            {
                Log("ScheduleHourly", ex);
                throw;
            }
        }

        private static DateTime At(int hour, int minute)
        {
            return DateTime.Today.AddHours(hour).AddMinutes(minute);
        }

        public void ScheduleDaily(string bstrSource, string bstrDestination, int hour, int minute, uint recurs)
        {
            try
            {
                BackupScheduler.ScheduleDaily(bstrSource, bstrDestination, At(hour, minute), (int)recurs);
            }
            catch (Exception ex)
            {
                Log("ScheduleDaily", ex);
                throw;
            }
        }

        public void ScheduleWeekly(string bstrSource, string bstrDestination, int hour, int minute, ushort days)
        {
            try
            {
                BackupScheduler.ScheduleWeekly(bstrSource, bstrDestination, At(hour, minute), days);
            }
            catch (Exception ex)
            {
                Log("ScheduleWeekly", ex);
                throw;
            }
        }

        public void ScheduleMonthly(string bstrSource, string bstrDestination, int hour, int minute, ushort days, ushort weeks)
        {
            try
            {
                BackupScheduler.ScheduleMonthly(bstrSource, bstrDestination, At(hour, minute), days, weeks);
            }
            catch (Exception ex)
            {
                Log("ScheduleMonthly", ex);
                throw;
            }
        }

        public void GetSchedule(string bstrSource, string bstrDestination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks)
        {
            try
            {
                BackupScheduler.GetSchedule(bstrSource, bstrDestination, out interval, out hour, out minute, out days, out weeks);
            }
            catch (Exception ex)
            {
                Log("GetSchedule", ex);
                throw;
            }
        }

        public void DeleteSchedule(string bstrSource, string bstrDestination)
        {
            try
            {
                BackupScheduler.DeleteSchedule(bstrSource, bstrDestination);
            }
            catch (Exception ex)
            {
                Log("DeleteSchedule", ex);
                throw;
            }
        }

        public void GetNextRunTime(string bstrSource, string bstrDestination, out _SYSTEMTIME nextRunTime)
        {
            try
            {
                nextRunTime = _SYSTEMTIME.FromDateTime(BackupScheduler.GetNextRunTime(bstrSource, bstrDestination));
            }
            catch (Exception ex)
            {
                Log("GetNextRunTime", ex);
                throw;
            }
        }

        public void GetMostRecentBackupTime(string bstrSource, string bstrDestination, out _SYSTEMTIME lastRunTime)
        {
            try
            {
                lastRunTime = _SYSTEMTIME.FromDateTime(BackupScheduler.GetMostRecentRunTime(bstrSource, bstrDestination));
            }
            catch (Exception ex)
            {
                Log("GetMostRecentBackupTime", ex);
                throw;
            }
        }

        public short MaxVersions
        {
            get { return (short)WDBackupLibrary.BackupManager.MaxVersions; }
            // A negative short becomes a large ushort. For example, -1 becomes 65535.
            set { WDBackupLibrary.BackupManager.MaxVersions = (ushort)value; }
        }

        /// <summary>
        /// The path of a directory of the volume's manifest.
        /// </summary>
        public string GetDirectory(string bstrVolume, long directoryId)
        {
            try
            {
                return SourceManifest.GetPath(bstrVolume, directoryId);
            }
            catch (Exception ex)
            {
                Log("GetDirectory", ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the rules of one backup pair of an older version: the dictionary holds the
        /// pair, its categories and whether it is enabled.
        /// </summary>
        public void UpgradeFrom12(bool active, object punk)
        {
            try
            {
                WDDictionary dictionary = (WDDictionary)punk;
                if (!dictionary.ContainsKey("Enabled"))
                {
                    dictionary.Add("Enabled", active);
                }
                WDBackupLibrary.BackupRules rules = new WDBackupLibrary.BackupRules();
                if (Result.Success == rules.ExecuteRule("CacheSetUpgradeRule", dictionary))
                {
                    rules.ExecuteRule("CacheFileFolderApply", dictionary);
                }
            }
            catch (Exception ex)
            {
                Log("UpgradeFrom12", ex);
                throw;
            }
        }

        /// <summary>
        /// Refuses (NotSupportedException) when LegacyRules.db3 exists, whose import is not in the
        /// source; when absent this does nothing.
        /// </summary>
        public void UpgradeFrom13(object punk)
        {
            try
            {
                string rules = LegacyRulesPath;
                if (MIVIRIO.File.Exists(rules))
                {
                    throw new NotSupportedException("Importing " + rules + " is not supported.");
                }
            }
            catch (Exception ex)
            {
                Log("UpgradeFrom13", ex);
                throw;
            }
        }

        internal static string LegacyRulesPath
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(SpecialFolderPath.ProgramData(), SpecialFolderPath.CompanyName()), System.IO.Path.Combine(SpecialFolderPath.ProductName(), "LegacyRules.db3")); }
        }

        #region Activation

        // Activation, trials, free upgrades, licence counts and the purchase address are the
        // licence server's answers; Licensing.LicenceServer stands in for it and refuses all.

        public int ActivateSoftware(string bstrKey, string bstrEmail)
        {
            return LicenceServer.Activate(bstrKey, bstrEmail);
        }

        public int DeactivateSoftware()
        {
            return LicenceServer.Deactivate(RegistrySettings.GetActivationCode(WDBackupLibrary.BackupManager.TrialHiveLocation));
        }

        /// <summary>
        /// The state the local trial values hold: the days of the trial left (the whole trial
        /// period for a trial not yet started) and whether it was started. The software is
        /// activated only when the licence server accepts the stored activation code.
        /// </summary>
        public void GetActivationInfo(out int freeDays, out bool trialStarted, out bool activated)
        {
            string hive = WDBackupLibrary.BackupManager.TrialHiveLocation;
            DateTime start = RegistrySettings.GetTrialStartTime(hive);
            trialStarted = start.Year > DateTime.MinValue.Year;
            freeDays = trialStarted ? 0 : RegistrySettings.GetTrialPeriod(hive);
            if (trialStarted && !WDBackupLibrary.BackupManager.IsTrialExpired)
            {
                freeDays = Math.Max(0, (int)Math.Ceiling((start.AddDays(RegistrySettings.GetTrialPeriod(hive)) - DateTime.Now).TotalDays));
            }
            string code = RegistrySettings.GetActivationCode(hive);
            activated = !string.IsNullOrEmpty(code) && 0 == LicenceServer.Validate(code);
        }

        /// <summary>
        /// The trial is started by the licence server; a refusal is logged and leaves the trial
        /// values as they are, so the trial stays unstarted.
        /// </summary>
        public void StartFreeTrial()
        {
            int hr = LicenceServer.StartTrial(RegistrySettings.GetComputerID(WDBackupLibrary.BackupManager.TrialHiveLocation));
            if (hr < 0)
            {
                EventLogger.Singleton.LogError("CWDBackupManager::StartFreeTrial", string.Format("0x{0:X8}", hr));
            }
        }

        public int ActivateFreeUpgrade(string bstrFirstName, string bstrLastName, string bstrEmail, string bstrPID, string bstrModel, string bstrSerial, string bstrCulture)
        {
            return LicenceServer.ActivateFreeUpgrade(bstrFirstName, bstrLastName, bstrEmail, bstrPID, bstrModel, bstrSerial, bstrCulture);
        }

        public bool ShowFreeTrialExpired
        {
            set { RegistrySettings.ShowFreeTrialExpired = value; }
        }

        public bool ShowFreeTrialCountdown
        {
            set { RegistrySettings.ShowFreeTrialCountdown = value; }
        }

        public WDBackupUserRequestResult GetPurchaseURL(string bstrCulture, out string url)
        {
            return (0 == LicenceServer.GetPurchaseURL(bstrCulture, out url)) ? WDBackupUserRequestResult.Success : WDBackupUserRequestResult.Failed;
        }

        public void GetRemainingLicenses(string bstrPID, string bstrModel, string bstrSerial, out string licenses, out int errorCode)
        {
            errorCode = LicenceServer.GetRemainingLicenses(bstrPID, bstrModel, bstrSerial, out licenses);
        }

        #endregion

        #region Software update

        /// <summary>
        /// Whether updates are looked for, at which hour, every how many days, and when last.
        /// </summary>
        public void GetUpdateConfiguration(out bool enabled, out uint hour, out uint interval, out _SYSTEMTIME lastUpdate)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(RegistrySettings.RegistryAppPath))
            {
                enabled = 0 != Convert.ToUInt32(regKey.GetValue("AutoUpdate", 1u));
                hour = Convert.ToUInt32(regKey.GetValue("AutoUpdateHour", 0u));
                interval = Convert.ToUInt32(regKey.GetValue("AutoUpdateInterval", 1u));
                lastUpdate = _SYSTEMTIME.FromDateTime(DateTime.FromFileTime(Convert.ToInt64(regKey.GetValue("LastUpdate", 0L))));
            }
        }

        public void SetUpdateConfiguration(bool enabled, uint hour, uint interval, _SYSTEMTIME lastUpdate)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(RegistrySettings.RegistryAppPath))
            {
                regKey.SetValue("AutoUpdate", enabled ? 1u : 0u, RegistryValueKind.DWord);
                regKey.SetValue("AutoUpdateHour", hour, RegistryValueKind.DWord);
                regKey.SetValue("AutoUpdateInterval", interval, RegistryValueKind.DWord);
                regKey.SetValue("LastUpdate", lastUpdate.ToDateTime().ToFileTime(), RegistryValueKind.QWord);
            }
        }

        #endregion
    }
}
