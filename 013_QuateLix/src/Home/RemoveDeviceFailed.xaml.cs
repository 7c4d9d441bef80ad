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
    /// Interaction logic for RemoveDeviceFailed.xaml
    /// </summary>
    public partial class RemoveDeviceFailed : DialogWindow
    {
        /// <summary>
        /// Construct a new instance of RemoveDeviceFailed
        /// </summary>
        /// <param name="device">Name of the device that stop failed.</param>
        public RemoveDeviceFailed(string device)
        {
            // Shows which device could not be stopped.
            InitializeComponent();
            string stopfail = LormeVia.LocaleMgr.Instance.LookupString("IDS_STOP_FAIL", null);
            // The localized text uses a printf-style %s; it becomes {0} for string.Format. Braces
            // elsewhere in that text would make Format throw.
            PART_STOPFAIL.Text = string.Format(stopfail.Replace("%s", "{0}"), device);
        }
        private void OnApply(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
