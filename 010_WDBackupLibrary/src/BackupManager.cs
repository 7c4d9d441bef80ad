using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MIVIRIO;
using WDRegistry;

namespace WDBackupLibrary
{
    /// <summary>
    /// Runs the backups of the host: one backup on request (OnBackupNow) and the continuous
    /// backups of the service (Main). The backups report their state through the static On*
    /// methods, which raise the matching events for the host.
    /// </summary>
    public class BackupManager
    {
        #region Notifications

        public static event DestinationBackupActiveHandler DestinationBackupActive;
        public static event DestinationNotFoundHandler DestinationNotFound;
        public static event DestinationAuthenticationFailedHandler DestinationAuthenticationFailed;
        public static event SourceNotFoundHandler SourceNotFound;
        public static event DestinationFullHandler DestinationFull;

        public static void OnDestinationActive(string destination, bool isActive)
        {
            DestinationBackupActiveHandler handler = DestinationBackupActive;
            if (null != handler)
            {
                handler(destination, isActive);
            }
        }

        public static void OnDestinationNotFound(string destination)
        {
            EventLogger.Singleton.LogError("BackupManager.OnDestinationNotFound", destination);
            DestinationNotFoundHandler handler = DestinationNotFound;
            if (null != handler)
            {
                handler(destination);
            }
        }

        public static void OnAuthenticationFailed(string destination)
        {
            EventLogger.Singleton.LogError("BackupManager.OnAuthenticationFailed", destination);
            DestinationAuthenticationFailedHandler handler = DestinationAuthenticationFailed;
            if (null != handler)
            {
                handler(destination);
            }
        }

        public static void OnSourceNotFound(string source)
        {
            EventLogger.Singleton.LogError("BackupManager.OnSourceNotFound", source);
            SourceNotFoundHandler handler = SourceNotFound;
            if (null != handler)
            {
                handler(source);
            }
        }

        public static void OnDestinationFull(string source, string destination)
        {
            EventLogger.Singleton.LogError("BackupManager.OnDestinationFull", String.Format("{0} => {1}", source, destination));
            DestinationFullHandler handler = DestinationFull;
            if (null != handler)
            {
                handler(source, destination);
            }
        }

        #endregion

        #region Throttle

        private static PerformanceCounter _cpuUsage;
        private static bool _cpuUsageTried;

        /// <summary>
        /// Processor time of this process, summed over all cores. Null when the counter cannot be
        /// opened, which turns throttling off.
        /// </summary>
        public static PerformanceCounter CPUUsage
        {
            get
            {
                if (!_cpuUsageTried)
                {
                    _cpuUsageTried = true;
                    try
                    {
                        _cpuUsage = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName);
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Singleton.LogError("BackupManager.CPUUsage", ex.Message);
                    }
                }
                return _cpuUsage;
            }
        }

        /// <summary>
        /// Percent of one core above which a backup pauses; the CPUThreshold setting, else 50.
        /// </summary>
        public static double CPUThreshold
        {
            get
            {
                double value;
                return double.TryParse(System.Configuration.ConfigurationManager.AppSettings["CPUThreshold"], out value) ? value : 50.0;
            }
        }

        /// <summary>
        /// Length of one pause; the ThrottleSleepTime setting in milliseconds, else 100.
        /// </summary>
        public static int ThrottleSleepTimeInMSecs
        {
            get
            {
                int value;
                return int.TryParse(System.Configuration.ConfigurationManager.AppSettings["ThrottleSleepTime"], out value) ? value : 100;
            }
        }

        #endregion

        #region Trial

        /// <summary>
        /// The file that keeps the trial values next to their registry copy.
        /// </summary>
        public static string TrialHiveLocation
        {
            get { return System.IO.Path.Combine(SpecialFolderPath.AppDataPath(), "Trial.hiv"); }
        }

        /// <summary>
        /// True when the trial was marked expired, was never started, or its period has passed.
        /// </summary>
        public static bool IsTrialExpired
        {
            get
            {
                string hive = TrialHiveLocation;
                if (RegistrySettings.GetFreeTrialExpired(hive))
                {
                    return true;
                }
                DateTime start = RegistrySettings.GetTrialStartTime(hive);
                if (start.Year <= DateTime.MinValue.Year)
                {
                    return true;
                }
                return DateTime.Now >= start.AddDays(RegistrySettings.GetTrialPeriod(hive));
            }
        }

        /// <summary>
        /// NAS shares and fixed local disks are free destinations; every other drive and every
        /// cloud account is a Pro destination, which a trial bounds.
        /// </summary>
        private static bool IsTrialPeriodBound(string destination)
        {
            try
            {
                if ((destination.StartsWith(@"\\") && !destination.StartsWith(@"\\?\")) || destination.StartsWith("//"))
                {
                    return false;
                }
                if (System.IO.Path.IsPathRooted(destination) && !destination.Contains("://"))
                {
                    DriveType type = new DriveInfo(VolumeInfo.VolumeDriveLetter(destination)).DriveType;
                    return !(DriveType.Fixed == type || DriveType.Network == type);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupManager.IsTrialPeriodBound", String.Format("{0} - {1}", destination, ex.Message));
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Number of versions kept per file, the live copy included.
        /// </summary>
        public static ushort MaxVersions
        {
            get { return RegistrySettings.MaxVersions; }
            set { RegistrySettings.MaxVersions = value; }
        }

        /// <summary>
        /// Backs the source up to the destination once and returns when the backup has ended.
        /// </summary>
        public static void OnBackupNow(string source, string destination)
        {
            // The rules key a source by the root of its paths (its volume), so a folder given as
            // the source stands for the volume that holds it.
            source = ValteFen.Factories.SessionFactory.GetSession(source, string.Empty).Tokenize(source)[0] + System.IO.Path.DirectorySeparatorChar;
            BackupSourceToDestination backup = new BackupSourceToDestination(source, destination, IsTrialPeriodBound(destination));
            backup.Start(true, false);
            if (null != backup.Task)
            {
                backup.Task.Wait();
            }
        }

        private readonly Dictionary<string, BackupSourceToDestination> _continuous = new Dictionary<string, BackupSourceToDestination>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Starts a continuous backup for every enabled, unscheduled pair that is not running.
        /// </summary>
        private void StartContinuousBackups()
        {
            BackupRules rules = new BackupRules();
            foreach (string destination in rules.GetBackupDestinations(true))
            {
                foreach (string source in rules.GetBackupSources(destination))
                {
                    string key = source + "*" + destination;
                    try
                    {
                        BackupSourceToDestination running;
                        lock (_continuous)
                        {
                            if (_continuous.TryGetValue(key, out running) && null != running.Task && !running.Task.IsCompleted)
                            {
                                continue;
                            }
                        }
                        if (rules.IsScheduled(source, destination))
                        {
                            continue;
                        }
                        BackupSourceToDestination backup = new BackupSourceToDestination(source, destination, IsTrialPeriodBound(destination));
                        backup.Start(false, false);
                        lock (_continuous)
                        {
                            _continuous[key] = backup;
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Singleton.LogError("BackupManager.StartContinuousBackups", String.Format("{0} => {1} - {2}", source, destination, ex.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// The service loop: runs the continuous backups until exitEvent is set. Rule changes
        /// start new pairs at once; pairs that stopped (for example a destination that was away)
        /// are started again every minute.
        /// </summary>
        public void Main(EventWaitHandle exitEvent)
        {
            AutoResetEvent changed = new AutoResetEvent(true);
            BackupChangedHandler onChanged = (source, destination, continuous, enabled) =>
            {
                if (continuous && enabled)
                {
                    changed.Set();
                }
            };
            BackupRules.Events.BackupChanged += onChanged;
            try
            {
                WaitHandle[] handles = new WaitHandle[] { exitEvent, changed };
                while (0 != WaitHandle.WaitAny(handles, TimeSpan.FromMinutes(1)))
                {
                    StartContinuousBackups();
                }
            }
            finally
            {
                BackupRules.Events.BackupChanged -= onChanged;
                List<BackupSourceToDestination> backups;
                lock (_continuous)
                {
                    backups = new List<BackupSourceToDestination>(_continuous.Values);
                    _continuous.Clear();
                }
                foreach (BackupSourceToDestination backup in backups)
                {
                    backup.CancelTokenSource.Cancel();
                }
                foreach (BackupSourceToDestination backup in backups)
                {
                    if (null != backup.Task)
                    {
                        try
                        {
                            backup.Task.Wait();
                        }
                        catch (AggregateException)
                        {
                        }
                    }
                }
            }
        }
    }
}
