/*
 * Shows the details of one selected drive (name, serial number, capacity, firmware, host OS and a
 * product image) beside a column of toggle buttons. Each button swaps a sub-panel into the content
 * host _cc. Setting SelectedDrive refreshes the drive-derived bindings through PropertyChanged,
 * and in onboarding mode it also picks the first step of a label, security and registration
 * sequence. The sub-panels' own PropertyChanged events then advance that sequence by setting the
 * next Is...Checked flag and showing check marks. IsOnBoarding switches margins, panel widths (220
 * or 400) and which buttons are visible. Information and IsOnBoarding should be assigned before
 * SelectedDrive, because the drive setter writes Information.HelpSource and reads IsOnBoarding.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LormeVia;
using WDDM;
using QuateLix.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for DeviceSettings.xaml
    /// </summary>
    public partial class DeviceSettings : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only through OnPropertyChanged(string). Most computed properties below have no
        /// backing field, so bindings see a new value only when some setter raises that property's
        /// name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region members
        /// <summary>
        /// Host for whichever sub-panel is active. It is looked up by name in OnApplyTemplate, and
        /// every button handler empties it and then assigns a new Content.
        /// </summary>
        private System.Windows.Controls.ContentControl _cc;
        /// <summary>
        /// Shared notification model. It is handed to every sub-panel, and its IsDriveSettingsOnly
        /// change is handled by OnPropertyChanged(object, PropertyChangedEventArgs).
        /// </summary>
        private SettingsNotification _information;
        private bool _isOnBoarding;
        private bool _isInvertedDisplay;
        /// <summary>
        /// Drive whose details are displayed. Computed getters that read it check it for null
        /// first.
        /// </summary>
        private WdDrive _selectedDrive;
        /// <summary>
        /// Captured on the first Loaded event of the destination gauge. Being non-null also marks
        /// that OnDestinationLoaded has already run its setup.
        /// </summary>
        private DiskGaugeStack _destinationStack;
        /// <summary>
        /// Stored check-mark states. In onboarding they start Hidden, and they become Visible as
        /// each step completes. Outside onboarding they are Collapsed.
        /// </summary>
        private Visibility _setLabelCheckMarkVisibility;
        private Visibility _setSecurityCheckMarkVisibility;
        private Visibility _registerCheckMarkVisibility;
        /// <summary>
        /// Flags bound to the step toggle buttons. The label, security and registration flags
        /// exclude each other through their setters.
        /// </summary>
        private bool _isPreferencesChecked;
        private bool _isSetLabelChecked;
        private bool _isSetSecurityChecked;
        private bool _isRegistrationChecked;
        #endregion //members

        #region contructor
        public DeviceSettings()
        {
            InitializeComponent();

            // Goes through the setters rather than the fields, so a PropertyChanged event is
            // raised for each initial value.
            IsSetLabelChecked = false;
            IsSetSecurityChecked = false;
            IsRegistrationChecked = false;
            SetLabelCheckMarkVisibility = Visibility.Collapsed;
            SetSecurityCheckMarkVisibility = Visibility.Collapsed;
            RegisterCheckMarkVisibility = Visibility.Collapsed;
            // The VCDVisibility setter ignores the value assigned. It only raises PropertyChanged,
            // so bindings re-read the computed getter.
            VCDVisibility = Visibility.Collapsed;
        }
        #endregion //contructor

        #region interface
        /// <summary>
        /// Returns the panel to a state with no sub-panel. It unchecks all eight toggle buttons and
        /// empties the content host if the template has already been applied.
        /// </summary>
        public void Initialize()
        {
            this.PART_SetLabelButton.IsChecked=false;
            this.PART_SetSecurityButton.IsChecked = false;
            this.PART_RegisterButton.IsChecked = false;
            this.PART_DiagnosticsButton.IsChecked = false;
            this.PART_SetSleepTimerButton.IsChecked = false;
            this.PART_EraseDriveButton.IsChecked = false;
            this.PART_VCDButton.IsChecked = false;
            this.PART_PreferencesButton.IsChecked = false;

            // _cc is null until OnApplyTemplate has run, so the guard lets Initialize be called
            // earlier.
            if (null != this._cc)
            {
                this._cc.Content = null;
            }
        }

        /// <summary>
        /// Shows the set-security button when the drive reports DriveSecurity() as true and
        /// collapses it otherwise. When no drive is selected, the button keeps its current
        /// visibility.
        /// </summary>
        public void CheckSecurity()
        {
            if (null != this._selectedDrive)
            {
                if (false == this._selectedDrive.DriveSecurity())
                {
                    this.PART_SetSecurityButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.PART_SetSecurityButton.Visibility = Visibility.Visible;
                }
            }
        }
        #endregion //interface

        #region override
        /// <summary>
        /// Resolves the named content host after the template exists. Every button handler depends
        /// on _cc being set here.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this._cc = this.FindName("PART_Content") as System.Windows.Controls.ContentControl;
            this._cc.Unloaded += new RoutedEventHandler(_cc_Unloaded);
        }
      
        /// <summary>
        /// Receives the Unloaded event of the content host. The body is empty, so unloading changes
        /// no state.
        /// </summary>
        protected void _cc_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion //override

        /// <summary>
        /// Listens to the shared Information object. When IsDriveSettingsOnly changes while the
        /// Preferences step is active, it leaves Preferences: it unchecks the flag, hides the
        /// button, clears the host and restores the default notification.
        /// </summary>
        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsDriveSettingsOnly":
                {
                    if (true == this.IsPreferencesChecked)
                    {
                        // Detaches first, so this handler receives no further events from
                        // Information, including any raised by the writes below.
                        this.Information.PropertyChanged -= OnPropertyChanged;
                        this.IsPreferencesChecked = false;
                        // The assigned value is discarded. The setter only raises PropertyChanged,
                        // and the getter then recomputes from IsOnBoarding and IsSettingsOnly.
                        this.SetPreferencesVisibility = Visibility.Collapsed;

                        this._cc.Content = null;

                        this.Information.NotificationForground = NotificationInformation.TextBrush;
                        this.Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ADVANCEDDRIVESETTINGS");
                        // The self-assignment re-runs the SelectedDrive setter, which resets
                        // HelpSource, re-picks the onboarding step and re-raises every
                        // drive-dependent property.
                        this.SelectedDrive = this.SelectedDrive;
                    }
                    break;
                }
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
                // Subscribes this control to the new object, so its IsDriveSettingsOnly changes
                // reach OnPropertyChanged(object, PropertyChangedEventArgs).
                Information.PropertyChanged += OnPropertyChanged;
                // Reads IsOnBoarding at the moment of assignment. Free-trial info is therefore
                // hidden only if onboarding mode was set before Information.
                Information.FreeTrialInfoVisibility = (true == IsOnBoarding) ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                

                Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ADVANCEDDRIVESETTINGS");
                
                // Maximum and value are both 100, so the bar would read full, although it is
                // collapsed just above.
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        /// <summary>
        /// Onboarding mode changes the check-mark defaults and raises every layout and visibility
        /// property whose getter branches on it. It does not raise IsOnBoarding itself.
        /// </summary>
        public bool IsOnBoarding
        {
            get
            {
                return _isOnBoarding;
            }

            set
            {
                _isOnBoarding = value;

                // Hidden keeps the mark's layout space, so the row does not shift when the mark
                // later turns Visible. Collapsed takes no space.
                SetLabelCheckMarkVisibility = (true == IsOnBoarding) ? Visibility.Hidden : Visibility.Collapsed;
                SetSecurityCheckMarkVisibility = (true == IsOnBoarding) ? Visibility.Hidden : Visibility.Collapsed;
                RegisterCheckMarkVisibility = (true == IsOnBoarding) ? Visibility.Hidden : Visibility.Collapsed;

                OnPropertyChanged("ContentMargin");
                OnPropertyChanged("SeparatorMargin");
                OnPropertyChanged("DockPanelMargin");
                OnPropertyChanged("ImageMargin");
                OnPropertyChanged("DiagnosticsVisibility");
                OnPropertyChanged("SetSleepTimerVisibility");
                OnPropertyChanged("DriveEraseVisibility");
                OnPropertyChanged("VCDVisibility");
                OnPropertyChanged("SetPreferencesVisibility");
            }
        }

        /// <summary>
        /// The top margin is 15 in onboarding and 125 otherwise. The empty setter discards any
        /// assigned value, and the same pattern applies to SeparatorMargin and DockPanelMargin.
        /// </summary>
        public Thickness ContentMargin
        {
            get
            {
                if (IsOnBoarding)
                {
                    return new Thickness(15, 15, 15, 15);
                }
                else
                {
                    return new Thickness(15, 125, 15, 15);
                }
            }

            set
            {
            }
        }

        /// <summary>
        /// The same 15 or 125 top-margin switch as ContentMargin, with no side margins.
        /// </summary>
        public Thickness SeparatorMargin
        {
            get
            {
                if (IsOnBoarding)
                {
                    return new Thickness(0, 15, 0, 15);
                }
                else
                {
                    return new Thickness(0, 125, 0, 15);
                }
            }

            set
            {
            }
        }

        /// <summary>
        /// The same 15 or 125 top switch, with zero side and bottom margins.
        /// </summary>
        public Thickness DockPanelMargin
        {
            get
            {
                if (IsOnBoarding)
                {
                    return new Thickness(0, 15, 0, 0);
                }
                else
                {
                    return new Thickness(0, 125, 0, 0);
                }
            }

            set
            {
            }
        }

        /// <summary>
        /// Both drive-type groups return the same values: top 15 when onboarding and 125 otherwise.
        /// Any unlisted type, or no drive, falls through to a top of 135 in both modes. For
        /// example, DT_PassportE3 outside onboarding gives (5,125,15,0), while DT_None gives
        /// (5,135,15,0).
        /// </summary>
        public Thickness ImageMargin
        {
            get
            {
                if (this.SelectedDrive != null)
                {
                    switch (SelectedDrive.DriveType)
                    {
                        case (DriveRadioButtonTypes.DT_MyBookU3):
                        case (DriveRadioButtonTypes.DT_MyBookE3U3):
                        case (DriveRadioButtonTypes.DT_ElementU3W2W1):
                        case (DriveRadioButtonTypes.DT_MyBookEssentialU3W1):
                        case (DriveRadioButtonTypes.DT_MyBookEssentialE3U3S2):
                        {
                            if (IsOnBoarding)
                            {
                                return new Thickness(5, 15, 15, 0);
                            }
                            else
                            {
                                return new Thickness(5, 125, 15, 0);
                            }
                        }
                        case (DriveRadioButtonTypes.DT_PassportU3W1U2G2):
                        case (DriveRadioButtonTypes.DT_MyPassportStudioU3W07A):

                        case (DriveRadioButtonTypes.DT_PassportE3):
                        case (DriveRadioButtonTypes.DT_MyPassportEssentialU3W07A):
                        {
                            if (IsOnBoarding)
                            {
                                return new Thickness(5, 15, 15, 0);
                            }
                            else
                            {
                                return new Thickness(5, 125, 15, 0);
                            }
                        }
                    }
                }
                return new Thickness(5, 135, 15, 0);
            }

            set
            {
            }
        }

        public string ProductName
        {
            get
            {
                // With no drive, the localized format receives an empty string, so the label shows
                // with a blank name.
                string name = string.Empty;
                if (SelectedDrive != null)
                {
                    // The drive's ToString() result is taken as the display name.
                    name = SelectedDrive.ToString();
                }
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_PRODUCTNAME"), name);
            }
        }

        public string SerialNumber
        {
            get
            {
                // Empty when no drive is selected. The serial number is otherwise inserted into
                // the localized template as-is.
                string serialNumber = string.Empty;
                if (SelectedDrive != null)
                {
                    serialNumber = SelectedDrive.SerialNumber;
                }
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_SERIALNUMBER"), serialNumber);
            }
        }

        public string DriveSize
        {
            get
            {
                long size = 0;
                if (SelectedDrive != null)
                {
                    // Any exception from Capacity is swallowed and leaves size at 0. The label
                    // then shows whatever SizeConverter.BytesToString produces for zero bytes.
                    try
                    {
                        size = SelectedDrive.Capacity;
                    }
                    catch
                    {
                    }
                }
                // The third argument is passed to string.Format but only takes effect if the
                // localized template has a {1} slot.
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_SIZEOFDRIVE"), QuateLix.Utilities.SizeConverter.BytesToString(size), "");
            }
        }

        public string FirmwareVersion
        {
            get
            {
                string version = string.Empty;
                if (null != this.SelectedDrive)
                {
                    version = this.SelectedDrive.FirmwareVersion;
                    if (!string.IsNullOrEmpty(version))
                    {
                        // Inserts a dot before the last three characters, so "01024" becomes
                        // "01.024". A non-empty version shorter than three characters makes Insert
                        // throw ArgumentOutOfRangeException.
                        version = version.Insert(version.Length - 3, ".");
                    }
                }
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_FIRMWAREREVISION"), version);
            }
        }

        public string OperatingSystem
        {
            get
            {
                // Does not depend on the drive, which is why the SelectedDrive setter does not
                // raise it.
                return string.Format(LocaleMgr.Instance.LookupString("SETTINGS_LABEL_OSOFATTACHEDPC"), WDUtilities.ComputerMgr.OSVersion);
            }
        }

        /// <summary>
        /// Flips between normal and "_Revs" product images for the drive types whose Image branch
        /// checks it. It is also set by the SelectedDrive setter and by the Label sub-panel.
        /// </summary>
        public bool IsInvertedDisplay
        {
            get
            {
                return _isInvertedDisplay;
            }


            set
            {
                _isInvertedDisplay = value;
                OnPropertyChanged("Image");
            }
        }

        /// <summary>
        /// Expects a non-null drive, since IsInvertedLabel and DriveType are read before any null
        /// check. The order is: store the drive, copy its inverted flag, pick the onboarding step,
        /// set HelpSource, raise the dependent properties, then rebuild the destination gauge's
        /// drive.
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

                this.IsInvertedDisplay = this.SelectedDrive.IsInvertedLabel;

                // Onboarding starts at the label step if the drive supports labels. Otherwise it
                // starts at security when DriveSecurity() is true, and at registration when it is
                // not. Setting any one of these flags clears the other two through their setters.
                if (true == IsOnBoarding)
                {
                    if (SelectedDrive.IsLabelSupported)
                    {
                        IsSetLabelChecked = true;
                    }
                    else
                    {
                        DriveRadioButtonTypes DeviceDetailsDriveType =  this._selectedDrive.DriveType;
                        switch(DeviceDetailsDriveType)
                        {
                            case DriveRadioButtonTypes.DT_MyPassportStudioU3W07A:
                            case DriveRadioButtonTypes.DT_MyPassportEssentialU3W07A:
                            case DriveRadioButtonTypes.DT_PassportU3W07A:
                            {
                                // For these three drive types, the register button is hidden yet
                                // marked checked.
                                PART_RegisterButton.Visibility = Visibility.Collapsed;
                                PART_RegisterButton.IsChecked = true;
                                break;
                            }
                            default:
                            {
                                if (true == _selectedDrive.DriveSecurity())
                                {
                                    IsSetSecurityChecked = true;
                                }
                                else
                                {
                                    IsRegistrationChecked = true;
                                }
                                break;
                            }
                        }
                    }
                }
                // Four drive types use the BETTERBEST help keys and every other type uses GOOD.
                // The _NOENC suffix is chosen when DriveSecurity() is false, so a DT_MyBookU3
                // without security gets the BETTERBEST_NOENC key.
                switch (SelectedDrive.DriveType)
                {
                    case DriveRadioButtonTypes.DT_ElementU3W2W1:
                    case DriveRadioButtonTypes.DT_MyBookE3U3:
                    case DriveRadioButtonTypes.DT_MyBookEssentialU3W1:
                    case DriveRadioButtonTypes.DT_MyBookU3:
                        Information.HelpSource = (SelectedDrive.DriveSecurity()) ? "SETTINGS_INFO_URL_FP_SETS3A_BETTERBEST" : "SETTINGS_INFO_URL_FP_SETS3A_BETTERBEST_NOENC";
                        break;

                    default:
                        Information.HelpSource = (SelectedDrive.DriveSecurity()) ? "SETTINGS_INFO_URL_FP_SETS3A_GOOD" : "SETTINGS_INFO_URL_FP_SETS3A_GOOD_NOENC";
                        break;
                }

                // Raises each drive-derived getter so its binding re-reads it. OperatingSystem is
                // left out because it depends only on the host.
                OnPropertyChanged("Image");
                OnPropertyChanged("FirmwareVersion");
                OnPropertyChanged("SerialNumber");
                OnPropertyChanged("SetLabelVisibility");
                OnPropertyChanged("VCDVisibility");
                OnPropertyChanged("DriveSize");
                OnPropertyChanged("ImageMargin");
                OnPropertyChanged("ProductName");
                if (this.SelectedDrive != null)
                {
                    // Gives the destination gauge its own WdDrive built from the selection with a
                    // new PartitionInfo. OnDestinationLoaded does the same when the drive was set
                    // before the gauge loaded.
                    PART_Destination.Drive = new WdDrive(this.SelectedDrive, new PartitionInfo());
                }
            }
        }
        

#region model
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Picks a product image first by PID, then, for unlisted PIDs, by DriveType. For several
        /// drive types, IsSecuritySet selects a "Locked1" file and IsInvertedDisplay a "_Revs"
        /// file. For example, an unlisted PID of type DT_MyBookE3U3, secured and not inverted,
        /// gives SP_Book_Best_Locked1.png. The three W07A types, unlisted types and no drive all
        /// return null.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                BitmapImage image = null;
                Uri uri = null;
                if (this.SelectedDrive != null)
                {
                    switch (this.SelectedDrive.PID)
                    {
                        case ("1048"):
                        case ("10A8"):
                        case ("10B8"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/ImageMyElementsPortable425x321.png");
                            break;
                        }
                        case ("1042"):
                        case ("10A2"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/ImageElementsPortable425x321.png");
                            break;
                        }
                        case ("071D"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/ImageMyPassportStudioOnyx425x321.png");
                            break;
                        }
                        case ("0746"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/ImageMyPassportEssentialOnyx425x321.png");
                            break;
                        }
                        case ("0748"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/ImageMyPassportEssentialOnyxBlk425x321.png");
                            break;
                        }
                        case ("1130"):
                        case ("1131"):
                        case ("1132"):
                        case ("1140"):
                        case ("1142"):
                        case ("1150"):
                        case ("1152"):
                        case ("1170"):
                        case ("1172"):
                        {
                            uri = (SelectedDrive.IsSecuritySet == false) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_MyBook3.png") :
                                     new Uri("pack://application:,,,/QuateLix;component/Resources/SP_MyBook3.png");
                            break;
                        }
                        case ("111D"):
                        {
                            uri = new Uri("pack://application:,,,/QuateLix;component/Resources/SP_book_StudioLX.png");
                            break;
                        }
                        default:
                        {
                            // The fallback for PIDs not matched above decides by drive family
                            // instead.
                            switch (this.SelectedDrive.DriveType)
                            {
                                case DriveRadioButtonTypes.DT_MyBookU3: //mybookU3
                                {
                                    uri = (SelectedDrive.IsSecuritySet) ? (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Best_Locked1_Revs.png") :
                                               new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Best_Locked1.png")
                                                : (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Best_Revs.png") :
                                                new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Best.png");
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_MyBookE3U3: //mybookE3U3
                                {
                                    uri = (SelectedDrive.IsSecuritySet) ? (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Best_Locked1_Revs.png") :
                                   new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Best_Locked1.png")
                                    : (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Best_Revs.png") :
                                    new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Best.png"); 
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_ElementU3W2W1: //elements
                                {
                                    uri = SelectedDrive.IsSecuritySet ? (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Better_Locked1_Revs.png") :
                                             new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Better_Locked1.png")
                                              : (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Better_Revs.png") :
                                              new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Better.png"); 
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_MyBookEssentialU3W1: //mybookEssentialU3W1
                                {
                                    uri = SelectedDrive.IsSecuritySet ? (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Better_Locked1_Revs.png") :
                                             new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Better_Locked1.png")
                                              : (IsInvertedDisplay) ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Better_Revs.png") :
                                              new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Better.png"); 
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_PassportU3W1U2G2: //passport
                                {
                                    uri = SelectedDrive.IsSecuritySet ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Good.png") :
                                             new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Good.png"); 
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_PassportE3: //passport E3
                                {
                                    uri = SelectedDrive.IsSecuritySet ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Good_Locked1.png") :
                                             new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Book_Good.png"); 
                                    break;
                                }
                                case DriveRadioButtonTypes.DT_MyBookEssentialE3U3S2: //mybookEssentialE3U3S2
                                {
                                    uri = SelectedDrive.IsSecuritySet ? new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Good.png") :
                                             new Uri("pack://application:,,,/QuateLix;component/Resources/SP_Passport_Good.png"); 
                                    break;
                                }
                                // No image for these types. uri stays null and the getter returns
                                // null.
                                case DriveRadioButtonTypes.DT_MyPassportStudioU3W07A:
                                case DriveRadioButtonTypes.DT_MyPassportEssentialU3W07A:
                                case DriveRadioButtonTypes.DT_PassportU3W07A:
                                {
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                if (null != uri)
                {
                    // BitmapImage requires its UriSource to be set between BeginInit and EndInit.
                    // A new image object is built on every read of the property.
                    image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = uri;
                    image.EndInit();
                }

                return image;
            }
            // The value is discarded. Assigning anything only forces bindings to re-read the
            // computed image.
            set
            {
                OnPropertyChanged("Image");
            }
        }

        public Visibility SetLabelVisibility
        {
            get
            {
                // Visible only for a selected drive that supports labels. The SelectedDrive setter
                // raises this property so the binding follows drive changes.
                if (this.SelectedDrive != null && this.SelectedDrive.IsLabelSupported)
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

        /// <summary>
        /// Diagnostics, sleep timer and drive erase are all shown only outside onboarding.
        /// IsOnBoarding's setter raises their names.
        /// </summary>
        public Visibility DiagnosticsVisibility
        {
            get
            {
                if (false == IsOnBoarding)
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

        public Visibility SetSleepTimerVisibility
        {
            get
            {
                if (false == IsOnBoarding)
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
        
        public Visibility DriveEraseVisibility
        {
            get
            {
                if (false == IsOnBoarding)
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

        /// <summary>
        /// Starts Collapsed in onboarding and Visible otherwise. Outside onboarding, two
        /// independent switches can only collapse it further: one for DT_None and two W07A types,
        /// one for the listed PIDs. For example, PID "0746" is collapsed even though its drive type
        /// reaches the default case.
        /// </summary>
        public Visibility VCDVisibility
        {
            get
            {
                Visibility visibility = (true == this.IsOnBoarding) ? Visibility.Collapsed : Visibility.Visible;
                if ((Visibility.Collapsed != visibility) && (null != _selectedDrive))
                {
                    switch (SelectedDrive.DriveType)
                    {
                        case DriveRadioButtonTypes.DT_None:
                        case DriveRadioButtonTypes.DT_MyPassportStudioU3W07A:
                        case DriveRadioButtonTypes.DT_MyPassportEssentialU3W07A:
                        {
                            visibility = Visibility.Collapsed;
                            break;
                        }
                        default:
                        {
                            break;
                        }
                    }

                    switch (_selectedDrive.PID)
                    {
                        case "111A":
                        case "111C":
                        case "111D":
                        case "1130":
                        case "1131":
                        case "1132":
                        case "1140":
                        case "1142":
                        case "1150":
                        case "1152":
                        case "1170":
                        case "1172":

                        case "0776":
                        case "0778":
                        case "077A":
                        case "071A":
                        case "071C":
                        case "0730":
                        case "0731":
                        case "0732":
                        case "0740":
                        case "0742":
                        case "0750":
                        case "0752":
                        case "07A0":
                        case "07A2":

                        case "0746":
                        case "0748":
                        case "071D":
                        case "07AC":
                        {
                            visibility = Visibility.Collapsed;
                            break;
                        }
                    }
                }
                return visibility;
            }

            set
            {
                OnPropertyChanged("VCDVisibility");
            }
        }

        public Visibility SetLabelCheckMarkVisibility
        {
            get
            {
                // The stored value applies only to a drive that supports labels. For any other
                // drive, or none, the mark is reported Collapsed whatever was set.
                if (this.SelectedDrive != null && this.SelectedDrive.IsLabelSupported)
                {
                    return _setLabelCheckMarkVisibility;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            set
            {
                _setLabelCheckMarkVisibility = value;
                OnPropertyChanged("SetLabelCheckMarkVisibility");
            }
        }

        public Visibility SetSecurityCheckMarkVisibility
        {
            get
            {
                return _setSecurityCheckMarkVisibility;
            }
            set
            {
                _setSecurityCheckMarkVisibility = value;
                OnPropertyChanged("SetSecurityCheckMarkVisibility");
            }
        }

        public Visibility RegisterCheckMarkVisibility
        {
            get
            {
                return _registerCheckMarkVisibility;
            }
            set
            {
                _registerCheckMarkVisibility = value;
                OnPropertyChanged("RegisterCheckMarkVisibility");
            }
        }

        /// <summary>
        /// False when the running Application is not an App. Otherwise it reflects the application
        /// setting IsDriveSettingsOnly.
        /// </summary>
        bool IsSettingsOnly
        {
            get
            {
                App app = System.Windows.Application.Current as App;
                return (null != app) && app.AppSettings.IsDriveSettingsOnly;
            }
        }

        /// <summary>
        /// Visible only when not onboarding and the application runs in drive-settings-only mode.
        /// </summary>
        public Visibility SetPreferencesVisibility
        {
            get
            {
                if (IsOnBoarding)
                {
                    return Visibility.Collapsed;
                }
                else if (true == IsSettingsOnly)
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
                OnPropertyChanged("SetPreferencesVisibility");
            }
        }

        /// <summary>
        /// Runs its setup once, on the first Loaded event outside the designer, guarded by
        /// _destinationStack. It hides the gauge, hides the stack (keeping its space) during
        /// onboarding, and sets the stack's group name.
        /// </summary>
        private void OnDestinationLoaded(object sender, RoutedEventArgs e)
        {
            if ((false == DesignerProperties.GetIsInDesignMode(this)) && (null == this._destinationStack))
            {
                this._destinationStack = sender as DiskGaugeStack;
                // Forces the template to be applied before Gauge is read on the next line.
                this._destinationStack.ApplyTemplate();
                this._destinationStack.Gauge.Visibility = System.Windows.Visibility.Collapsed;
                this._destinationStack.Visibility = (true == IsOnBoarding) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                this._destinationStack.GroupName = "DeviceSettingsEcoSystem";
                // Covers the case where SelectedDrive was assigned before the gauge loaded. The
                // setter's own assignment handles the later case.
                if (this.SelectedDrive != null)
                {
                    PART_Destination.Drive = new WdDrive(this.SelectedDrive, new PartitionInfo());
                }
            }
        }

        /// <summary>
        /// Plain flag with change notification. OnPropertyChanged(object, PropertyChangedEventArgs)
        /// clears it when leaving Preferences.
        /// </summary>
        public bool IsPreferencesChecked
        {
            get
            {
                return _isPreferencesChecked;
            }

            set
            {
                _isPreferencesChecked = value;
                OnPropertyChanged("IsPreferencesChecked");
            }
        }

        /// <summary>
        /// Setting true clears the security and registration flags, and setting false leaves them
        /// alone. Those setters are only called with false, which clears nothing further, so the
        /// three setters never recurse beyond one level.
        /// </summary>
        public bool IsSetLabelChecked
        {
            get
            {
                return _isSetLabelChecked;
            }

            set
            {
                _isSetLabelChecked = value;
                if (true == IsSetLabelChecked)
                {
                    IsRegistrationChecked = false;
                    IsSetSecurityChecked = false;
                }
                
                OnPropertyChanged("IsSetLabelChecked");
            }
        }

        public bool IsSetSecurityChecked
        {
            get
            {
                return _isSetSecurityChecked;
            }

            set
            {
                // Same exclusion rule as IsSetLabelChecked, clearing the registration and label
                // flags.
                _isSetSecurityChecked = value;
                if (true == IsSetSecurityChecked)
                {
                    IsRegistrationChecked = false;
                    IsSetLabelChecked = false;
                }
                OnPropertyChanged("IsSetSecurityChecked");
            }
        }

        public bool IsRegistrationChecked
        {
            get
            {
                return _isRegistrationChecked;
            }

            set
            {
                // Same exclusion rule, clearing the security and label flags.
                _isRegistrationChecked = value;
                if (true == IsRegistrationChecked)
                {
                    IsSetSecurityChecked = false;
                    IsSetLabelChecked = false;
                }
                OnPropertyChanged("IsRegistrationChecked");
            }
        }

        /// <summary>
        /// Mirrors the Label sub-panel's inverted flag so the product image switches variant.
        /// During onboarding, a completed label moves the sequence to the security step and shows
        /// the label check mark.
        /// </summary>
        void OnLabelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Label label = sender as Label;
            if (null != label)
            {
                switch (e.PropertyName)
                {
                    case "IsInvertedDisplay":
                    {
                        this.IsInvertedDisplay = label.IsInvertedDisplay;
                        break;
                    }
                    case "IsLabelSet":
                    {
                        if (true == IsOnBoarding)
                        {
                            IsSetSecurityChecked = true;
                            SetLabelCheckMarkVisibility = Visibility.Visible;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Created once, on first use, and subscribed to OnLabelPropertyChanged once. Later
        /// showings reuse the same instance.
        /// </summary>
        private Label Label;
        /// <summary>
        /// The same pattern as every step handler: dispose the outgoing content if it is
        /// IDisposable, empty the host, reuse or create the sub-panel, configure it, then assign it
        /// as content.
        /// </summary>
        private void OnSetLabelChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == Label)
            {
                Label = new Label();
                Label.PropertyChanged += OnLabelPropertyChanged;
            }
            // 220 in onboarding and 400 otherwise. This is the width rule every sub-panel handler
            // uses.
            Label.MaxWidth = (IsOnBoarding) ? 220 : 400;
            Label.IsOnBoarding = IsOnBoarding;
            Label.Information = Information;
            Label.SelectedDrive = SelectedDrive;
            this._cc.Content = Label;
        }

        /// <summary>
        /// Reacts when the Security panel reports a password was set. Onboarding shows the check
        /// mark and moves to registration. Otherwise ShowSetSecurity runs again, and it picks
        /// ChangeSecurity if the drive now reports IsSecuritySet.
        /// </summary>
        void OnSecurityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Security security = sender as Security;
            if (null != security)
            {
                switch (e.PropertyName)
                {
                    case "IsSecuritySet":
                    {
                        if (IsOnBoarding)
                        {
                            SetSecurityCheckMarkVisibility = Visibility.Visible;
                            IsRegistrationChecked = true;
                        }
                        else
                        {
                            ShowSetSecurity();
                            Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_PASSWORDSET");
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// IsSecurityChanged advances onboarding only if the drive still reports security set.
        /// IsSecuritySet in onboarding either advances, or, after removal, hides the mark and
        /// switches back to the Security panel. Outside onboarding, it reloads the panel and
        /// reports whether the password changed or was removed.
        /// </summary>
        void OnChangeSecurityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChangeSecurity changeSecurity = sender as ChangeSecurity;
            if (null != changeSecurity)
            {
                switch (e.PropertyName)
                {
                    case "IsSecurityChanged":
                    {
                        if ((IsOnBoarding) && (null != SelectedDrive) && (SelectedDrive.IsSecuritySet))
                        {
                            SetSecurityCheckMarkVisibility = Visibility.Visible;
                            IsRegistrationChecked = true;
                        }
                        break;
                    }

                    case "IsSecuritySet":
                    {
                        if (IsOnBoarding)
                        {
                            if (null != SelectedDrive)
                            {
                                if (SelectedDrive.IsSecuritySet)
                                {
                                    SetSecurityCheckMarkVisibility = Visibility.Visible;
                                    IsRegistrationChecked = true;
                                    // Returns from the handler directly, which has the same effect
                                    // as the break below.
                                    return;
                                }
                                else
                                {
                                    SetSecurityCheckMarkVisibility = Visibility.Hidden;
                                    ShowSetSecurity();
                                }
                            }
                        }
                        else
                        {
                            ShowSetSecurity();

                            if (null != SelectedDrive)
                            {
                                if (true == SelectedDrive.IsSecuritySet)
                                {
                                    Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_PASSWORDCHANGED");
                                }
                                else
                                {
                                    Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_PASSWORDREMOVE");
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Both security sub-panels are cached after first creation and subscribed once.
        /// ShowSetSecurity decides which one is shown.
        /// </summary>
        private ChangeSecurity ChangeSecurity;
        private Security Security;
        /// <summary>
        /// Used by the security button and by both security handlers. It shows ChangeSecurity when
        /// the drive reports IsSecuritySet, and Security when it does not or when no drive is
        /// selected. Initialize() is called on the chosen panel at each showing.
        /// </summary>
        private void ShowSetSecurity()
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if ((null != SelectedDrive) && (SelectedDrive.IsSecuritySet))
            {
                if (null == ChangeSecurity)
                {
                    ChangeSecurity = new ChangeSecurity();
                    ChangeSecurity.PropertyChanged += OnChangeSecurityPropertyChanged;
                }
                ChangeSecurity.Initialize();
                ChangeSecurity.IsOnBoarding = IsOnBoarding;
                ChangeSecurity.MaxWidth = (IsOnBoarding) ? 220 : 400;
                ChangeSecurity.Information = Information;
                ChangeSecurity.SelectedDrive = SelectedDrive;
                this._cc.Content = ChangeSecurity;
            }
            else
            {
                if (null == Security)
                {
                    Security = new Security();
                    Security.PropertyChanged += OnSecurityPropertyChanged;
                }
                Security.Initialize();
                Security.IsOnBoarding = IsOnBoarding;
                Security.MaxWidth = (IsOnBoarding) ? 220 : 400;
                Security.Information = Information;
                Security.SelectedDrive = SelectedDrive;
                this._cc.Content = Security;
            }
        }

        private void OnSetSecurityChecked(object sender, RoutedEventArgs e)
        {
            ShowSetSecurity();
        }

        private RegistrationComplete RegistrationComplete;
        /// <summary>
        /// When the drive is registered, onboarding shows the register check mark, and the host
        /// switches to a cached RegistrationComplete panel in both modes. RegistrationComplete is
        /// not given SelectedDrive.
        /// </summary>
        void OnRegistrationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Registration registration = sender as Registration;
            if (null != registration)
            {
                switch (e.PropertyName)
                {
                    case "IsDriveRegistered":
                    {
                        if (IsOnBoarding)
                        {
                            RegisterCheckMarkVisibility = Visibility.Visible;
                        }
                        if (null == RegistrationComplete)
                        {
                            RegistrationComplete = new RegistrationComplete();
                        }
                        RegistrationComplete.IsOnBoarding = IsOnBoarding;
                        RegistrationComplete.MaxWidth = (IsOnBoarding) ? 220 : 400;
                        RegistrationComplete.Information = Information;
                        this._cc.Content = RegistrationComplete;
                        break;
                    }
                }
            }
        }

        private Registration Registration;
        /// <summary>
        /// Reuses one Registration instance and calls Initialize() on each showing. Unlike the
        /// label and security handlers, it assigns SelectedDrive before Information.
        /// </summary>
        private void OnRegistrationChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == Registration)
            {
                Registration = new Registration();
                Registration.PropertyChanged += OnRegistrationPropertyChanged;
            }
            Registration.Initialize();
            Registration.IsOnBoarding = IsOnBoarding;
            Registration.MaxWidth = (IsOnBoarding) ? 220 : 400;
            Registration.SelectedDrive = SelectedDrive;
            Registration.Information = Information;
            this._cc.Content = Registration;
        }

        Diagnostics Diagnostics;
        /// <summary>
        /// Same swap pattern, with a cached Diagnostics panel and no PropertyChanged subscription.
        /// </summary>
        private void OnDiagnosticsChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == Diagnostics)
            {
                Diagnostics = new Diagnostics();
            }
            Diagnostics.Initialize();
            Diagnostics.IsOnBoarding = IsOnBoarding;
            Diagnostics.MaxWidth = (IsOnBoarding) ? 220 : 400;
            Diagnostics.Information = Information;
            Diagnostics.SelectedDrive = SelectedDrive;
            this._cc.Content = Diagnostics;
        }

        SleepTimer SleepTimer;
        /// <summary>
        /// Same swap pattern. The cached SleepTimer gets no Initialize() call before being
        /// reconfigured.
        /// </summary>
        private void OnSetSleepTimerChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == SleepTimer)
            { 
                SleepTimer = new SleepTimer();
            }
            SleepTimer.IsOnBoarding = IsOnBoarding;
            SleepTimer.MaxWidth = (IsOnBoarding) ? 220 : 400;
            SleepTimer.Information = Information;
            SleepTimer.SelectedDrive = SelectedDrive;
            this._cc.Content = SleepTimer;
        }

        private EraseDrive EraseDrive;
        /// <summary>
        /// Same swap pattern, with a cached EraseDrive panel initialized on each showing.
        /// </summary>
        private void OnEraseDriveChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == EraseDrive)
            {
                EraseDrive = new EraseDrive();
            }
            EraseDrive.Initialize();
            EraseDrive.IsOnBoarding = IsOnBoarding;
            EraseDrive.MaxWidth = (IsOnBoarding) ? 220 : 400;
            EraseDrive.SelectedDrive = SelectedDrive;
            EraseDrive.Information = Information;
            this._cc.Content = EraseDrive;
        }

        /// <summary>
        /// Unlike the other steps, a new VCD instance is created on every check and nothing keeps a
        /// reference to it. When another step is chosen, it is disposed only if VCD implements
        /// IDisposable.
        /// </summary>
        private void OnVCDChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            VCD vcd = new VCD();
            vcd.IsOnBoarding = IsOnBoarding;
            vcd.MaxWidth = (IsOnBoarding) ? 220 : 400;
            vcd.Information = Information;
            vcd.SelectedDrive = SelectedDrive;
            this._cc.Content = vcd;
        }

        private Preferences Preferences;
        /// <summary>
        /// Preferences is cached and, unlike the drive steps, receives no SelectedDrive.
        /// OnPropertyChanged(object, PropertyChangedEventArgs) clears it from the host when
        /// drive-settings-only mode changes.
        /// </summary>
        private void OnPreferencesChecked(object sender, RoutedEventArgs e)
        {
            IDisposable disposable = this._cc.Content as IDisposable;
            if (null != disposable)
            {
                disposable.Dispose();
            }
            this._cc.Content = null;

            if (null == Preferences)
            {
                Preferences = new Preferences();
            }
            Preferences.IsOnBoarding = IsOnBoarding;
            Preferences.MaxWidth = (IsOnBoarding) ? 220 : 400;
            Preferences.Information = Information;
            this._cc.Content = Preferences;
        }
#endregion //model
    }
}
