/*
 * Edits how many versions the backup manager keeps, through WDBackupManager.MaxVersions. The
 * constructor loads that value into both the edited VersionDepth and the stored
 * CurrentVersionDepth, so Apply starts disabled. Editing VersionDepth enables Apply while the two
 * differ. Applying writes the value and reads it back from the manager, and failures are logged
 * rather than shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.Remoting;

using QuateLix.Controls;
using L = LormeVia.LocaleMgr;

using WDBackupService;
using QuateLix.Utilities;

namespace QuateLix.Settings.Software
{
    public partial class FileHistory : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public FileHistory()
        {
            InitializeComponent();

            try
            {
                WDBackupManager wdbm = new WDBackupManager();
                // If the manager cannot be created or read, the error is logged and both depths
                // stay 0.
                VersionDepth = CurrentVersionDepth = wdbm.MaxVersions;
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.LogEvent("Settings.Software.FileHistory - " + e.ToString());
            }
        }

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// True while the edited and stored depths differ; assigning to it has no effect.
        /// </summary>
        public bool IsApplyEnabled
        {
            get { return (CurrentVersionDepth == VersionDepth) ? false : true; }
            set { }
        }

        private short CurrentVersionDepth { get; set; }

        private short _versionDepth;
        public short VersionDepth 
        {
            get { return _versionDepth; }
            set
            {
                // Notifies only on a real change. IsApplyEnabled is announced together with it
                // because it depends on this value.
                if (value != _versionDepth)
                {
                    _versionDepth = value;
                    OnPropertyChanged("VersionDepth");
                    OnPropertyChanged("IsApplyEnabled");
                }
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
                Information.Notification = L.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDSOFTWARESETTINGS_DEPTH");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS2B";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                WDBackupManager wdbm = new WDBackupManager();
                wdbm.MaxVersions = VersionDepth;
                // Reads the value back instead of copying VersionDepth, so if the manager keeps a
                // different value, for example 5 after writing 7, the depths differ and Apply
                // stays enabled.
                CurrentVersionDepth = wdbm.MaxVersions;
                OnPropertyChanged("IsApplyEnabled");
            }
            catch (Exception ex)
            {
                QuateLix.Utilities.ApplicationLog.Instance.LogEvent("Settings.Software.OnApplyClicked - " + ex.ToString());
            }
       }

    }
}
