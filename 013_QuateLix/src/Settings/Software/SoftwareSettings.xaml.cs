using System;
using System.Windows;
using System.Windows.Controls;
using LormeVia;
using WDDM;
using QuateLix.Utilities;
using WDUtilities;

using QuateLix.Controls;

namespace QuateLix.Settings.Software
{
    /// <summary>
    /// Interaction logic for SoftwareSettings.xaml
    /// </summary>
    public partial class SoftwareSettings : UserControl
    {
        private ContentControl _cc;
        private SettingsNotification _information;
        private DiskGaugeStack _sourceStack;

        public SoftwareSettings()
        {
            InitializeComponent();
        }
        // Needed for multi GUI settings to reset all radio butons before displaying just new current one
        public void Initialize()
        {
            // Checked is raised only when IsChecked changes. A button left checked would not raise
            // it again when the same section is shown next time.
            PART_FileHistoryButton.IsChecked = false;
            PART_RetrieveFolderButton.IsChecked = false;
            PART_PreferencesButton.IsChecked = false;
            PART_DropboxAccountButton.IsChecked = false;
            // _cc can still be null here if neither the template lookup nor the Loaded handler has
            // run yet.
            if (_cc != null)
            {
                _cc.Content = null;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _cc = FindName("PART_Content") as ContentControl;
            _cc.Unloaded += new RoutedEventHandler(_cc_Unloaded);
        }

        protected void _cc_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Accessor for Information
        /// </summary>
        public SettingsNotification Information
        {
            get { return _information; }
            set
            {
                _information = value;
                // A null notification is accepted and simply left unconfigured.
                if (Information != null)
                {
                    Information.ProgressBarVisibility = Visibility.Collapsed;
                    Information.BarberPoleVisibility = Visibility.Collapsed;
                    Information.NotificationForground = NotificationInformation.TextBrush;
                    Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDSOFTWARESETTINGS_BASE");
                    Information.HelpSource = SmartWareLocaleMgr.Instance.GetLookupKey("SETTINGS_INFO_URL_FP_SETS2A");

                    Information.ProgressBarMaximum = 100;
                    Information.ProgressBarValue = 100;
                }
            }
        }

        /// <summary>
        /// Handler for content control loaded to keep the control where content is shown
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnContentControlLoaded(object sender, RoutedEventArgs e)
        {
            // Get the content control so we know where to add content
            if (_cc == null)
            {
                _cc = sender as ContentControl;
            }
        }

        /// <summary>
        /// App version information
        /// </summary>
        public string Version
        {
            get
            {
                // App version is in the form of x.y.z.w
                string vers = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Localize to language before returning app version
                return string.Format(LocaleMgr.Instance.LookupString("ABOUT_LABEL_VERSION"), vers);
            }
        }

        /// <summary>
        /// Cloud account string. Returns a different string for China users
        /// </summary>
        public string CloudAccountLabel
        {
            get
            {
                // Chinese cultures get a generic cloud-accounts label instead of the Dropbox one.
                var lookupString = LocaleMgr.IsChinese(System.Globalization.CultureInfo.CurrentCulture) ? "CLOUD_ACCOUNTS_lbl" : "DROPBOX_ACCOUNT_lbl";
                var label = LocaleMgr.Instance.LookupString(lookupString);
                return label;
            }
        }

        /// <summary>
        /// Source loaded event; sets up the gauge for the local computer drive
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnSourceLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded is raised again each time the gauge re-enters the visual tree. The null check
            // keeps the drive and its partition from being added more than once.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this) && _sourceStack == null)
            {
                _sourceStack = sender as DiskGaugeStack;

                // By default, add default gauge setup Only needs one
                _sourceStack.Drive = new WdDrive(ComputerMgr.IsLaptop() ? DriveRadioButtonTypes.INTERNALDRIVE2s : DriveRadioButtonTypes.INTERNALDRIVE, 
                    Environment.MachineName, false, "", false);
                _sourceStack.Drive.Partitions.Add(new PartitionInfo());
            }
        }
        


        #region FileHistory
        /// <summary>
        /// File History handler
        /// </summary>
        private FileHistory FileHistory { get; set; }
        /// <summary>
        /// Handler for when file history radio button is checked
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnFileHistoryChecked(object sender, RoutedEventArgs e)
        {
            // Section pages are created on first use and reused afterwards, so their state
            // survives switching sections. Information is passed on every switch because the
            // page's setter rewrites the shared notification for that section.
            if (FileHistory == null)
            {
                FileHistory = new FileHistory();
            }
            FileHistory.Information = Information;
            _cc.Content = FileHistory;
        }
        #endregion

        #region Retrieval Folder
        /// <summary>
        /// Retrieval Folder handler
        /// </summary>
        private RetrieveFolder RetrieveFolder { get; set; }
        /// <summary>
        /// Handler for when retrieval folder radio button is checked
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnRetrieveFolderChecked(object sender, RoutedEventArgs e)
        {
            if (RetrieveFolder == null)
            {
                RetrieveFolder = new RetrieveFolder();
            }
            RetrieveFolder.Information = Information;
            _cc.Content = RetrieveFolder;
        }
        #endregion

        #region Preferences
        /// <summary>
        /// Preferences handler
        /// </summary>
        private Preferences Preferences { get; set; }
        /// <summary>
        /// Handler for when preferences radio button is checked
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnPreferencesChecked(object sender, RoutedEventArgs e)
        {
            if (Preferences == null)
            {
                Preferences = new Preferences();
            }
            Preferences.Information = Information;
            _cc.Content = Preferences;
        }
        #endregion

        #region Dropbox
        /// <summary>
        /// Handler for when dropbox radio button is checked
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnDropboxAccountChecked(object sender, RoutedEventArgs e)
        {
            // Unlike the other sections, this page is created anew on every check. Only the help
            // source is changed, so the notification text from the previous section remains.
            _cc.Content = new DropboxAccount();
            Information.HelpSource = SmartWareLocaleMgr.Instance.GetLookupKey("SETTINGS_INFO_URL_FP_SETS2G");
        }
        #endregion
    }
}
