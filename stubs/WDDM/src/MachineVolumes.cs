// Stand-in for how the drive manager service sorts the machine's volumes (System.IO.DriveInfo's
// list) into the computer's own (WdDrive.SourcePartitions) and the drives attached to it
// (WDDriveManager.DriveManager). The rule, plainly:
// - a removable or network volume is an attached drive; on Windows so is a volume on a disk whose
//   interface is USB (WMI: Win32_DiskDrive's InterfaceType, through its partitions to the logical
//   disk), as a USB hard disk reports itself fixed; on Linux so is every volume mounted under
//   /media, /mnt or /run/media, where desktops and users mount drives;
// - every other fixed volume is the computer's own; on Linux also a volume whose file system
//   Mono does not know (DriveType Unknown, as an overlay root in a container);
// - the rest (CD-ROM, RAM disks) is neither. Mono leaves the system's pseudo file systems out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using VolumeInfo = MIVIRIO.VolumeInfo;

namespace WDDM
{
    public static class MachineVolumes
    {
        private static readonly string[] AttachedFolders = { "/media/", "/mnt/", "/run/media/" };

        /// <summary>The ready volumes of the machine that are attached drives.</summary>
        public static List<DriveInfo> AttachedDrives()
        {
            return Find(true);
        }

        /// <summary>
        /// The computer's own volumes as partitions, sorted, each named as App.NotifyDevice names
        /// an arriving one: Volume is the volume (RootFromPath), Label "Label (C:)".
        /// </summary>
        public static List<PartitionInfo> ComputerPartitions()
        {
            List<PartitionInfo> partitions = new List<PartitionInfo>();
            foreach (DriveInfo drive in Find(false))
            {
                try
                {
                    PartitionInfo part = new PartitionInfo();
                    part.Name = drive.Name;
                    part.Volume = VolumeInfo.RootFromPath(drive.Name);
                    string name = drive.Name.Length > 1 ? drive.Name.TrimEnd(Path.DirectorySeparatorChar) : drive.Name;
                    part.Label = String.Format("{0} ({1})", VolumeInfo.VolumeLabel(part.URI), name);
                    int position = partitions.BinarySearch(part);
                    if (position < 0)
                        partitions.Insert(~position, part);
                }
                catch (Exception)
                {
                    // A volume that goes while it is read is left out.
                }
            }
            return partitions;
        }

        private static List<DriveInfo> Find(bool attached)
        {
            List<DriveInfo> found = new List<DriveInfo>();
            List<string> usb = VolumeInfo.IsWindows ? UsbVolumes() : null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                bool isAttached = drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Network;
                if (VolumeInfo.IsWindows)
                    isAttached |= usb.Contains(drive.Name);
                else
                {
                    string root = drive.RootDirectory.FullName.TrimEnd('/') + "/";
                    isAttached |= Array.Exists(AttachedFolders, folder => root.StartsWith(folder, StringComparison.Ordinal));
                }
                bool isComputer = !isAttached && (drive.DriveType == DriveType.Fixed || (!VolumeInfo.IsWindows && drive.DriveType == DriveType.Unknown));
                if ((attached ? isAttached : isComputer) && drive.IsReady)
                    found.Add(drive);
            }
            return found;
        }

        /// <summary>On Windows, the volumes ("E:\") on disks whose interface is USB, asked of WMI.</summary>
        public static List<string> UsbVolumes()
        {
            List<string> volumes = new List<string>();
            foreach (ManagementObject disk in new ManagementObjectSearcher("SELECT DeviceID FROM Win32_DiskDrive WHERE InterfaceType = 'USB'").Get())
                foreach (ManagementObject partition in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + disk["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get())
                    foreach (ManagementObject logical in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
                        volumes.Add(logical["DeviceID"] + "\\");
            return volumes;
        }
    }
}
