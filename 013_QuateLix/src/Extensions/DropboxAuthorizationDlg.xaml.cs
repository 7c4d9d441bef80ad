/*
 * Authorization dialog that exposes IsFinishEnabled with change notification for binding, and
 * closes with a true result when Finish is clicked.
 */
using System.Windows;
using System.ComponentModel;
using LormeVia;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Interaction logic for DropboxAuthorizationDlg.xaml
    /// </summary>
    public partial class DropboxAuthorizationDlg : QuateLix.Dialogs.DialogWindow, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        private bool _isFinishedEnabled;
        public bool IsFinishEnabled
        {
            get
            {
                return _isFinishedEnabled;
            }
            set
            {
                _isFinishedEnabled = value;
                // The name string must match the property name, or bindings to IsFinishEnabled
                // won't update.
                OnPropertyChanged("IsFinishEnabled");
            }
        }

        public DropboxAuthorizationDlg()
        {
            InitializeComponent();
        }

        private void FinishClicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            this.DialogResult = true;
        }
    }
}
