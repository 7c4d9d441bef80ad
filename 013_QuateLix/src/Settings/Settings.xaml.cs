/*
 * Hosts the settings screens inside the PART_Content scroll area and swaps its content between the
 * setup selection, software settings and device settings views. OnApplyTemplate picks the first
 * view: device settings during onboarding or in drive-settings-only mode, otherwise setup
 * selection when the drive supports drive settings, else software settings. One
 * SettingsNotification instance is handed to whichever view is shown, and each view resets its
 * text and progress fields. During onboarding the back and continue buttons raise bubbling routed
 * events for the host to handle. Outside onboarding, back returns to the setup selection.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Utilities;
using L = LormeVia.LocaleMgr;
using QuateLix.Settings.Software;
using QuateLix.Settings.Device;
using WDDM;


namespace QuateLix.Settings
{
    public partial class Settings : WorkPanel, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnBackClicked only while IsOnBoarding is true; outside onboarding, back is
        /// handled inside this panel.
        /// </summary>
        public static readonly RoutedEvent BackClickEvent = EventManager.RegisterRoutedEvent(
            "BackClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Settings));
        public static readonly RoutedEvent ContinueToHomeClickEvent = EventManager.RegisterRoutedEvent(
            "ContinueToHomeClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Settings));
        #region overrides
        public Settings()
        {
            // Assigning Information here runs its setter before the markup loads, so the change
            // subscription and the default notification text are in place first.
            Information = new SettingsNotification();
            InitializeComponent();
        }

        /// <summary>
        /// Explicit backing delegate for PropertyChanged; the OnPropertyChanged(string) overload
        /// invokes it.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        /// <summary>
        /// Handler for the notification's own property changes, not this panel's. Any change to
        /// IsDriveSettingsOnly, whatever the new value, makes the back button visible.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsDriveSettingsOnly":
                    // Detaching here means the handler reacts to the first IsDriveSettingsOnly
                    // change only; later changes leave the back button alone.
                    Information.PropertyChanged -= OnPropertyChanged;                    
                    BackButtonVisibility = Visibility.Visible;
                    break;
            }
            
        }

        /// <summary>
        /// A plain auto property with no change notification, read by OnApplyTemplate and the
        /// button properties. It must be set before the template is applied to affect the first
        /// view.
        /// </summary>
        public bool IsOnBoarding { get; set; }

        private ScrollableArea _cc;
        public ScrollableArea ContentControl
        {
            get 
            {
                // The lookup happens once and the result is cached. ApplyTemplate builds the
                // area's template parts before callers set properties or Content on it.
                if (_cc == null)
                {
                    _cc = FindName("PART_Content") as ScrollableArea;
                    _cc.ApplyTemplate();
                }
                return _cc;
            }
        }

        /// <summary>
        /// When IsOnBoarding is true, the App's SelectedDestDrive becomes the drive and device
        /// settings are shown. The activation and free-trial controls are also hidden. Otherwise
        /// drive-settings-only mode goes straight to device settings, and any other case chooses
        /// from the current drive.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Information.ApplyBindings(PART_NotificationArea);
            if (IsOnBoarding == true)
            {
                var app = Application.Current as App;
                // The SelectedDrive setter switches the view itself; the ShowDeviceSettings call
                // below then replaces it. If FrontParlor.IsDriveErasing is true, the assignment is
                // ignored and the earlier drive stays.
                SelectedDrive = app.SelectedDestDrive;
                ContentControl.DrawEcoSystemDivider = false;
                ContentControl.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ShowDeviceSettings();
                PART_NotificationArea.ActivateButton.Visibility = Visibility.Collapsed;
                PART_NotificationArea.FreeTrialInfo.Visibility = Visibility.Collapsed;
                PART_NotificationArea.InFreeTrialButton.Visibility = Visibility.Collapsed;
            }

            else
            {
                var app = Application.Current as App;
                if (app != null && app.AppSettings.IsDriveSettingsOnly)
                {
                    BackButtonVisibility = Visibility.Collapsed;
                    ShowDeviceSettings();
                }
                else
                {
                    BackButtonVisibility = Visibility.Collapsed;
                    // Reads the field directly, so no drive was set, which is the null case, leads
                    // to software settings.
                    if (_selectedDrive != null && _selectedDrive.SupportsDriveSettings)
                        ShowSetupSelection();
                    else
                        ShowSoftwareSettings();
                }
            }
        }
        #endregion

        #region properties
        private SettingsNotification _information;
        /// <summary>
        /// Each assignment subscribes OnPropertyChanged to the new instance. It also resets the
        /// notification to the advanced drive settings text, with no progress or barber pole, and a
        /// full 100 of 100 bar.
        /// </summary>
        public SettingsNotification Information
        {
            get { return _information; }
            set
            {
                _information = value;
                Information.PropertyChanged += OnPropertyChanged;

                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = L.Instance.LookupString("GENERIC_NOTIFICATION_ADVANCEDDRIVESETTINGS");
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS1A";
            }
        }

        /// <summary>
        /// Raises this panel's PropertyChanged for the given name; it does nothing while there are
        /// no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Content
        /// <summary>
        /// Computed on each read with no change notification; the text depends only on
        /// IsOnBoarding.
        /// </summary>
        public string BackButtonText
        {
            get
            {
                return IsOnBoarding ? L.Instance.LookupString("GENERIC_BUTTON_RETURNTOBACKUP") : L.Instance.LookupString("SETTINGS_BUTTON_BACKTOMAINSETTINGS");
            }
        }

        private Visibility _backButtonVisibility;
        /// <summary>
        /// During onboarding the getter always returns Hidden, which keeps the button's layout
        /// space, whatever was stored. The setter raises a change even when the value is the same.
        /// </summary>
        public Visibility BackButtonVisibility
        {
            get { return IsOnBoarding ? Visibility.Hidden : _backButtonVisibility; }
            set
            {
                _backButtonVisibility = value;
                OnPropertyChanged("BackButtonVisibility");
            }
        }

        /// <summary>
        /// Visible only when onboarding and drive-settings-only are both true.
        /// ContinueToHomeButtonVisibility requires the flag to be false, so at most one of the two
        /// buttons shows, and neither shows outside onboarding.
        /// </summary>
        public Visibility FinishButtonVisibility
        {
            get
            {
                var app = Application.Current as App;
                return app != null && app.AppSettings.IsDriveSettingsOnly && IsOnBoarding
                           ? Visibility.Visible
                           : Visibility.Collapsed;
            }
        }

        public Visibility ContinueToHomeButtonVisibility
        {
            get
            {
                var app = Application.Current as App;
                return app != null && !app.AppSettings.IsDriveSettingsOnly && IsOnBoarding
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private WdDrive _selectedDrive = null;
        /// <summary>
        /// While FrontParlor.IsDriveErasing is true, the whole assignment is dropped: neither the
        /// value nor the view changes. Otherwise a null drive, or one without
        /// SupportsDriveSettings, shows software settings, and any other drive shows the setup
        /// selection.
        /// </summary>
        public WdDrive SelectedDrive
        {
            get { return _selectedDrive; }
            set
            {
                if (FrontParlor.IsDriveErasing == false)
                {
                    _selectedDrive = value;
                    if(value == null)
                    {
                        ShowSoftwareSettings();
                    }
                    else
                    {
                        if(_selectedDrive != null && _selectedDrive.SupportsDriveSettings) 
                        {
                            ShowSetupSelection();
                        }
                        else
                        {
                            ShowSoftwareSettings();
                        }
                    }
                }
            }
        }

        private bool _isShowingDeviceSettings = false;
        /// <summary>
        /// ShowDeviceSettings sets the field to true and the other Show methods reset it to false.
        /// Writing the property directly does not change the view.
        /// </summary>
        public bool IsShowingDeviceSettings
        {
            get { return _isShowingDeviceSettings; }
            set { _isShowingDeviceSettings = value; }
        }
        #endregion
        #region setup_software
        /// <summary>
        /// Created on first use and reused afterwards; Initialize is called again each time the
        /// view is shown.
        /// </summary>
        private SoftwareSettings SoftwareSettings { get; set; }

        /// <summary>
        /// Wired to SetupSelection.SetupSoftwareClick. It behaves like ShowSoftwareSettings except
        /// that the back button is made visible, so OnBackClicked can return to the selection.
        /// </summary>
        private void OnSetupSoftwareClick(object sender, RoutedEventArgs e)
        {
            BackButtonVisibility = Visibility.Visible;
            _isShowingDeviceSettings = false;
            if (SoftwareSettings == null)
                SoftwareSettings = new SoftwareSettings();
            SoftwareSettings.Initialize();
            SoftwareSettings.Information = Information;
            ContentControl.Content = SoftwareSettings;
        }
        #endregion
        #region device_settings

        private DeviceSettings DeviceSettings { get; set; }

        /// <summary>
        /// Used when there is no selection screen to return to, which is why the back button is
        /// collapsed.
        /// </summary>
        private void ShowSoftwareSettings()
        {
            BackButtonVisibility = Visibility.Collapsed;
            _isShowingDeviceSettings = false;
            if (SoftwareSettings == null)
                SoftwareSettings = new SoftwareSettings();
            SoftwareSettings.Initialize();
            SoftwareSettings.Information = Information;
            ContentControl.Content = SoftwareSettings;
        }

        /// <summary>
        /// The view is built and templated once. Each show reruns Initialize, copies the onboarding
        /// flag, notification and drive into it, and calls CheckSecurity before it becomes the
        /// content.
        /// </summary>
        private void ShowDeviceSettings()
        {
            //Suppress the back button if in drive settings only mode.
            var app = Application.Current as App;
            BackButtonVisibility = app != null && app.AppSettings.IsDriveSettingsOnly ? Visibility.Collapsed : Visibility.Visible;

            _isShowingDeviceSettings = true;
            if (DeviceSettings == null)
            {
                DeviceSettings = new DeviceSettings();
                DeviceSettings.ApplyTemplate();
            }
            DeviceSettings.Initialize();
            DeviceSettings.IsOnBoarding = IsOnBoarding;
            DeviceSettings.Information = Information;
            DeviceSettings.SelectedDrive = SelectedDrive;
            DeviceSettings.CheckSecurity();
            ContentControl.Content = DeviceSettings;
        }

        /// <summary>
        /// Wired to SetupSelection.SetupDeviceClick and does nothing without a drive. For a NAS
        /// drive, Process.Start hands SetupURL to the shell instead of opening the device settings
        /// view.
        /// </summary>
        private void OnSetupDeviceClick(object sender, RoutedEventArgs e)
        {
            if (SelectedDrive != null)
            {
                if (SelectedDrive.IsNAS)
                {
                    System.Diagnostics.Process.Start(SelectedDrive.SetupURL);
                }

                else
                {
                    ShowDeviceSettings();
                }
            }
        }
        #endregion
        #region setup

        private SetupSelection SetupSelection { get; set; }
        /// <summary>
        /// The selection view is created once, and its two click handlers are attached only then,
        /// so repeated shows add no duplicate handlers. The notification and drive are pushed on
        /// every call. Any exception is caught and ignored, leaving the previous content in place.
        /// </summary>
        private void ShowSetupSelection()
        {
            BackButtonVisibility = Visibility.Collapsed;
            _isShowingDeviceSettings = false;
            try
            {
                if (ContentControl != null)
                {
                    if (this.SetupSelection == null)
                    {
                        this.SetupSelection = new SetupSelection();
                        this.SetupSelection.SetupSoftwareClick += OnSetupSoftwareClick;
                        this.SetupSelection.SetupDeviceClick += OnSetupDeviceClick;
                    }
                    this.SetupSelection.Information = Information;
                    this.SetupSelection.SelectedDrive = SelectedDrive;
                    ContentControl.Content = this.SetupSelection;
                }
            }
            catch
            {
            }
        }
        #endregion
        [Category("Behavior")]
        public event RoutedEventHandler BackClick
        {
            add { AddHandler(BackClickEvent, value); }
            remove { RemoveHandler(BackClickEvent, value); }
        }

        /// <summary>
        /// During onboarding the click bubbles out as BackClick for the host; otherwise the panel
        /// returns to its own setup selection.
        /// </summary>
        private void OnBackClicked(object sender, RoutedEventArgs e)
        {
            if (IsOnBoarding)
            {
                var args = new RoutedEventArgs(BackClickEvent);
                RaiseEvent(args);
            }
            else
            {
                ShowSetupSelection();
            }
        }

        [Category("Behavior")]
        public event RoutedEventHandler ContinueToHomeClick
        {
            add { AddHandler(ContinueToHomeClickEvent, value); }
            remove { RemoveHandler(ContinueToHomeClickEvent, value); }
        }

        /// <summary>
        /// Only re-raises the click as a bubbling ContinueToHomeClick; the panel does not change
        /// its own content.
        /// </summary>
        private void OnContinueToHomeClick(object sender, RoutedEventArgs e)
        {
            var args = new RoutedEventArgs(ContinueToHomeClickEvent);
            RaiseEvent(args);
        }
    }

    /// <summary>
    /// Notification model for the settings screens, with a fixed automation id and name.
    /// IsDriveSettingsOnly has no field of its own: it reads and writes the flag in
    /// App.AppSettings, and reports false when the current application is not an App.
    /// </summary>
    public class SettingsNotification : NotificationInformation
    {
        public SettingsNotification()
        {
            NotificationAutomationId = 5999;
            NotificationAutomationName = "SettingsNotification";
        }

        public bool IsDriveSettingsOnly
        {
            get
            {
                var app = Application.Current as App;
                if (app == null)
                    return false;
                return app.AppSettings.IsDriveSettingsOnly;   
            }
            set
            {
                var app = Application.Current as App;
                if (app != null)
                {
                    app.AppSettings.IsDriveSettingsOnly = value;
                    // Raised on every set, even an unchanged value, and only when an App exists;
                    // Settings listens for this change once.
                    OnPropertyChanged("IsDriveSettingsOnly");
                }
            }
        }
    }
}
