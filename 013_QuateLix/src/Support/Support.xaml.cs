/*
 * Builds the support panel: it creates one SupportNotificationInformation, hands it to the
 * embedded Content control, binds it to the panel's notification area, and opens the panel's own
 * hyperlinks in the system browser. That shared notification object is what ties the panel's
 * selection state to the content's browser overlay.
 */
using WDUtilities;
using LormeVia;
using WDDM;

using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Automation.Peers;

using QuateLix.Controls;
using QuateLix.Utilities;




namespace QuateLix.Support
{
    /// <summary>
    /// Interaction logic for Support.xaml
    /// </summary>
    public partial class Support : WorkPanel
    {
        public Support()
        {
            InitializeComponent();

            Information = new SupportNotificationInformation();
            Information.ProgressBarVisibility = Visibility.Collapsed;
            Information.BarberPoleVisibility = Visibility.Collapsed;
            Information.Notification = LocaleMgr.Instance.LookupString("SUPPORT_INFO_TOPIC_FP_LEARNING_CENTER");
            Information.NotificationForground = NotificationInformation.TextBrush;

            // Content subscribes to this object's changes, so setting IsSelected on Information
            // later shows or hides the help browser.
            PART_Content.Information = Information;
        }

        public SupportNotificationInformation Information { get; private set; }
        public NotificationArea notify { get; private set; }
        protected bool ShowInformation;

        #region Handlers

        /// <summary>
        /// Notification handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNotificationLoaded(object sender, RoutedEventArgs e)
        {
            notify = sender as NotificationArea;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Applying the content's template here creates its browser overlay before the
            // notification area is bound.
            PART_Content.ApplyTemplate();
            Information.ApplyBindings(PART_NotificationArea);
            PART_NotificationArea.HelpButton.Visibility = Visibility.Collapsed;
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The links' addresses come from the settings (Url_KnowledgeBase, Url_ContactUs,
                // Url_OnlineUserManual, Url_WDStore) and open in the browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
                // The event is marked handled only after a successful start; on failure the
                // exception is logged and the link is left unhandled.
                e.Handled = true;
            }
            catch (System.Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Support.Support.OnRequestNavigate - " + ex.ToString());
            }
        }
        #endregion
    }

    public class SupportNotificationInformation : NotificationInformation
    {
        protected bool _isSelected;

        public SupportNotificationInformation()
        {
            // Fixes the automation identity of the support notification and hides its help link;
            // the panel also collapses the help button itself.
            NotificationAutomationId = 6999;
            NotificationAutomationName = "SupportNotification";
            HelpVisibility = Visibility.Hidden;
            _isSelected = false;
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;

            }
            set
            {
                _isSelected = value;
                // Raises the change on every set, even for an unchanged value, so Content
                // reapplies the overlay visibility each time.
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
