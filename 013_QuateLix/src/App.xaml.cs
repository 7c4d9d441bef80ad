/*
 * Serves as the WPF application object and as shared state for the windows that bind to it: the
 * retrieve folder, the selected source and destination drives, and the activation and free-trial
 * status. Initialize runs startup in a fixed order and ends with a worker task that loads
 * activation info while the UI is already up. A BackgroundWorker waits on native events to shut
 * down, bring the window forward or mark a retrieve complete. Drive lists reach the sorted
 * EcoSystem collection through actions posted to the UI dispatcher, with partition loading done on
 * tasks and finished back on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Collections;
using System.Runtime.Remoting.Lifetime;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using WDActivation;
using QuateLix.Activate;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Statistics;
using QuateLix.Utilities;
using WDBackupService;
using MIVIRIO;
using WDDM;
using WDDriveManager;
using WDUtilities;
using LormeVia;

namespace QuateLix
{
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// The PropertyChanged event handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Backup Preference Properties

        /// <summary>
        /// Filled by DynamicAppSettings.Deserialize during Initialize, after the exit monitor
        /// starts and before the main window is built; it is null until then.
        /// </summary>
        public DynamicAppSettings AppSettings { get; set; }

        #endregion

        #region Backup Properties

        /// <summary>
        /// Raises PropertyChanged for the given name. Some callers run on worker tasks, such as
        /// GetActivationInfo through the IsActivated and trial setters, so handlers can be invoked
        /// off the UI thread.
        /// </summary>
        internal void OnPropertyChanged(string name)
        {
            // Copied to a local first, so a handler removed on another thread between the null
            // test and the call can't leave a null delegate to invoke.
            var changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Set by asyncSwitchDropboxAccount once the stored account ID has been deleted.
        /// Auto-reset, so each Set releases a single waiter and then clears itself.
        /// </summary>
        public static AutoResetEvent DropboxAccountChange = new AutoResetEvent(false);

        /// <summary>
        /// asyncSwitchDropboxAccount blocks on this for up to five minutes after starting a switch;
        /// if nothing sets it in that time the switch carries on regardless.
        /// </summary>
        public static AutoResetEvent DropboxAccountChanged = new AutoResetEvent(false);

        /// <summary>
        /// Created signaled, so the first wait on it passes at once; set again each time the
        /// Dropbox account ID is removed from the registry.
        /// </summary>
        public static AutoResetEvent DropboxPartitionChanged = new AutoResetEvent(true);

        /// <summary>
        /// Baidu counterpart of DropboxAccountChange, set by asyncSwitchBaiduAccount after the
        /// stored ID is deleted.
        /// </summary>
        public static AutoResetEvent BaiduAccountChange = new AutoResetEvent(false);

        /// <summary>
        /// asyncSwitchBaiduAccount waits up to five minutes on this before re-enabling the window.
        /// </summary>
        public static AutoResetEvent BaiduAccountChanged = new AutoResetEvent(false);

        /// <summary>
        /// Created signaled like DropboxPartitionChanged; set whenever the Baidu account ID is
        /// deleted.
        /// </summary>
        public static AutoResetEvent BaiduPartitionChanged = new AutoResetEvent(true);

        /// <summary>
        /// Created signaled; NotifyDevice sets it for each drive letter flagged in a volume arrival
        /// or removal message.
        /// </summary>
        public static AutoResetEvent DASDevicesChanged = new AutoResetEvent(true);

        private string _retrieveLocation;
        /// <summary>
        /// Folder that retrieved content goes to, always ending in the platform separator. The
        /// setter persists it and passes it on to the rules engine, so every assignment has side
        /// effects even when the value is unchanged.
        /// </summary>
        public string RetrieveLocation
        {
            get
            {
                return _retrieveLocation;
            }

            set
            {
                // The value must not be null: it is stored first and EndsWith then throws, so
                // neither the setting nor the rules engine is updated.
                _retrieveLocation = value;
                // Normalises the path: C:\Users\me\Retrieved Contents becomes
                // C:\Users\me\Retrieved Contents\, while a path already ending in the separator is
                // kept as is.
                if (!_retrieveLocation.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    _retrieveLocation += System.IO.Path.DirectorySeparatorChar;
                }

                // IsRetrieveLocationChanged compares against this folder, so its binding is
                // refreshed along with the folder itself.
                OnPropertyChanged("RetrieveLocation");
                OnPropertyChanged("IsRetrieveLocationChanged");

                // Saved before the rules engine call, so the new folder stays stored even when
                // that call fails and is only logged.
                QuateLix.Properties.Settings.Default.DesiredRetrieveFolder = _retrieveLocation;
                QuateLix.Properties.Settings.Default.Save();
                try
                {
                    RulesEngineProxy proxy = new RulesEngineProxy();
                    proxy.SetRetrieveContentsFolder();
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.LogEvent(@"App.RetrieveLocation - " + ex.ToString());
                }
            }
        }

        private string _retrieveBrowseLocation;
        /// <summary>
        /// Folder the user is currently browsing to; while unset it follows RetrieveLocation.
        /// </summary>
        public string RetrieveBrowseLocation
        {
            get
            {
                // Null or empty falls back to the committed folder, so before any browse this
                // returns RetrieveLocation.
                return String.IsNullOrEmpty(_retrieveBrowseLocation) ? _retrieveLocation : _retrieveBrowseLocation;
            }

            set
            {
                // Compares with the effective value, ignoring case: assigning the same path in
                // other casing, or the committed folder while nothing is browsed, stores nothing
                // and raises no event.
                if (String.Compare(RetrieveBrowseLocation, value, true) != 0)
                {
                    _retrieveBrowseLocation = value;

                    OnPropertyChanged("RetrieveBrowseLocation");
                    OnPropertyChanged("IsRetrieveLocationChanged");
                }
            }
        }

        /// <summary>
        /// True when the browsed folder differs from the committed one. Trailing separators are
        /// trimmed from both and case is ignored, so D:\Out\ against d:\out gives false.
        /// RetrieveLocation must already be set, which SetDefaults does during Initialize.
        /// </summary>
        public bool IsRetrieveLocationChanged
        {
            get
            {
                string sourceFolder = RetrieveLocation.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar });
                return !(String.Compare(sourceFolder, RetrieveBrowseLocation.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar }), true) == 0);
            }
        }

        private string _selectedSourcePartition;
        public string SelectedSourcePartition
        {
            get
            {
                return _selectedSourcePartition;
            }

            set
            {
                // Raises only on a real change. IsDeviceSelectedForBackup reads this value but
                // isn't raised here; the one-second timer and the activation paths refresh it.
                if (_selectedSourcePartition != value)
                {
                    _selectedSourcePartition = value;
                    OnPropertyChanged("SelectedSourcePartition");
                }
            }
        }

        /// <summary>
        /// Whether a backup can start with the current selection. A pro destination passes only
        /// when IsLockedOut is false, and its MountPointRules aren't checked; any other destination
        /// needs non-empty MountPointRules. Example: not activated, trial started with 0 days left,
        /// so IsLockedOut is true and a pro destination gives false.
        /// </summary>
        public bool IsDeviceSelectedForBackup
        {
            get
            {
                bool isSelected = false;
                if (_selectedDestDrive != null)
                {
                    if (_selectedDestDrive.IsProFeature())
                    {
                        isSelected = !IsLockedOut;
                    }
                    else
                    {
                        isSelected = !string.IsNullOrEmpty(_selectedDestDrive.MountPointRules);
                    }
                }

                // A Dropbox source (its partition is App.DropboxPartition, "dropbox:<id>\dropbox\")
                // also needs pro access, even if the destination alone would qualify.
                if (isSelected && !string.IsNullOrEmpty(_selectedSourcePartition) && _selectedSourcePartition.StartsWith(@"dropbox:", StringComparison.OrdinalIgnoreCase))
                {
                    isSelected = !IsLockedOut;
                }

                return isSelected;
            }
        }

        /// <summary>
        /// Unlike IsDeviceSelectedForBackup, ignores activation and only asks for a destination
        /// with non-empty MountPointRules.
        /// </summary>
        public bool IsDeviceSelected
        {
            get
            {
                return ((_selectedDestDrive != null) && (!string.IsNullOrEmpty(_selectedDestDrive.MountPointRules)));
            }
        }

        private WdDrive _selectedDestDrive;
        public WdDrive SelectedDestDrive
        {
            get
            {
                return _selectedDestDrive;
            }
            set
            {
                // No equality test: every assignment raises all three names, since both selection
                // flags derive from this drive.
                _selectedDestDrive = value;
                OnPropertyChanged("SelectedDestDrive");
                OnPropertyChanged("IsDeviceSelected");
                OnPropertyChanged("IsDeviceSelectedForBackup");
            }
        }

        #endregion
        /// <summary>
        /// Named manual-reset event, created unsignaled when the class is first used. Because it
        /// has a name, a process that creates or opens the same name gets the same kernel object,
        /// so a signal from outside this process reaches OnMonitorExit and brings the window
        /// forward.
        /// </summary>
        internal static IntPtr hBringToFrontEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, "B02927DA.D440.4754.80BC.98EACB653C6A");

        /// <summary>
        /// Named manual-reset event created in RunBackgroundWorkder; when signaled, OnMonitorExit
        /// shuts the UI dispatcher down.
        /// </summary>
        public static IntPtr hExitEvent
        {
            get;
            private set;
        }

        /// <summary>
        /// Unnamed auto-reset event created in RunBackgroundWorkder; signaling it ends the monitor
        /// loop without shutting the dispatcher down.
        /// </summary>
        public static IntPtr hExitedEvent
        {
            get;
            private set;
        }

        /// <summary>
        /// Unnamed manual-reset event, created already signaled.
        /// </summary>
        public static IntPtr hNotSuspendedEvent = WinApi.CreateEvent(IntPtr.Zero, true, true, string.Empty);

        /// <summary>
        /// Unnamed auto-reset event; when signaled, the monitor thread records the retrieve as
        /// complete and posts FrontParlor.DriveUnplugged to the UI thread.
        /// </summary>
        public static IntPtr hRetrieveIncompleteEvent = WinApi.CreateEvent(IntPtr.Zero, false, false, string.Empty);

        /// <summary>
        /// Manual-reset gate for OnSetDestinationDrive, created open. WaitOne(0) only tests it
        /// without clearing it, and OnSetDestinationDrive resets it after choosing a drive, so
        /// automatic selection happens once until it is set again.
        /// </summary>
        public static ManualResetEvent AutoSelectDevice = new ManualResetEvent(true);

        /// <summary>
        /// Handles the close of the onboarding window that ShowUI wires it to. Shutdown was
        /// explicit while that window was open; switching back to OnMainWindowClose and then making
        /// FrontParlor the main window means closing FrontParlor ends the program.
        /// </summary>
        protected void MainWindow_Closed(object sender, EventArgs e)
        {
            App.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            App.Current.MainWindow = new FrontParlor();
            App.Current.MainWindow.Show();

            // Gives the tabbed window the same exit handling that the non-wizard path attaches in
            // ShowUI.
            App.Current.MainWindow.Closing += OnMainWindowClosing;
        }

        /// <summary>
        /// Kept in a field for the life of the app; its DoWork handler is OnMonitorExit.
        /// </summary>
        private BackgroundWorker _monitorExit = null;

        /// <summary>
        /// 0 unless OnSessionEnding sees a system shutdown and sets 1; OnMainWindowClosing saves
        /// RetrieveCompleted only while it is 0.
        /// </summary>
        public static int ExitCode
        {
            get;
            private set;
        }

        /// <summary>
        /// Logs an unhandled exception. If ExceptionObject isn't an Exception, ex is null and
        /// ToString throws, which the empty catch swallows, so nothing is logged.
        /// </summary>
        internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex =  e.ExceptionObject as Exception;
                ApplicationLog.Instance.LogEvent(@"App.OnUnhandledException - " + ex.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs as the main window closes. Setting hExitEvent wakes OnMonitorExit, which calls
        /// InvokeShutdown on the dispatcher.
        /// </summary>
        protected void OnMainWindowClosing(object sender, CancelEventArgs e)
        {
            WinApi.SetEvent(hExitEvent);

            // Skipped during a system shutdown, when OnSessionEnding has set ExitCode to 1.
            if (ExitCode == 0)
            {
                QuateLix.Properties.Settings.Default.RetrieveCompleted = true;
                QuateLix.Properties.Settings.Default.Save();
            }

            WinApi.SetEvent(hExitEvent);

            // GaugeStatistics tallies are stopped after the settings are saved.
            GaugeStatistics.StopTallies();
        }

        /// <summary>
        /// Body of the exit monitor, run on the BackgroundWorker's thread. It loops on a blocking
        /// wait over the four handles and acts on whichever is signaled; only the exited and exit
        /// handles end the loop.
        /// </summary>
        private void OnMonitorExit(object sender, DoWorkEventArgs e)
        {
            // Order matters: with waitAll false, WaitForMultipleObjects returns the index of the
            // lowest signaled handle, so if exited and exit are both set, index 0 wins and no
            // shutdown is invoked.
            IntPtr[] wait = new IntPtr[] { hExitedEvent, hExitEvent, hBringToFrontEvent, hRetrieveIncompleteEvent };

            bool exit = false;
            while (exit == false)
            {
                try
                {
                    // INFINITE: the thread blocks until one of the four handles is signaled.
                    switch (WinApi.WaitForMultipleObjects((uint)wait.Length, wait, false, WinApi.INFINITE))
                    {
                        // hExitedEvent: leave the loop without touching the dispatcher.
                        case 0:
                            exit = true;
                            break;
                        // hExitEvent: stop the UI dispatcher from this thread, which ends its
                        // message loop.
                        case 1:
                            QuateLix.App.Current.Dispatcher.InvokeShutdown();
                            exit = true;
                            break;
                        case 2:
                            // The event is manual-reset and stays signaled until reset; without
                            // this the next wait would return at once and post bring-to-front over
                            // and over.
                            WinApi.ResetEvent(hBringToFrontEvent);
                            // Window state may only be changed on the UI thread, so the delegate
                            // set in Initialize is posted there.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, _BringToFront);
                            break;
                        // hRetrieveIncompleteEvent is auto-reset, so no reset is needed before
                        // acting on it.
                        case 3:
                            QuateLix.Properties.Settings.Default.RetrieveCompleted = true;
                            QuateLix.Properties.Settings.Default.Save();
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background,FrontParlor.DriveUnplugged);
                            break;
                        // Any other return, such as a timeout or failure code, is ignored and the
                        // wait is repeated.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only written to the console, and the loop keeps waiting.
                    Console.WriteLine("Exception: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// The on bring to front.
        /// </summary>
        private static void OnBringToFront()
        {
            // The null checks cover a post that arrives during shutdown or before a main window
            // exists.
            if ((Application.Current != null) && (Application.Current.MainWindow != null))
            {
                // Restores a minimized window; setting Topmost true and then false lifts it above
                // other windows without leaving it pinned on top.
                Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
                Application.Current.MainWindow.Topmost = true;
                Application.Current.MainWindow.Topmost = false;
            }
        }

        /// <summary>
        /// The delegate bring to front.
        /// </summary>
        public delegate void DelegateBringToFront();
        /// <summary>
        /// The _bring to front.
        /// </summary>
        protected static DelegateBringToFront _BringToFront = null;

        /// <summary>
        /// The dot net version.
        /// </summary>
        /// <returns>The System.String.</returns>
        static private string DotNetVersion()
        {
            // Starts with the running CLR version; only under CLR 2 are service-pack and 3.0/3.5
            // details added from the registry, so under CLR 4 the result is this one line.
            var sb = new StringBuilder(
                String.Format(".NET Framework Version: {0}",
                    Environment.Version));

            if (2 == Environment.Version.Major)
            {
                try
                {
                    // The key name joins v2.0 with the runtime's build, so build 50727 gives
                    // NDP\v2.0.50727. A missing key makes GetValue throw on null, which the empty
                    // catch swallows.
                    using (var ndpCompatKey = Registry.LocalMachine.OpenSubKey(
                        String.Format(@"Software\Microsoft\NET Framework Setup\NDP\{0}.{1}",
                           "v2.0",
                            Environment.Version.Build), false))
                    {
                        // Convert.ToUInt32 of a missing value gives 0, so no SP text is appended.
                        var servicePack = Convert.ToUInt32(ndpCompatKey.GetValue("SP"));
                        if (servicePack > 0)
                        {
                            sb.Append(String.Format(@" SP {0}", servicePack));
                        }
                    }
                }
                catch
                {
                }
                // Each later framework is probed separately, so a failure on 3.0 is logged and 3.5
                // is still tried.
                foreach (string version in new string[] { "v3.0", "v3.5" })
                {
                    try
                    {
                        var ndpCompatKey = Registry.LocalMachine.OpenSubKey(
                            String.Format(@"Software\Microsoft\NET Framework Setup\NDP\{0}",
                                version), false);

                        using (ndpCompatKey)
                        {
                            // A missing key is skipped here rather than thrown, so machines
                            // without 3.0 or 3.5 log nothing extra.
                            if (ndpCompatKey != null)
                            {
                                sb.Append(String.Format(@", {0}", ndpCompatKey.GetValue(@"Version")));
                                uint servicePack = Convert.ToUInt32(ndpCompatKey.GetValue(@"SP"));
                                if (servicePack > 0)
                                {
                                    sb.Append(String.Format(@" SP {0}", servicePack));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.DotNetVersion - " + ex.ToString());
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The log app info.
        /// </summary>
        private static void LogAppInfo()
        {
            // Logs assembly, runtime and OS versions, then one line per well-known folder. Logging
            // failures in this first block are swallowed silently.
            try
            {
                ApplicationLog.Instance.LogEvent(String.Format(@"DALMEVIA SmartWare Version: {0}", Assembly.GetExecutingAssembly().GetName().Version));
                ApplicationLog.Instance.LogEvent(DotNetVersion());
                ApplicationLog.Instance.LogEvent(String.Format(@"OS Version: {0}", Environment.OSVersion));
            }
            catch
            {
            }

            // Each folder lookup is isolated: a failure is logged and the line is still written
            // with an empty path, and path is cleared before each lookup so a failure never
            // repeats the previous folder.
            string path = String.Empty;
            try
            {
                path = SpecialFolderPath.CurrentUser();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogAppInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Home folder: {0}", path));

            path = String.Empty;
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Application Data folder: {0}", path));

            path = String.Empty;
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Local Application Data folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.DocumentsAndSettings();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Documents and Settings folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.SystemRoot();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"System folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.ProgramFiles();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Apps folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.ProgramFilesx86();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Apps (x86) folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.PublicFolder();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Public folder: {0}", path));

            path = String.Empty;
            try
            {
                path = SpecialFolderPath.ProgramData();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"App Data folder: {0}", path));

            path = String.Empty;
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Internet Cache folder: {0}", path));

            path = String.Empty;
            try
            {
                path = System.IO.Path.GetTempPath();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.LogApplicationInfo - " + ex.ToString());
            }
            ApplicationLog.Instance.LogEvent(String.Format(@"Temp folder: {0}", path));

            path = String.Empty;
        }

        /// <summary>
        /// Logs exceptions thrown on the UI thread and marks them handled, so the dispatcher keeps
        /// running instead of the application terminating; a failure while logging is ignored.
        /// </summary>
        internal void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                ApplicationLog.Instance.LogEvent(@"App.OnDispatcherUnhandledException - " + e.Exception.ToString());
            }
            catch
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Set by GetActivationInfo once activation info has been read; while true, later calls to
        /// GetActivationInfo return at once.
        /// </summary>
        public bool IsSetUp
        {
            get
            {
                return _isSetUp;
            }
            set
            {
                _isSetUp = value;
            }
        }
        private bool _isSetUp = false;

        private WDBackupManager _backupManager;
        public WDBackupManager BackupManager
        {
            get
            {
                // Created on first use. A failure is logged and returns
                // null, and each later read tries again.
                if (_backupManager == null)
                {
                    try
                    {
                        _backupManager = new WDBackupManager();
                    }
                    catch (Exception ex)
                    {
                        _backupManager = null;
                        ApplicationLog.Instance.LogEvent(ex.ToString());
                    }
                }
                return _backupManager;
            }
        }

        private WDDriveManager.DriveManager _driveManager;
        /// <summary>
        /// Created on first use like BackupManager: a failed construction is logged, null is
        /// returned and the next read tries again. GetDASFreeUpgrade and GetNASFreeUpgrade
        /// dereference it inside try blocks, so a null here ends in an empty list.
        /// </summary>
        public WDDriveManager.DriveManager DriveManager
        {
            get
            {
                if (_driveManager == null)
                {
                    try
                    {
                        _driveManager = new WDDriveManager.DriveManager();
                    }
                    catch (Exception ex)
                    {
                        _driveManager = null;
                        ApplicationLog.Instance.LogEvent(ex.ToString());
                    }
                }
                return _driveManager;
            }
        }

        /// <summary>
        /// get the product name with suffix no matter the license is activated or not
        /// change product name when switch language
        /// </summary>
        public string ProductName
        {
            get
            {
                // The localized format string receives Title, so it switches between the pro and
                // basic names whenever IsActivated changes, which raises ProductName.
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_PRODUCTNAME"), Title);
            }
        }

        public string Title
        {
            get
            {
                // Chosen from IsActivated on each read; nothing is cached.
                if(IsActivated)
                {
                    return LocaleMgr.Instance.LookupString("ABOUT_LABEL_QUATELIXPRO");
                }
                else
                {
                    return LocaleMgr.Instance.LookupString("ABOUT_LABEL_QUATELIX");
                }
            }
        }

        /// <summary>
        /// Text for the notification area. The getter also sets the two visibility properties, so
        /// they are only current after this text has been read; the IsActivated, FreeTrialStarted
        /// and FreeTrialDaysLeft setters raise FreeTrialText, so bound readers call it again.
        /// </summary>
        public string FreeTrialText
        {
            get
            {
                if (IsActivated)
                {
                    this.InFreeTrialVisibility = this.NeedToActivateVisibility = Visibility.Collapsed;
                    return String.Empty;
                }
                else if (FreeTrialStarted && 0 < FreeTrialDaysLeft)
                {
                    // Trial running: with 3 days left the localized countdown is formatted with 3
                    // and only the trial indicator is visible. A started trial with 0 days falls
                    // to the upgrade branch.
                    this.NeedToActivateVisibility = Visibility.Collapsed;
                    this.InFreeTrialVisibility = Visibility.Visible;
                    return String.Format(LocaleMgr.Instance.LookupString("NOTIFICATION_AREA_FREE_TRIAL_lbl"),
                        FreeTrialDaysLeft);
                }
                else
                {
                    this.NeedToActivateVisibility = Visibility.Visible;
                    this.InFreeTrialVisibility = Visibility.Collapsed;
                    return LocaleMgr.Instance.LookupString("NOTIFICATION_AREA_UPGRADE_lbl");
                }
            }
        }

        /// <summary>
        /// Starts collapsed while NeedToActivateVisibility starts visible, so the upgrade prompt
        /// shows until activation info arrives.
        /// </summary>
        protected Visibility _inFreeTrialVisibility = Visibility.Collapsed;

        public Visibility InFreeTrialVisibility
        {
            get
            {
                return _inFreeTrialVisibility;
            }
            set
            {
                if (value != this._inFreeTrialVisibility)
                {
                    this._inFreeTrialVisibility = value;
                    this.OnPropertyChanged("InFreeTrialVisibility");
                }
            }
        }

        protected Visibility _needToActivateVisibility = Visibility.Visible;

        public Visibility NeedToActivateVisibility
        {
            get
            {
                return _needToActivateVisibility;
            }
            set
            {
                if (value != this._needToActivateVisibility)
                {
                    this._needToActivateVisibility = value;
                    this.OnPropertyChanged("NeedToActivateVisibility");
                }
            }
        }

        protected bool _isActivated = false;

        /// <summary>
        /// No equality test: each assignment raises the dependent Title, ProductName and
        /// FreeTrialText, which are computed on read.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                return _isActivated;
            }

            set
            {
                _isActivated = value;
                OnPropertyChanged("IsActivated");
                OnPropertyChanged("FreeTrialText");
                OnPropertyChanged("Title");
                OnPropertyChanged("ProductName");
            }
        }

        /// <summary>
        /// Placeholder until GetActivationInfo replaces it with the count from the backup manager.
        /// </summary>
        protected int _freeTrialDaysLeft = 30;

        public int FreeTrialDaysLeft
        {
            get
            {
                return _freeTrialDaysLeft;
            }
            set
            {
                _freeTrialDaysLeft = value;
                OnPropertyChanged("FreeTrialDaysLeft");
                OnPropertyChanged("FreeTrialText");
            }
        }

        protected bool _freeTrialStarted = false;

        public bool FreeTrialStarted
        {
            get
            {
                return _freeTrialStarted;
            }

            set
            {
                _freeTrialStarted = value;
                OnPropertyChanged("FreeTrialStarted");
                OnPropertyChanged("FreeTrialText");
            }
        }

        /// <summary>
        /// True when pro features are unavailable: never while activated, otherwise when the trial
        /// hasn't started or its days are exactly 0. Other checks here test 0 &lt;
        /// FreeTrialDaysLeft; both agree for any count that isn't negative.
        /// </summary>
        public bool IsLockedOut
        {
            get
            {
                if (IsActivated)
                {
                    return false;
                }

                return ((FreeTrialDaysLeft == 0) || !(FreeTrialStarted));
            }
        }

        /// <summary>
        /// Applies activation info in the same order as GetActivationInfo; its parameters match
        /// SetActivationInfoDelegate.
        /// </summary>
        public void OnSetActivationInfo(int freeDays, bool trialStarted, bool activated)
        {
            this.IsActivated = activated;
            this.FreeTrialStarted = trialStarted;
            this.FreeTrialDaysLeft = freeDays;
        }

        /// <summary>
        /// Shows the update window modally as MainWindow, then runs CheckForUpdate once the dialog
        /// has closed. Any failure, including App.Current not being an App, is only logged.
        /// </summary>
        public static void UpdateSoftware()
        {
            try
            {
                App app = App.Current as App;

                app.MainWindow = new WDUpdateUI.SoftwareUpdate();
                app.MainWindow.Title = LocaleMgr.Instance.LookupString(@"ABOUT_LABEL_QUATELIX");
                app.MainWindow.ShowDialog();
                WDUpdateUI.SoftwareUpdate.CheckForUpdate();
                app.MainWindow.Close();

            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Deactivates through the backup manager and maps the result code with DoActivationResult
        /// without a dialog of its own, which updates IsActivated and UpgradeResult. The message is
        /// then shown as a modal MainWindow with a taskbar entry, flagged as an error when the
        /// result isn't Success. A null BackupManager throws and is only logged.
        /// </summary>
        public static void DeactivatePro()
        {
            try
            {
                App app = App.Current as App;
                int resultCode = app.BackupManager.DeactivateSoftware();
                string resultMsg = DoActivationResult(resultCode, false);
                string title = LocaleMgr.Instance.LookupString("ACTIVATION_RESULT_TITLE");
                app.MainWindow = new QuateLix.Activate.ActivationMsgDlg(title, resultMsg, QuateLix.Activate.ActivationResult.Success != UpgradeResult);
                app.MainWindow.ShowInTaskbar = true;
                app.MainWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Blocks until activation info is read, or already set up, or five minutes pass. Each
        /// failed attempt, whether BackupManager is null or the call throws, sleeps 2 seconds,
        /// giving at most about 150 attempts. A timeout leaves IsSetUp false, so the next call
        /// tries for another five minutes. Initialize runs it on a task, so the property setters
        /// fire off the UI thread.
        /// </summary>
        public static void GetActivationInfo()
        {
            try
            {
                App app = App.Current as App;
                if (app.IsSetUp == true)
                {
                    return;
                }

                bool finished = false;
                DateTime initial = DateTime.Now;
                while (app.IsSetUp == false && finished == false && DateTime.Now - initial < TimeSpan.FromMinutes(5.0))
                {
                    try
                    {
                        if (app.BackupManager != null)
                        {
                            int freeDays;
                            bool trialStarted, activated;
                            app.BackupManager.GetActivationInfo(out freeDays, out trialStarted, out activated);
                            app.IsActivated = activated;
                            app.FreeTrialStarted = trialStarted;
                            app.FreeTrialDaysLeft = freeDays;
                            // Set before the loop condition is tested again, so this success both
                            // ends the loop and makes later calls return at once.
                            app.IsSetUp = true;
                            finished = true;
                            ApplicationLog.Instance.LogEvent(String.Format("QuateLix.App.GetActivationInfo() - activated = {0}, trial started = {1}, free days = {2}", activated.ToString(), trialStarted.ToString(), freeDays));
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(2000);
                            ApplicationLog.Instance.LogEvent("QuateLix.App.GetActivationInfo() - Could not create an instance of BackupManager");
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Threading.Thread.Sleep(2000);
                        ApplicationLog.Instance.LogEvent(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex.ToString());
            }
        }

        /// <summary>
        /// Loads the activation state from the backup service on a worker task (GetActivationInfo
        /// may block for minutes), then lets the tabs and the trial countdown see it.
        /// </summary>
        private void SetUpActivationInfo()
        {
            GetActivationInfo();
            // Both flags depend on IsLockedOut, which only now reflects the real activation state.
            this.OnPropertyChanged("IsDeviceSelectedForBackup");
            this.OnPropertyChanged("IsDeviceSelected");
            // Posted at ApplicationIdle because CheckFreeTrialCountdown may open a modal dialog,
            // which needs the UI thread; it runs once that thread has no higher-priority work.
            this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(CheckFreeTrialCountdown));
        }

        /// <summary>
        /// Opens the activation dialog near or at the end of a trial. It returns early when
        /// activated, when no trial has started, or with more than 5 days left. At 0 days the
        /// expired flag can suppress it, at 1 to 5 the countdown flag, so 3 days with the countdown
        /// flag false shows the dialog.
        /// </summary>
        public void CheckFreeTrialCountdown()
        {
            if ((IsActivated == true) || (FreeTrialStarted == false) || (FreeTrialDaysLeft > 5))
            {
                return;
            }

            if (FreeTrialDaysLeft == 0)
            {
                if (QuateLix.Properties.Settings.Default.DontShowFreeTrialExpired == true)
                {
                    return;
                }
            }
            else
            {
                if (QuateLix.Properties.Settings.Default.DontShowFreeTrialCountdown == true)
                {
                    return;
                }
            }

            ShowActivationDlg(QuateLix.Activate.ActivationOption.All);
        }

        /// <summary>
        /// Maps the code and always shows the result message.
        /// </summary>
        public static void DoActivationResult(int resultCode)
        {
            DoActivationResult(resultCode, true);
        }

        public static string DoActivationResult(int resultCode, bool showMsg)
        {
            // Each code has its own message key, so 7 looks up ACTIVATION_RESULT_MSG_7, using
            // SmartWareLocaleMgr rather than LocaleMgr.
            string key = "ACTIVATION_RESULT_MSG_" + resultCode.ToString();
           
            string msg = SmartWareLocaleMgr.Instance.LookupString(key);
            
            // App.Current must be an App, or the property assignments below throw.
            App app = App.Current as App;
            ActivationResultCode activationResult = ActivationCodes.GetActivationResultCode(resultCode.ToString());
            // Three outcomes: codes in the first group count as activated and succeed, the two
            // deactivation codes clear activation and succeed, and every other code clears
            // activation and fails. A failure clears IsActivated even if it was set before.
            switch (activationResult)
            {
                case ActivationResultCode.Activated:
                case ActivationResultCode.StillActivated:
                case ActivationResultCode.StillStillActivated:
                case ActivationResultCode.AlreadyActivated:
                case ActivationResultCode.FreeDaysLeft:
                case ActivationResultCode.FreeProFeatures:
                case ActivationResultCode.LicenseActivated:
                case ActivationResultCode.LicenseStillActivated:
                case ActivationResultCode.LicenseAlreadyActivated:
                case ActivationResultCode.LicenseFreeUpgrade:
                    app.IsActivated = true;
                    UpgradeResult = QuateLix.Activate.ActivationResult.Success;
                    break;
                case ActivationResultCode.DeactivateSuccessful:
                case ActivationResultCode.DeactivateNotActivated:
                    app.IsActivated = false;
                    UpgradeResult = QuateLix.Activate.ActivationResult.Success;
                    break;
                default:
                    app.IsActivated = false;
                    UpgradeResult = QuateLix.Activate.ActivationResult.Fail;
                    break;
            }

            // The dialog is flagged as an error whenever the mapped result isn't Success.
            if (showMsg == true)
            {
                ShowActivationMessage(msg, (QuateLix.Activate.ActivationResult.Success != UpgradeResult));
            }

            return msg;
        }

        public static void ShowActivationMessage(string msg, bool isError = false)
        {
            String title = LocaleMgr.Instance.LookupString("ACTIVATION_RESULT_TITLE");
            ShowActivationMessage(title, msg, isError);
        }

        public static void ShowActivationMessage(string title, string msg, bool isError = false)
        {
            // Owned by the main window and shown modally, so the caller blocks until it closes.
            Window dlg = new QuateLix.Activate.ActivationMsgDlg(title, msg, isError);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
        }

        /// <summary>
        /// The activation result.
        /// </summary>
        public static ActivationResult UpgradeResult = ActivationResult.Cancel;
        /// <summary>
        /// The activation dlg.
        /// </summary>
        public static ActivationDlg ActivationDlg = null;

        public static void ShowActivationDlg(QuateLix.Activate.ActivationOption option)
        {
            // The static field holds the open dialog so OnActivate can focus it instead of opening
            // a second one; it is cleared once the modal dialog returns.
            ActivationDlg = new ActivationDlg(option);
            ActivationDlg.Owner = Application.Current.MainWindow;
            ActivationDlg.ShowDialog();
            // Marks the free-upgrade list stale after every dialog, so the next OnActivate
            // rebuilds it.
            ReFreshFreeUpgradeInfo = true;
            // UpgradeResult is set by DoActivationResult during the dialog and reset to Cancel by
            // OnActivate; only a success makes the drives refresh their pro badges.
            if (UpgradeResult == ActivationResult.Success)
            {
                // Locked because the collection is also changed by actions posted to the
                // dispatcher and by tasks.
                lock (EcoSystem)
                {
                    foreach (var item in EcoSystem)
                    {
                        try
                        {
                            if (item.Drive != null)
                            {
                                item.Drive.OnPropertyChanged("IsProFeature");
                                item.Drive.OnPropertyChanged("ProFeatureBadge");
                                item.Drive.OnPropertyChanged("ProFeatureBadgeToolTip");
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.ShowActivationDlg - " + ex.ToString());
                        }
                    }
                }
            }

            App app = App.Current as App;
            // Raised after every dialog, whatever its result, since IsLockedOut may have changed.
            app.OnPropertyChanged("IsDeviceSelected");
            app.OnPropertyChanged("IsDeviceSelectedForBackup");

            ActivationDlg = null;
        }

        /// <summary>
        /// Entry point for the activate command. Opens the dialog only when none is open; otherwise
        /// it focuses the existing one.
        /// </summary>
        public static void OnActivate(object sender, RoutedEventArgs e)
        {
            if (ActivationDlg == null)
            {
                // Reset so a stale success from an earlier dialog can't be read after this one
                // closes.
                UpgradeResult = ActivationResult.Cancel;
                if (ReFreshFreeUpgradeInfo == true)
                {
                    App app = App.Current as App;
                    app.GetFreeUpgradeEcoSystem();
                }

                // LicenseFreeUpgrade when any attached drive qualifies; otherwise the value 0 is
                // passed.
                QuateLix.Activate.ActivationOption option = (FreeUpgradeEcoSystem.Count > 0 ? QuateLix.Activate.ActivationOption.LicenseFreeUpgrade : 0);
                ShowActivationDlg(option);
            }
            else
            {
                ActivationDlg.BringIntoView();
                ActivationDlg.Focus();
            }
        }

        /// <summary>
        /// Rebuilds FreeUpgradeEcoSystem from the qualifying drives with gauges hidden, waiting for
        /// each queued add, so on return it holds a stack per qualifying drive while partitions
        /// still load afterwards on tasks. The collection must already exist, which SetDefaults
        /// ensures.
        /// </summary>
        public SortableObservableCollection<DiskGaugeStack> GetFreeUpgradeEcoSystem()
        {
            FreeUpgradeEcoSystem.Clear();
            // GetFreeUpgradeDrives clears the collection again; the list it returns has DAS drives
            // first in sorted order, then NAS drives as enumerated.
            List<WdDrive> driveSet = this.GetFreeUpgradeDrives();
            AddDevices(this.Dispatcher, FreeUpgradeEcoSystem, @"FreeUpgradeEcoSystem", driveSet, true, true);
            return FreeUpgradeEcoSystem;
        }

        public List<WdDrive> GetFreeUpgradeDrives()
        {
            FreeUpgradeEcoSystem.Clear();
            List<WdDrive> driveSet = this.GetDASFreeUpgrade();
            driveSet.AddRange(this.GetNASFreeUpgrade());
            return driveSet;
        }

        /// <summary>
        /// Qualifying direct-attached drives: eligible for a free upgrade and with at least one
        /// remaining license on the device. The list is kept sorted by WdDrive's default ordering,
        /// and entries that compare equal are added once. A drive that throws is logged and
        /// skipped; a null DriveManager throws into the outer catch and gives an empty list.
        /// </summary>
        public List<WdDrive> GetDASFreeUpgrade()
        {
            List<WdDrive> driveSet = new List<WdDrive>();

            try
            {

                IApolloDrives driveEnumerator = this.DriveManager.Drives;
                if (driveEnumerator != null)
                {
                    if (driveEnumerator.Count > 0)
                    {
                        foreach (IApolloDrive item in driveEnumerator)
                        {
                            try
                            {
                              
                                WdDrive drive = new DASDevice(item as ApolloDrive);
                                // Eligibility is asked first; remaining licenses are only queried
                                // for eligible drives.
                                if (drive.EligibleForFreeUpgrade())
                                {
                                    DASDevice dasDevice = drive as DASDevice;
                                    //send command to device to get related info before add it to the collection
                                    dasDevice.RemainingLicenses = drive.GetRemainingLicenses();
                                    if (dasDevice.RemainingLicenses > 0)
                                    {
                                        // When missing, BinarySearch returns the bitwise
                                        // complement of the insertion point, so -3 means insert at
                                        // 2 and ~position keeps the list sorted.
                                        int position = driveSet.BinarySearch(drive);
                                        if (position < 0)
                                        {
                                            driveSet.Insert(~position, drive);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.Instance.LogEvent(@"App.GetDASFreeUpgrade - " + ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.GetDASFreeUpgrade - " + ex.ToString());
            }

            return driveSet;
        }

        /// <summary>
        /// Same checks as GetDASFreeUpgrade for NAS drives, but entries are appended in enumeration
        /// order without sorting or a duplicate check.
        /// </summary>
        public List<WdDrive> GetNASFreeUpgrade()
        {
            List<WdDrive> driveSet = new List<WdDrive>();

            try
            {
               
                INASDrives driveEnumerator = this.DriveManager.NASDrives;
                if (driveEnumerator != null)
                {
                    if (driveEnumerator.Count > 0)
                    {
                        foreach (INASDrive item in driveEnumerator)
                        {
                            try
                            {
                                WdDrive drive = new NASDevice(item as NASDrive);
                                if (drive.EligibleForFreeUpgrade())
                                {
                                    NASDevice nasDevice = drive as NASDevice;
                                    nasDevice.RemainingLicenses = drive.GetRemainingLicenses();
                                    if (nasDevice.RemainingLicenses > 0)
                                    {
                                        driveSet.Add(drive);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.Instance.LogEvent(@"App.GetNASFreeUpgrade - " + ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.GetNASFreeUpgrade - " + ex.ToString());
            }

            return driveSet;
        }

        /// <summary>
        /// Returns false without UI when pro features are available, that is, when activated or in
        /// a trial with days left. Otherwise it rebuilds the free-upgrade list, clears the refresh
        /// flag so OnActivate doesn't rebuild it again, opens the dialog and returns true. Example:
        /// a started trial with 0 days left gives true.
        /// </summary>
        public static bool CheckIfShowActivation()
        {
            App app = App.Current as App;
            if ((app.IsActivated || (app.FreeTrialStarted && 0 < app.FreeTrialDaysLeft)))
            {
                return false;
            }
            else
            {
                app.GetFreeUpgradeEcoSystem();
                ReFreshFreeUpgradeInfo = false;
                App.OnActivate(Application.Current.MainWindow, null);
            }

            return true;
        }

        /// <summary>
        /// Checks a drive before use. A pro drive stops here when the activation dialog was needed
        /// and didn't succeed. A locked drive goes through DeviceAuthenticate with the callback; an
        /// unlocked one gets the callback at once. The cloud credential checks run after the
        /// callback has been invoked or handed on, so a false result doesn't undo it.
        /// </summary>
        public static bool CheckActivationAuthentication(WdDrive drive, DeviceAuthenticatedDelegate onAuthenticated)
        {
            // Check the activation first, if not activation, return.
            if (drive.IsProFeature())
            {
                bool bRet = CheckIfShowActivation();
                if (bRet && UpgradeResult != ActivationResult.Success)
                {
                    return false;
                }
            }

            if (drive.IsDriveLocked)
            {
                // Requires a main window; it serves as the dispatcher, owner and parent for the
                // unlock prompt.
                drive.DeviceAuthenticate(Application.Current.MainWindow.Dispatcher, Application.Current.MainWindow, Application.Current.MainWindow, onAuthenticated);
            }
            else
            {
                onAuthenticated(drive);
            }

            // CloudSourceDevice is tested before CloudDeviceBase, so the else branch only sees the
            // other cloud types.
            if (drive is CloudSourceDevice)
            {
                CloudSourceDevice cloud = drive as CloudSourceDevice;
                if (!cloud.HasValidCredentials)
                {
                    return false;
                }
            }
            //the following else-if is for the two cloud devices that introduced on My Devices page-SelectedDestDrive
            //like Dropbox sub folder and Baidu sub folder
            else if (drive is CloudDeviceBase)
            {
                CloudDeviceBase baseCloud = drive as CloudDeviceBase;
                if (!baseCloud.HasValidCredentials)
                {
                    return false;
                }
            }
            return true;
        }

        public static void DoDeviceAuthenticated(WdDrive drive)
        {
            DoDeviceAuthenticated(EcoSystem, drive);
        }
        /// <summary>
        /// Runs after a drive is authenticated. The drive passed in is swapped for the matching
        /// instance in the collection, so the selection and FAT32 checks use the object the
        /// collection holds. The finally block re-queries commands and refreshes the selection
        /// properties even if this fails.
        /// </summary>
        public static void DoDeviceAuthenticated(SortableObservableCollection<DiskGaugeStack> ecoSystem, WdDrive drive)
        {
            try
            {
                lock (ecoSystem)
                {
                    foreach (var item in ecoSystem)
                    {
                        try
                        {
                            WdDrive x = item.Drive;
                            // The match key is IsNAS as 0 or 1, DriveType as its number, then
                            // DeviceUniqueId, so a non-NAS drive of type 2 with id AB12 gives
                            // 02AB12.
                            string xComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(drive.IsNAS), Convert.ToInt32(drive.DriveType), drive.DeviceUniqueId);
                            string yComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(x.IsNAS), Convert.ToInt32(x.DriveType), x.DeviceUniqueId);
                            if (xComparator.CompareTo(yComparator) == 0)
                            {
                                // Confirms the stack is found under ecoComparer's ordering before
                                // its drive is adopted.
                                int position = ecoSystem.BinarySearch(item, ecoComparer);
                                if (position >= 0)
                                {
                                    drive = x;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.DoDeviceAuthenticated - " + ex.ToString());
                        }
                    }
                }

                // Only a selected drive gets the FAT32 warning, which is skipped while it is still
                // locked, and is recorded as the last selected drive in the statistics.
                if (drive.IsSelected)
                {
                    if (!drive.IsDriveLocked)
                    {
                        WarnIfFAT32(drive);
                    }

                    // Keyed by serial number, or by the unique ID when the serial is empty.
                    string serialNumber = App.GetSerialNumber(drive);
                    GaugeStatistics.SetLastSelectedDrive(serialNumber);
                }
            }
            finally
            {
                // Asks WPF to re-evaluate CanExecute on commands, since selection and lock state
                // may now differ.
                CommandManager.InvalidateRequerySuggested();

                App app = App.Current as App;
                if (app != null)
                {
                    app.OnPropertyChanged("SelectedDestDrive");
                    app.OnPropertyChanged("IsDeviceSelected");
                    app.OnPropertyChanged("IsDeviceSelectedForBackup");
                }
            }
        }

        /// <summary>
        /// Pseudo partition for the Dropbox source. The account ID is read from a per-user registry
        /// key and created with a new GUID when missing, so the volume stays stable until
        /// SwitchDropboxAccount deletes the ID and the next read stores a fresh one.
        /// </summary>
        public static PartitionInfo DropboxPartition
        {
            get
            {
                // Locks on typeof(App), shared with BaiduPartition, so two threads can't both see
                // an empty ID and store different GUIDs.
                lock (typeof(App))
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(
                        @"Software\ObsaVio\DALMEVIA SmartWare\Dropbox"))
                    {
                        // A GUID is generated on every read but used only when no ID is stored
                        // yet.
                        Guid id = Guid.NewGuid();
                        string uid = Convert.ToString(key.GetValue("ID", String.Empty,
                            RegistryValueOptions.None));

                        if (String.IsNullOrEmpty(uid))
                        {
                            // The D format is 32 hex digits in hyphenated groups, so the volume
                            // reads like dropbox:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx\dropbox\.
                            uid = id.ToString("D");
                            key.SetValue("ID", uid, RegistryValueKind.String);
                        }

                        return new PartitionInfo
                        {
                            Name = LocaleMgr.Instance.LookupString("DROPBOX_lbl"),
                            Label = LocaleMgr.Instance.LookupString("DROPBOX_lbl"),
                            Volume = String.Format("dropbox:{0}\\dropbox\\", uid)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Same read-or-create scheme as DropboxPartition under its own key, giving a volume of the
        /// form baidu:&lt;id&gt;\ with no trailing folder.
        /// </summary>
        public static PartitionInfo BaiduPartition
        {
            get
            {
                lock (typeof(App))
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(
                        @"Software\ObsaVio\DALMEVIA SmartWare\Baidu"))
                    {
                        Guid id = Guid.NewGuid();
                        string uid = Convert.ToString(key.GetValue("ID", String.Empty,
                            RegistryValueOptions.None));

                        if (String.IsNullOrEmpty(uid))
                        {
                            uid = id.ToString("D");
                            key.SetValue("ID", uid, RegistryValueKind.String);
                        }

                        return new PartitionInfo
                        {
                            Name = LocaleMgr.Instance.LookupString("BAIDU_lbl"),
                            Label = LocaleMgr.Instance.LookupString("BAIDU_lbl"),
                            Volume = String.Format("baidu:{0}\\", uid)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Switches without a completion callback.
        /// </summary>
        public static void SwitchDropboxAccount()
        {
            SwitchDropboxAccount(null);
        }

        /// <summary>
        /// Reads App.MainWindow, which must happen on the UI thread, then runs the switch on a task
        /// and returns before the switch is done.
        /// </summary>
        public static void SwitchDropboxAccount(QuateLix.Settings.Software.DropboxAuthenticatedDelegate onAuthenticated)
        {
            App app = App.Current as App;
            Window window = app.MainWindow;
            Task.Factory.StartNew(() => app.asyncSwitchDropboxAccount(window.Dispatcher, window, CloudDrive, null, onAuthenticated));
        }

        /// <summary>
        /// The switch itself, run on a task. It locks the window, removes the rules of the current
        /// account's partition, forgets the stored ID, signals the change, deletes cached Dropbox
        /// files and waits up to five minutes for DropboxAccountChanged. The finally block
        /// re-enables the window and invokes the callback on this task thread, not the UI thread.
        /// </summary>
        private Action<Dispatcher, Window, WdDrive, WdDrive, QuateLix.Settings.Software.DropboxAuthenticatedDelegate>
                        asyncSwitchDropboxAccount = (dispatcher, window, cloud, dropbox, onAuthenticated) =>
        {
            try
            {
                // Invoke is synchronous, so the window is disabled before any work starts.
                dispatcher.Invoke(new Action<Window>(x =>
                {
                    x.Cursor = Cursors.Wait;
                    ((UIElement)x.Content).IsEnabled = false;
                }), window);

                RulesEngineProxy proxy = new RulesEngineProxy();
                // Must come before the ID is deleted: DropboxPartition reads the stored ID, and
                // after DeleteValue the next read stores a new one, so only here does this call
                // still use the current account's partition.
                proxy.DeleteRules(DropboxPartition.URI);

                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\ObsaVio\DALMEVIA SmartWare\Dropbox"))
                {
                    // false: a missing value doesn't throw.
                    key.DeleteValue("ID", false);
                    DropboxPartitionChanged.Set();
                }

                DropboxAccountChange.Set();

                // Cached files named dropbox.* in ConfigPath are deleted one by one; a file that
                // can't be deleted is logged and the rest are still tried.
                foreach (IFileSystemInfo info in MIVIRIO.Directory.Files(ConfigPath, @"dropbox.*"))
                {
                    var fileInfo = (MIVIRIO.FileInfo)info;
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.asyncSwitchDropboxAccount - " + ex.ToString());
                    }
                }

                // The wait's result is ignored: after five minutes the switch finishes as if the
                // change had arrived.
                DropboxAccountChanged.WaitOne(new TimeSpan(0, 5, 0));
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex);
            }
            finally
            {
                dispatcher.Invoke(new Action<Window>(x =>
                {
                    x.Cursor = null;
                    ((UIElement)x.Content).IsEnabled = true;
                }), window);

                if (onAuthenticated != null)
                {
                    onAuthenticated();
                }
            }
        };

        /// <summary>
        /// Same as SwitchDropboxAccount for the Baidu account, with the callback optional.
        /// </summary>
        public static void SwitchBaiduAccount(QuateLix.Settings.Software.BaiduAuthenticatedDelegate onAuthenticated = null)
        {
            App app = App.Current as App;
            Window window = app.MainWindow;
            Task.Factory.StartNew(() => app.asyncSwitchBaiduAccount(window.Dispatcher, window, CloudDrive, null, onAuthenticated));
        }

        /// <summary>
        /// Mirror of asyncSwitchDropboxAccount using the Baidu key, events and baidu.* files; the
        /// callback also runs on the task thread.
        /// </summary>
        private Action<Dispatcher, Window, WdDrive, WdDrive, QuateLix.Settings.Software.BaiduAuthenticatedDelegate>
                        asyncSwitchBaiduAccount = (dispatcher, window, cloud, baidu, onAuthenticated) =>
        {
            try
            {
                dispatcher.Invoke(new Action<Window>(x =>
                {
                    x.Cursor = Cursors.Wait;
                    ((UIElement)x.Content).IsEnabled = false;
                }), window);

                RulesEngineProxy proxy = new RulesEngineProxy();
                // Uses the partition of the current ID, read before that ID is deleted just below.
                proxy.DeleteRules(BaiduPartition.URI);

                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\ObsaVio\DALMEVIA SmartWare\Baidu"))
                {
                    key.DeleteValue("ID", false);
                    BaiduPartitionChanged.Set();
                }

                BaiduAccountChange.Set();

                foreach (IFileSystemInfo info in MIVIRIO.Directory.Files(ConfigPath, @"baidu.*"))
                {
                    var fileInfo = (MIVIRIO.FileInfo)info;
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.asyncSwitchBaiduAccount - " + ex.ToString());
                    }
                }

                TimeSpan wait = TimeSpan.FromMinutes(5.0);
                BaiduAccountChanged.WaitOne(wait);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex);
            }
            finally
            {
                dispatcher.Invoke(new Action<Window>(x =>
                {
                    x.Cursor = null;
                    ((UIElement)x.Content).IsEnabled = true;
                }), window);
                if (onAuthenticated != null)
                {
                    onAuthenticated();
                }
            }
        };

        /// <summary>
        /// Switches the cloud account.
        /// </summary>
        /// <param name="friendlyName">Name of the friendly.</param>
        /// <param name="titleLocaleId">The title locale id.</param>
        /// <param name="infoLocaleId">The info locale id.</param>
        /// <returns></returns>
        public static bool? SwitchCloudAccount(string friendlyName, string titleLocaleId, string infoLocaleId)
        {

            // Returns true without a dialog when friendlyName is null or empty or the user has
            // turned the warning off; otherwise it returns the dialog's result, which is true,
            // false or null.
            bool? result = true;

            if (!String.IsNullOrEmpty(friendlyName))
            {
                if (!QuateLix.Properties.Settings.Default.DontWarnWhenSwitchingAccounts)
                {

                    QuateLix.Home.WarningDlg dlg = new QuateLix.Home.WarningDlg();
                    dlg.Owner = Application.Current.MainWindow;

                    // No help topic for this warning: Tag is emptied and the help element hidden,
                    // while Cancel is shown.
                    dlg.PART_Help.Tag = string.Empty;
                    dlg.PART_Help.Visibility = Visibility.Hidden;

                    // IsChecked binds two-way by default, so ticking the box writes
                    // DontWarnWhenSwitchingAccounts into the settings object; nothing here saves
                    // the settings.
                    Binding bindCheckBox = new Binding();
                    bindCheckBox.Source = QuateLix.Properties.Settings.Default;
                    bindCheckBox.Path = new PropertyPath("DontWarnWhenSwitchingAccounts");

                    dlg.PART_DontShow.SetBinding(CheckBox.IsCheckedProperty, bindCheckBox);

                    dlg.PART_Title.Text = LocaleMgr.Instance.LookupString(titleLocaleId);
                    dlg.PART_Info.Text = LocaleMgr.Instance.LookupString(infoLocaleId);
                    dlg.PART_Cancel.Visibility = Visibility.Visible;

                    result = dlg.ShowDialog();
                }
            }

            return result;
        }

        /// <summary>
        /// Warns about an unsupported file system on a direct-attached drive, judged by
        /// VolumeInfo.IsSupportedFileSystem on MountPointWin32. NAS drives and a suppressed warning
        /// skip the check entirely.
        /// </summary>
        public static void WarnIfFAT32(WdDrive drive)
        {
            if (!drive.IsNAS && (QuateLix.Properties.Settings.Default.DontShowFAT32WarningDialog == false))
            {
                if (VolumeInfo.IsSupportedFileSystem(drive.MountPointWin32) == false)
                {
                    QuateLix.Home.WarningDlg dlg = new QuateLix.Home.WarningDlg();
                    dlg.Owner = Application.Current.MainWindow;

                    // Tag carries a locale key for the help link, unlike SwitchCloudAccount, which
                    // empties it.
                    dlg.PART_Help.Tag = @"BACKUP_FAT32INFO_URL_BCKP5";

                    // Same two-way binding as in SwitchCloudAccount, here to
                    // DontShowFAT32WarningDialog.
                    Binding bindCheckBox = new Binding();
                    bindCheckBox.Source = QuateLix.Properties.Settings.Default;
                    bindCheckBox.Path = new PropertyPath("DontShowFAT32WarningDialog");
                    dlg.PART_DontShow.SetBinding(CheckBox.IsCheckedProperty, bindCheckBox);

                    dlg.PART_Title.Text = LocaleMgr.Instance.LookupString("GENERIC_LABEL_FAT32LIMITATIONS_TITLE");
                    dlg.PART_Info.Text = LocaleMgr.Instance.LookupString("GENERIC_LABEL_FAT32LIMITATIONS_TEXT");

                    dlg.ShowDialog();
                }
            }
        }

        /// <summary>
        /// The re fresh free upgrade info.
        /// </summary>
        public static bool ReFreshFreeUpgradeInfo = true;

        /// <summary>
        /// Created and started by SetTimer during Initialize.
        /// </summary>
        private DispatcherTimer _timer { get; set; }
        /// <summary>
        /// Runs on the dispatcher thread; re-raises the selection flags once a second so they
        /// follow state that doesn't notify them, such as SelectedSourcePartition or IsLockedOut.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            this.OnPropertyChanged("IsDeviceSelectedForBackup");
            this.OnPropertyChanged("IsDeviceSelected");
        }        
        private void SetTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Tick += OnTick;
            _timer.Interval = new TimeSpan(0, 0, 1); // 1 second
            _timer.Start();
        }

        /// <summary>
        /// Startup sequence, in order: task exception handler, refresh timer, defaults and
        /// collections, environment log, exit monitor, settings, main window, process priority,
        /// then activation info on a task. The order matters: EcoSystem must exist before devices
        /// are added, and _BringToFront must be set before the monitor thread may post it.
        /// </summary>
        internal void Initialize()
        {
            //
            // Handle any unobserved Task exception.
            //
            TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
                                                     {
                                                         // Marks faulted tasks nobody waited on as observed,
                                                         // so they aren't escalated when the task is
                                                         // finalized; each inner exception is logged and
                                                         // reported as handled by returning true.
                                                         eventArgs.SetObserved();
                                                         eventArgs.Exception.Handle(ex =>
                                                         {
                                                             ApplicationLog.Instance.LogEvent(ex);
                                                             Console.WriteLine("UnobservedTaskException : {0}", ex.Message);
                                                             Console.WriteLine(ex.ToString());
                                                             return true;
                                                         });
                                                     };
            SetTimer();
            SetDefaults();
            LogAppInfo();

            // Assigned before RunBackgroundWorkder, so the monitor never posts a null delegate.
            _BringToFront = new DelegateBringToFront(App.OnBringToFront);
            RunBackgroundWorkder();

            // Deserialized before ShowUI creates the main window.
            AppSettings = DynamicAppSettings.Deserialize();

            ShowUI();
            SetProcess();

            // Last, because GetActivationInfo may block for up to five minutes; PreferFairness
            // asks the scheduler to run it roughly in the order queued.
            Task.Factory.StartNew(() => { SetUpActivationInfo(); }, TaskCreationOptions.PreferFairness);
        }

        /// <summary>
        /// Creates the source devices, the two device collections and the default retrieve folder.
        /// </summary>
        private void SetDefaults()
        {
            HardDrive = new LocalSourceDevice();
            CloudDrive = new CloudSourceDevice();
            // Loads the cloud drive's partitions with the UI dispatcher.
            CloudDrive.DevicePartitions(this.Dispatcher);
            SelectedSourceDrive = HardDrive;

            // init SortableObservableCollection<T> here, rather than when it is used;
            EcoSystem = new SortableObservableCollection<DiskGaugeStack>();
            FreeUpgradeEcoSystem = new SortableObservableCollection<DiskGaugeStack>();

            // Infinity means no saved position; OnDisplayInfoWindow keeps the window's default
            // placement until a position is stored.
            InfoWndLeft = Double.PositiveInfinity;
            InfoWndTop = Double.PositiveInfinity;

            // First run: defaults to Retrieved Contents under the user's documents folder, saved
            // once.
            if (String.IsNullOrEmpty(QuateLix.Properties.Settings.Default.DesiredRetrieveFolder))
            {
                QuateLix.Properties.Settings.Default.DesiredRetrieveFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Retrieved Contents");
                QuateLix.Properties.Settings.Default.Save();
            }
            // Goes through the setter, so the path gains a trailing separator, is saved again and
            // the rules engine is told.
            this.RetrieveLocation = QuateLix.Properties.Settings.Default.DesiredRetrieveFolder;
        }
        /// <summary>
        /// Creates the exit events and starts the monitor thread. The worker starts only when the
        /// exit event was created; without it none of the four events is watched.
        /// </summary>
        private void RunBackgroundWorkder()
        {
            // CreateEvent with an existing name returns the existing event, which may already be
            // signaled; the reset below clears a stale signal so the monitor doesn't shut down at
            // once.
            hExitEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, "A5918B39.7B97.49e3.9E30.A6A8332303CD");
            hExitedEvent = WinApi.CreateEvent(IntPtr.Zero, false, false, string.Empty);

            if (IntPtr.Zero != hExitEvent)
            {
                WinApi.ResetEvent(hExitEvent);

                _monitorExit = new BackgroundWorker();
                _monitorExit.DoWork += OnMonitorExit;
                _monitorExit.RunWorkerAsync();
            }
        }

        private void ShowUI()
        {
            // Wizard mode when onboard has any non-empty value or FORM is WIZARD in any case; FORM
            // defaults to TABBED.
            string onboard = CommandLineArgumentsMgr.Lookup("onboard");
            string form = CommandLineArgumentsMgr.Lookup("FORM", "TABBED");
            if (!String.IsNullOrEmpty(onboard) || form.Equals("WIZARD", StringComparison.OrdinalIgnoreCase))
            {
                this.MainWindow = new OnBording();
                // Closing the wizard (Finished's button) opens FrontParlor, which then gets the
                // exit handler. Until then closing the last window must not end the program.
                this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                this.MainWindow.Closed += new EventHandler(MainWindow_Closed);
            }
            else
            {
                this.MainWindow = new FrontParlor();
                // Closing the main window signals the exit event.
                this.MainWindow.Closing += new CancelEventHandler(OnMainWindowClosing);
            }
            try
            {
                // Applies the locale's font; a failure leaves the default font.
                this.MainWindow.FontFamily = LocaleMgr.Instance.Font;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hooks session ending, lowers the process priority and trims the working set.
        /// </summary>
        private void SetProcess()
        {
            App.Current.SessionEnding += new SessionEndingCancelEventHandler(App.OnSessionEnding);

            // 0x00000040 => IDLE_PRIORITY_CLASS
            WinApi.SetPriorityClass(WinApi.GetCurrentProcess(), 0x00000040);

            // The privilege is enabled before WorkingSet.Collect runs.
            WorkingSet.SetPriv(@"SeIncreaseQuotaPrivilege");
            WorkingSet.Collect();
        }

        /// <summary>
        /// Never cancels the session end. Logoff saves RetrieveCompleted at once; Shutdown only
        /// sets ExitCode to 1, which makes OnMainWindowClosing skip the save. Other reasons do
        /// nothing.
        /// </summary>
        private static void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            switch (e.ReasonSessionEnding)
            {
                case ReasonSessionEnding.Logoff:
                    QuateLix.Properties.Settings.Default.RetrieveCompleted = true;
                    QuateLix.Properties.Settings.Default.Save();
                    break;
                case ReasonSessionEnding.Shutdown:
                    ExitCode = 1;
                    break;
            }

            return;

        }



        /// <summary>
        /// Remembers the closed window's position for the next open and drops the reference, so the
        /// next help request creates a new window.
        /// </summary>
        private static void OnInfoWindowClosed(object sender, EventArgs e)
        {
            InfoWndLeft = InfoWnd.Left;
            InfoWndTop = InfoWnd.Top;

            InfoWnd = null;
        }

        public static HwndSource HwndMainWindow { get; set; }
        private static double InfoWndLeft { get; set; }
        private static double InfoWndTop { get; set; }

        private static InfoWindow InfoWnd { get; set; }

        /// <summary>
        /// The delegate display info.
        /// </summary>
        /// <param name="source">The source.</param>
        public delegate void DelegateDisplayInfo(string source);
        /// <summary>
        /// The _ display info.
        /// </summary>
        protected static DelegateDisplayInfo _DisplayInfo = null;

        /// <summary>
        /// Its signature matches OnSetActivationInfo.
        /// </summary>
        public delegate void SetActivationInfoDelegate(int freeDays, bool trialStarted, bool activated);

        /// <summary>
        /// Runs on the UI thread through _DisplayInfo. Reuses an open info window or creates one,
        /// placing it at the remembered position when there is one.
        /// </summary>
        private static void OnDisplayInfoWindow(string source)
        {
            if (InfoWnd == null)
            {
                InfoWnd = new InfoWindow();
                if (!Double.IsInfinity(InfoWndLeft))
                {
                    InfoWnd.WindowStartupLocation = WindowStartupLocation.Manual;
                    InfoWnd.Left = InfoWndLeft;
                    InfoWnd.Top = InfoWndTop;
                }
                InfoWnd.Show();
                // Hooked after Show; OnInfoWindowClosed stores the position and clears InfoWnd.
                InfoWnd.Closed += new EventHandler(OnInfoWindowClosed);
            }

            // An empty source only brings the window forward without changing the topic.
            if (!string.IsNullOrEmpty(source))
            {
                InfoWnd.TopicContent(source);
            }
            InfoWnd.Activate();
        }

        /// <summary>
        /// Help is always available.
        /// </summary>
        public static void HelpCanExecute(
            Object sender,
            CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// Shows the help topic named by the clicked button's Tag. When the command comes from an
        /// owned window, any open info window is closed first; Close runs OnInfoWindowClosed
        /// synchronously, so the posted call creates a fresh window.
        /// </summary>
        public static void HelpExecuted(Object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;

            Window window = sender as Window;
            if (window != null)
            {
                if (window.Owner != null)
                {
                    if (InfoWnd != null)
                    {
                        InfoWnd.Close();
                    }
                }
            }

            // _DisplayInfo is created on first use and kept in a static field.
            if (_DisplayInfo == null)
            {
                _DisplayInfo = new DelegateDisplayInfo(App.OnDisplayInfoWindow);
            }

            // Only a button with a Tag shows anything; a Tag that isn't a string arrives as null
            // and opens the window without a topic.
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                if (button.Tag != null)
                {
                    QuateLix.App.Current.MainWindow.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                         _DisplayInfo,
                         button.Tag as string);
                }
            }
        }

        /// <summary>
        /// Updates the local source partitions from a volume broadcast. Bit i of dbcv_unitmask
        /// stands for the drive letter A plus i: a mask of 0x14 is binary 10100, so bits 2 and 4
        /// select C and E. On arrival only fixed drives are inserted, sorted and without
        /// duplicates; on removal the entry with that root name is dropped. All errors are
        /// swallowed.
        /// </summary>
        internal static void NotifyDevice(DevBroadcastVolume vol, bool arrival)
        {
            char drive = 'A';
            int mask = vol.dbcv_unitmask;

            for (int i = 0; i < 26; i++)
            {
                if ((mask & 1) == 1)
                {
                    if ((mask & 1) == 1)
                    {
                        try
                        {
                            // Set for every flagged letter, whether a drive arrived or left and
                            // whatever its type.
                            DASDevicesChanged.Set();
                            DriveInfo driveInfo = new DriveInfo(
                                String.Format(@"{0}{1}{2}",
                                 drive,
                                 System.IO.Path.VolumeSeparatorChar,
                                 System.IO.Path.DirectorySeparatorChar));
                            if (arrival)
                            {
                                if (driveInfo != null)
                                {
                                    // Removable and other drive types are ignored on arrival.
                                    if (driveInfo.DriveType == System.IO.DriveType.Fixed)
                                    {
                                        PartitionInfo part = new PartitionInfo();
                                        part.Name = driveInfo.Name;
                                        part.Volume =
                                            VolumeInfo.RootFromPath(
                                                String.Format(@"{0}{1}{2}",
                                                    driveInfo.Name[0].ToString().ToUpper(),
                                                    System.IO.Path.VolumeSeparatorChar,
                                                    System.IO.Path.DirectorySeparatorChar));
                                        string label = VolumeInfo.VolumeLabel(part.URI);
                                        // The label is the volume label followed by the upper-case
                                        // letter in parentheses, such as Backup (E:).
                                        part.Label = String.Format(@"{0} ({1}{2})", label, driveInfo.Name[0].ToString().ToUpper(),
                                            System.IO.Path.VolumeSeparatorChar);

                                        // A null comparer means PartitionInfo's default ordering;
                                        // the complement of a negative result is the insertion
                                        // point.
                                        int position = WdDrive.SourcePartitions.BinarySearch(part, null);
                                        if (position < 0)
                                        {
                                            WdDrive.SourcePartitions.Insert(~position, part);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A root such as E:\, compared with Name ignoring case.
                                string volume = String.Format(@"{0}{1}{2}",
                                       drive,
                                       System.IO.Path.VolumeSeparatorChar,
                                       System.IO.Path.DirectorySeparatorChar);
                                lock (WdDrive.SourcePartitions)
                                {
                                    int index = -1;
                                    for (int i1 = 0; i1 < WdDrive.SourcePartitions.Count; i1++)
                                    {
                                        if (WdDrive.SourcePartitions[i1].Name.Equals(volume, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            index = i1; break;
                                        }
                                    }

                                    if (index >= 0)
                                    {
                                        WdDrive.SourcePartitions.RemoveAt(index);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Shifts the next bit into place as the letter advances.
                mask = mask >> 1;
                drive++;
            }

            try
            {
                // Partition changes from both arrivals and removals are announced on the local
                // hard drive; failures such as HardDrive not yet being created are ignored.
                App.HardDrive.OnPropertyChanged("Partitions");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Defaults to HardDrive in SetDefaults.
        /// </summary>
        public static WdDrive SelectedSourceDrive { get; set; }

        public static WdDrive HardDrive { get; private set; }

        public static WdDrive CloudDrive { get; private set; }

        /// <summary>
        /// Runs on the dispatcher via RemoveDevices. Finds the stack whose drive has the same
        /// IsNAS, numeric DriveType and DeviceUniqueId, confirms it with ecoComparer, deselects the
        /// drive and removes it. The loop breaks right after RemoveAt, since changing the
        /// collection would make the enumerator throw on its next step.
        /// </summary>
        private static Action<SortableObservableCollection<DiskGaugeStack>, WdDrive> actionRemoveDevices = (ecoSystem, drive) =>
        {
            lock (ecoSystem)
            {
                foreach (var item in ecoSystem)
                {
                    try
                    {
                        WdDrive x = item.Drive;
                        string xComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(drive.IsNAS), Convert.ToInt32(drive.DriveType), drive.DeviceUniqueId);
                        string yComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(x.IsNAS), Convert.ToInt32(x.DriveType), x.DeviceUniqueId);
                        if (xComparator.CompareTo(yComparator) == 0)
                        {
                            int position = ecoSystem.BinarySearch(item, ecoComparer);
                            if (position >= 0)
                            {
                                item.Drive.IsSelected = false;
                                ecoSystem.RemoveAt(position);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.actionRemoveDevices - " + ex.ToString());
                    }
                }
            }

            CommandManager.InvalidateRequerySuggested();
        };

        /// <summary>
        /// Runs on the dispatcher via AddDevices. A new stack is inserted at its sorted position
        /// with group, name, margin, optional hidden gauge and handlers; an existing one is reused
        /// unchanged and keeps its old handlers. In both cases partitions are reloaded on a task.
        /// </summary>
        private static Action<Dispatcher, SortableObservableCollection<DiskGaugeStack>, string, WdDrive, bool, RoutedEventHandler, RoutedEventHandler, RoutedEventHandler>
                        actionAddDevices = (dispatcher, ecoSystem, groupName, drive, hideGauge, onChecked, onUnchecked, onLoaded) =>
        {
            lock (ecoSystem)
            {
                try
                {
                    // Built first only as the search key; ecoComparer compares just its Drive.
                    DiskGaugeStack stack = new DiskGaugeStack { Drive = drive };
                    int position = ecoSystem.BinarySearch(stack, ecoComparer);
                    if (position < 0)
                    {
                        stack.GroupName = groupName;
                        // The underscore keeps the element name valid when the serial starts with
                        // a digit, since WPF names must start with a letter or underscore.
                        stack.Name = String.Format(@"_{0}", drive.SerialNumber.GetAlnum());
                        stack.Margin = new Thickness(-12, 0, 0, 0);
                        if (hideGauge)
                        {
                            stack.GaugeVisibility = Visibility.Hidden;
                        }

                        if (onChecked != null)
                        {
                            stack.Checked += onChecked;
                        }

                        if (onUnchecked != null)
                        {
                            stack.Unchecked += onUnchecked;
                        }

                        if (onLoaded != null)
                        {
                            stack.Loaded += onLoaded;
                        }

                        // Inserting at the complement of the search result keeps the collection
                        // sorted by ecoComparer, which every later BinarySearch on it relies on.
                        ecoSystem.Insert(~position, stack);
                    }
                    else
                    {
                        stack = ecoSystem[position];
                    }
                    // Runs for new and existing stacks alike, so adding a known drive again
                    // reloads its partitions.
                    Task.Factory.StartNew(() =>
                    {
                        actionGetPartitions(stack, dispatcher);
                    }, TaskCreationOptions.PreferFairness);
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.LogEvent(@"App.actionAddDevices - " + ex.ToString());
                }
            }

            CommandManager.InvalidateRequerySuggested();
        };

        public static SortableObservableCollection<DiskGaugeStack> FreeUpgradeEcoSystem { get; private set; }

        /// <summary>
        /// Created in SetDefaults and sorted by ecoComparer; the code here locks the collection
        /// instance while scanning or changing it.
        /// </summary>
        public static SortableObservableCollection<DiskGaugeStack> EcoSystem { get; private set; }


        /// <summary>
        /// Queues one removal per drive at Background priority and returns before any has run. Only
        /// Dummy entries are skipped.
        /// </summary>
        public static void RemoveDevices(SortableObservableCollection<DiskGaugeStack> ecoSystem, Dispatcher dispatcher, List<WdDrive> removeSet)
        {
            if (removeSet != null)
            {
                foreach (WdDrive drive in removeSet)
                {
                    try
                    {
                        if (drive.DriveType == DriveRadioButtonTypes.Dummy)
                        {
                            continue;
                        }

                        WdDrive remove = drive;
                        dispatcher.BeginInvoke(actionRemoveDevices,
                                    DispatcherPriority.Background,
                                    ecoSystem,
                                    remove);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.ReoveDevices - " + ex.ToString());
                    }
                }
            }
        }

        public static void AddDevices(
            Dispatcher dispatcher,
            List<WdDrive> addSet,
            bool hideGauge,
            RoutedEventHandler Checked = null,
            RoutedEventHandler Unchecked = null,
            RoutedEventHandler Loaded = null)
        {
            // Targets EcoSystem in group EcoSystem without waiting.
            AddDevices(dispatcher, EcoSystem, @"EcoSystem", addSet, hideGauge, false, Checked, Unchecked, Loaded);
        }

        /// <summary>
        /// Queues one add per drive at Background priority, skipping Dummy and CloudSource entries.
        /// With waitTillDone, the calling thread blocks on each queued add until it has run on the
        /// dispatcher; partition loading still finishes later on a task.
        /// </summary>
        public static void AddDevices(
            Dispatcher dispatcher,
            SortableObservableCollection<DiskGaugeStack> ecoSystem,
            string groupName,
            List<WdDrive> addSet,
            bool hideGauge,
            bool waitTillDone,
            RoutedEventHandler Checked = null,
            RoutedEventHandler Unchecked = null,
            RoutedEventHandler Loaded = null)
        {
            if (addSet != null)
            {
                foreach (WdDrive drive in addSet)
                {
                    try
                    {
                        if (drive.DriveType == DriveRadioButtonTypes.Dummy || drive.DriveType == DriveRadioButtonTypes.CloudSource)
                        {
                            continue;
                        }

                        WdDrive add = drive;
                        DispatcherOperation waitor = dispatcher.BeginInvoke(actionAddDevices,
                                    DispatcherPriority.Background,
                                    dispatcher,
                                    ecoSystem,
                                    groupName,
                                    add,
                                    hideGauge,
                                    Checked,
                                    Unchecked,
                                    Loaded);
                        if (waitTillDone)
                        {
                            waitor.Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.AddDevices - " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// For every real drive in set, posts a check that finds its stack by the same key used
        /// elsewhere and, if ecoComparer confirms it, compares partitions on a task through
        /// actionEqualPartitions. Drives without a stack are passed over.
        /// </summary>
        public static void CheckDevices(SortableObservableCollection<DiskGaugeStack> ecoSystem, Dispatcher dispatcher, List<WdDrive> set)
        {
            Action<WdDrive, Dispatcher> equalPartitions = (x, z) =>
            { 
                lock (ecoSystem)
                {
                    foreach (var item in ecoSystem)
                    {
                        try
                        {
                            WdDrive y = item.Drive;
                            string xComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(x.IsNAS), Convert.ToInt32(x.DriveType), x.DeviceUniqueId);
                            string yComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(y.IsNAS), Convert.ToInt32(y.DriveType), y.DeviceUniqueId);
                            if (xComparator.CompareTo(yComparator) == 0)
                            {
                                int position = ecoSystem.BinarySearch(item, ecoComparer);
                                if (position >= 0)
                                {
                                    Task.Factory.StartNew(() =>
                                    {
                                        actionEqualPartitions(x, item, z);
                                    }, TaskCreationOptions.PreferFairness);
                                }
                                // Stops at the first key match whether or not BinarySearch
                                // confirmed it.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.CheckDevices - " + ex.ToString());
                        }
                    }
                }

                CommandManager.InvalidateRequerySuggested();
            };

            if (set != null)
            {
                foreach (WdDrive drive in set)
                {
                    try
                    {
                        if (drive.DriveType == DriveRadioButtonTypes.Dummy || drive.DriveType == DriveRadioButtonTypes.CloudSource)
                        {
                            continue;
                        }

                        WdDrive x = drive;
                        Dispatcher z = dispatcher;
                        dispatcher.BeginInvoke(equalPartitions,
                                    DispatcherPriority.Background, x, z);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(@"App.CheckDevices - " + ex.ToString());
                    }
                }
            }
        }

        public static List<WdDrive> DoDeviceChanged(
            Dispatcher dispatcher,
            bool hideGauge,
            List<WdDrive> currentSet,
            List<WdDrive> workingSet,
            RoutedEventHandler onChecked = null,
            RoutedEventHandler onUnchecked = null,
            RoutedEventHandler onLoaded = null)
        {
            // Uses EcoSystem with group EcoSystem.
            return DoDeviceChanged(dispatcher, EcoSystem, @"EcoSystem", hideGauge, currentSet, workingSet, onChecked, onUnchecked, onLoaded);
        }

        /// <summary>
        /// Reconciles workingSet, the caller's running list, with currentSet, a fresh enumeration,
        /// and mirrors the difference into the collection. Except relies on WdDrive equality.
        /// Example: working {A,B} and current {B,C} give removeSet {A} and addSet {C}, and working
        /// becomes {B,C}, kept sorted. The same list is changed in place and returned.
        /// </summary>
        public static List<WdDrive> DoDeviceChanged(
            Dispatcher dispatcher,
            SortableObservableCollection<DiskGaugeStack> ecoSystem,
            string groupName,
            bool hideGauge,
            List<WdDrive> currentSet,
            List<WdDrive> workingSet,
            RoutedEventHandler onChecked = null,
            RoutedEventHandler onUnchecked = null,
            RoutedEventHandler onLoaded = null)
        {
            try
            {
                List<WdDrive> removeSet = null;
                List<WdDrive> addSet = null;
                // Locking workingSet keeps two concurrent calls from computing differences on a
                // half-updated list.
                lock (workingSet)
                {
                    // Drives no longer present; they leave workingSet before additions are
                    // computed.
                    removeSet = new List<WdDrive>(workingSet.Except(currentSet));
                    foreach (WdDrive drive in removeSet)
                    {
                        try
                        {
                            workingSet.Remove(drive);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.DoDeviceChanged - " + ex.ToString());
                        }
                    }

                    addSet = new List<WdDrive>(currentSet.Except(workingSet));
                    foreach (WdDrive drive in addSet)
                    {
                        try
                        {
                            // Relies on WdDrive's default ordering to keep workingSet sorted.
                            int position = workingSet.BinarySearch(drive);
                            if (position < 0)
                            {
                                workingSet.Insert(~position, drive);
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.DoDeviceChanged - " + ex.ToString());
                        }
                    }
                }

                // All three post at Background priority, and the dispatcher runs equal-priority
                // work in the order posted: checks first, then removals, then adds. A newly added
                // drive therefore has no stack yet when its check runs and is skipped by it.
                CheckDevices(ecoSystem, dispatcher, new List<WdDrive>(currentSet));
                RemoveDevices(ecoSystem, dispatcher, removeSet);
                AddDevices(dispatcher, ecoSystem, groupName, addSet, hideGauge, false, onChecked, onUnchecked, onLoaded);
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.DoDeviceChanged - " + ex.ToString());
            }

            return workingSet;
        }

        /// <summary>
        /// Auto-selects the first usable destination once: only while AutoSelectDevice is open, the
        /// collection isn't empty and nothing is selected yet. The event is tested again after
        /// taking the lock and before selecting, so a reset in between prevents the selection.
        /// </summary>
        public static void OnSetDestinationDrive(object sender, EventArgs e)
        {
            if (AutoSelectDevice.WaitOne(0))
            {
                lock (EcoSystem)
                {
                    App app = App.Current as App;
                    if (EcoSystem.Count > 0 && app.SelectedDestDrive == null)
                    {
                        try
                        {
                            if (AutoSelectDevice.WaitOne(0))
                            {
                                // Same rule as CheckIfShowActivation: activated, or a started
                                // trial with days left.
                                bool proAllowed = app.IsActivated || (app.FreeTrialStarted && 0 < app.FreeTrialDaysLeft);
                                foreach (var item in EcoSystem)
                                {
                                    try
                                    {
                                        // Usable means unlocked with at least one partition; pro
                                        // drives are skipped unless allowed.
                                        if (!item.Drive.IsDriveLocked && item.Drive.Partitions.Count > 0)
                                        {
                                            if (item.Drive.IsProFeature() && !proAllowed)
                                            {
                                                continue;
                                            }

                                            if (AutoSelectDevice.WaitOne(0))
                                            {
                                                item.Drive.IsSelected = true;
                                            }

                                            // Reset even when the last test failed, so only the
                                            // first usable drive is ever considered.
                                            AutoSelectDevice.Reset();
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ApplicationLog.Instance.LogEvent(@"App.OnSetDestinationDrive - " + ex.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.OnSetDestinationDrive - " + ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a localized item to a context menu. The target is the command parameter, and the
        /// command target is bound to the menu's PlacementTarget, so routing starts at the element
        /// the menu opened on.
        /// </summary>
        public static void AddContextMenuItem(Control target, ContextMenu menu, ICommand command, string key)
        {
            MenuItem menuItem = new MenuItem();

            Binding bindTarget = new Binding();
            bindTarget.Source = menu;
            bindTarget.Path = new PropertyPath("PlacementTarget");

            TextBlock header = new TextBlock();
            Run run = new Run(LocaleMgr.Instance.LookupString(key));
            run.FontSize = 10;
            header.Inlines.Add(run);

            menuItem.CommandParameter = target;
            menuItem.SetBinding(MenuItem.CommandTargetProperty, bindTarget);
            menuItem.Header = header;
            menuItem.Command = command;
            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// Rebinds the gauge to the stack's current drive; old bindings are cleared first because
        /// actionEqualPartitions can replace Drive. FallbackValue 0L gives the gauge zero when a
        /// path can't be resolved.
        /// </summary>
        public static void BindCategories(DiskGaugeStack stack)
        {
            if (stack.Drive != null)
            {
                BindingOperations.ClearBinding(stack.Gauge, DiskGauge.TotalCapacityProperty);
                BindingOperations.ClearBinding(stack.Gauge, DiskGauge.FreeCapacityProperty);

                Binding bindTotal = new Binding("TotalCapacity");
                bindTotal.Source = stack.Drive;
                bindTotal.FallbackValue = 0L;
                stack.Gauge.SetBinding(DiskGauge.TotalCapacityProperty, bindTotal);

                Binding bindFree = new Binding("FreeCapacity");
                bindFree.Source = stack.Drive;
                bindFree.FallbackValue = 0L;
                stack.Gauge.SetBinding(DiskGauge.FreeCapacityProperty, bindFree);
            }
        }

        /// <summary>
        /// The action equal partitions.
        /// </summary>
        public static Action<WdDrive, DiskGaugeStack, Dispatcher> actionEqualPartitions = (x, y, z) =>
        {
            // Run on a task by CheckDevices with x a freshly enumerated drive, y its existing
            // stack and z the UI dispatcher. Nothing happens when the partitions match and one is
            // selected; otherwise x's partitions load here and the stack is switched to x on the
            // dispatcher.
            try
            {
                if (!y.Drive.EqualPartitions(x) || (y.SelectedPartition == null))
                {
                    x.DevicePartitions(z);
                    z.BeginInvoke(new Action<WdDrive, DiskGaugeStack, Dispatcher>((a, b, c) =>
                    {
                        if (b.SelectedPartition == null)
                        {
                            b.PartitionsSet = false;
                        }

                        bool selected = b.Drive.IsSelected;

                        // Keeps the chosen share if the new partitions still have it, so the
                        // selection survives the swap.
                        if (a.Partitions.Any(p => p.Name == b.Drive.Share))
                        {
                            a.Share = b.Drive.Share;
                        }

                        b.Drive = a;
                        // A locked drive keeps the IsSelected of the new object instead of the old
                        // value.
                        if (!b.Drive.IsDriveLocked)
                        {
                            b.Drive.IsSelected = selected;
                        }

                        // Cleared so doGetPartitions chooses again for the new drive; the chosen
                        // partition's URI then becomes the drive's mount point.
                        b.PartitionsSet = false;
                        doGetPartitions(b);
                        if (b.SelectedPartition != null)
                        {
                            a.MountPointWin32 = b.SelectedPartition.URI;
                        }
                    }), DispatcherPriority.Background, x, y, z);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.actionEqualPartitions - " + ex.ToString());
            }
        };

        /// <summary>
        /// Loads partitions off the UI thread, then selects one on the dispatcher at Background
        /// priority; errors are logged.
        /// </summary>
        public static Action<DiskGaugeStack, Dispatcher> actionGetPartitions = (x, y) =>
        {
            try
            {
                x.Drive.DevicePartitions(y);
                y.BeginInvoke(new Action<DiskGaugeStack>(s =>
                {
                    doGetPartitions(s);
                }), DispatcherPriority.Background, x);
            }
            catch (System.Exception ex)
            {
                ApplicationLog.Instance.LogEvent(ex);
            }
        };

        /// <summary>
        /// Runs on the UI thread. Binds the gauge, then, only when nothing is selected yet, selects
        /// the remembered share or a default and remembers it. Partitions are announced in every
        /// case.
        /// </summary>
        protected static void doGetPartitions(DiskGaugeStack s)
        {
            try
            {
                App.BindCategories(s);

                string serialNumber = App.GetSerialNumber(s.Drive);
                string share = GaugeStatistics.GetLastSelected(serialNumber);
                if (s.SelectedPartition == null)
                {
                    // No remembered share: a NAS defaults to one of two fixed share names
                    // depending on IsSmartWareParatitionPresent, a direct-attached drive to its
                    // first partition's URI; a drive with no partitions stores the same empty
                    // value it read.
                    if (string.IsNullOrEmpty(share))
                    {
                        if (s.Drive.IsNAS)
                        {
                            share = s.Drive.IsSmartWareParatitionPresent() ? "SmartWare" : "Public";
                        }
                        else if (s.Drive.Partitions.Count > 0)
                        {
                            share = s.Drive.Partitions[0].URI;
                        }
                        GaugeStatistics.SetLastSelected(serialNumber, share);
                    }
                    foreach (var item in s.Drive.Partitions)
                    {
                        try
                        {
                            // NAS shares match by Name, other drives by URI.
                            if (s.Drive.IsNAS)
                            {
                                if (item.Name.Equals(share))
                                {
                                    s.SelectedPartition = item;
                                    s.PartitionsSet = true;
                                    break;
                                }
                            }
                            else if (item.URI.Equals(share))
                            {
                                s.SelectedPartition = item;
                                s.PartitionsSet = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.Instance.LogEvent(@"App.doGetPartitions - " + ex.ToString());
                        }
                    }

                    // If the remembered share is gone, the first partition is used; with no
                    // partitions nothing is selected.
                    if (!s.PartitionsSet || s.SelectedPartition == null)
                    {
                        if (s.Drive.Partitions.Count > 0)
                        {
                            s.SelectedPartition = s.Drive.Partitions[0];
                            s.PartitionsSet = true;
                        }
                    }
                }
                s.Drive.OnPropertyChanged("Partitions");
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent(@"App.doGetPartitions - " + ex.ToString());
            }
        }

        /// <summary>
        /// Remembers the share under the same key that doGetPartitions reads.
        /// </summary>
        public static void SetLastSelected(WdDrive drive, string share)
        {
            string serialNumber = App.GetSerialNumber(drive);
            GaugeStatistics.SetLastSelected(serialNumber, share);
        }

        public static string GetSerialNumber(WdDrive drive)
        {
            // Falls back to DeviceUniqueId when the serial is null or empty.
            string serialNumber = String.IsNullOrEmpty(drive.SerialNumber) ? drive.DeviceUniqueId : drive.SerialNumber;
            return serialNumber;
        }

        /// <summary>
        /// Gets the configuration path.
        /// </summary>
        /// <value>
        /// The configuration path.
        /// </value>
        public static string ConfigPath
        {
            // Per-user folder under local application data, created on each read when missing, so
            // callers can use it right away.
            get
            {
                String path = System.IO.Path.Combine(
                                      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      @"ObsaVio\DALMEVIA SmartWare");

                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }

                return path;
            }
        }

        public static string LocaleLookup(string key)
        {
            return LormeVia.LocaleMgr.Instance.LookupString(key);
        }

        /// <summary>
        /// Shared comparer for every sorted insert and BinarySearch on EcoSystem and
        /// FreeUpgradeEcoSystem.
        /// </summary>
        public static EcoSystemComparer ecoComparer = new EcoSystemComparer();

        public class EcoSystemComparer : IComparer<DiskGaugeStack>
        {
            public int Compare(DiskGaugeStack x, DiskGaugeStack y)
            {
                return CompareDrive(x.Drive, y.Drive);
            }

            /// <summary>
            /// Orders by a string of IsNAS as 0 or 1, DriveType by its enum name, then
            /// DeviceUniqueId, compared with the current culture. DAS drives, key 0, sort before
            /// NAS, key 1; a non-NAS Dummy with id A1 gives 0DummyA1. The key loops elsewhere
            /// format DriveType as a number and use this comparer only through BinarySearch.
            /// </summary>
            public int CompareDrive(WdDrive x, WdDrive y)
            {
                string xComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(x.IsNAS), x.DriveType, x.DeviceUniqueId);
                string yComparator = string.Format(@"{0}{1}{2}", Convert.ToInt32(y.IsNAS), y.DriveType, y.DeviceUniqueId);
                return xComparator.CompareTo(yComparator);
            }
        }   
    }
}
