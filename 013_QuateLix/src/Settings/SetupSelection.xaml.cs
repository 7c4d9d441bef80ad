/*
 * Offers the choice between setting up the software and setting up the selected drive, and shows
 * this computer as the source and the drive as the destination. Assigning SelectedDrive builds
 * both gauge stacks on first use and gives the destination a drive derived from the selection. The
 * two buttons re-raise their clicks as bubbling routed events, which Settings handles to switch
 * its view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WDDM;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Utilities;
using L = LormeVia.LocaleMgr;

namespace QuateLix.Settings
{
    public partial class SetupSelection : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnSetupSoftwareClick; Settings subscribes to it through the SetupSoftwareClick
        /// wrapper.
        /// </summary>
        public static readonly RoutedEvent SetupSoftwareClickEvent = EventManager.RegisterRoutedEvent(
            "SetupSoftwareClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SetupSelection));

        public static readonly RoutedEvent SetupDeviceClickEvent = EventManager.RegisterRoutedEvent(
            "SetupDeviceClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SetupSelection));

        #region overrides

        public event PropertyChangedEventHandler PropertyChanged;

        public SetupSelection()
        {            
            InitializeComponent();
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        private SettingsNotification _information = null;
        /// <summary>
        /// A null value is stored and the reset is skipped. Otherwise the notification text is
        /// cleared to empty, with no progress and a full 100 of 100 bar.
        /// </summary>
        public SettingsNotification Information
        {
            get { return _information; }
            set
            {
                _information = value;
                if (Information != null)
                {
                    Information.ProgressBarVisibility = Visibility.Collapsed;
                    Information.BarberPoleVisibility = Visibility.Collapsed;
                    Information.NotificationForground = NotificationInformation.TextBrush;
                    Information.Notification = string.Empty;
                    Information.HelpSource = "SETTINGS_INFO_URL_FP_SETS1A";
                    Information.ProgressBarMaximum = 100;
                    Information.ProgressBarValue = 100;
                }
            }
        }

        private WdDrive _selectedDrive = null;
        /// <summary>
        /// The stacks are prepared before the destination is assigned. A non-null drive gives
        /// PART_Destination a new WdDrive built from it with a new PartitionInfo, while null leaves
        /// the previous destination drive. IsSetupWdDriveEnabled is announced on every set;
        /// WdDriveVisibility is not.
        /// </summary>
        public WdDrive SelectedDrive
        {
            get { return _selectedDrive; }
            set
            {
                _selectedDrive = value;                
                InitializeSource();
                InitializeDestination();

                if (SelectedDrive != null)
                    PART_Destination.Drive = new WdDrive(SelectedDrive, new PartitionInfo());
                OnPropertyChanged("IsSetupWdDriveEnabled");
            }
        }

        public Visibility WdDriveVisibility
        {
            get { return (SelectedDrive == null) ? Visibility.Hidden : Visibility.Visible; }
        }

        public bool IsSetupWdDriveEnabled
        {
            // Read live from the App's IsDeviceSelectedForBackup; bindings refresh it only when
            // SelectedDrive is set.
            get { return (Application.Current as App).IsDeviceSelectedForBackup; }
        }

        DiskGaugeStack _sourceStack = null;
        /// <summary>
        /// Runs once and is skipped in the designer. It builds a drive for this computer, typed
        /// Laptop or Desktop from ComputerMgr.IsLaptop, named with the machine name, and holding
        /// one new PartitionInfo.
        /// </summary>
        private void InitializeSource()
        {
            if (DesignerProperties.GetIsInDesignMode(this) == false && _sourceStack == null)
            {
                _sourceStack = FindName("PART_Source") as DiskGaugeStack;
                _sourceStack.Drive = new WdDrive(
                    WDUtilities.ComputerMgr.IsLaptop() ? DriveRadioButtonTypes.Laptop : DriveRadioButtonTypes.Desktop,
                    Environment.MachineName, false, string.Empty, false);

                _sourceStack.Drive.Partitions.Add(new PartitionInfo());
            }
        }

        [Category("Behavior")]
        public event RoutedEventHandler SetupSoftwareClick
        {
            add { AddHandler(SetupSoftwareClickEvent, value); }
            remove { RemoveHandler(SetupSoftwareClickEvent, value); }
        }

        [Category("Behavior")]
        public event RoutedEventHandler SetupDeviceClick
        {
            add { AddHandler(SetupDeviceClickEvent, value); }
            remove { RemoveHandler(SetupDeviceClickEvent, value); }
        }

        DiskGaugeStack _destinationStack = null;
        /// <summary>
        /// Runs once and is skipped in the designer. ApplyTemplate creates the stack's Gauge part
        /// so it can be collapsed; the group name is then set.
        /// </summary>
        private void InitializeDestination()
        {
            if (DesignerProperties.GetIsInDesignMode(this) == false && _destinationStack == null)
            {
                _destinationStack = FindName("PART_Destination") as DiskGaugeStack;
                _destinationStack.ApplyTemplate();
                _destinationStack.Gauge.Visibility = Visibility.Collapsed;
                _destinationStack.GroupName = "SetupSelectionEcoSystem";
            }
        }

        private void OnSetupSoftwareClick(object sender, RoutedEventArgs e)
        {
            var args = new RoutedEventArgs(SetupSoftwareClickEvent);
            RaiseEvent(args);
        }

        private void OnSetupDeviceClick(object sender, RoutedEventArgs e)
        {
            var args = new RoutedEventArgs(SetupDeviceClickEvent);
            RaiseEvent(args);
        }
    }
}
