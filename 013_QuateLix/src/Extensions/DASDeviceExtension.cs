/*
 * Extension methods for DASDevice that list the device's new volumes as partitions and run its
 * unlock flow. LoadPartitions reads each volume GUID's label and drive letter and keeps only
 * volumes not already in device.Partitions. It inserts those in sorted order and starts a
 * background upgrade check for each one. DeviceAuthenticate picks erase, a mismatch warning, a
 * stored-password unlock or the unlock dialog, then always runs the callback and resets selection
 * in its finally block. EraseDrive shows the erase dialog and deselects the device if that dialog
 * is cancelled.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using WDDM;
using MIVIRIO;
using LormeVia;
using QuateLix.Dialogs;
using QuateLix.Home;
using QuateLix.Utilities;

namespace QuateLix.Extensions
{
    public static class DASDeviceExtension
    {
        // LoadPartitions

        public static List<PartitionInfo> LoadPartitions(this DASDevice device)
        {
            var partitions = new List<PartitionInfo>();
            try
            {
                foreach (var vol in device.VolumeGUIDs)
                {
                    var volLabel = MIVIRIO.VolumeInfo.VolumeLabel(vol);
                    var volDriveLetter = MIVIRIO.VolumeInfo.VolumeDriveLetter(vol);

                    var cp = new PartitionInfo
                    {
                        Label = string.Format("{0} ({1})", volLabel, volDriveLetter.Trim(System.IO.Path.DirectorySeparatorChar)),
                        Volume = vol,
                        Name = volDriveLetter
                    };
                    // BinarySearch relies on device.Partitions being sorted by PartitionInfo's own
                    // comparison, and a negative result means this volume is not listed yet.
                    var i = device.Partitions.BinarySearch(cp);
                    if (i < 0)
                    {
                        var j = partitions.BinarySearch(cp);
                        // A negative j is the bitwise complement of the insertion point, so
                        // inserting at ~j keeps the list sorted: j = -3 gives index 2. A match is
                        // inserted beside the equal entry.
                        partitions.Insert(j < 0 ? ~j : j, cp);

						// Copies the current volume so the lambda captures this iteration's value.
						var part = vol;
						// Not awaited, so the upgrade check runs in the background and its
						// exceptions never reach the catch below.
						System.Threading.Tasks.Task.Factory.StartNew(() => { Upgrade.CheckUpgrade(part);}, System.Threading.Tasks.TaskCreationOptions.PreferFairness);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop early, and the partitions gathered so far are still
                // returned.
                Console.WriteLine(e.ToString());
            }
            finally
            {
                // Runs after success or failure, so bound properties are refreshed either way.
                device.RefreshProperties();
            }
            return partitions;
        }

        /// <summary>
        /// When the erase dialog returns false the device is deselected. On true nothing further
        /// happens here.
        /// </summary>
        public static void EraseDrive(this DASDevice device, System.Windows.Threading.Dispatcher d, Window owner)
        {
            var erase = new EraseDrive(device) {Owner = owner};
            var result = erase.ShowDialog();
            if (!result.Value)
            {
                device.IsSelected = false;
                return;
            }
        }

        public static void DeviceAuthenticate(this DASDevice device, System.Windows.Threading.Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            try
            {
                // Once the unlock attempts are used up, the user is sent to erase instead of being
                // asked for a password.
                if (device.IsUnlocksExceeded)
                {
                    EraseDrive(device, d, owner);
                    return;
                }
                else if (device.IsSecurityMismatched)
                {
                    // Only warns. The drive is left as it is and no unlock is tried.
                    WarningDlg warning = new WarningDlg
                    {
                        Owner = System.Windows.Application.Current.MainWindow,
                        PART_Help = { Visibility = Visibility.Hidden },
                        PART_DontShow = { Visibility = Visibility.Hidden },
                        PART_Title = { Text = LormeVia.LocaleMgr.Instance.LookupString("SECURITY_MISMATCHED_lbl") },
                        PART_Info = { Text = LormeVia.LocaleMgr.Instance.LookupString("SECURITY_MISMATCHED_inf") },
                        PART_Cancel = {Visibility = Visibility.Hidden}
                    };
                    warning.ShowDialog();
                }
                else
                {
                    // Starts as locked, so the unlock dialog is shown unless the stored password
                    // below works.
                    var isLocked = true;
                    if (device.HasStoredPassword(false))
                    {
                        // Tries the saved password silently before prompting.
                        device.UnlockDrive(device.GetStoredPassword(false));
                        if (device.IsUnlocksExceeded)
                        {
                            // Cleared so that no unlock dialog follows the erase.
                            isLocked = false;
                            EraseDrive(device, d, owner);
                        }
                        else
                        {
                            isLocked = device.IsDriveLocked;
                            if (isLocked)
                            {
                                // The saved password did not unlock the drive, so it is removed
                                // and won't be retried next time.
                                device.RemoveEncryptedPassword(false);
                            }
                        }
                    }
                    if (isLocked)
                    {
                        var login = new UnlockDrive(device) {Owner = owner};
                        // Acts only when the dialog was not accepted and the drive is still
                        // locked.
                        if (!login.ShowDialog().Value
                            && device.IsDriveLocked)
                        {
                            if (login.IsDriveUnlocksExceeded)
                            {
                                EraseDrive(device, d, owner);
                            }
                            else
                            {
                                device.IsSelected = false;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs after every branch, including the early return and any exception, and
                // exceptions still propagate because there is no catch.
                if (OnAuthenticated != null)
                {
                    OnAuthenticated(device);
                }
                // Selection ends up matching the lock state and overrides any earlier IsSelected =
                // false.
                device.IsSelected = !device.IsDriveLocked;
                device.RefreshProperties();
            }
        }
    }
}
