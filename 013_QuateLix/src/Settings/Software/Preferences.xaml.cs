/*
 * Shows and changes whether automatic update checks are enabled, and can start an update check on
 * demand. When the control is initialized it reads the update configuration from the backup
 * manager and uses only the enabled flag for the PART_AutoCheck box. Apply writes the
 * configuration back, and any error from the manager or the update check is shown through
 * WindowHelper.ShowException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using QuateLix.Controls;
using L = LormeVia.LocaleMgr;

using WDBackupService;
using WDUtilities;


namespace QuateLix.Settings.Software
{
    public partial class Preferences : UserControl
    {
        public Preferences()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after the constructor's InitializeComponent, so PART_AutoCheck exists; the hour,
        /// interval and last-update values read here are discarded.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            try
            {
                IWDBackupManager2 wdbm = new WDBackupManager();
                bool enabled;
                uint hour, interval; 
                _SYSTEMTIME lastUpdate;
                wdbm.GetUpdateConfiguration(out enabled, out hour, out interval, out lastUpdate);
                PART_AutoCheck.IsChecked = enabled;
            }
            catch (Exception ex)
            {
                WindowHelper.ShowException(ex);
            }
        }

        private SettingsNotification _information = null;
        public SettingsNotification Information
        {
            get { return _information; }
            set
            {
                _information = value;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = L.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDSOFTWARESETTINGS_PREFERENCES");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS2E";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        /// <summary>
        /// The current configuration is read first so that the last-update fields not set below
        /// keep their stored values. Enabled comes from the checkbox, hour is 0 and interval is 1.
        /// The last update takes today's year, month and day, with its hour set to 12 and its day
        /// of week set to 0.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            try
            {
                IWDBackupManager2 wdbm = new WDBackupManager();
                bool enabled;
                uint hour, interval;
                _SYSTEMTIME lastUpdate;
                wdbm.GetUpdateConfiguration(out enabled, out hour, out interval, out lastUpdate);
                enabled = (bool)PART_AutoCheck.IsChecked;
                hour = 0;
                interval = 1;
                lastUpdate.wHour = 12;
                var dt = DateTime.Now;
                lastUpdate.wYear = (ushort)dt.Year;
                lastUpdate.wMonth = (ushort)dt.Month;
                lastUpdate.wDay = (ushort)dt.Day;
                lastUpdate.wDayOfWeek = 0;
                wdbm.SetUpdateConfiguration(enabled, hour, interval, lastUpdate);
            }
            catch (Exception ex)
            {
                WindowHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Delegates the check to SoftwareUpdate.CheckForUpdate; it does not depend on the checkbox
        /// or on Apply.
        /// </summary>
        private void OnCheckNow(object sender, RoutedEventArgs e)
        {
            try
            {
                WDUpdateUI.SoftwareUpdate.CheckForUpdate();
            }
            catch (Exception ex)
            {
                WindowHelper.ShowException(ex);
            }
        }
    }
}
