/*
 * Notification model for the home view that tracks selection state, the chosen drive and the
 * source partition. Each setter that changes a value raises a property-change notification.
 * Setting SelectedDrive or Source also copies the value into the matching property on App, so
 * these setters are how App learns the current selection.
 */
using System.Windows;

using QuateLix.Controls;
using QuateLix.Dialogs;
using QuateLix.Utilities;

using WDDM;

namespace QuateLix.Home
{
    public class HomeNotificationInformation : NotificationInformation
    {
        public HomeNotificationInformation()
        {
            NotificationAutomationId = 1999;
            NotificationAutomationName = "HomeNotification";
        }

        private bool _isSelected = false;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private WdDrive _selected = null;
        public WdDrive SelectedDrive 
        {
            get
            {
                return _selected;
            }

            // Unlike Source, this setter copies the value to App and raises the notification even
            // when the value is unchanged.
            set
            {
                _selected = value;
                App app = Application.Current as App;
                app.SelectedDestDrive = value;
                OnPropertyChanged("SelectedDrive");
            }
        }

        private string _source = null;
        public string Source
        {
            get
            {
                return _source;
            }

            set
            {
                // A value equal to the current one is ignored, so App.SelectedSourcePartition is
                // updated and the notification raised only on a real change.
                if (value != _source)
                {
                    _source = value;
                    App app = Application.Current as App;
                    app.SelectedSourcePartition = value;
                    OnPropertyChanged("Source");
                }
            }
        }
    }
}
