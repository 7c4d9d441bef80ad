#region Using Directives
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// What a page shows in its NotificationArea: message, colour, progress, state marks and help
    /// topic. Each page derives its own information from it.
    /// </summary>
    public class NotificationInformation : INotifyPropertyChanged
    {
        #region Brushes
        public static Brush TextBrush { get; } = Brushes.Black;
        public static Brush WarningBrush { get; } = Brushes.Red;
        #endregion //Brushes

        #region Fields
        private string _notification = string.Empty;
        private Brush _notificationForground = TextBrush;
        private Visibility _progressBarVisibility = Visibility.Collapsed;
        private Visibility _barberPoleVisibility = Visibility.Collapsed;
        private double _progressBarValue = 0;
        private double _progressBarMaximum = 100;
        private Visibility _freeTrialInfoVisibility = Visibility.Visible;
        private Visibility _successVisibility = Visibility.Collapsed;
        private Visibility _warningVisibility = Visibility.Collapsed;
        private string _helpSource = string.Empty;
        private Visibility _helpVisibility = Visibility.Visible;
        private int _notificationAutomationId = 0;
        private string _notificationAutomationName = string.Empty;
        #endregion //Fields

        #region Properties
        public string Notification
        {
            get { return _notification; }
            set { _notification = value; OnPropertyChanged("Notification"); }
        }

        public Brush NotificationForground
        {
            get { return _notificationForground; }
            set { _notificationForground = value; OnPropertyChanged("NotificationForground"); }
        }

        public Visibility ProgressBarVisibility
        {
            get { return _progressBarVisibility; }
            set { _progressBarVisibility = value; OnPropertyChanged("ProgressBarVisibility"); }
        }

        /// <summary>
        /// The indeterminate bar shown while the amount of work is not yet known.
        /// </summary>
        public Visibility BarberPoleVisibility
        {
            get { return _barberPoleVisibility; }
            set { _barberPoleVisibility = value; OnPropertyChanged("BarberPoleVisibility"); }
        }

        public double ProgressBarValue
        {
            get { return _progressBarValue; }
            set { _progressBarValue = value; OnPropertyChanged("ProgressBarValue"); }
        }

        public double ProgressBarMaximum
        {
            get { return _progressBarMaximum; }
            set { _progressBarMaximum = value; OnPropertyChanged("ProgressBarMaximum"); }
        }

        public Visibility FreeTrialInfoVisibility
        {
            get { return _freeTrialInfoVisibility; }
            set { _freeTrialInfoVisibility = value; OnPropertyChanged("FreeTrialInfoVisibility"); }
        }

        public Visibility SuccessVisibility
        {
            get { return _successVisibility; }
            set { _successVisibility = value; OnPropertyChanged("SuccessVisibility"); }
        }

        public Visibility WarningVisibility
        {
            get { return _warningVisibility; }
            set { _warningVisibility = value; OnPropertyChanged("WarningVisibility"); }
        }

        /// <summary>
        /// The help topic's lookup key; the help button hands it to the Help command as its Tag.
        /// </summary>
        public string HelpSource
        {
            get { return _helpSource; }
            set { _helpSource = value; OnPropertyChanged("HelpSource"); }
        }

        public Visibility HelpVisibility
        {
            get { return _helpVisibility; }
            set { _helpVisibility = value; OnPropertyChanged("HelpVisibility"); }
        }

        /// <summary>
        /// Id and name by which UI automation finds the notification text.
        /// </summary>
        public int NotificationAutomationId
        {
            get { return _notificationAutomationId; }
            set { _notificationAutomationId = value; OnPropertyChanged("NotificationAutomationId"); }
        }

        public string NotificationAutomationName
        {
            get { return _notificationAutomationName; }
            set { _notificationAutomationName = value; OnPropertyChanged("NotificationAutomationName"); }
        }
        #endregion //Properties

        #region Methods
        /// <summary>
        /// Makes this the source of the area's bindings (its template binds to these properties).
        /// </summary>
        public void ApplyBindings(NotificationArea area)
        {
            area.ApplyTemplate();
            area.DataContext = this;
        }
        #endregion //Methods

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion //INotifyPropertyChanged
    }
}
