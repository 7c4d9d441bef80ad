/*
 * Shows a modal dialog whose checkbox is bound to the DontShowStopBackupDialog setting: the
 * template hook wires the binding, closing saves the settings, and the apply handler returns true.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuateLix.Dialogs;
using QuateLix.Properties;

namespace QuateLix.Backup
{
    /// <summary>
    /// Interaction logic for StopBackupDlg.xaml
    /// </summary>
    public partial class StopBackupDlg : DialogWindow
    {
        public StopBackupDlg()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            CheckBox cb = FindName("PART_DontShow") as CheckBox;
            Binding b = new Binding();
            b.Source = Properties.Settings.Default; // bind to settings
            b.Path = new PropertyPath("DontShowStopBackupDialog");
            // IsChecked binds two-way by default, so each click updates the in-memory setting.
            cb.SetBinding(ToggleButton.IsCheckedProperty, b);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Saving here rather than in OnApply keeps the checkbox state however the dialog
            // closes.
            Properties.Settings.Default.Save();
            base.OnClosed(e);
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
