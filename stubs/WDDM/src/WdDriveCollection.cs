// Stand-in for the drive manager client's drive collection (WDDM.WdDriveCollection): the drives
// made from drive manager devices, and whether one of them is being erased.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace WDDM
{
    public static class WdDriveCollection
    {
        private static readonly List<WeakReference> Drives = new List<WeakReference>();

        /// <summary>True while a drive erase runs.</summary>
        public static bool IsDriveErasing { get; set; }

        internal static void Add(WdDrive drive)
        {
            lock (Drives)
            {
                Drives.RemoveAll(x => !x.IsAlive);
                Drives.Add(new WeakReference(drive));
            }
        }

        /// <summary>
        /// Drops from every live drive the partitions whose volume its device no longer has (after
        /// an erase or a removal) and tells the bindings, on the dispatcher's thread. NAS shares
        /// are not volumes of the device and stay.
        /// </summary>
        public static void RefreshPartitions(Dispatcher dispatcher)
        {
            List<WdDrive> live = new List<WdDrive>();
            lock (Drives)
            {
                Drives.RemoveAll(x => !x.IsAlive);
                foreach (WeakReference reference in Drives)
                {
                    WdDrive drive = reference.Target as WdDrive;
                    if (drive != null)
                        live.Add(drive);
                }
            }
            foreach (WdDrive drive in live)
            {
                Action refresh = () =>
                {
                    if (!drive.IsNAS)
                        drive.Partitions.RemoveAll(p => p.Volume != null && !drive.VolumeGUIDs.Contains(p.Volume));
                    drive.OnPropertyChanged("Partitions");
                };
                if (dispatcher != null)
                    dispatcher.Invoke(refresh);
                else
                    refresh();
            }
        }
    }
}
