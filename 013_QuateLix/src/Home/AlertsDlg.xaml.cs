/*
 * Defines a dialog that exposes a name and a collection of alerts to its markup. It also defines a
 * notification model whose selection setters write the chosen destination drive and source
 * partition into the running App. Those setters raise property changes so bound views refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

using LormeVia;
using QuateLix.Controls;

namespace QuateLix.Home
{
    public partial class AlertsDlg : QuateLix.Dialogs.DialogWindow
    {
        public AlertsDlg(string name, ObservableCollection<nas3g.rssChannelItem> alerts)
        {
            // Both values are assigned before InitializeComponent so they are already present when
            // the markup is built; the private setters raise no change notification.
            Description = name;
            Alerts = alerts;

            InitializeComponent();
        }

        public string Description { get; private set; }
        public ObservableCollection<nas3g.rssChannelItem> Alerts { get; private set; }
    }

    public class HomeNotificationInformation : NotificationInformation{
        private bool _isSelected = false;
        private WDDM.WdDrive _selected = null;
        private string _source = null;

        public HomeNotificationInformation()
            : base()
        {
            base.NotificationAutomationId = (int)WDAutomation.Home.AttentionNotification;
            base.NotificationAutomationName = "HomeNotification";
        }

        public bool IsSelected
        {
            get { return _isSelected; }

            set
            {
                // Raises a change every time it is set, even when the value is the same.
                _isSelected = value;
                base.OnPropertyChanged("IsSelected");
            }
        }

        public WDDM.WdDrive SelectedDrive
        {
            get { return _selected; }

            set
            {
                // Writes through to the App's destination drive on every set, including null, so
                // the App's value matches this one after each assignment.
                _selected = value;
                App app = Application.Current as App;
                app.SelectedDestDrive = value;
                base.OnPropertyChanged("SelectedDrive");
            }
        }

        public String Source
        {
            get { return _source; }

            set
            {
                // Unlike the other setters, this one ignores an unchanged value, so neither the
                // App nor listeners hear about it.
                if (value != _source)
                {
                    _source = value;
                    App app = Application.Current as App;
                    app.SelectedSourcePartition = value;
                    base.OnPropertyChanged("Source");
                }
            }
        }
    }
}
