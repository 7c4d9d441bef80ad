/*
 * Shows the registration-complete step of the drive settings. Apart from the XAML setup, its only
 * logic pushes a fixed notification text, help topic and full progress value into the
 * SettingsNotification it is handed.
 */
using System.Windows;
using System.Windows.Controls;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Model;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for RegistrationComplete.xaml
    /// </summary>
    public partial class RegistrationComplete : UserControl
    {
		public bool IsOnBoarding
		{
			get;
			set;
		}

        public RegistrationComplete()
        {
            InitializeComponent();
        }

		public SettingsNotification Information
		{
			get
			{
				return _information;
			}
			set
			{
				_information = value;
				// IsOnBoarding is read only at this point, so it must be assigned before
				// Information; onboarding hides the free-trial panel, and any other case shows it.
				Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;
				Information.ProgressBarVisibility = Visibility.Hidden;
                Information.BarberPoleVisibility = Visibility.Hidden;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_REGISTRATIONCOMPLETE");
                Information.HelpSource = "SETTINGS_INFO_URL_SETS2C";
				Information.ProgressBarMaximum = 100;
				Information.ProgressBarValue = 100;
			}
		}

		private SettingsNotification _information;
    }
}
