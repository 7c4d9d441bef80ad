using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualBasic;
using System.ComponentModel;
using LormeVia;
using WDDM;
using QuateLix.Dialogs;
using QuateLix.Controls;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for ChangeSecurity.xaml
    /// </summary>
    public partial class ChangeSecurity : INotifyPropertyChanged
    {
        #region Private Members
        /// <summary>
        /// Minimum Length of Password is Unknown, because this number is dependent on the drive firmware version and will accept arbitrary string lengths.
        /// What have been discovered for V1.03.00 is that the drive will "accept" any length but will truncate to the necessary length.
        /// To keep the UI Consistant with firmware versions for V1.02.04 and V1.03.00, we will enforce a limit where possible to a 
        /// minimum length of 1 characters long password string consisting of SPACE (' ') which are valid password characters.
        /// Minimum length is anything less than or equal to 31 characters of VLS length 32.
        /// VLS Length being the number operations that can be performed before the password is scratched and erased entirely.
        /// </summary>
        protected const UInt32 MinimumPasswordLength = 1;
        #endregion

        #region Construction
        /// <summary>
        /// ChangeSecurity Constructor.
        /// </summary>
        public ChangeSecurity()
        {            
            InitializeComponent();

            // These fields start empty, not null, because IsPasswordMismatch and
            // IsPasswordNotMinimumLength call Equals and Length on them. _currentPassword stays
            // null, and its readers go through IsNullOrEmpty.
            _password = string.Empty;
            _verify = string.Empty;
            _hint = string.Empty;

            IsChangeSecurityChecked = false;
            IsRemoveSecurityChecked = false;
            IsSelectSecurityOptionsEnabled = false;
            IsPasswordWrong = false;
        } // End of ChangeSecurity
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes the however required to reset the dialog.  
        /// This method can be used after construction and whenever reset is required on the
        /// for closing of cancel event for display next time.
        /// </summary>
        public void Initialize()
        {
            // Initialize puts the control back to its first state so it can be shown again.
            Password = string.Empty;
            Verify = string.Empty;
            Hint = string.Empty;

            // PasswordBox.Password cannot be data-bound, so the boxes are cleared one by one here,
            // apart from the properties above.
            PART_CurrentPassword.Password = Password;
            PART_Password.Password = Password;
            PART_Verify.Password = Verify;
            PART_Expander.IsExpanded = false;

            IsChangeSecurityChecked = false;
            IsRemoveSecurityChecked = false;
            IsSelectSecurityOptionsEnabled = false;
            IsPasswordWrong = false;

            // CurrentHint has no setter, so this notice is the only thing that makes the hint text
            // read the drive again.
            OnPropertyChanged("CurrentHint");
        } // End of Initialize
        #endregion


        /// <summary>
        /// IsOnBoarding must be set before Information, because the Information setter reads it
        /// only once.
        /// </summary>
        public bool IsOnBoarding { get; set; }

        /// <summary>
        /// Gets or sets boolean to show and hide the Notification Bar for Initialize Drive.
        /// </summary>
        /// <value>The Notification information.</value>
        public SettingsNotification Information 
        { 
            get
            {
                return _information;
            }
            set
            {
                // The notification bar is set up once, when it is assigned. The value must not be
                // null, and changing IsOnBoarding later does not update the bar.
                _information = value;

                Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;

                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;

                Information.Notification = LocaleMgr.Instance.LookupString(
                    IsOnBoarding 
                        ? "SETTINGS_LABEL_SECUREYOURDRIVE" 
                        : "SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_SETSECURITY");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4B3";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            } 
        } 
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="name">The name of the property that has changed.</param>
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied first so that an unsubscribe between the null check and the
            // call cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            } // End of if Not Nothing (handler)
        } // End of OnPropertyChanged
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the selected drive.
        /// </summary>
        /// <value>The selected drive.</value>
        public WdDrive SelectedDrive 
        {
            get { return _selectedDrive; }
            set
            {
                // This setter has no equality check. Assigning the same drive again still makes
                // the auto-unlock checkbox read the drive's stored-password state again.
                _selectedDrive = value;
                OnPropertyChanged("IsAutoUnlockChecked");
            }
        } // End of SelectedDrive

        /// <summary>
        /// Gets a value indicating whether the Update button for Security is enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if Update Security Button is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdateSecurityEnabled
        { 
            get
            {
                // Update is enabled only when a current password has been typed and one of the two
                // options is chosen. The empty setter only lets a binding attach; it ignores any
                // value.
                return IsSelectSecurityOptionsEnabled && (IsRemoveSecurityChecked || IsChangeSecurityChecked);
            } 
            
            // For data-binding
            set{}
        } // End of IsUpdateSecurityEnabled

        /// <summary>
        /// When a valid password is entered, it enables selection of Change / Remove Password selection section.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if Select Security Option is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelectSecurityOptionsEnabled
        {
            get
            {
                return _isSelectSecurityOptionsEnabled;
            }
            set 
            { 
                // The setter always sends both notices, even when the value has not changed,
                // because IsUpdateSecurityEnabled is derived from this value.
                _isSelectSecurityOptionsEnabled = value;

                OnPropertyChanged("IsSelectSecurityOptionsEnabled");
                OnPropertyChanged("IsUpdateSecurityEnabled");
            }
        } // End of IsSelectSecurityOptionsEnabled

        /// <summary>
        /// Adjust hint label font style depending if saved hints exist.
        /// </summary>
        /// <value>
        /// 	<c>Normal</c> Saved hints exists otherwise <c>Italic</c>.
        /// </value>
        public FontStyle PasswordHintFontStyle
        { 
            get 
            {
                String hint = string.Empty;

                if (null != SelectedDrive)
                {
                    String enryption = SelectedDrive.GetPasswordHint();
                    // The hint from the drive is cut at the first NUL. For example, "blue\0\0"
                    // becomes "blue", and a hint with no NUL is kept whole.
                    Int32 ending = enryption.IndexOf('\0');

                    hint = enryption.Substring(0, ending < 0 ? enryption.Length : ending);
                }

                // only change for actual hint
                if (!string.IsNullOrEmpty(hint) && !hint.Equals(LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT")))
                {
                    // A hint that equals the localized no-hint text counts as missing and is shown
                    // in italic.
                    return FontStyles.Normal;
                }
                return FontStyles.Italic; 
            }
        } // End of PasswordHintFontStyle
        
        /// <summary>
        /// Gets or sets a value indicating whether the Remove Password radio option is selected.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if Remove Password option is checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsRemoveSecurityChecked 
        { 
            get { return _isRemoveSecurityChecked; }
            set 
            {
                // This equality check stops the two radio setters from calling each other forever,
                // since each one clears the other. Together they make the two options exclusive.
                if (value != _isRemoveSecurityChecked)
                {
                    _isRemoveSecurityChecked = value;

                    OnPropertyChanged("IsRemoveSecurityChecked");
                    OnPropertyChanged("IsUpdateSecurityEnabled");

                    if (true == IsRemoveSecurityChecked)
                    {
                        IsChangeSecurityChecked = false;
                    } // end of if(true == IsRemoveSecurityChecked)
                } // End of value != _isRemoveSecurityChecked
            } 
        } // End of IsRemoveSecurityyChecked

        /// <summary>
        /// Get or sets the automatically unlock checkbox.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if Auto Unlcock is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsAutoUnlockChecked 
        {
            get 
            {
                // The checkbox state is never kept in this control. It is read from the drive each
                // time.
                return ((null != SelectedDrive) && SelectedDrive.HasStoredPassword(false));
            }
            set
            {
                if (null != SelectedDrive)
                {
                    if (value)
                    {
                        // Auto-unlock can only be turned on with a typed current password. Without
                        // one, nothing is stored and the box is unticked again.
                        if (!string.IsNullOrEmpty(CurrentPassword))
                        {
                            SelectedDrive.StoreEncryptedPassword(CurrentPassword, false);
                        }
                        else
                        {
                            PART_CheckboxAutoUnlock.IsChecked = false;
                        }
                    } // End of (IsAuotUnlockChecked == value)
                    else
                    {
                        // Unticking removes the stored password straight away and needs no current
                        // password.
                        SelectedDrive.RemoveEncryptedPassword(false);
                    } // End of else
                } // End of if (null != SelectedDrive)
            } // End of IsAutoUnlockChecked
        } // End of IsAutoUnlockChecked

        /// <summary>
        /// Gets or sets a value indicating whether the Change Password radio option is selected.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if Change Password radio option is checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsChangeSecurityChecked
        {
            get { return _isChangeSecurityChecked; }
            set
            {
                if (value != _isChangeSecurityChecked)
                {
                    _isChangeSecurityChecked = value;

                    OnPropertyChanged("IsChangeSecurityChecked");
                    OnPropertyChanged("IsUpdateSecurityEnabled");

                    if (true == IsChangeSecurityChecked)
                    {
                        IsRemoveSecurityChecked = false;
                    } // end of if(true == IsChangePasswordChecked)
                } // End of value != _isChangePasswordChecked
            }
        } // End of IsChnageSecurityChecked

        /// <summary>
        /// Gets or sets the current password.  This is the Password that is entered and compared with the drive password that is in use.
        /// </summary>
        /// <value>The current password.</value>
        public String CurrentPassword
        {
            get {
                return _currentPassword;
            }
            set 
            { 
                _currentPassword = value;
                // Any non-empty text enables the options; the drive only checks the password when
                // Update is clicked. Emptying the text clears both radio choices, which disables
                // Update.
                IsSelectSecurityOptionsEnabled = !String.IsNullOrEmpty(CurrentPassword);

                if (String.IsNullOrEmpty(CurrentPassword))
                {
                    IsRemoveSecurityChecked = IsChangeSecurityChecked = false;
                } // End of if (String.IsNullOrEmpty(CurrentPassword))
            }
        }  // End of CurrentPassword

        /// <summary>
        /// Gets or sets the current hint.
        /// </summary>
        /// <value>The current hint if exist. Otherwise "No Saved Hint" localized string.</value>
        public String CurrentHint
        {
            get 
            {
                String hint = string.Empty;

                if (null != SelectedDrive)
                {
                    String encryption = SelectedDrive.GetPasswordHint();
                    Int32 ending = encryption.IndexOf('\0');

                    hint = encryption.Substring(0, ending < 0 ? encryption.Length : ending);
                }

                // When the drive has no hint, the localized no-saved-hint text is shown in its
                // place.
                return string.IsNullOrEmpty(hint) ? LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT") : hint;
            }
        } // End of CurrentHint

        /// <summary>
        /// Gets a value indicating whether the Password is less than the minimum length.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the Password is less than the minimum length; otherwise, <c>false</c>.
        /// </value>
        public bool IsPasswordNotMinimumLength 
        { 
            get
            {
                // This only counts while Change is selected. With a minimum of 1, only an empty
                // new password fails.
                return IsChangeSecurityChecked && (_password.Length < MinimumPasswordLength);
            }
            set
            {
                // needed for data-binding
            }
        } // End of IsPasswordNotMinimumLength

        /// <summary>
        /// Gets or sets a value indicating whether the current password is wrong.
        /// </summary>
        /// <value><c>true</c> if the Password is wrong; otherwise, <c>false</c>.</value>
        public bool IsPasswordWrong
        {
            get { return _isPasswordWrong; }
            set
            {
                _isPasswordWrong = value;

                OnPropertyChanged("IsPasswordWrong");
            }
        } // End of IsPasswordWrong

        /// <summary>
        /// Gets a value indicating whether the password is mismatched.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the password is mismatched; otherwise, <c>false</c>.
        /// </value>
        public bool IsPasswordMismatch 
        { 
            get
            {
                // The two passwords are compared ordinally and case-sensitively, so "Abc" and
                // "abc" count as a mismatch.
                return !_password.Equals(_verify);
            }
            set
            {
                // Empty to make 2-way binding work
            }
        } // End of IsPasswordMismatch
        public string Password 
        {
            get { return _password; }
            set
            {
                _password = value;
                // IsPasswordMismatch depends on both Password and Verify, so changing either one
                // raises it again.
                OnPropertyChanged("Password");
                OnPropertyChanged("IsPasswordMismatch");
            }
        } // End of Password
        public string Verify 
        { 
            get { return _verify; }
            set
            {
                _verify = value;
                OnPropertyChanged("Verify");
                OnPropertyChanged("IsPasswordMismatch");
            }
        } // End of Verify

        /// <summary>
        /// The drive's password hint.
        /// </summary>
        public string Hint 
        { 
            get
            {            
                return _hint;
            }
            set
            {
                _hint = value;
                OnPropertyChanged("Hint");
            }
        } // End of Hint
        #endregion
        
        #region Events
        /// <summary>
        /// Called when [password hint loaded].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnPasswordHintLoaded(object sender, RoutedEventArgs e)
        {
            var hintHeader = sender as Expander;

            // The expander header is filled from the locale when it loads, not from XAML.
            hintHeader.Header = LocaleMgr.Instance.LookupString("GENERIC_LABEL_PASSWORDHINT");
        } // End of OnPasswordHintLoaded

        /// <summary>
        /// Called when ['Current Password'] has changed.
        /// </summary>
        /// <param name="sender">The current password box.</param>
        /// <param name="e">Not used.</param>
        void OnCurrentPasswordchanged(object sender, RoutedEventArgs e)
        {
            var pwdBox = sender as PasswordBox;

            // PasswordBox.Password cannot be bound, so each box is copied into its property
            // through these handlers.
            CurrentPassword = pwdBox.Password;
        } // End of OnCurrentPasswordchanged

        // Update UI component
        void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwdBox = sender as PasswordBox;

            Password = pwdBox.Password;
        } // End of OnPasswordChanged

        // Update UI component
        void OnVerifyPasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwdBox = sender as PasswordBox;

            Verify = pwdBox.Password;
        } // End of OnVerifyPasswordChanged

        /// <summary>
        /// Called when the 'Set Security' button clicked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnSetSecurityClicked(object sender, RoutedEventArgs e)
        {
            // The minimum-length state is refreshed on click, not on each keystroke.
            OnPropertyChanged("IsPasswordNotMinimumLength");
            // This flag is cleared whenever a current password is present. It is set to true again
            // below only if the drive rejects that password.
            IsPasswordWrong = String.IsNullOrEmpty(CurrentPassword);

            // Without a drive and a current password, clicking Update only sets the flags above.
            if ((null != SelectedDrive) && !String.IsNullOrEmpty(CurrentPassword))
            {
                if (IsRemoveSecurityChecked)
                {
                    // Remove Security logic
                    if (SelectedDrive.RemovePassword(CurrentPassword))
                    {
                        // Once the drive password is removed, any stored copy kept for auto-unlock
                        // is deleted too.
                        if (SelectedDrive.HasStoredPassword(false))
                        {
                            SelectedDrive.RemoveEncryptedPassword(false);
                        } // End of SelectedDrive.HasStoredPassword(false)

                        // DisableCDROM is set only for these PID values. Every other PID leaves it
                        // unchanged.
                        switch (SelectedDrive.PID)
                        {
                            case "111A":
                            case "111C":
                            case "111D":
                            case "1130":
                            case "1131":
                            case "1140":
                            case "1142":
                            case "1150":
                            case "1152":
                            case "1170":
                            case "071A":
                            case "071C":
                            case "0730":
                            case "0731":
                            case "0740":
                            case "0742":
                            case "0750":
                            case "0752":
                            case "07A0":
                            case "0746":
                            case "0748":
                            case "071D":
                            case "07AC":
                                SelectedDrive.DisableCDROM = true;
                                break;
                        }

                        // This class has no property by this name. The notice only reaches
                        // PropertyChanged subscribers that look for it.
                        OnPropertyChanged("IsSecuritySet");
                    }
                    else
                    {
                        // Report passowrd is wrong
                        IsPasswordWrong = true;
                        Information.Notification = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_PASSWORDINVALID");

                        // When the drive reports too many failed unlocks, the erase dialog is
                        // shown modally and nothing else happens on this click.
                        if (SelectedDrive.IsUnlocksExceeded)
                        {
                            var win = new QuateLix.Dialogs.EraseDrive(SelectedDrive) { Owner = Application.Current.MainWindow };
                            win.ShowDialog();
                            return;
                        } // End of if (drive.IsUnlocksExceeded)
                    } // End of else
                }
                else if (IsChangeSecurityChecked)
                {
                    // Change Security logic
                    if (32 == SelectedDrive.PasswordLength)
                    {
                        // The minimum length is checked first, then the mismatch. Only the first
                        // failure is reported, and in that case the drive is not called.
                        if (IsPasswordNotMinimumLength)
                        {
                            // Report Error:  < Minimum Characters
                            Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_PASSWORDMISMATCH");
                        } // End of if (SelectedDrive.IsPasswordMinLength)
                        else if (IsPasswordMismatch)
                        {
                            Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_PASSWORDSDONOTMATCH");

                        } // End of else if (IsPasswordMismatch)
                        else
                        {
                            // Change password here
                            if (SelectedDrive.ChangePassword(CurrentPassword, Password))
                            {
                                // The new password is stored for auto-unlock only if the box is
                                // still ticked. Any copy stored earlier is not removed here.
                                if(true == PART_CheckboxAutoUnlock.IsChecked)
                                {
                                    // Store the new password.
                                    SelectedDrive.StoreEncryptedPassword(Password, false);
                                }

                                // Save the hint
                                SelectedDrive.SetPasswordHint(Hint);
                                // Sets the hint, which may be empty, on the drive, then reads it
                                // back so the shown text matches the drive.
                                OnPropertyChanged("CurrentHint");

                                // Password Successfully Changed, Reset the UI to enter a new Password
                                this.CurrentPassword = this.Password = this.Verify = this.Hint = String.Empty;

                                // The chained reset above also clears the radio choices through
                                // the CurrentPassword setter. The PasswordBoxes are not bound, so
                                // each one is cleared here.
                                PasswordBox pwd = this.FindName(PART_CurrentPassword.Name) as PasswordBox;
                                if (null != pwd)
                                {
                                    pwd.Password = this.CurrentPassword;
                                }

                                pwd = this.FindName(PART_Password.Name) as PasswordBox;
                                if (null != pwd)
                                {
                                    pwd.Password = this.Password;
                                }

                                pwd = this.FindName(PART_Verify.Name) as PasswordBox;
                                if (null != pwd)
                                {
                                    pwd.Password = this.Verify;
                                }

                                // Report to user that the password was changed successfully                            
                                Information.NotificationForground = NotificationInformation.TextBrush;
                                Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_PASSWORDCHANGED");                                

                                // Assigning the drive again just below raises IsAutoUnlockChecked,
                                // so the checkbox reflects the stored state after the change.
                                OnPropertyChanged("IsSecurityChanged");

                                // Trigger Update in the port resource
                                SelectedDrive = SelectedDrive;
                            }
                            else
                            {
                                // Report passowrd is wrong
                                IsPasswordWrong = true;
                                Information.Notification = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_PASSWORDINVALID");


                                // This repeats the remove branch: the erase dialog opens once too
                                // many unlocks have failed.
                                if (SelectedDrive.IsUnlocksExceeded)
                                {
                                    var win = new QuateLix.Dialogs.EraseDrive(SelectedDrive) { Owner = Application.Current.MainWindow };
                                    win.ShowDialog();
                                    return;
                                } // End of if (drive.IsUnlocksExceeded)
                            } // End of SelectedDrive.ChangePassword(CurrentPassword, Password)
                        } // End of Else
                    }
                    else
                    {
                        // If this isn't VRS Length == 32, you have an invalid drive
                        MessageBox.Show(
                            Application.Current.MainWindow, 
                            LocaleMgr.Instance.LookupString("GENERIC_ERROR_NO128BITENCRYPTION"),
                            Application.Current.MainWindow.Title, 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Information);   
                    } // End of SelectedDrive.PasswordLength == 32
                } // End of else if (IsChangeSecurityChecked)
            } // End of SelectedDrive is Valid && CurrentPassword is Valid
        } // End of OnSetSecurityClicked


        /// <summary>
        /// Called when [key down].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only one of these casts succeeds. A MaxLength of 0 means no limit, so no beep is
            // given.
            var passwordBox = sender as PasswordBox;
            var hintBox = sender as TextBox;

            if (passwordBox != null
                && passwordBox.MaxLength > 0)
            {
                // Once the text is full, any key beeps, Backspace and arrow keys included. The
                // control itself still blocks extra characters.
                if (passwordBox.Password.Length >= passwordBox.MaxLength)
                {
                    Interaction.Beep();
                }
            }
            else if (hintBox != null
                     && hintBox.MaxLength > 0
                     && hintBox.Text.Length >= hintBox.MaxLength)
            {
                Interaction.Beep();
            }
        } // End of OnKeyDown
        #endregion

        #region Private Members

        /// <summary>
        /// Information.
        /// </summary>
        private SettingsNotification _information;

        /// <summary>
        /// The selected drive.
        /// </summary>
        protected WdDrive _selectedDrive;

        /// <summary>
        /// Enable / Disable change/remove password groups if valid password is entered.
        /// </summary>
        private bool _isSelectSecurityOptionsEnabled;
        private bool _isRemoveSecurityChecked;
        private bool _isChangeSecurityChecked;
        private String _currentPassword;
        private bool _isPasswordWrong;
        private String _password;
        private String _verify;
        private String _hint;
        #endregion
    } // End of ChangeSecurity Class
} // End of QuateLix.Settings.Device Namespace
