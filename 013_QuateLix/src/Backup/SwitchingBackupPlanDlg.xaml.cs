/*
 * Dialog that binds its "don't show again" check box to a user setting and saves the settings on
 * apply and on close. The checked state is written straight into Settings.Default through the
 * binding, so saving is all that keeps the choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shapes;
using QuateLix.Properties;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Dialogs;

namespace QuateLix.Backup
{
    /// <summary>
    /// Interaction logic for SwitchingBackupPlanDlg.xaml
    /// </summary>
    public partial class SwitchingBackupPlanDlg : DialogWindow
    {
        public SwitchingBackupPlanDlg()
        {
            InitializeComponent();
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // FindName returns null when no element named PART_DontShow exists, and the SetBinding
            // call below would then throw.
            CheckBox dontShowCheckBox = FindName("PART_DontShow") as CheckBox;
            Binding b = new Binding();
            b.Source = Properties.Settings.Default;
            b.Path = new PropertyPath("DontShowSwitchingBackupPlanDialog");
            // IsChecked binds two-way by default, so ticking the box writes
            // DontShowSwitchingBackupPlanDialog in memory right away.
            dontShowCheckBox.SetBinding(ToggleButton.IsCheckedProperty, b);
        }
        protected override void OnClosed(EventArgs e)
        {
            // Persists the setting however the dialog was dismissed, including when it is
            // cancelled.
            Properties.Settings.Default.Save();
            base.OnClosed(e);
        }
       
        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Saves before setting DialogResult, because that assignment closes the window and
            // runs OnClosed, which saves again.
            Properties.Settings.Default.Save();
            DialogResult = true;
        }
    }
}
