/*
 * Dialog code-behind that holds the BackupErrorsList shown in its list view and reports a retry
 * request back to whoever showed it.
 */
using System.Windows;
using QuateLix.Dialogs;

namespace QuateLix.Backup
{
    public partial class ErrorsDlg : DialogWindow
    {
        /// <summary>
        /// Set before the dialog is shown; PART_ListView lists it.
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

        /// <summary>
        /// Setting DialogResult to true is how the caller learns that retry was chosen.
        /// </summary>
        private void OnRetryNow(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
