/*
 * Shows the chosen source and destination as drive controls. It reads the drive choices held by
 * the application object, so those must be set before this panel's template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using QuateLix.Controls;
using LormeVia;

namespace QuateLix.OnBoarding
{
    /// <summary>
    /// Interaction logic for BackupFrequency.xaml
    /// </summary>
    public partial class BackupFrequency : WorkPanel
    {
        public BackupFrequency()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The as-cast yields null if the running application is not App, and the app.* reads
            // below would then throw.
            App app = Application.Current as App;

            PART_Source.Drive = new WDDM.WdDrive(App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber, false, "", false);
            PART_Source.AddPartition(App.SelectedSourceDrive.MountPointLabel, app.SelectedSourcePartition);
            // Selects entry 0 of Partitions, so the list must not be empty; the as-cast gives null
            // if that entry is not a PartitionInfo.
            PART_Source.SelectedPartition = PART_Source.Drive.Partitions[0] as WDDM.PartitionInfo;

            WDDM.PartitionInfo partition = new WDDM.PartitionInfo();
            partition.Volume = app.SelectedDestDrive.MountPointWin32;
            partition.Label = app.SelectedDestDrive.MountPointLabel;
            // For a NAS destination the label shows the share name instead of the mount-point
            // label; the volume stays MountPointWin32.
            if (app.SelectedDestDrive.IsNAS)
            {
                partition.Label = app.SelectedDestDrive.Share;
            }
            PART_Destination.Drive = new WDDM.WdDrive(app.SelectedDestDrive, partition);
            PART_Destination.SelectedPartition = PART_Destination.Drive.Partitions[0] as WDDM.PartitionInfo;
            
            
        }
    }
}
