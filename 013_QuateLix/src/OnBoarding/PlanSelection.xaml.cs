/*
 * Fills the source and destination drive controls from the drive and partition choices stored on
 * the application object. It repeats the setup of the frequency panel, so a change to how drives
 * are shown must be made in both panels.
 */
using System.Windows;
using System.Windows.Controls;
using QuateLix.Controls;
using LormeVia;

namespace QuateLix.OnBoarding
{
    /// <summary>
    /// Interaction logic for PlanSelection.xaml
    /// </summary>
    public partial class PlanSelection : WorkPanel
    {
        public PlanSelection()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            App app = Application.Current as App;
            // The source drive is read through the static App member, while the partition and
            // destination come from the current App instance.
            PART_Source.Drive = new WDDM.WdDrive(App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber, false, "", false);
            PART_Source.AddPartition(App.SelectedSourceDrive.MountPointLabel, app.SelectedSourcePartition);
            PART_Source.SelectedPartition = PART_Source.Drive.Partitions[0] as WDDM.PartitionInfo;

            WDDM.PartitionInfo partition = new WDDM.PartitionInfo();
            partition.Volume = app.SelectedDestDrive.MountPointWin32;
            partition.Label = app.SelectedDestDrive.MountPointLabel;
            // A NAS destination is labelled with its share name rather than its mount-point label.
            if (app.SelectedDestDrive.IsNAS)
            {
                partition.Label = app.SelectedDestDrive.Share;
            }
            PART_Destination.Drive = new WDDM.WdDrive(app.SelectedDestDrive, partition);
            // Partition 0 is selected, so the destination drive must expose at least one partition
            // here.
            PART_Destination.SelectedPartition = PART_Destination.Drive.Partitions[0] as WDDM.PartitionInfo;
        }
    }
}
