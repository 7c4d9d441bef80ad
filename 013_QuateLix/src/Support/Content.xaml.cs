/*
 * Shows support help topics in a browser frame hosted in an overlay, and opens topic hyperlinks in
 * the system browser with language and drive arguments added. Choosing a topic looks up a
 * localized file path and, if the file exists, sets Source; Source is bound to the frame, so the
 * frame navigates to it. The overlay is created in OnApplyTemplate and is shown or hidden as the
 * attached notification object's IsSelected flag changes, so Information must be set before that
 * flag is toggled for the overlay to follow it.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Navigation;

using System.Windows;
using System.IO;

using System.ComponentModel;
using WDUtilities;
using WDDM;

using LormeVia;
using System.Security.Permissions;
using MIVIRIO;
using System.IO.MemoryMappedFiles;

using WDNet;
using QuateLix.Controls;
using QuateLix.Utilities;


namespace QuateLix.Support
{
    /// <summary>
    /// Interaction logic for Content.xaml
    /// </summary>
    public partial class Content : ScrollableArea, INotifyPropertyChanged
    {
        private Uri _source;
        protected SupportNotificationInformation _information = null;

        public Content()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Creates the overlay to host the web browser
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // The overlay hosts the frame over the placement target rather than inside this
                // control; it is not created in the designer, so WebBrowserOverlay stays null
                // there.
                WebBrowserOverlay = new FrameOverlay(_webBrowserPlacementTarget, true);
                Frame frame = WebBrowserOverlay.WebBrowser;
                frame.NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden;
                Binding bind = new Binding("Source");
                bind.Source = this;
                frame.SetBinding(Frame.SourceProperty, bind);
            }
        }

        /// <summary>
        /// Handler for topic links
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Any failure, such as a link with no URI or a failed process start, is only logged,
            // and e.Handled then stays false.
            try
            {
                string product = string.Empty;
                Hyperlink link = sender as Hyperlink;
                // The link is targeted for one specific drive
                if ((link != null) && (link.Tag != null))
                {
                    WdDrive drive = link.Tag as WdDrive;
                    if (drive != null)
                    {
                        // Append the product id of the drive
                        product = "&product=" + drive.PID;
                    }
                }

                // Append the product and language arguments to the URL
                string target = e.Uri.AbsoluteUri + "&swlang=" + System.Globalization.CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName + product;
                // For a link whose URI ends in ?topic=a, in the en-US culture, with a drive tag
                // whose PID is 123, the target ends in ?topic=a&swlang=ENU&product=123; the
                // arguments are joined with &, so the URI is expected to already carry a query.
                Process.Start(new ProcessStartInfo(target));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Support.Content.OnRequestNagivate - " + ex.ToString());
            }
        }

        public Uri Source
        {
            get
            {
                return _source;
            }
            set
            {
                // Assigning an equal Uri again raises no change, so the bound frame does not
                // reload the current topic.
                if (value != _source)
                {
                    _source = value;
                    OnPropertyChanged("Source");
                }
            }
        }

        public FrameOverlay WebBrowserOverlay { get; set; }

        public SupportNotificationInformation Information
        {
            get { return _information; }
            set
            {
                // Unhooking the previous object first keeps an old notification from still driving
                // the overlay and keeps this control from being subscribed twice.
                if (_information != null)
                {
                    _information.PropertyChanged -= new PropertyChangedEventHandler(OnPropertyChanged);
                }
                _information = value;
                if (_information != null)
                {
                    _information.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChanged);
                }
            }
        }
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsSelected":
                    if (WebBrowserOverlay != null)
                    {
                        // Information is read here rather than sender; they are the same object
                        // while the setter's subscription is in place.
                        if (Information.IsSelected)
                        {
                            WebBrowserOverlay.Visibility = Visibility.Visible;
                            // Making the overlay visible is followed by a size and location update
                            // so it is laid over the placement target again.
                            WebBrowserOverlay.InvokeSizeLocationChanged();
                        }
                        else
                        {
                            WebBrowserOverlay.Visibility = Visibility.Hidden;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local avoids a race where the last subscriber leaves
            // between the null check and the call.
            PropertyChangedEventHandler temp = PropertyChanged;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private void NavigateToTopic(string topicKey)
        {
            if (Information != null)
            {
                Information.Notification = LocaleMgr.Instance.LookupString("SUPPORT_INFO_TOPIC_FP_LEARNING_CENTER");
            }

            // A locale folder Loc and a looked-up value help.htm give Loc\help.htm; a missing file
            // leaves Source and the shown page unchanged, although the notification text has
            // already been set.
            string lang_dir = String.Format(@"{0}\{1}", LocaleMgr.Instance.LocaleDir, SmartWareLocaleMgr.Instance.LookupString(topicKey));

            if (System.IO.File.Exists(lang_dir))
            {
                Source = new Uri(lang_dir, UriKind.Absolute);
            }
        }

        /// <summary>
        /// Overview is checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCheckedOverview(object sender, RoutedEventArgs e)
        {
            NavigateToTopic("SUPPORT_INFO_URL_OVERVIEW");
        }

        /// <summary>
        /// Backup is checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCheckedBackup(object sender, RoutedEventArgs e)
        {
            NavigateToTopic("SUPPORT_INFO_URL_BACKUP");
        }

        /// <summary>
        /// Retreive is checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCheckedRetrieve(object sender, RoutedEventArgs e)
        {
            NavigateToTopic("SUPPORT_INFO_URL_RETRIEVE");
        }

        /// <summary>
        /// Management and customize is checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCheckedManageAndCustomize(object sender, RoutedEventArgs e)
        {
            NavigateToTopic("SUPPORT_INFO_URL_MANAGE_CUSTOMIZE");
        }
    }
}
