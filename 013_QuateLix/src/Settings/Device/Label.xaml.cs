/*
 * Edits the text label stored on the selected drive. Assigning SelectedDrive loads the drive's
 * label and inversion flag, Label1 keeps the text in upper case, and OnPreviewTextInput blocks
 * typing of a fixed set of punctuation characters. Saving writes label and flag back to the drive.
 * The Information setter resets the shared notification panel, with onboarding text when
 * IsOnBoarding is set.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using WDDM;
using System.Collections.Generic;
using System.Windows;
using QuateLix.Controls;

namespace QuateLix.Settings.Device
{
    /// <summary>
    /// Interaction logic for Label.xaml
    /// </summary>
    public partial class Label : UserControl, INotifyPropertyChanged
    {
        private SettingsNotification _information;

        public Label()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Assign before Information, whose setter reads it to choose the notification text and the
        /// free-trial visibility.
        /// </summary>
        public bool IsOnBoarding { get; set; }
        
        public SettingsNotification Information
        {
            get 
            {
                return _information;
            }

            set 
            {
                _information = value;
                Information.FreeTrialInfoVisibility = (IsOnBoarding == true) ? Visibility.Collapsed : Visibility.Visible;
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LormeVia.LocaleMgr.Instance.LookupString((IsOnBoarding == true) ? "SETTINGS_NOTIFICATION_PERSONALIZEYOURDRIVE" : "SETTINGS_NOTIFICATION_ADVANCEDDRIVESETTINGS_SETLABEL");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS4A";
                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region DriveBindings

        WdDrive _selectedDrive;

        /// <summary>
        /// Loads the drive's stored label into Label1 with trailing NUL characters removed, so
        /// "DATA\0\0" becomes "DATA"; a null drive leaves the previous label and flag in place.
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

                if (SelectedDrive != null)
                {
                    IsInvertedDisplay = SelectedDrive.IsInvertedLabel;
                    Label1 = SelectedDrive.GetLabel().TrimEnd(new Char[] { '\0' });
                }
            }
        }

        public Visibility Line1Visibility
        {
            get
            {
                // Collapsed when there is no drive or the drive reports that labels are
                // unsupported.
                if (SelectedDrive == null || SelectedDrive.IsLabelSupported == false)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        bool _isInvertedDisplay;

        public bool IsInvertedDisplay
        {
            get
            {
                return _isInvertedDisplay;
            }
            set
            {
                _isInvertedDisplay = value;
                OnPropertyChanged("IsInvertedDisplay");
            }
        }

        string _label1;

        /// <summary>
        /// Upper-cases every value before storing, so "backup" becomes "BACKUP", and refreshes
        /// IsSaveEnabled, which depends on its length.
        /// </summary>
        public string Label1
        {
            get
            {
                return _label1;
            }
            set
            {
                _label1 = value.ToUpper();
                OnPropertyChanged("Label1");
                OnPropertyChanged("IsSaveEnabled");
            }
        }

        /// <summary>
        /// Always reads as empty and stores nothing; setting it only refreshes IsSaveEnabled.
        /// </summary>
        public string Label2
        {
            get
            {
                return string.Empty;
            }
            set
            {
                OnPropertyChanged("IsSaveEnabled");
            }
        }

        private void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            if (SelectedDrive != null)
            {
                // Writes the upper-case text together with the inversion flag, then tells
                // DeviceSettings the label is set. Without a drive the click does nothing.
                SelectedDrive.SetLabel(Label1, IsInvertedDisplay);
                OnPropertyChanged("IsLabelSet");
            }
        }

        /// <summary>
        /// True for any non-empty label; it reads Label1's length, so Label1 must have been set
        /// first.
        /// </summary>
        public bool IsSaveEnabled
        {
            get
            {
                return Label1.Length > 0;
            }
        }

        /// <summary>
        /// Rejects a whole text input if any character is in the blocked list, beeping once. For
        /// "ab#" the loop passes 'a' and 'b', marks the input handled at '#' and stops, so none of
        /// "ab#" is inserted.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var invalidCharacters = new List<Char>
            {
                '!',
                '\"',
                '#',
                '$',
                '%',
                '&',
                '(',
                ')',
                '.',
                ':',
                ';',
                '=',
                '?',
                '@',
                '[',
                ']',
                '^',
                '{',
                '}',
                '~'
            };

            char[] sound = e.Text.ToCharArray();
            foreach (char t in sound)
            {
                Char letter = t;
                if (invalidCharacters.Contains(letter))
                {
                    e.Handled = true;
                    Console.Beep();
                }
                
                if (e.Handled)
                {
                    break;
                }
            }
        }
        #endregion
    }
}
