/*
 * Dialog whose only logic is accepting: the apply handler sets DialogResult to true, and the
 * template and close overrides just defer to the base window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuateLix.Properties;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Dialogs;

namespace QuateLix.Backup
{
    /// <summary>
    /// Interaction logic for ChangingPeferredBackupPlanDlg.xaml
    /// </summary>
    public partial class ChangingPeferredBackupPlanDlg : DialogWindow
    {
        public ChangingPeferredBackupPlanDlg()
        {
            InitializeComponent();
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
       
        }
        protected override void OnClosed(EventArgs e)
        {
          
            base.OnClosed(e);
        }
       
        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
