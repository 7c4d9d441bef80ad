/*
 * A dialog window that raises PropertyChanged when IsFinishEnabled is set, and closes with a true
 * result when Finish is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using QuateLix.Dialogs;
using LormeVia;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Interaction logic for DropboxAuthorizationDlg.xaml
    /// </summary>
    public partial class DropboxAuthorizationDlg : QuateLix.Dialogs.DialogWindow, INotifyPropertyChanged
    {
        public new event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler) handler(this, new PropertyChangedEventArgs(name));
        }

        private bool _isFinishedEnabled;
        public bool IsFinishEnabled
        {
            get { return _isFinishedEnabled; }
            set { _isFinishedEnabled = value; OnPropertyChanged("IsFinishEnabled"); }
        }

        public DropboxAuthorizationDlg()
        {
            InitializeComponent();
        }

        private void FinishClicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
