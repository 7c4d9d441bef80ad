/*
 * Lets the user turn a drive's virtual CD on or off. Setting SelectedDrive parses the firmware
 * version as an integer and decides, per PID, whether that firmware allows disabling. Combined
 * with IsSecuritySet, this sets CanDisableVCD, and the checkbox is set from DisableCDROM. When
 * disabling is not allowed, DownloadLinkVisibility shows a link. Its handler asks Registrar for a
 * firmware link and either opens it or reports the result in the Information panel. OnApplyClicked
 * writes the checkbox state back to the drive.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using QuateLix.Utilities;
using WDDM;
using LormeVia;
using QuateLix.Controls;
using System.ComponentModel;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for VCD.xaml
    /// </summary>
    public partial class VCD : UserControl, INotifyPropertyChanged
    {
        bool _isEnabledChecked;
        /// <summary>
        /// True when the firmware and security state allow the virtual CD to be turned off; it
        /// drives DownloadLinkVisibility.
        /// </summary>
        bool _canDisableVCD;
        WdDrive _selectedDrive;

        public bool IsOnBoarding { get; set; }

        public VCD()
        {
            InitializeComponent();
            // Defaults used until a drive is assigned.
            CanDisableVCD = true;
            IsEnabledChecked = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public bool IsEnabledChecked
        {
            get
            {
                return _isEnabledChecked;
            }
            set
            {
                _isEnabledChecked = value;
                OnPropertyChanged("IsEnabledChecked");
            }
        }

        public bool CanDisableVCD
        {
            get
            {
                return _canDisableVCD;
            }
            set
            {
                _canDisableVCD = value;
                OnPropertyChanged("CanDisableVCD");
                // DownloadLinkVisibility is derived from CanDisableVCD, so its change is announced
                // here as well.
                OnPropertyChanged("DownloadLinkVisibility");
            }
        }

        /// <summary>
        /// Visible only when disabling is not allowed, offering the firmware link instead.
        /// </summary>
        public Visibility DownloadLinkVisibility
        {
            get
            {
                if( !CanDisableVCD )
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }

            set
            {
                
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
                // The getter is used below, so assigning null throws at FirmwareVersion.
                _selectedDrive = value;

                int nFirmware = 0;
                // "1008" parses to 1008. A non-numeric string such as "1.0" fails, leaving bRetVal
                // false, so CanDisableVCD ends up false and the value is logged.
                bool bRetVal = int.TryParse(SelectedDrive.FirmwareVersion, out nFirmware);

                if (bRetVal == true)
                {
                    // PIDs are matched as exact strings. "1112" and "070C" need firmware 1008 or
                    // later, the listed PIDs are allowed at any firmware, and any other PID needs
                    // 1032 or later. For example, PID "070C" with firmware 1010 is allowed, but an
                    // unlisted PID with firmware 1010 is not.
                    switch (_selectedDrive.PID)
                    {
                        case ("1112"):
                            bRetVal = nFirmware >= 1008 ? true : false;
                            break;
                            
                        // CFS fw 1008 allows disabling check.  FW 1101 and later already can. 
                        case ("070C"):
                            bRetVal = nFirmware >= 1008 ? true : false;
                            break;

                        case ("1130"):
                        case ("1131"):
                        case ("1140"):
                        case ("1142"):
                        case ("1150"):
                        case ("1152"):
                        case ("0730"):
                        case ("0731"):
                        case ("0740"):
                        case ("0742"):
                        case ("0750"):
                        case ("0752"):
                        case ("111D"):
                            bRetVal = true;
                            break;

                        default:
                            bRetVal = nFirmware >= 1032 ? true : false;
                            break;
                    }
                }
                else
                {
                    // {0} is a newline, so the drive type and the raw firmware string appear on
                    // separate lines.
                    ApplicationLog.Instance.LogEvent(string.Format("Settings.Device.VCD - Invalid firmware version format: {0}\tDrive type - {1}{0}\tFirmware - {2}", Environment.NewLine, (_selectedDrive.DriveType).ToString(), _selectedDrive.FirmwareVersion));
                }
                
                // The box is checked when the drive's CD-ROM is not disabled.
                IsEnabledChecked = !SelectedDrive.DisableCDROM;
                // For example, firmware that allows disabling but a drive with IsSecuritySet true
                // still gives false, so the link is shown.
                CanDisableVCD = bRetVal && !SelectedDrive.IsSecuritySet;
            }
        }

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
                Information.FreeTrialInfoVisibility = (IsOnBoarding) ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = SettingsNotification.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_VIRTUALCDSETTINGS");
                // The help topic here is fixed, unlike in EraseDrive.
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4G";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var registrar = Registrar.Instance;

            // Always use the default version of 1.0.0.0 so that the link
            // to the support site is always displayed.
            var link = registrar.CheckVersion(SelectedDrive.PID, SelectedDrive.FirmwareVersion, "1.0.0.0", SelectedDrive.IsNAS);

            // The returned string is read by substring: "currentversion" means up to date, "error"
            // gives a warning, and anything else is treated as a link to open.
            if (link.Contains("currentversion"))
            {                
                string strMessage = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_VIRTUALCDSETTINGS");
                strMessage += ": firmware up to date";

                Information.NotificationForground = SettingsNotification.TextBrush;
                Information.Notification = strMessage;           
            }
            else if (link.Contains("error"))
            {
                string strMessage = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_VIRTUALCDSETTINGS");
                strMessage += ": error in server";

                Information.NotificationForground = SettingsNotification.WarningBrush;
                Information.Notification = strMessage;                
            }
            else
            {
                // The link is opened through the shell's default handler.
                Process.Start(link);
            }
        }

        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            // Nothing reaches the drive until Apply; the stored flag is the inverse of the
            // checkbox.
            SelectedDrive.DisableCDROM = !IsEnabledChecked;
        }
    }
}
