using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Model;
using QuateLix.Properties;
using QuateLix.Utilities;
using WDDM;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for Registration.xaml
    /// </summary>
    public partial class Registration : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Settings page that registers the selected drive online and records its serial number in
        /// user settings once registration succeeds.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<System.Globalization.CultureInfo> _cultures = new ObservableCollection<System.Globalization.CultureInfo>();

        private SettingsNotification _information;
        private bool _isOptInChecked;
        private bool _isFirstNameInvalid;
		private bool _isLastNameInvalid;
		private bool _isEmailInvalid;
		private int _selectedIndex;
		private string _firstName;
		private string _lastName;
		private string _email;
		/// <summary>
		/// Set this before assigning Information, because the Information setter reads it to choose
		/// the notification text and the free-trial visibility.
		/// </summary>
		public bool IsOnBoarding
		{
			get;
			set;
		}
        /// <summary>
        /// Initializes a new instance of the Registration class.
        /// </summary>
        public Registration()
        {
            InitializeComponent();

            _firstName = string.Empty;
            _lastName = string.Empty;
            _email = string.Empty;

            IsFirstNameInvalid = false;
            IsLastNameInvalid = false;
            IsEmailInvalid = false;
            IsOptInChecked = true;

            // The language list and its selection are built only here; Initialize leaves Cultures
            // and SelectedIndex as they are.
            GetSupportedLanguages();
        }

        public void Initialize()
        {
            // Resets through the properties rather than the fields so that bound controls receive
            // PropertyChanged and clear themselves.
            FirstName = LastName = Email = String.Empty;
                
            IsFirstNameInvalid = false;
            IsLastNameInvalid = false;
            IsEmailInvalid = false;
            IsOptInChecked = true;
        }

        public SettingsNotification Information
        {
            get
            {
                return _information;
            }
            set
            {
                // The value must be non-null, because the following lines dereference it at once
                // to configure the shared notification area for this page.
                _information = value;
                Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Hidden;
                Information.BarberPoleVisibility = Visibility.Hidden;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString(IsOnBoarding ? "SETTINGS_NOTIFICATION_REGISTERDRIVE" : "SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_REGISTER");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4C";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a subscriber detaching between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (null != handler)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public WdDrive SelectedDrive { get; set; }

		public bool IsOptInChecked
        {
            get
            {
                return _isOptInChecked;
            }
            set
            {
                _isOptInChecked = value;
                OnPropertyChanged("IsOptInChecked");
            }
        }

        public bool IsFirstNameInvalid
        {
            get
            {
                return _isFirstNameInvalid;
            }
            set
            {
                _isFirstNameInvalid = value;
                OnPropertyChanged("IsFirstNameInvalid");
            }
        }

        public bool IsLastNameInvalid
        {
            get
            {
                return _isLastNameInvalid;
            }
            set
            {
                _isLastNameInvalid = value;
                OnPropertyChanged("IsLastNameInvalid");
            }
        }

        public bool IsEmailInvalid
        {
            get
            {
                return _isEmailInvalid;
            }
            set
            {
                _isEmailInvalid = value;
                OnPropertyChanged("IsEmailInvalid");
            }
        }

        public ObservableCollection<System.Globalization.CultureInfo> Cultures
        {
            get { return _cultures; }
            private set { _cultures = value; }
        }

        /// <summary>
        /// -1 means no language is selected. It stays -1 when the Locale folder is missing or when
        /// neither the system culture nor en-US is listed. Registration indexes Cultures with this
        /// value, so it must be a valid index by then.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                OnPropertyChanged("SelectedIndex");
            }
        }

        private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Create a URL that also contains the preferred language.
            string url = e.Uri.AbsoluteUri + "&swlang=" + System.Globalization.CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;

            // Open the html page with the preferred language.
            System.Diagnostics.Process.Start(new ProcessStartInfo(url));
            // Marks the event handled so the Hyperlink does not also try to navigate after the
            // browser has been started.
            e.Handled = true; 
        }

        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                _firstName = value;
                OnPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                _lastName = value;
                OnPropertyChanged("LastName");
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                _email = value;
                OnPropertyChanged("Email");
            }
        }

        /// <summary>
        /// Fills Cultures from the Locale\*.lproj folders next to the assembly. For example,
        /// "pt_BR.lproj" becomes "pt-BR". It selects the system culture if listed, otherwise en-US.
        /// </summary>
        private void GetSupportedLanguages()
        {
            // Initially no languages are selected.
            SelectedIndex = -1;

            // Get the current language from the system.
            System.Globalization.CultureInfo engCulture = new System.Globalization.CultureInfo("en-US");
            System.Globalization.CultureInfo sysCulture = System.Globalization.CultureInfo.CurrentCulture;

            // Get the assembly containing the QuateLixSettings resources.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            // Get the path to the executable.
            string path = System.IO.Path.GetDirectoryName(assembly.Location);
            path = System.IO.Path.Combine(path, "Locale");
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);

            // Check to make sure the directory exists.
            if (null != di && di.Exists)
            {
                // Get a list of all the directories that end with .lproj.
                System.IO.DirectoryInfo[] dirs = di.GetDirectories("*.lproj");
                foreach (System.IO.DirectoryInfo dir in dirs)
                {
                    // A folder name that is not a valid culture makes the CultureInfo constructor
                    // throw. Only that folder is skipped.
                    try
                    {
                        // Convert the local resource directory name to a C# culture identifier
                        // by stripping off the file extension and changing the underscore to a hyphen
                        // to make it into a valid .Net culture name.
                        string fileName = System.IO.Path.GetFileNameWithoutExtension(dir.Name);

                        // Determine if this is Swedish because there is a special case code of sv_SV
                        // which the globalization code will not recognize.
                        if ("sv_SV" == fileName)
                        {
                            // Make sure it is properly assigned as Sweden.
                            fileName = "sv_SE";
                        }

                        // Convert it to a C# culture identifier.
                        fileName = fileName.Replace('_', '-');

                        // Create the culture object based on the culture name.
                        System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(fileName);

                        // Add this language to the collection of languages.
                        _cultures.Add(culture);

                        // Is the current culture supported.
                        if (sysCulture.Name == culture.Name)
                        {
                            // Remember which one is currently set.
                            SelectedIndex = _cultures.IndexOf(culture);
                        }
                    }
                    catch
                    {
                        // Just ignore this culture and go on to the next one.
                    }
                }

                // If no language was selected, then select the default language, which is English.
                if ( -1 == SelectedIndex)
                {
                    // Index to the English item in the combobox.
                    SelectedIndex = _cultures.IndexOf(engCulture);
                }
            }
        }


		/// <summary>
		/// The field flags are set before the drive check, so invalid fields are marked even when
		/// no drive is selected. Empty names fail. Whitespace-only names pass. The e-mail address
		/// only needs to contain '@'.
		/// </summary>
		private void OnRegisterDriveClicked(object sender, System.Windows.RoutedEventArgs e)
		{
			IsFirstNameInvalid = String.IsNullOrEmpty(FirstName);
			IsLastNameInvalid = String.IsNullOrEmpty(LastName);
			IsEmailInvalid = !Email.Contains("@");

			// With no drive selected, nothing is sent and no message is shown.
			if (null != SelectedDrive)
			{
				if (!IsFirstNameInvalid && !IsLastNameInvalid && !IsEmailInvalid)
				{
					Registrar registrar = Registrar.Instance;
					XmlNode node;

					RegistrationInfo info = new RegistrationInfo(FirstName,
																 LastName,
																 Email);

					info.IsOptIn = IsOptInChecked;
					// Throws if SelectedIndex is -1 or out of range for Cultures.
					info.PreferredLanguage = Cultures[SelectedIndex].ThreeLetterWindowsLanguageName;
					info.SerialNumber = SelectedDrive.SerialNumber;
					info.OperatingSystem = Environment.OSVersion.ToString();

					// Check to be sure we have internet access before processing registration.
					if (!registrar.HasInternetAccess)
					{
						// Returns before any request is made. The form values are kept, so the
						// user can retry once connected.
						this.Information.NotificationForground = NotificationInformation.WarningBrush;
						this.Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_NOTCONNECTED");
						return;
					}

					node = registrar.RegisterUser(info);

					// A reply whose root element is named "error" counts as a failure. Its text is
					// shown in either case.
					bool isFailed = node.Name.Equals("error") ? true : false;

					Information.Notification = node.InnerText;
					if (!isFailed)
					{
						Information.NotificationForground = NotificationInformation.TextBrush;
						// The serial number is appended without checking for duplicates, so
						// registering the same drive twice stores it twice. Save persists the list
						// for later runs.
						StringCollection drives = Properties.Settings.Default.RegisteredDrives;

						drives.Add(SelectedDrive.SerialNumber);
						Properties.Settings.Default.Save();

						// this will cause a recheck
						OnPropertyChanged("IsDriveRegistered");
					}
					else
					{
						Information.NotificationForground = NotificationInformation.WarningBrush;
					}
				}
				else
				{
					// The specific invalid fields are shown through the Is...Invalid flags. This
					// message is the same for every validation failure.
					this.Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_REGISTRATIONFAILED");
					this.Information.NotificationForground = NotificationInformation.WarningBrush;
				}
			}
		}

    }
}
