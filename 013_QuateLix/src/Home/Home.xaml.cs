/*
 * Provides the home work panel, which holds a HomeNotificationInformation object and exposes its
 * selected drive and source to bindings. The constructor sets that object up with localized
 * notification text, a help lookup key, both progress indicators collapsed and the progress bar at
 * 100 of 100. It then subscribes to the object's change events. OnInformationPropertyChanged
 * forwards those changes as this panel's own PropertyChanged notifications. OnApplyTemplate
 * connects the same object to the content and notification template parts.
 */
using System.Windows;
using QuateLix.Controls;
using LormeVia;
using System.Windows.Controls;
using System;
using System.Windows.Threading;
using System.Windows.Forms;
using System.ComponentModel;

using WDDM;

namespace QuateLix.Home
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : WorkPanel, INotifyPropertyChanged
    {
        #region Fields (4) 

        /// <summary>
        /// Declared with new, so it hides an inherited member of the same name rather than
        /// overriding it.
        /// </summary>
        public new delegate void SetActivationInfoDelegate(int freeDays, bool trialStarted, bool activated);

        public new SetActivationInfoDelegate SetActivationInfo;

        #endregion Fields 

        #region Constructors (2) 

        /// <summary>
        /// Initializes a new instance of the Home class.
        /// </summary>
        public Home()
        {
            InitializeComponent();
            Information = new HomeNotificationInformation();
            Information.ProgressBarVisibility = Visibility.Collapsed;
            Information.BarberPoleVisibility = Visibility.Collapsed;
            Information.Notification = LocaleMgr.Instance.LookupString("HOME_INFO_TOPIC_FP_HOME");
            Information.HelpSource = Utilities.SmartWareLocaleMgr.Instance.GetLookupKey("HOME_INFO_URL_FP_HOME");
            Information.NotificationForground = NotificationInformation.TextBrush;
            Information.ProgressBarMaximum = 100;
            Information.ProgressBarValue = 100;
            // Without this subscription, bindings on SelectedSourceDrive and Source would never
            // learn that the underlying values changed.
            Information.PropertyChanged += new PropertyChangedEventHandler(OnInformationPropertyChanged);
        }


        #endregion Constructors 

        #region Properties (9) 

        /// <summary>
        /// Gets the content section of the Smart Ware Home.
        /// </summary>
        public Content content { get; private set; }

        /// <summary>
        /// Gets the Notification area of the Smart Ware Home.
        /// </summary>
        public NotificationArea notify { get; private set; }

        /// <summary>
        /// Gets the HomeNotificationInformation instance
        /// </summary>
        public HomeNotificationInformation Information { get; private set; }

        /// <summary>
        /// Change notifications for this value are raised under the name "SelectedSourceDrive",
        /// and also under "SelectedDrive".
        /// </summary>
        public WdDrive SelectedSourceDrive
        {
            get { return this.Information.SelectedDrive; }
        }

        public string Source
        {
            get { return this.Information.Source; }
        }

        #endregion Properties 

        #region Events (1) 

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Backing delegate for the custom PropertyChanged accessors below; null while no handler
        /// is attached.
        /// </summary>
        private PropertyChangedEventHandler m_Handler;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler newHandler;
                do
                {
                    // Delegates are immutable, so Combine builds a new list. CompareExchange
                    // stores it only if m_Handler still equals the value read here. If another
                    // thread changed it in between, the loop retries with the fresh value, so no
                    // handler is lost.
                    oldHandler = m_Handler;
                    newHandler = (PropertyChangedEventHandler)
                          System.Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(
                          ref m_Handler, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler newHandler;
                do
                {
                    // Same retry pattern as add. Removing a handler that is not attached leaves
                    // the list unchanged, and removing the last one makes it null.
                    oldHandler = m_Handler;
                    newHandler = (PropertyChangedEventHandler)
                          System.Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(
                          ref m_Handler, newHandler, oldHandler) != oldHandler);
            }
        }

        #endregion

        #endregion Events 

        #region Methods (5) 

        // Protected Methods (3) 

        protected void OnPropertyChanged(string name)
        {
            // Reading into a local first means a concurrent removal that sets m_Handler to null
            // cannot cause a null call between the check and the invocation.
            PropertyChangedEventHandler handler = m_Handler;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        protected void OnInformationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // SelectedSourceDrive reads Information.SelectedDrive, so one change raises both
                // names. Other property names from Information are ignored.
                case "SelectedDrive": OnPropertyChanged("SelectedDrive"); OnPropertyChanged("SelectedSourceDrive"); break;
                case "Source": OnPropertyChanged("Source"); break;
                default: break;
            }
        }

        /// <summary>
        /// Reapplies the help source of the notification information.
        /// </summary>
        public override void SetHelpSource()
        {
            Information.HelpSource = Information.HelpSource;
        }

        // Private Methods (2) 

        private void OnNotificationLoaded(object sender, RoutedEventArgs e)
        {
            // The as cast leaves notify null if the sender is not a NotificationArea.
            this.notify = sender as NotificationArea;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // ApplyTemplate is called on each part first so its templated children exist before
            // Information is assigned and its bindings are applied.
            this.PART_Content.ApplyTemplate();
            this.PART_Content.Information = this.Information;
            this.PART_NotificationArea.ApplyTemplate();
            this.Information.ApplyBindings(PART_NotificationArea);
        }

        #endregion Methods 
    }
}
