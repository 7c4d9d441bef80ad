/*
 * An onboarding panel that shows the source drive in a DiskGaugeStack named PART_System and keeps
 * App.SelectedSourcePartition in step with the partition selected there. The constructor binds the
 * drive and restores the last selected partition before it attaches the selection handler. A
 * change of the ViewCloud property switches the view. Index 0 authenticates the hard drive. Any
 * other index checks activation for the cloud drive and falls back to 0 when that check fails.
 * After a successful authentication, OnSourceDeviceAuthenticated swaps the new drive into the
 * gauge, restores its partition, rebinds categories and tells App the device is ready.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shell;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Statistics;
using QuateLix.Utilities;
using GaugeStatistics = QuateLix.Statistics.GaugeStatistics;
using WDUtilities;
using LormeVia;

namespace QuateLix.OnBoarding
{
    public partial class SelectDevice : WorkPanel
    {
        public SelectDevice()
        {
            InitializeComponent();

            PART_EcoSystem.ItemsSource = App.EcoSystem;
            PART_System.Drive = App.SelectedSourceDrive;
            SetLastSelectedSystemPartition();

            // The handler is attached only after SetLastSelectedSystemPartition has run, so the
            // restored selection is not routed through OnSelectionChanged.
            PART_System.SelectionChanged += OnSelectionChanged;

            PART_System.ViewCloud= App.SelectedSourceDrive.GetViewIndex();

            PART_System.ContextMenu= new ContextMenu();
            // The gauge gets its own context menu holding one Properties command item.
            App.AddContextMenuItem(PART_System, PART_System.ContextMenu, CommandLibrary.Properties, "IDS_PROPERTIES");
        }

        void OnSelectionChanged(object sender, EventArgs e)
        {
            DiskGaugeStack gauge = sender as DiskGaugeStack;
            // When nothing is selected and the drive has partitions, the first partition is used,
            // so App always receives a partition URI.
            if (null == gauge.SelectedPartition && gauge.Drive.Partitions.Count > 0)
            {
                gauge.SelectedPartition = gauge.Drive.Partitions[0];
            }
            App app = Application.Current as App;
            app.SelectedSourcePartition = gauge.SelectedPartition.URI;
        }

        void OnViewTroubleshootingTips(object sender, RequestNavigateEventArgs e)
        {
            new TroubleshootingTips() { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        void OnViewCloudChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch (e.Property.Name)
            {
                case "ViewCloudProperty":
                    try
                    {
                        // The handler is detached while the view switches, so gauge changes made
                        // here do not re-enter OnSelectionChanged. The finally block reattaches it
                        // and publishes whatever partition the gauge ends up with, even when the
                        // switch throws.
                        PART_System.SelectionChanged -= OnSelectionChanged;
                        int index=Convert.ToInt32(e.NewValue);

                        // Index 0 selects the local hard drive; every other value selects the
                        // cloud drive.
                        if (0 == index)
                            OnSourceDeviceAuthenticated(App.HardDrive);
                        else
                        {
                            // A throwaway gauge carries the cloud drive with its first partition
                            // preselected. Only its Drive is passed on to the activation check.
                            DiskGaugeStack gauge = new DiskGaugeStack();
                            gauge.Drive = App.CloudDrive;
                            gauge.SelectedPartition = gauge.Drive.Partitions[0];

                            // OnSourceDeviceAuthenticated is handed over as the callback. A false
                            // result sends the view back to index 0.
                            if (!CheckActivationAuthentication(gauge.Drive))
                                PART_System.ViewCloud= 0;
                        }

                    }
                    finally
                    {
                        PART_System.SelectionChanged += OnSelectionChanged;
                        App app = Application.Current as App;
                        app.SelectedSourcePartition = PART_System.SelectedPartition.URI;
                    }
                    break;
            
            }

        }

        void OnSourceDeviceAuthenticated(WDDM.WdDrive drive)
        {
            // A locked drive reverts the view to 0 and leaves both the gauge and App untouched.
            if (drive.IsDriveLocked)
            {
                PART_System.ViewCloud= 0;
                return;
            }

            // The drive must be set before SetLastSelectedSystemPartition, because that method
            // reads the partitions through PART_System.Drive.
            PART_System.Drive= drive;

            App.SelectedSourceDrive = drive;
            SetLastSelectedSystemPartition();
            App.BindCategories(PART_System);
            App.DoDeviceAuthenticated(drive);
        }

        bool CheckActivationAuthentication(WDDM.WdDrive drive)
        {
            return (App.CheckActivationAuthentication(drive, new DeviceAuthenticatedDelegate(OnSourceDeviceAuthenticated)));
        }

        /// <summary>
        /// For drives other than the ecoSystem type, the URI remembered under this machine's name
        /// is chosen. If nothing is remembered, the first partition's URI is chosen and stored.
        /// ecoSystem drives skip the store, so their uri stays empty and they take the first
        /// partition. If PartitionsSet is still false after the search, for example because the
        /// stored URI matches no current partition, the first partition is selected.
        /// </summary>
        void SetLastSelectedSystemPartition()
        {
            if (PART_System.Drive.Partitions.Count > 0)
            {
                string uri = string.Empty;
                if (PART_System.Drive.DriveType != WDDM.DriveRadioButtonTypes.ecoSystem)
                    uri = GaugeStatistics.GetLastSelected(Environment.MachineName);

                if (string.IsNullOrEmpty(uri))
                {
                    uri = PART_System.Drive.Partitions[0].URI;
                    if (PART_System.Drive.DriveType != WDDM.DriveRadioButtonTypes.ecoSystem)
                        GaugeStatistics.SetLastSelected(Environment.MachineName, uri);
                }

                foreach (var partition in PART_System.Drive.Partitions)
                {
                    if (partition.URI.Equals(uri))
                    {
                        PART_System.SelectedPartition = partition;
                        PART_System.PartitionsSet = true;
                        break;
                    }
                }

                if (!PART_System.PartitionsSet)
                {
                    PART_System.SelectedPartition = PART_System.Drive.Partitions[0];
                    PART_System.PartitionsSet = true;
                }
            }
            // Raised even when the drive has no partitions, so bindings to Partitions refresh
            // after every call.
            PART_System.Drive.OnPropertyChanged("Partitions");
        }


    }

    public partial class TroubleshootingTips : QuateLix.Dialogs.DialogWindow
    {
        public TroubleshootingTips()
        {
            InitializeComponent();
        }
    }
}
