/*
 * Lets the user pick a retrieve folder and commit it: the text box holds a pending path in the
 * App's RetrieveBrowseLocation, Apply copies it into RetrieveLocation, and the label shows the
 * committed value. The App instance is the shared state, so this control keeps no path of its own,
 * and the Apply button's enabled state follows the App's IsRetrieveLocationChanged flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WDUtilities;
using LormeVia;
using MIVIRIO;

using QuateLix.Controls;
using QuateLix.Utilities;




namespace QuateLix.Settings.Software
{
    /// <summary>
    /// Interaction logic for RetrieveFolder.xaml
    /// </summary>
    public partial class RetrieveFolder : UserControl
    {
        private SettingsNotification _information;


        public RetrieveFolder()
        {
            InitializeComponent();

            // The bindings are made in code against Application.Current, so they assume the
            // running application is an App; the label and text box bind two-way, while Apply only
            // follows the flag one way.
            App app = Application.Current as App;
            Binding bind1 = new Binding();
            bind1.Source = app;
            bind1.Mode = BindingMode.TwoWay;
            bind1.Path = new PropertyPath("RetrieveLocation");
            PART_RetrieveLocation.SetBinding(TextBlock.TextProperty, bind1);

            Binding bind2 = new Binding();
            bind2.Source = app;
            bind2.Mode = BindingMode.TwoWay;
            bind2.Path = new PropertyPath("RetrieveBrowseLocation");
            PART_RetrieveBrowseLocation.SetBinding(TextBox.TextProperty, bind2);

            Binding bind3 = new Binding();
            bind3.Source = app;
            bind3.Mode = BindingMode.OneWay;
            bind3.Path = new PropertyPath("IsRetrieveLocationChanged");
            PART_Apply.SetBinding(IsEnabledProperty, bind3);
        }

        private void OnBrowseLocationChanged(object sender, TextChangedEventArgs e)
        {
            App app = Application.Current as App;
            // Copies every edit straight into the pending location, so the App sees each keystroke
            // or browsed path instead of waiting for the text box to lose focus.
            app.RetrieveBrowseLocation = PART_RetrieveBrowseLocation.Text;
        }
        public SettingsNotification Information
        {
            get { return _information; }
            set
            {
                _information = value;
                // The setter writes through the property it just assigned, so the notification
                // object passed in must not be null; it shows a fixed message with a full, hidden
                // progress bar.
                Information.ProgressBarVisibility = Visibility.Collapsed;
                Information.BarberPoleVisibility = Visibility.Collapsed;
                Information.NotificationForground = NotificationInformation.TextBrush;
                Information.Notification = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_ADVANCEDSOFTWARESETTINGS_RETRIEVALFOLDER");
                Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS2D";

                Information.ProgressBarMaximum = 100;
                Information.ProgressBarValue = 100;


            }
        }

        /// <summary>
        /// Handler for Browse
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // Configure the dialog
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = LocaleMgr.Instance.LookupString("SETTINGS_BUTTON_CHANGERETRIEVEFOLDER");

            // Browse for and get source location
            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
            {
                // Writing Text raises the box's TextChanged event; cancelling the dialog leaves
                // the pending path untouched.
                PART_RetrieveBrowseLocation.Text = dlg.SelectedPath;
            }

        }
        /// <summary>
        /// Handler for Apply
        /// </summary>
        /// <param name="sender">Object that caused this event</param>
        /// <param name="e">Event arguments</param>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            App app = Application.Current as App;
            // Commits the pending path; any change to IsRetrieveLocationChanged, and so to the
            // Apply button, comes from App.
            app.RetrieveLocation = app.RetrieveBrowseLocation;
        }
    }
}
