using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Interaction logic for StopRetrieveDlg.xaml
    /// </summary>
    public partial class StopRetrieveDlg
    {
        public StopRetrieveDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds the "don't show" checkbox to the saved user setting.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The checkbox writes straight to the application settings object. The change stays in
            // memory until Save runs in OnClosed.
            var dontShow = FindName("PART_DontShow") as CheckBox;
            var binding = new Binding
            {
                Source = Properties.Settings.Default,
                Path = new PropertyPath("DontShowStopRetrieveDialog")
            };

            // PART_DontShow must keep this name, because FindName returns null for any other name
            // and SetBinding would then throw.
            dontShow.SetBinding(ToggleButton.IsCheckedProperty, binding);
        } // End of OnApplyTemplate

        /// <summary>
        /// Saves the user settings when the dialog is closed.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnClosed(EventArgs e)
        {
            // Settings are saved however the dialog closes, Cancel included, so the "don't show"
            // choice is kept even when stopping is not confirmed.
            Properties.Settings.Default.Save();
            base.OnClosed(e);
        } // End of OnClosed

        /// <summary>
        /// Handles the Click event of the PART_Apply control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnApply(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        } // End of OnApply
    } // End of StopRetrieveDlg Class
} // End of QuateLix.Retrieve Namespace
