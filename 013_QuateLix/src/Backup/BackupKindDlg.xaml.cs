/*
 * Dialog window that reports a true result when the BackupKindChanged command runs, and disables
 * that command while a scheduled weekly or daily plan has no days chosen.
 */
using System.Windows;
using System.Windows.Input;
using QuateLix.Dialogs;
using QuateLix.Utilities;

namespace QuateLix.Backup
{
	/// <summary>
	/// Interaction logic for BackupKindDlg.xaml
	/// </summary>
    public partial class BackupKindDlg : DialogWindow
	{
		public BackupKindDlg()
		{
			this.InitializeComponent();

            this.CommandBindings.Add(new CommandBinding(CommandLibrary.BackupKindChanged,
                this.BackupKindChangedExecuted, this.CanExecuteBackupKindChanged));
        }

        /// <summary>
        /// Schedule must be assigned before the command is first queried, because the can-execute
        /// check reads it without a null check.
        /// </summary>
        public Schedule Schedule
        {
            get;
            set;
        }
        
        private void CanExecuteBackupKindChanged(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            if (this.Schedule.Scheduled)
            {
                if (this.Schedule.IsWeekly || this.Schedule.IsDaily)
                {
                    // Days of zero means no day is picked, so a scheduled weekly plan with Days 0
                    // disables the command; an unscheduled plan or any other kind leaves it
                    // enabled.
                    e.CanExecute = !(0 == this.Schedule.Days);
                }
            }
        }

        internal void BackupKindChangedExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // The command is marked handled and the dialog result set to true for the caller.
            DialogResult = true;
        }
	}
}
