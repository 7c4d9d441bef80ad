/*
 * Lets the user pick and apply a drive standby (sleep) timer from a fixed list of choices. The
 * constructor fills Times from a SleeperTimeInfoCollection and selects nothing. Assigning
 * SelectedDrive reads the drive's current timer, rounds it up to one of five known values and
 * selects the matching entry. The set button writes the selected entry's ActualTime to the drive
 * and reports the outcome through the shared SettingsNotification. SelectedDrive must be assigned
 * before the button is used, since that is what gives SelectedIndex a value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LormeVia;
using WDDM;
using QuateLix.Collections;
using QuateLix.Controls;
using QuateLix.Model;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for SleepTimer.xaml
    /// </summary>
    public partial class SleepTimer : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
		public bool IsOnBoarding
		{
			get;
			set;
		}

        private ObservableCollection<SleeperTimeInfo> _times = new ObservableCollection<SleeperTimeInfo>( );
        private int _selectedIndex;
        private WdDrive _selectedDrive;
        private SettingsNotification _information;
        /// <summary>
        /// Initializes a new instance of the SleepTimer class.
        /// </summary>
        public SleepTimer()
        {
           InitializeComponent( );

            // Get the list of possible sleeper timer times.
            SleeperTimeInfoCollection sleeperTimer = new SleeperTimeInfoCollection( );
            sleeperTimer.Load( );
            foreach (SleeperTimeInfo sti in sleeperTimer)
            {
                _times.Add(sti);
            }
            // -1 leaves the list with no selection until a drive is assigned.
            SelectedIndex = -1;
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                OnPropertyChanged( "SelectedIndex" );
            }
        }

        public WdDrive SelectedDrive
        {
            get
            {
                return _selectedDrive;
            }
            set
            {
                // The setter calls the drive straight away, so a drive must be assigned here.
                _selectedDrive = value;

                // Pick a default value for the standby timer as the largest invalid one.
                uint defaultSleepTime = System.UInt32.MaxValue;

                // Query the device for its current standby timer value.
                uint standby = SelectedDrive.GetStandByTimer( );
                // Each branch rounds the value up to the next listed value. Example: 7000 falls in
                // (6000, 9000] and becomes 9000. A reading of 0 or above 54000 leaves
                // UInt32.MaxValue, which is passed to FindItem unchanged.
                if ((standby > 0) && (standby <= 6000))
                {
                    // Use this closest value.
                    defaultSleepTime = 6000;
                }
                else if ((standby > 6000) && (standby <= 9000))
                {
                    // Use this closest value.
                    defaultSleepTime = 9000;
                }
                else if ((standby > 9000) && (standby <= 18000))
                {
                    // Use this closest value.
                    defaultSleepTime = 18000;
                }
                else if ((standby > 18000) && (standby <= 27000))
                {
                    // Use this closest value.
                    defaultSleepTime = 27000;
                }
                else if ((standby > 27000) && (standby <= 54000))
                {
                    // Use this closest value.
                    defaultSleepTime = 54000;
                }

                SleeperTimeInfoCollection sleeperTimer = new SleeperTimeInfoCollection( );
                sleeperTimer.Load( );
                // The index comes from a freshly loaded collection but is applied to Times. Both
                // are filled by Load from the same collection type, so they must list their items
                // in the same order.
                SelectedIndex = sleeperTimer.FindItem(defaultSleepTime);
            }
        }

        public ObservableCollection<SleeperTimeInfo> Times
        {
            get { return _times; }
            private set { _times = value; }
        }

        protected void OnPropertyChanged( string name )
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (null != handler)
            {
                handler.Invoke( this, new PropertyChangedEventArgs(name) );
            }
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
                Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;
				Information.ProgressBarVisibility = Visibility.Hidden;
                Information.BarberPoleVisibility = Visibility.Hidden;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_SLEEPTIMER");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4E";
				Information.ProgressBarMaximum = 100;
				Information.ProgressBarValue = 100;
			}
        }
    
        private void OnSetSleepTimerclicked( object sender, RoutedEventArgs e )
        {
            if (null != SelectedDrive)
            {
                // Uses the index as stored, so it relies on the drive setter having picked a valid
                // entry.
                SleeperTimeInfo info = Times[SelectedIndex];
                if (SelectedDrive.SetStandByTimer(info.ActualTime))
                {
                    // The foreground is reset to TextBrush on success because an earlier failure
                    // may have left WarningBrush on the shared notification.
                    Information.NotificationForground = NotificationInformation.TextBrush;
                    Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_TIMERHASBEENSET");
                }
                else
                {
                    Information.NotificationForground = NotificationInformation.WarningBrush;
                    Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_PROBLEMSETTINGSLEEPTIMER");
                }
            }
        }
    }
}
