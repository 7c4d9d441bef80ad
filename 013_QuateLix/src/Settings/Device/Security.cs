/*
 * Lets the user set a password, a hint and optional auto-unlock on the selected drive. Password
 * boxes feed Password and Verify through change handlers, and each change raises notices for the
 * mismatch and minimum-length checks so the bindings re-evaluate. The set-security button checks
 * the drive's password length and the password's validity. It then writes to the drive in a fixed
 * order and raises IsSecuritySet so the view re-reads the drive state. Assigning SelectedDrive
 * also makes the view re-read which panel to show, the VCD one or the password one.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualBasic;
using LormeVia;
using WDDM;
using QuateLix.Controls;
using QuateLix.Utilities;
using QuateLix.Model;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for Security.xaml
    /// </summary>
    public partial class Security : UserControl, INotifyPropertyChanged
    {
		public event PropertyChangedEventHandler PropertyChanged;

		private SettingsNotification _information;
		private WdDrive _selectedDrive;
		private string _password;
		private string _verify;
		private string _hint;

		public bool IsOnBoarding
		{
			get;
			set;
		}
		/// <summary>
		/// Because the limit is 1, any non-empty password meets the minimum length.
		/// </summary>
		protected const uint MinimumPasswordLength = 1;
        /// <summary>
        /// Initializes a new instance of the Security class.
        /// </summary>
        public Security()
        {
            InitializeComponent();

			_password = String.Empty;
            _verify = String.Empty;
			_hint = String.Empty;
        }

        /// <summary>
        /// Clears both the backing properties and the PasswordBox controls, because
        /// PasswordBox.Password is not bound and would otherwise keep the old text.
        /// </summary>
        public void Initialize()
        {
			Password = String.Empty;
            Verify = String.Empty;
			Hint = String.Empty;

			PART_ChoosePassword.Password = Password;
			PART_VerifyPassword.Password = Verify;
            PART_CheckboxIUnderstand.IsChecked = false;
            PART_CheckboxAutoUnlock.IsChecked = false;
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
                // IsOnBoarding also chooses the notification key below, so it must be set before
                // this property.
                Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;
				Information.ProgressBarVisibility = Visibility.Hidden;
                Information.BarberPoleVisibility = Visibility.Hidden;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString(IsOnBoarding ? "SETTINGS_LABEL_SECUREYOURDRIVE" : "SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_SETSECURITY");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4B2";
				Information.ProgressBarMaximum = 100;
				Information.ProgressBarValue = 100;
			}
		}

		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;

			if (null != handler)
			{
				handler.Invoke(this, new PropertyChangedEventArgs(name));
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
				// Even when the same drive is assigned again, both visibility notices are still
				// raised so the bindings re-check the drive's current state.
				if (value != _selectedDrive)
				{
					_selectedDrive = value;
				}

                OnPropertyChanged("SecruityIsVisibile");
                OnPropertyChanged("VCDIsVisibile");
			}
		}

		/// <summary>
		/// Computed on every read; the setter ignores its value. Change notices for it come from
		/// the Password and Verify setters.
		/// </summary>
		public bool IsPasswordMinimumLength
		{
			get
			{
				return (_password.Length >= MinimumPasswordLength);
			}
			set
			{
			}
		}

		/// <summary>
		/// Uses an exact, case-sensitive comparison. With both fields empty there is no mismatch,
		/// so an untouched form reports a match.
		/// </summary>
		public bool IsPasswordMismatch
		{
			get
			{
				return !_password.Equals(_verify);
			}
			set
			{
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
            set
            {
                _password = value;
                OnPropertyChanged("Password");
                OnPropertyChanged("IsPasswordMismatch");
                OnPropertyChanged("IsPasswordMinimumLength");
            }
		}

		public string Verify
		{
			get
			{
				return _verify;
			}
			set
			{
				_verify = value;
				OnPropertyChanged("Verify");
                OnPropertyChanged("IsPasswordMismatch");
                OnPropertyChanged("IsPasswordMinimumLength");
			}
		}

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
		}

        /// <summary>
        /// The VCD panel shows only if the drive type is in the first list and the drive reports
        /// DisableCDROM. A PID in the second list then forces it hidden. Example: a Barracuda drive
        /// with DisableCDROM true and PID "0730" ends as false.
        /// </summary>
        public bool VCDIsVisibile
        {
            get
            {
                bool show = false;

                if (null != SelectedDrive)
                {
                    switch(SelectedDrive.DriveType)
                    {
                        case DriveRadioButtonTypes.CloudA1_USB3:
                        case DriveRadioButtonTypes.JBA2_USB3:
                        case DriveRadioButtonTypes.GlobalScotty_USB3:
                        case DriveRadioButtonTypes.DiamandBack_USB3:
                        case DriveRadioButtonTypes.RigelBlack_USB3:
                        case DriveRadioButtonTypes.Barracuda:
                            show = SelectedDrive.DisableCDROM;
                        break;  
                    }

                    // Holds the same 23 PIDs as the switch in OnSetSecurityClicked. Together the
                    // two lists decide which drives get the password panel and have the VCD
                    // re-enabled when a password is set.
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
                        case "0746":
                        case "0748":
                        case "0750":
                        case "0752":
                        case "071D":
                        case "07AC":
                        case "07A0":
                            show = false;      
                            break;  
                        default:
                            break;
                    }

                }
    
                return show;
            }
        }

        /// <summary>
        /// Always the opposite of VCDIsVisibile, so exactly one of the two panels is shown.
        /// </summary>
        public bool SecruityIsVisibile
        {
            get
            {
                return !VCDIsVisibile;
            }
        }

		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			// Copies the box text into Password because PasswordBox.Password cannot be bound in
			// WPF; this keeps the mismatch and length checks current.
			PasswordBox pb = sender as PasswordBox;
			Password = pb.Password;
		}

		private void OnVerifyPasswordChanged(object sender, RoutedEventArgs e)
		{
			PasswordBox pb = sender as PasswordBox;
			Verify = pb.Password;
		}
		
		/// <summary>
		/// The value comes from the drive on every read. Assigning any value only raises the change
		/// notice, which forces bindings to re-query the drive.
		/// </summary>
		public bool IsSecuritySet
		{
			get
			{
				return (SelectedDrive != null && SelectedDrive.IsSecuritySet);
			}
			set
			{
				OnPropertyChanged("IsSecuritySet");
			}
		}

		private void OnSetSecurityClicked(object sender, RoutedEventArgs e)
		{
			if (null != SelectedDrive)
			{
				// Any other PasswordLength skips every write and shows a modal message box with
				// the GENERIC_ERROR_NO128BITENCRYPTION text.
				if (32 == SelectedDrive.PasswordLength)
				{
					if (SelectedDrive.IsValidPassword(Password))
					{
                        // For the listed PIDs the CD-ROM is re-enabled before the password is
                        // written.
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
                                SelectedDrive.DisableCDROM = false;
                                ApplicationLog.Instance.LogEvent("Settings.Device.Security - VCD Enabled");
                                break;
                            default:
                            break;
                        }
                        
                        // The password is written before the hint and before any stored copy. The
                        // hint is saved even when it is empty.
                        SelectedDrive.SetPassword(Password);
                        ApplicationLog.Instance.LogEvent("Settings.Device.Security - Password Set");

                        SelectedDrive.SetPasswordHint(Hint);
                        ApplicationLog.Instance.LogEvent("Settings.Device.Security - Password Hint Set");
                   
                        // A null (indeterminate) checkbox state counts as unchecked, so the
                        // encrypted password is stored only on an explicit tick.
                        if (PART_CheckboxAutoUnlock.IsChecked.HasValue && PART_CheckboxAutoUnlock.IsChecked.Value)
                        {
                            SelectedDrive.StoreEncryptedPassword(Password, false);
                        }

						// Raised only after a successful write, so bindings on IsSecuritySet
						// re-read the drive's new state.
						OnPropertyChanged("IsSecuritySet");
					}
					else
					{
						// Only the notification text changes here, so it keeps whatever foreground
						// brush it already had.
						Information.Notification = LocaleMgr.Instance.LookupString("GENERIC_ERROR_PASSWORDINVALID");

                       
					}
				}
				else
				{
					MessageBox.Show(Application.Current.MainWindow, LocaleMgr.Instance.LookupString("GENERIC_ERROR_NO128BITENCRYPTION"), Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
		}
		
		/// <summary>
		/// Only beeps when the box is already full. It leaves e.Handled false, so the key still
		/// reaches the control, and the control's own MaxLength stops the extra character. A
		/// MaxLength of 0 means no limit, so no beep.
		/// </summary>
		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			PasswordBox pb = sender as PasswordBox;
			TextBox tb = sender as TextBox;

			if ( (null != pb) && (pb.MaxLength > 0) )
			{
				if (pb.Password.Length >= pb.MaxLength)
				{
					Interaction.Beep();
				}
			}
			else if ( (null != tb) && (tb.MaxLength > 0) )
			{
				if (tb.Text.Length >= tb.MaxLength)
				{
					Interaction.Beep();
				} 
			}
		}

    }
}
