/*
 * An onboarding panel where the user picks the source drive and partition, shown in a
 * DiskGaugeStack named PART_System beside the App.EcoSystem list. The constructor binds
 * App.SelectedSourceDrive, restores the last chosen partition, then subscribes to selection
 * changes, each of which publishes the selected partition's URI to App.SelectedSourcePartition. A
 * change of the gauge's view value either rebinds App.HardDrive (value 0) or sends App.CloudDrive
 * through activation authentication. OnSourceDeviceAuthenticated is that authentication's
 * callback: it binds an unlocked drive and its categories, and falls back to the hard-drive view
 * for a locked one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WDDM;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Statistics;
using QuateLix.Utilities;

namespace QuateLix.OnBoarding
{
    /// <summary>
    /// Interaction logic for SelectDevice.xaml
    /// </summary>
    public partial class SelectDevice : WorkPanel
    {
        #region Construction

        public SelectDevice()
        {
            InitializeComponent();

            PART_EcoSystem.ItemsSource = App.EcoSystem;

            PART_System.Drive = App.SelectedSourceDrive;

            // Partition needs to be saved off to be read on a back/forward
            SetLastSelectedSystemPartition();
            // Subscribing only after the restore means a SelectionChanged raised while restoring
            // does not reach OnSelectionChanged.
            PART_System.SelectionChanged += OnSelectionChanged;
            PART_System.ViewCloud = App.SelectedSourceDrive.GetViewIndex();

            PART_System.ContextMenu = new ContextMenu();
            // Gives the gauge a context menu holding the Properties command, captioned from the
            // "IDS_PROPERTIES" resource key.
            App.AddContextMenuItem(PART_System, PART_System.ContextMenu, Utilities.CommandLibrary.Properties, "IDS_PROPERTIES");
        }

        #endregion

        #region Handlers

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            DiskGaugeStack source = sender as DiskGaugeStack;
            // With nothing selected, the first partition is chosen so a URI can be published
            // whenever the drive has partitions.
            if (null == source.SelectedPartition && 0 < source.Drive.Partitions.Count)
                source.SelectedPartition = source.Drive.Partitions[0];

            App app = Application.Current as App;
            app.SelectedSourcePartition = source.SelectedPartition.URI;
        }

        private void OnViewTroubleshootingTips(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Display the update dialog
            TroubleshootingTips tips = new TroubleshootingTips()
            {
                Owner = Application.Current.MainWindow
            };
            tips.ShowDialog();
        }

        private void OnViewCloudChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch (e.Property.Name)
            {
                // Only a change whose property name is "ViewCloudProperty" is handled; any other
                // property change is ignored.
                case "ViewCloudProperty":
                    try
                    {
                        // Unhooked while drives are swapped so intermediate selections are not
                        // published; the finally block rehooks it and publishes the final
                        // partition's URI even when the switch throws.
                        PART_System.SelectionChanged -= OnSelectionChanged;

                        // View 0 means the local hard drive; any other value means the cloud
                        // drive.
                        int view = Convert.ToInt32(e.NewValue);

                        if (0 == view)
                            OnSourceDeviceAuthenticated(App.HardDrive);
                        else
                        {
                            // A throwaway gauge wraps the cloud drive with its first partition
                            // selected; only its Drive reaches the authentication check.
                            DiskGaugeStack drive = new DiskGaugeStack();
                            drive.Drive = App.CloudDrive;
                            drive.SelectedPartition = drive.Drive.Partitions[0];

                            // A false result puts the gauge back on view 0.
                            if (!CheckActivationAuthentication(drive.Drive))
                            {
                                PART_System.ViewCloud = 0;
                            }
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

        #endregion

        #region Helpers

        private void OnSourceDeviceAuthenticated(WdDrive drive)
        {
            // A locked drive is not bound; the view is reset to 0 instead.
            if (!drive.IsDriveLocked)
            {
                PART_System.Drive = drive;
                App.SelectedSourceDrive = drive;

                // Partition needs to be saved off to be read on a back/forward
                SetLastSelectedSystemPartition();

                // Categories are bound only after the drive and its restored partition are in
                // place, and the app is notified last.
                App.BindCategories(PART_System);
                App.DoDeviceAuthenticated(drive);
            }
            else
                PART_System.ViewCloud = 0;
        }

        private bool CheckActivationAuthentication(WdDrive drive)
        {
            // Passes OnSourceDeviceAuthenticated as the callback, so a drive that authenticates
            // goes through the same binding path as the hard drive.
            return App.CheckActivationAuthentication(drive, new Extensions.DeviceAuthenticatedDelegate(OnSourceDeviceAuthenticated));
        }

        private void SetLastSelectedSystemPartition()
        {
            // A drive without partitions selects nothing, but the Partitions change is still
            // raised below.
            if(PART_System.Drive.Partitions.Count > 0)
            {
                string last = string.Empty;
                // The remembered partition is stored per machine name, and it is neither read nor
                // written for external drives.
                if (PART_System.Drive.DriveType != DriveRadioButtonTypes.External)
                    last = GaugeStatistics.GetLastSelected(Environment.MachineName);

                // With no stored value, the first partition's URI is used and, for non-external
                // drives, saved for later visits.
                if (string.IsNullOrEmpty(last))
                {
                    last = PART_System.Drive.Partitions[0].URI;
                    if (PART_System.Drive.DriveType != DriveRadioButtonTypes.External)
                        GaugeStatistics.SetLastSelected(Environment.MachineName, last);
                }

                // A stored URI that matches none of this drive's partitions leaves the selection
                // to the fallback below.
                foreach (PartitionInfo pi in PART_System.Drive.Partitions)
                    if (pi.URI.Equals(last))
                    {
                        PART_System.SelectedPartition = pi;
                        PART_System.PartitionsSet = true;
                        break;
                    }

                // The fallback runs only while PartitionsSet is still false, so a gauge already
                // flagged by an earlier call keeps its current selection when nothing matches.
                if (PART_System.PartitionsSet == false)
                {
                    PART_System.SelectedPartition = PART_System.Drive.Partitions[0];
                    PART_System.PartitionsSet = true;
                }
            }
            // Raises a change for "Partitions" so anything bound to the list refreshes.
            PART_System.Drive.OnPropertyChanged("Partitions");
        }

        #endregion
    }
}
