/*
 * Dialog that persists or discards settings changed while it was open, depending on whether it was
 * accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuateLix.Properties;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Dialogs;

namespace QuateLix.Home
{
    /// <summary>
    /// Interaction logic for WarningDlg.xaml
    /// </summary>
    public partial class WarningDlg : DialogWindow
    {
        public WarningDlg()
        {
            InitializeComponent();
        }
        protected override void OnClosed(EventArgs e)
        {
            // A null result leaves the in-memory settings as they are, neither saved nor reloaded.
            if (DialogResult != null )
            {
                // True saves the settings; false reloads the saved values, discarding changes made
                // while open.
                if (DialogResult.Value)
                    Properties.Settings.Default.Save();
                else
                    Properties.Settings.Default.Reload();
            }
            base.OnClosed(e);
        }
        private void OnApply(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
