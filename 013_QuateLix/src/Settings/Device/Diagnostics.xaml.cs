/*
 * Drives the diagnostics page for one selected drive. It offers a synchronous quick SMART check
 * and two long-running self-tests, quick and complete, each started and canceled from the same
 * button. Clicks start or cancel work on SelectedDrive. Progress comes back through the static
 * WdDrive.DiagnosticOperationStatusEvent, which Initialize subscribes and Dispose unsubscribes,
 * into UpdateProgress. UpdateProgress writes progress, text and colour into the shared Information
 * panel and restores the buttons on failure or completion. The Is...Enabled and Is...Cancel flags,
 * IsCanceled, CanceledKey and _isPerformingQuickDriveTest together record which test runs and
 * whether a cancel is pending, and assigning a drive already mid-test rebuilds that state.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using WDDM;
using QuateLix.Controls;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for Diagnostics.xaml
    /// </summary>
    public partial class Diagnostics : UserControl, INotifyPropertyChanged, IDisposable
    {
        #region fields

        /// <summary>
        /// Drive whose tests this page shows and controls; UpdateProgress ignores status events
        /// whose device id differs from this drive's.
        /// </summary>
        WdDrive _selectedDrive;
        /// <summary>
        /// Backing field of IsCanceled; true from a cancel click until a new test or SMART check
        /// starts, and while true UpdateProgress only waits for the run's final event.
        /// </summary>
        protected bool _isCanceled;
        /// <summary>
        /// Set by each test click and by the SelectedDrive setter; it chooses the passed and failed
        /// message keys in UpdateProgress, so it must match the test actually running.
        /// </summary>
        bool _isPerformingQuickDriveTest;

        #endregion

        #region Constructor

        /// <summary>
        /// Puts all buttons in their start state; the two cancel setters also load the localized
        /// button labels, so both label properties are filled before first display.
        /// </summary>
        public Diagnostics()
        {
            InitializeComponent();
            IsQuickSMARTStatusEnabled = true;
            IsQuickDriveTestEnabled = true;
            IsCompleteDriveTestEnabled = true;
            IsQuickDriveTestCancel = false;
            IsCompleteDriveTestCancel = false;
        }

        /// <summary>
        /// Subscribes to the static status event and resets the buttons; each call adds one more
        /// subscription, so each call should be balanced by one Dispose.
        /// </summary>
        public void Initialize()
        {
            WdDrive.DiagnosticOperationStatusEvent += UpdateProgress;
            IsQuickSMARTStatusEnabled = true;
            IsQuickDriveTestEnabled = true;
            IsCompleteDriveTestEnabled = true;
            IsQuickDriveTestCancel = false;
            IsCompleteDriveTestCancel = false;
        }

        public void Dispose()
        {
            // The event is static, so a page left subscribed would keep receiving status events
            // for as long as it is attached.
            WdDrive.DiagnosticOperationStatusEvent -= UpdateProgress;
        }

        #endregion

        #region Bindings

        #region Common

        /// <summary>
        /// Assign before Information, whose setter reads it to hide the free-trial info during
        /// onboarding.
        /// </summary>
        public bool IsOnBoarding { get; set; }

        /// <summary>
        /// Builds the running-test progress text. It uses the quick-test format when
        /// IsQuickDriveTestEnabled reads true, which holds during a quick test because that button
        /// stays enabled as its cancel button. Otherwise it uses the complete-test format, since
        /// starting a complete test clears that flag.
        /// </summary>
        private string GetTimeRemaining(WdDrive drive, int percentComplete)
        {
            string time = string.Empty;

            if (IsQuickDriveTestEnabled)
            {
                time = String.Format(LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_RUNNINGQUICKDRIVETEST"), percentComplete);
            }
            else
            {
                time = String.Format(LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_RUNNINGCOMPLETEDRIVETEST"), percentComplete);
            }

            // Formatted strings may carry a doubled percent sign; for example a format "{0}%%"
            // with 42 gives "42%%", which becomes "42%".
            return time.Replace("%%", "%");
        }

        /// <summary>
        /// Setting it to true at once hides the progress display and returns every button to its
        /// start state, before the drive has actually stopped; setting it to false changes only the
        /// flag.
        /// </summary>
        protected bool IsCanceled
        {
            get
            {
                return _isCanceled;
            }

            set
            {
                _isCanceled = value;

                if (_isCanceled)
                {
                    Information.ProgressBarVisibility = Visibility.Collapsed;
                    Information.BarberPoleVisibility = Visibility.Collapsed;
                    IsCompleteDriveTestCancel = false;
                    IsQuickDriveTestCancel = false;
                    IsQuickSMARTStatusEnabled = true;
                    IsQuickDriveTestEnabled = true;
                    IsCompleteDriveTestEnabled = true;
                }
            }
        }

        /// <summary>
        /// Handles status only for the selected drive and only while the page is visible. With no
        /// cancel pending it shows progress, then on HasErrors or 100 percent shows the failed or
        /// passed message and restores the buttons. With a cancel pending it ignores progress until
        /// the final error or 100 percent event.
        /// </summary>
        void UpdateProgress(object sender, DiagnosticStatusEventArgs e)
        {
            if (SelectedDrive != null && Visibility == Visibility.Visible && e.DeviceUniqueId.Equals(SelectedDrive.DeviceUniqueId))
            {
                if (IsCanceled == false)
                {
                    Information.ProgressBarVisibility = Visibility.Visible;
                    Information.BarberPoleVisibility = Visibility.Visible;
                    // Set on every event; the error and completion branches below overwrite it
                    // with their own message.
                    Information.Notification = GetTimeRemaining(SelectedDrive, e.PercentComplete);
                    Information.ProgressBarValue = e.PercentComplete;
                    Information.NotificationForground = NotificationInformation.TextBrush;

                    // A failure replaces progress with the failed message in warning colour and
                    // resets the bar to 0 before returning.
                    if (e.HasErrors == true)
                    {
                        string key = _isPerformingQuickDriveTest ? "SETTINGS_NOTIFICATION_QUICKDRIVETESTFAILED" : "SETTINGS_NOTIFICATION_COMPLETEDRIVETESTFAILED";

                        IsQuickSMARTStatusEnabled = true;
                        IsQuickDriveTestEnabled = true;
                        IsCompleteDriveTestEnabled = true;
                        IsCompleteDriveTestCancel = false;
                        IsQuickDriveTestCancel = false;
                        Information.ProgressBarVisibility = Visibility.Collapsed;
                        Information.BarberPoleVisibility = Visibility.Collapsed;
                        Information.NotificationForground = NotificationInformation.WarningBrush;
                        Information.Notification = LormeVia.LocaleMgr.Instance.LookupString(key);
                        Information.ProgressBarValue = 0;
                        // Also zeroes the event object's own value, so anything reading the same
                        // args afterwards sees 0.
                        e.PercentComplete = 0;
                        return;
                    }

                    // Any value of 100 or more counts as completion, so 100 and 101 both show the
                    // passed message.
                    if (e.PercentComplete >= 100)
                    {
                        string key = _isPerformingQuickDriveTest ? "SETTINGS_NOTIFICATION_QUICKDRIVETESTPASSED" : "SETTINGS_NOTIFICATION_COMPLETEDRIVETESTPASSED";

                        IsQuickSMARTStatusEnabled = true;
                        IsQuickDriveTestEnabled = true;
                        IsCompleteDriveTestEnabled = true;
                        IsCompleteDriveTestCancel = false;
                        IsQuickDriveTestCancel = false;
                        Information.NotificationForground = NotificationInformation.TextBrush;
                        Information.ProgressBarVisibility = Visibility.Collapsed;
                        Information.BarberPoleVisibility = Visibility.Collapsed;
                        Information.Notification = LormeVia.LocaleMgr.Instance.LookupString(key);
                        return;
                    }
                }
                else
                {
                    // While canceling, intermediate events change nothing; the panel keeps the
                    // canceling text set by the click handler until the drive reports its last
                    // event.
                    if (e.HasErrors == true || e.PercentComplete >= 100)
                    {
                        IsQuickSMARTStatusEnabled = true;
                        IsQuickDriveTestEnabled = true;
                        IsCompleteDriveTestEnabled = true;
                        IsCompleteDriveTestCancel = false;
                        IsQuickDriveTestCancel = false;
                        Information.ProgressBarVisibility = Visibility.Collapsed;
                        Information.BarberPoleVisibility = Visibility.Collapsed;
                        // Uses the key stored by the cancel click, or the default diagnostics text
                        // if CanceledKey is empty.
                        Information.Notification = LormeVia.LocaleMgr.Instance.LookupString(String.IsNullOrEmpty(CanceledKey) ? "SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_DIAGNOSTICS" : CanceledKey);
                        Information.NotificationForground = NotificationInformation.TextBrush;
                    }
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate into a local first so a handler removed on another thread between
        /// the check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        private SettingsNotification _information;

        /// <summary>
        /// Assigning the shared panel resets it to this page's default: hidden progress, normal
        /// text colour, the diagnostics help key and a bar at 100 of 100.
        /// </summary>
        public SettingsNotification Information
        { 
            get 
            {
                return _information;
            }

            set 
            {
                _information = value;
                Information.FreeTrialInfoVisibility = (IsOnBoarding == true) ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_DIAGNOSTICS");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4D";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            } 
        }

        bool _isQuickSMARTStatusEnabled;

        /// <summary>
        /// Dereferences SelectedDrive, so a drive must be set before it is read; the button is
        /// enabled only when its flag is set and the drive runs no diagnostics.
        /// </summary>
        public bool IsQuickSMARTStatusEnabled
        {
            get
            {
                return _isQuickSMARTStatusEnabled && SelectedDrive.DiagnosticsInProcess == false;
            }
            set
            {
                _isQuickSMARTStatusEnabled = value;
                OnPropertyChanged("IsQuickSMARTStatusEnabled");
            }
        }

        bool _isQuickDriveTestEnabled;

        /// <summary>
        /// Stays enabled during a running diagnostic only while it serves as the quick test's
        /// cancel button.
        /// </summary>
        public bool IsQuickDriveTestEnabled
        {
            get
            {
                return _isQuickDriveTestEnabled && (SelectedDrive.DiagnosticsInProcess == false || IsQuickDriveTestCancel == true);
            }
            set
            {
                _isQuickDriveTestEnabled = value;
                OnPropertyChanged("IsQuickDriveTestEnabled");
            }
        }

        bool _isCompleteDriveTestEnabled;

        /// <summary>
        /// Stays enabled during a running diagnostic only while it serves as the complete test's
        /// cancel button.
        /// </summary>
        public bool IsCompleteDriveTestEnabled
        {
            get
            {
                return _isCompleteDriveTestEnabled && (SelectedDrive.DiagnosticsInProcess == false || IsCompleteDriveTestCancel == true);
            }
            set
            {
                _isCompleteDriveTestEnabled = value;
                OnPropertyChanged("IsCompleteDriveTestEnabled");
            }
        }

        bool _isQuickDriveTestCancel = false;

        /// <summary>
        /// Switches the button label between the localized Cancel text and the quick-test text, so
        /// one button both starts and cancels the test.
        /// </summary>
        public bool IsQuickDriveTestCancel
        {
            get
            {
                return _isQuickDriveTestCancel;
            }

            set
            {
                _isQuickDriveTestCancel = value;
                OnPropertyChanged("IsQuickDriveTestCancel");

                if (IsQuickDriveTestCancel == true)
                {
                    QuickDriveTestText = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_BUTTON_CANCEL");
                }
                else
                {
                    QuickDriveTestText = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_BUTTON_QUICKDRIVETEST");
                }
            }
        }

        bool _isCompleteDriveTestCancel = false;

        /// <summary>
        /// Same label switch as the quick-test flag, for the complete-test button.
        /// </summary>
        public bool IsCompleteDriveTestCancel
        {
            get
            {
                return _isCompleteDriveTestCancel;
            }

            set
            {
                _isCompleteDriveTestCancel = value;
                OnPropertyChanged("IsCompleteDriveTestCancel");

                if (IsCompleteDriveTestCancel == true)
                {
                    CompleteDriveTestText = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_BUTTON_CANCEL");
                }
                else
                {
                    CompleteDriveTestText = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_BUTTON_COMPLETEDRIVETEST");
                }
            }
        }

        string _quickDriveTestText;

        public string QuickDriveTestText
        {
            get
            {
                return _quickDriveTestText;
            }
            set
            {
                _quickDriveTestText = value;
                OnPropertyChanged("QuickDriveTestText");
            }
        }

        string _completeDriveTestText;

        public string CompleteDriveTestText
        {
            get
            {
                return _completeDriveTestText;
            }
            set
            {
                _completeDriveTestText = value;
                OnPropertyChanged("CompleteDriveTestText");
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Ignored while a test runs. It clears any pending cancel and stored cancel message, then
        /// reads the result synchronously from QuickSMARTStatus and shows it in normal or warning
        /// colour.
        /// </summary>
        private void OnQuickSMARTStatusClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDrive.DiagnosticsInProcess == false)
            {
                CanceledKey = string.Empty;
                IsCanceled = false;

                if (SelectedDrive.QuickSMARTStatus == true)
                {
                    Information.NotificationForground = NotificationInformation.TextBrush;
                    Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_QUICKSMARTSTATUSPASSED");
                }
                else
                {
                    Information.NotificationForground = NotificationInformation.WarningBrush;
                    Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_QUICKSMARTSTATUSFAILED");
                }
            }
        }

        /// <summary>
        /// Message key shown once a canceled test reports its final event; empty means the default
        /// page text.
        /// </summary>
        private string CanceledKey { get; set; }

        /// <summary>
        /// Starts or cancels the quick test depending on IsQuickDriveTestCancel. Canceling sets
        /// IsCanceled first, which restores the buttons at once, then asks the drive to stop and
        /// stores the message for the final event.
        /// </summary>
        private void OnQuickDriveTestClick(object sender, RoutedEventArgs e)
        {
            _isPerformingQuickDriveTest = true;

            if (IsQuickDriveTestCancel == true)
            {
                IsCanceled = true;
                SelectedDrive.CancelDiagnostic();
                IsQuickDriveTestCancel = false;
                Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_QUICKDRIVETESTCANCELING");
                CanceledKey = "SETTINGS_NOTIFICATION_QUICKDRIVETESTCANCELED";
                Information.NotificationForground = NotificationInformation.TextBrush;
             }
            else
            {
                // Need to set the ElapsedTestTime because it starts at 0 since diagnostics are not in progress.
                SelectedDrive.ElapsedTestTime = new TimeSpan(0, 4, 0);

                // Only a true start result switches the button to cancel and disables the other
                // two; on false the page is left as it was.
                if (SelectedDrive.PerformQuickDriveTest() == true)
                {
                    IsCanceled = false;
                    IsQuickDriveTestCancel = true;
                    IsQuickSMARTStatusEnabled = false;
                    IsCompleteDriveTestEnabled = false;


                    // A start event for this drive is passed straight to UpdateProgress so the
                    // progress text and bar appear before the drive's first real status event.
                    DiagnosticStatusEventArgs e2 = new DiagnosticStatusEventArgs(SelectedDrive.DeviceUniqueId, DiagnosticOperations.QuickDriveTest, "start");

                    Information.ProgressBarVisibility = Visibility.Visible;
                    Information.BarberPoleVisibility = Visibility.Visible;

                    UpdateProgress(this, e2);
                }
            }
        }

        /// <summary>
        /// Mirror of the quick-test handler for the complete test, with a four-hour elapsed time
        /// and the complete-test keys.
        /// </summary>
        private void OnCompleteDriveTestClick(object sender, RoutedEventArgs e)
        {
            _isPerformingQuickDriveTest = false;

            if (IsCompleteDriveTestCancel == true)
            {
                IsCanceled = true;
                SelectedDrive.CancelDiagnostic();
                IsCompleteDriveTestCancel = false;
                Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_COMPLETEDRIVETESTCANCELING");
                CanceledKey = "SETTINGS_NOTIFICATION_COMPLETEDRIVETESTCANCELED";
                Information.NotificationForground = NotificationInformation.TextBrush;
            }
            else
            {
                // Need to set the ElapsedTestTime because it starts at 0 since diagnostics are not in progress.
                SelectedDrive.ElapsedTestTime = new TimeSpan(4, 0, 0);

                if (SelectedDrive.PerformCompleteDriveTest() == true)
                {
                    IsCanceled = false;
                    IsCompleteDriveTestCancel = true;
                    IsQuickSMARTStatusEnabled = false;
                    IsQuickDriveTestEnabled = false;

                    DiagnosticStatusEventArgs e2 = new DiagnosticStatusEventArgs(SelectedDrive.DeviceUniqueId, DiagnosticOperations.CompleteDriveTest, "start");

                    Information.ProgressBarVisibility = Visibility.Visible;
                    Information.BarberPoleVisibility = Visibility.Visible;

                    UpdateProgress(this, e2);
                }
            }
        }

        #endregion

        /// <summary>
        /// Assigning a drive that is already mid-test restores the matching cancel state, disables
        /// the other buttons and replays a status event so the progress view returns.
        /// </summary>
        public WdDrive SelectedDrive
        {
            get
            {
                return _selectedDrive;
            }
            set
            {
                _selectedDrive = value;

                if (SelectedDrive != null)
                {
                    if (SelectedDrive.DiagnosticsInProcess)
                    {
                        // Op selects which test to resume; for a running SMART status check only
                        // the cancel flag is cleared.
                        switch (SelectedDrive.Op)
                        {
                            case SelfTestCodes.QuickDriveTest:
                                {
                                    IsCanceled = false;
                                    IsQuickDriveTestCancel = true;
                                    IsQuickSMARTStatusEnabled = false;
                                    IsCompleteDriveTestEnabled = false;
                                    _isPerformingQuickDriveTest = true;

                                    // Built with an empty status text, unlike the start events
                                    // made by the click handlers.
                                    var e = new DiagnosticStatusEventArgs(SelectedDrive.DeviceUniqueId, DiagnosticOperations.QuickDriveTest, "");
                                    UpdateProgress(this, e);
                                }
                                break;
                            case SelfTestCodes.CompleteDriveTest:
                                {
                                    IsCanceled = false;
                                    IsCompleteDriveTestCancel = true;
                                    IsQuickSMARTStatusEnabled = false;
                                    IsQuickDriveTestEnabled = false;
                                    _isPerformingQuickDriveTest = false;

                                    var e = new DiagnosticStatusEventArgs(SelectedDrive.DeviceUniqueId, DiagnosticOperations.CompleteDriveTest, "");
                                    UpdateProgress(this, e);
                                }
                                break;

                            case SelfTestCodes.QuickSMARTStatus:
                                {
                                    IsCanceled = false;
                                }
                                break;
                        }
                    }
                }
            }
        }
    }
}
