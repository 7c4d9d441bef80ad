/*
 * Shows properties for a drive, with device-details and troubleshooting columns kept at equal
 * width, and opens hyperlinks in the system's default handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

using WDDM;
using LormeVia;
using QuateLix.Dialogs;
using QuateLix.Utilities;

namespace QuateLix.Home
{
    public partial class PropertiesNAS : DialogWindow
    {
        public PropertiesNAS(WdDrive device)
        {
            Device = device;

            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Applies the 300 minimum width once the window handle exists.
            base.MinWidth = 300;
        }

        public WdDrive Device { get; private set; }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each column takes the other's measured width as its minimum, so after the next
            // layout both use the wider one: widths of 120 and 90 leave both columns at 120.
            PART_TroubleshootingColumn1.MinWidth = PART_DeviceDetailsColumn1.ActualWidth;
            PART_DeviceDetailsColumn1.MinWidth = PART_TroubleshootingColumn1.ActualWidth;
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                // The event is marked handled only when the launch succeeds; on failure the error
                // is logged and the event is left unhandled.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Home.PropertiesNAS.OnRequest - " + ex.ToString());
            }
        }
    }
}
