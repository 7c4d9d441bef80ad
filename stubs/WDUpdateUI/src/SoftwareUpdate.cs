// Stand-in for WDUpdateUI, the maker's separate software update program, which asks the maker's
// update server for a newer version and installs it. Neither can be had here: the window says
// so, and the check finds no update.
using System.Windows;
using System.Windows.Controls;

namespace WDUpdateUI
{
    public class SoftwareUpdate : Window
    {
        public SoftwareUpdate()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock { Text = "No update server is available.", Margin = new Thickness(24) };
        }

        /// <summary>
        /// Asks the update server for a newer version. There is none here, so there is nothing to
        /// install.
        /// </summary>
        public static void CheckForUpdate()
        {
        }
    }
}
