/*
 * Runs an erase of SelectedDrive after the user ticks a confirmation checkbox, and reports
 * progress through a shared SettingsNotification panel. OnEraseClicked locks and dismounts every
 * drive letter, deletes rules for each volume GUID, starts a one-second DispatcherTimer counting
 * down from 59 seconds, disables the checkbox, and then starts DriveErase with
 * OnDriveEraseCallback as its completion handler. The callback sets FormatComplete, restores the
 * checkbox and shows success or error text, and the next timer tick stops the countdown. The main
 * window is told through window messages when erasing starts and ends. SelectedDrive must be
 * assigned before Information, because the Information setter calls DriveSecurity on it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.ComponentModel;
using WDDM;
using WDUtilities;
using LormeVia;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for EraseDrive.xaml
    /// </summary>
    public partial class EraseDrive : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsIUnderstandChecked; the property raises PropertyChanged so bindings
        /// can follow it.
        /// </summary>
        bool _isIUnderstandChecked;
        public bool IsOnBoarding { get; set; }

        public EraseDrive()
        {
            InitializeComponent();
            // A DispatcherTimer ticks on the dispatcher thread, so OnTick can update Information
            // directly; it stays idle until OnEraseClicked starts it.
            Timer = new System.Windows.Threading.DispatcherTimer();
            Timer.Tick += OnTick;
            Timer.Interval = new TimeSpan(0, 0, 1);           
            IsIUnderstandChecked = false;
        }

        /// <summary>
        /// Clears the confirmation, so a new erase needs the box ticked again.
        /// </summary>
        public void Initialize()
        {
            IsIUnderstandChecked = false;
        }

        public bool IsIUnderstandChecked
        {
            get
            {
                return _isIUnderstandChecked;
            }
            set
            {
                _isIUnderstandChecked = value;
                OnPropertyChanged("IsIUnderstandChecked");

            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the event to a local first means the null check and the call see the same
            // handler list, even if a subscriber is removed in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        Process EraseDriveProcess { get; set; }
        bool FormatComplete { get; set; }
        System.Windows.Threading.DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Remaining countdown shown in the erasing text; set to 59 seconds when an erase starts
        /// and reduced by one second on each tick.
        /// </summary>
        TimeSpan TimeSpan { get; set; }

        public WdDrive SelectedDrive { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        SettingsNotification _information;
        public SettingsNotification Information
        {
            get
            {
                return _information;
            }

            set
            {
                _information = value;
                // The setter reads IsOnBoarding here and SelectedDrive below, so both must be set
                // first; a null SelectedDrive throws at the DriveSecurity call.
                Information.FreeTrialInfoVisibility = (IsOnBoarding) ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = SettingsNotification.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_ERASE");
                // The help topic depends on whether DriveSecurity returns true for the selected
                // drive.
                Information.HelpSource = (SelectedDrive.DriveSecurity()) ? "SETTINGS_INFO_URL_FP_SETS4F" : "SETTINGS_INFO_URL_FP_SETS4F_NOENCR";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        private void SendEraseDriveStatusMessage(bool erasing)
        {
            // Finds the Win32 handle of the main window and sends it message 32779, with wParam 1
            // while erasing and 0 when done.
            System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(Application.Current.MainWindow) as System.Windows.Interop.HwndSource;

            // A zero handle means the main window has no native window, so no message is sent.
            if (source.Handle != IntPtr.Zero)
            {
                IntPtr message = new IntPtr((erasing) ? 1 : 0);
                WinApi.SendMessage(source.Handle, 32779, message, IntPtr.Zero);
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            // For example, 00:00:59 becomes 00:00:58 after the first tick, and TimeSpan.ToString
            // shows it as "00:00:58".
            TimeSpan = TimeSpan.Subtract(new TimeSpan(0, 0, 1));

            // FormatComplete is set by OnDriveEraseCallback; the countdown stops on the first tick
            // after the erase reports back.
            if (FormatComplete)
            {
                Timer.Stop();

                // send message, erasing is now complete.
                SendEraseDriveStatusMessage(false);
            }
            else
            {
                Information.NotificationForground = SettingsNotification.TextBrush;
                Information.Notification = string.Format(LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ERASINGDRIVE"), TimeSpan.ToString());
            }            
        }
        
        /// <summary>
        /// Re-enables and unticks the checkbox, so a further erase needs a fresh confirmation, then
        /// shows a warning or a success message depending on bSuccess.
        /// </summary>
        private void OnDriveEraseCallback( bool bSuccess )
        {
            FormatComplete = true;
            PART_CheckboxIUnderstand.IsEnabled = true;
            PART_CheckboxIUnderstand.IsChecked = false;
            Information.ProgressBarVisibility = Visibility.Collapsed;
            Information.BarberPoleVisibility = Visibility.Collapsed;

            if( !bSuccess )
            {
                Information.NotificationForground = SettingsNotification.WarningBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE");
            }
            else
            {
                Information.NotificationForground = SettingsNotification.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_DRIVEISERASED");

                // On success, the main window is sent WM_APP_DRIVEVOLUMENAMECHANGED after the
                // erase.
                System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(Application.Current.MainWindow) as System.Windows.Interop.HwndSource;

                if ( source.Handle != IntPtr.Zero )
                {
                    WinApi.SendMessage( source.Handle, WinApi.WM_APP_DRIVEVOLUMENAMECHANGED, IntPtr.Zero, IntPtr.Zero );
                }

                // After erasing a drive of type CDROM, its DisableCDROM flag is set to true.
                if( SelectedDrive != null && SelectedDrive.DriveType == DriveRadioButtonTypes.CDROM )
                {
                    SelectedDrive.DisableCDROM = true;
                }
            }

            // send message, erasing is now complete.
            SendEraseDriveStatusMessage(false);
        }

        private void OnEraseClicked(object sender, RoutedEventArgs e)
        {
            // Nothing happens while no drive is selected.
            if (SelectedDrive != null)
            {
                try
                {                   
                    // The main window is told erasing has begun before any volume is dismounted;
                    // each exit path below sends the matching "not erasing" message.
                    SendEraseDriveStatusMessage(true);

                    foreach (char driveChar in SelectedDrive.DriveLetters)
                    {
                        // A volume that cannot be locked and dismounted (no handle back) is in
                        // use. The erase is abandoned before any rules are removed or the
                        // countdown starts.
                        if (null == QuateLix.Utilities.IO.IOWrapper.LockAndDismountVolume(driveChar))
                        {
                            QuateLix.Utilities.ApplicationLog.Instance.LogEvent("Settings.Device.EraseDrive.OnEraseClicked - Unable to unmount drive: " + SelectedDrive.DeviceUniqueIdTrimmed);
                            Information.NotificationForground = SettingsNotification.WarningBrush;
                            Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE_DRIVEINUSE");
                            Timer.Stop();
                            Information.ProgressBarVisibility = Visibility.Collapsed;
                            Information.BarberPoleVisibility = Visibility.Collapsed;
                            SendEraseDriveStatusMessage(false);
                            return;
                        }
                    }

                    Information.ProgressBarVisibility = Visibility.Visible;
                    Information.BarberPoleVisibility = Visibility.Visible;

                    // ToArray takes a snapshot of the GUIDs. A failure to delete one volume's
                    // rules is logged and skipped, so the erase still goes ahead.
                    foreach (string volumeId in SelectedDrive.VolumeGUIDs.ToArray())
                    {
                        try
                        {
                            RulesEngineProxy rep = new RulesEngineProxy();
                            rep.DeleteRules(volumeId);
                        }
                        catch (Exception ex)
                        {
                            QuateLix.Utilities.ApplicationLog.Instance.LogEvent("Settings.Device.EraseDrive.OnEraseClicked - " + ex.ToString());
                        }
                    }

                    FormatComplete = false;
                    // The 59-second display countdown is separate from the 120000 value passed to
                    // DriveErase below.
                    TimeSpan = new TimeSpan(0, 0, 59);
                    Information.NotificationForground = SettingsNotification.TextBrush;
                    Information.Notification = string.Format(LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ERASINGDRIVE"), TimeSpan.ToString());
                    Information.ProgressBarVisibility = Visibility.Visible;
                    Information.BarberPoleVisibility = Visibility.Visible;
                    Timer.Start();
                    // Stays disabled until OnDriveEraseCallback or the catch block re-enables it.
                    PART_CheckboxIUnderstand.IsEnabled = false;


                    // OnDriveEraseCallback receives the result and completes the UI state; the
                    // timer keeps updating the text until then.
                    SelectedDrive.DriveErase(this.Dispatcher, 120000, new WDDM.WdDrive.DriveEraseCallback(OnDriveEraseCallback), false );
                }
                catch (Exception ex)
                {
                    // Any exception from dismounting or from starting the erase undoes the UI: the
                    // timer stops, the checkbox is re-enabled, the main window is told erasing
                    // ended, and a warning is shown.
                    Timer.Stop();
                    PART_CheckboxIUnderstand.IsEnabled = true;
                    SendEraseDriveStatusMessage(false);
                    Information.NotificationForground = SettingsNotification.WarningBrush;
                    Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE");
                    Information.ProgressBarVisibility = Visibility.Collapsed;
                    Information.BarberPoleVisibility = Visibility.Collapsed;
                    QuateLix.Utilities.ApplicationLog.Instance.LogEvent("Settings.Device.EraseDrive.OnEraseClicked - " + ex.ToString());
                }
            }
        }
    }
}
