using System.Windows;
using System.Windows.Controls;
using LormeVia;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Interaction logic for DriveUnpluggedDlg.xaml
    /// </summary>
    public partial class DriveUnpluggedDlg
    {
        public DriveUnpluggedDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Click event of the PART_Apply control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnApply(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and makes ShowDialog return true. Closing it
            // any other way makes ShowDialog return false.
            DialogResult = true;
        } // End of OnApply
    } // End of DriveUnpluggedDlg Class
} // End of QuateLix.Retrieve Namespace
