/*
 * Extension methods for DASDevice that find volumes not yet listed as partitions and take the user
 * through unlocking a locked drive. LoadPartitions returns a sorted list of the volumes missing
 * from device.Partitions and starts a background upgrade check for each of them.
 * DeviceAuthenticate chooses one path: the erase dialog, a security-mismatch warning, a
 * stored-password unlock, or the interactive unlock dialog. Both methods end by calling
 * device.RefreshProperties in a finally block. DeviceAuthenticate also invokes any callback there
 * and sets IsSelected from the final lock state, whichever path ran or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Upgrade;
using WDDM;
using MIVIRIO;
using QuateLix.Configuration;
using QuateLix.Dialogs;
using QuateLix.Utilities;
using ValteFen.FileSystem;

namespace QuateLix.Extensions
{
    public static class DASDeviceExtension
    {
        /// <summary>
        /// Returns only the volumes whose PartitionInfo is not found in device.Partitions, and does
        /// not add them to that list. BinarySearch gives correct answers only if device.Partitions
        /// is sorted by PartitionInfo's own comparison.
        /// </summary>
        public static List<PartitionInfo> LoadPartitions(this DASDevice device)
        {
            List<PartitionInfo> newPartitions = new List<PartitionInfo>();
            try
            {
                foreach (string volume in device.VolumeGUIDs)
                {
                    string partitionLabel = VolumeInfo.VolumeLabel(volume);
                    string partitionName = VolumeInfo.VolumeDriveLetter(volume);

                    PartitionInfo newPartition = new PartitionInfo();
                    // For example, a volume labelled "Backup" on drive "E:\" gets the label
                    // "Backup (E:)". Trim removes the separator character from both ends.
                    newPartition.Label = String.Format("{0} ({1})", partitionLabel, partitionName.Trim(System.IO.Path.DirectorySeparatorChar));
                    newPartition.Volume = volume;
                    newPartition.Name = partitionName;

                    // A negative index means the partition is not present yet.
                    int index = device.Partitions.BinarySearch(newPartition);
                    if (index < 0)
                    {
                        int newIndex = newPartitions.BinarySearch(newPartition);
                        // ~newIndex is the insertion point, which keeps newPartitions sorted for
                        // the next BinarySearch. An equal entry that is already there gets the new
                        // one inserted at its position.
                        newPartitions.Insert(newIndex < 0 ? ~newIndex : newIndex, newPartition);
                        //check for an upgrade
                        string part = volume;
                        // The loop value is copied into a local so that each lambda captures its
                        // own volume. The task is not waited on, so this method returns while the
                        // checks may still be running.
                        Task.Factory.StartNew(()=>CheckUpgrade.Invoke(part), TaskCreationOptions.PreferFairness);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the scan, and any partitions collected before it are still
                // returned.
                Console.WriteLine(e.ToString());
            }
            finally
            {
                device.RefreshProperties();
            }
            return newPartitions;
        }


        /// <summary>
        /// Shows the erase dialog modally. Any result other than true, including null when the
        /// window is just closed, deselects the device.
        /// </summary>
        public static void EraseDrive(this DASDevice device, System.Windows.Threading.Dispatcher d, System.Windows.Window owner)
        {
            if (new QuateLix.Dialogs.EraseDrive(device) { Owner = owner }.ShowDialog() != true)
            {
                device.IsSelected = false;   // clear selected state if user cancels
            }
        }

        public static void DeviceAuthenticate(this DASDevice device, System.Windows.Threading.Dispatcher d, System.Windows.Window owner, 
            System.Windows.FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            // Checked before the try block, so a null device never reaches the callback in the
            // finally block.
            if (device == null) throw new ArgumentNullException("device");

            try
            {
                // NOTE: DO UNLOCK IF HAS PASSWORD SAVED HOWEVER
                if (device.IsUnlocksExceeded)
                {
                    // too many unlock attempts so force to device format dialog
                    EraseDrive(device, d, owner);
                }
                else if (device.IsSecurityMismatched)
                {
                    // security mismatched - drive must be reformatted
                    new QuateLix.Home.WarningDlg()
                    {
                        // The warning is owned by the application's main window, not by the owner
                        // parameter.
                        Owner = App.Current.MainWindow,
                        PART_Help = { Visibility = System.Windows.Visibility.Collapsed },
                        PART_DontShow = { Visibility = System.Windows.Visibility.Collapsed },
                        PART_Title = { Text = LormeVia.LocaleMgr.Instance.LookupString("SECURITY_MISMATCHED_lbl") },
                        PART_Info = { Text = LormeVia.LocaleMgr.Instance.LookupString("SECURITY_MISMATCHED_inf") },
                        PART_Cancel = { Visibility = System.Windows.Visibility.Collapsed }
                    }.ShowDialog();
                }
                else
                {
                    // try using any stored password
                    bool show_unlock_dlg = true;
                    // The stored password is tried once, before any dialog is shown.
                    if (device.HasStoredPassword())
                    {
                        device.UnlockDrive(device.GetStoredPassword());

                        // This single stored-password attempt can itself reach the unlock limit,
                        // and in that case the erase dialog replaces the unlock dialog.
                        if (device.IsUnlocksExceeded)
                        {
                            show_unlock_dlg = false;

                            // unlock errors exceed so force to device format dialog
                            EraseDrive(device, d, owner);
                        }
                        else
                        {
                            // If the drive is still locked, the stored password was wrong. It is
                            // removed so it is not tried again, and the interactive dialog
                            // follows.
                            show_unlock_dlg = device.IsDriveLocked;

                            // remove password from Properties in case is incorrect                    
                            if (show_unlock_dlg)
                                device.RemoveEncryptedPassword();  // force to unlock dlg so remove from Properties
                        }
                    }

                    // if stored password fails then show unlock dlg
                    if (show_unlock_dlg)
                    {
                        UnlockDrive unlock = new UnlockDrive(device);
                        unlock.Owner = owner;
                        bool? result = unlock.ShowDialog();
                        // Nothing happens when the dialog was not confirmed but the drive ended up
                        // unlocked anyway.
                        if ((result != true) && device.IsDriveLocked)
                        {
                            if (unlock.IsDriveUnlocksExceeded)
                            {
                                // unlock errors exceeded so force to drive format dialog
                                EraseDrive(device, d, owner);
                            }
                            else
                                device.IsSelected = false;   // clear selected state if user cancels
                        }
                    }
                }
            }
            finally
            {
                // notify any event
                if (null != OnAuthenticated)
                    OnAuthenticated(device);

                // Runs after the callback and overrides any earlier IsSelected value: the device
                // is selected exactly when it is unlocked.
                device.IsSelected = !device.IsDriveLocked;

                device.RefreshProperties();
            }
        }
    }
}
