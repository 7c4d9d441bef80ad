using System.Windows;
using QuateLix.Dialogs;

namespace QuateLix.Backup
{
    public partial class ErrorsDlg : DialogWindow
    {
        /// <summary>
        /// The dialog's code never reads this list; anything it displays comes from outside this
        /// code.
        /// </summary>
        protected BackupErrorsList _errors;

        public ErrorsDlg()
        {
            InitializeComponent();
        }

        public BackupErrorsList Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        private void OnRetryNow(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and reports true, which means retry now.
            DialogResult = true;
        }
    }
}
