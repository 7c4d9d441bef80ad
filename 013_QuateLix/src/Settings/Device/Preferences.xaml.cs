/*
 * Shows the software preferences page: a check-for-updates option stored in application settings
 * and a handler that sends a window message to the main window. The Information setter resets the
 * shared notification panel to this page's default text and help key.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using WDActivation;
using System.Windows;
using System.Windows.Interop;
using WDUtilities;
using QuateLix.Controls;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for Preferences.xaml
    /// </summary>
    public partial class Preferences : UserControl, INotifyPropertyChanged
    {
        #region Constructors

        public Preferences()
        {
            InitializeComponent();
        }

        #endregion

        #region Data Bindings

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        /// <summary>
        /// Reads and writes SoftwareUpdateText directly in the user settings and saves on every
        /// change, so the choice persists without a separate save step.
        /// </summary>
        public bool IsCheckForUpdatesChecked
        {
            get
            {
                return QuateLix.Properties.Settings.Default.SoftwareUpdateText;
            }
            set
            {
                QuateLix.Properties.Settings.Default.SoftwareUpdateText = value;
                QuateLix.Properties.Settings.Default.Save();
                OnPropertyChanged("IsCheckForUpdatesChecked"); 
            }
        }
      
        private SettingsNotification _information;

        /// <summary>
        /// Resets the panel when assigned; IsOnBoarding must be set beforehand for the free-trial
        /// visibility to match.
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
                Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDSOFTWARESETTINGS_PREFERENCES");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS2E";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            } 
        }

        public bool IsOnBoarding { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Sends message 32780 with zero parameters to the main window's handle through
        /// SendMessage, which waits until the window has processed it. It does so only when the
        /// handle is non-zero, then clears IsDriveSettingsOnly on the panel whether or not the
        /// message was sent.
        /// </summary>
        private void OnEnableBackupRetrieve(object sender, RoutedEventArgs e)
        {
            HwndSource mainWindowPresentationSource = PresentationSource.FromVisual(Application.Current.MainWindow) as HwndSource;
            if (mainWindowPresentationSource.Handle != IntPtr.Zero)
            {
                WinApi.SendMessage(mainWindowPresentationSource.Handle, 32780, IntPtr.Zero, IntPtr.Zero);
            }

           Information.IsDriveSettingsOnly = false;
        }

        #endregion        
    }
}
