/*
 * Extension methods that fill a NAS device's partition list and authenticate its session, plus a
 * comparer that treats partitions as equal by URI. LoadPartitions gathers the device's shares into
 * a list kept sorted and free of duplicates, logging failures and returning whatever was
 * collected. DeviceAuthenticate checks its arguments and queues asyncDeviceAuthenticate on a
 * background task. That task sends cursor changes and dialogs to the UI thread through the given
 * Dispatcher and asks for a password only when the stored credentials fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using WDActivation;
using WDDM;
using QuateLix.Dialogs;
using QuateLix.Utilities;
using LormeVia;

namespace QuateLix.Extensions
{
    public static class NASDeviceExtension
    {
        /// <summary>
        /// Each entry is placed with BinarySearch and then Insert at ~index, which keeps the list
        /// sorted by PartitionInfo's own ordering and skips an entry already present. For example,
        /// a search returning -3 inserts at position 2.
        /// </summary>
        public static List<PartitionInfo> LoadPartitions(this NASDevice device)
        {
            List<PartitionInfo> partitions = new List<PartitionInfo>();

            try
            {
                PartitionInfo partition = null;
                int index;

                if (device.HasSmartWareShare)
                {
                    if (string.IsNullOrEmpty(device.FirmwareVersion))
                    {
                        device.GetNasFirmwareVersion();
                    }

                    // Older firmware gets a SmartWare entry with volume DeviceUniqueId\SmartWare\,
                    // and an upgrade check for that share starts on a background task.
                    if (device.FirmwareLessThanMR3())
                    {
                        partition = new PartitionInfo();
                        partition.Label = "SmartWare";
                        partition.Name = "SmartWare";
                        partition.Volume = string.Format(@"{1}{0}{2}{0}", Path.DirectorySeparatorChar, device.DeviceUniqueId, "SmartWare");
                        index = partitions.BinarySearch(partition);
                        if (index < 0)
                        {
                            partitions.Insert(~index, partition);
                            // The share name is copied to a local so the lambda does not capture
                            // the partition variable, which the loop below reassigns.
                            string share = partition.NetShareName;
                            Task.Factory.StartNew(() => Upgrade.CheckUpgrade(share), TaskCreationOptions.PreferFairness);
                        }
                    }
                }

                WDNet.NetworkShare[] shares = null;
                try
                {
                    // Any failure of the REST listing falls back to enumerating shares over the
                    // UNC path \\?\UNC\ followed by the IP address.
                    shares = WDNet.NetworkUtilities.NetworkSharesViaREST(device.IPAddress, device.REST_Port);
                }
                catch
                {
                    shares = WDNet.NetworkUtilities.NetworkShares(string.Format(@"{0}{0}?{0}UNC{0}{1}{0}", Path.DirectorySeparatorChar, device.IPAddress));
                }
                if (shares != null)
                {
                    foreach (var s in shares)
                    {
                        // Only disk shares become partitions; other share types are skipped.
                        if (s.stype == WDNet.NetworkShareType.STYPE_DISKTREE)
                        {
                            partition = new PartitionInfo();
                            partition.Label = s.netname;
                            partition.Name = s.netname;
                            partition.Volume = string.Format(@"{1}{0}{2}{0}", Path.DirectorySeparatorChar, device.DeviceUniqueId, s.netname);
                            index = partitions.BinarySearch(partition);
                            if (index < 0)
                                partitions.Insert(~index, partition);
                        }
                    }
                }

                device.GetAlerts();
            }
            catch (Exception exception)
            {
                while (exception.InnerException != null) exception = exception.InnerException;
                // Any failure, including one in GetAlerts, is logged, and the partitions collected
                // so far are still returned.
                Console.WriteLine(exception.ToString());
            }
            finally
            {
                device.RefreshProperties(); // in case names were edited for the bonjour alerts
            }

            return partitions;
        }

        /// <summary>
        /// Runs on a thread-pool task, so every UI change goes through Invoke on the given
        /// dispatcher.
        /// </summary>
        static Action<NASDevice, Dispatcher, Window, FrameworkElement, DeviceAuthenticatedDelegate> asyncDeviceAuthenticate = (NASDevice device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated) =>
        {
            d.Invoke((Action<Window, FrameworkElement>)((w, c) => { w.Cursor = Cursors.Wait; c.IsEnabled = false; }), DispatcherPriority.Background, owner, content);
            try
            {
                try
                {
                    // test if credentials are correct for the Session
                    device.HasValidCredentials = device.Session.HasValidCredentials;
                    // Invalid credentials and exceptions from the check both fall into the catch,
                    // which shows the password dialog.
                    if (!device.HasValidCredentials) throw new UnauthorizedAccessException(); // force authorization attempt
                }
                catch
                {
                    try
                    {
                        d.Invoke(new Action<Window>((w) =>
                        {                            
                            NASAuthorizationDlg dlg = new NASAuthorizationDlg();
                            dlg.PART_Title.Text = string.Format(LocaleMgr.Instance.LookupString("ENTERNETWORKPASSWORD_inf", null), string.Format("{0}\\{1}", device.FriendlyName, device.Share));
                            dlg.Owner = w;
                            // Authorize gets the dialog and its content area and runs on the UI
                            // thread. Credentials are reread afterwards on the background thread.
                            device.Session.Authorize(dlg, dlg.PART_Content);
                        }), owner);
                        device.HasValidCredentials = device.Session.HasValidCredentials;
                    }
                    catch (Exception outerException)
                    {
                        // Any failure of the dialog or the recheck shows the innermost exception
                        // message in a failure dialog owned by the window.
                        d.Invoke(new Action<Window>((w) =>
                        {
                            Exception innerException = outerException;
                            while (innerException.InnerException != null) innerException = innerException.InnerException;
                            CredentialsFailedDlg dlg = new CredentialsFailedDlg();
                            dlg.Owner = w;
                            dlg.PART_Error.Text = innerException.Message;
                            dlg.ShowDialog();
                        }), owner);
                    }
                }
            }
            finally
            {
                // Restores the cursor and content and calls OnAuthenticated on the UI thread. The
                // device is then selected only when it is unlocked and has valid credentials.
                d.Invoke((Action<Window, FrameworkElement>)((w, c) =>
                {
                    w.Cursor = null;
                    c.IsEnabled = true;
                    if (OnAuthenticated != null) OnAuthenticated(device);
                }), DispatcherPriority.Background, owner, content);
                device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
                device.RefreshProperties();
            }
        };

        /// <summary>
        /// Throws ArgumentNullException if the device or its session is null. The finally block
        /// runs as soon as the task is queued, so OnAuthenticated is called here with the state
        /// before authentication and again by the task when it completes.
        /// </summary>
        public static void DeviceAuthenticate(this NASDevice device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (device.Session == null) throw new ArgumentNullException("device.Session");

            try
            {
                Task.Factory.StartNew(() => asyncDeviceAuthenticate(device, d, owner, content, OnAuthenticated));                
            }
            finally
            {
                if (OnAuthenticated != null) OnAuthenticated(device);
                device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
                device.RefreshProperties();
            }
        }        
    }

    public class PartitionInfoEqualityComparer : IEqualityComparer<PartitionInfo>
    {
        public bool Equals(PartitionInfo pi1, PartitionInfo pi2)
        {
            // Partitions match when they are the same reference or their URIs are equal; null
            // matches only null.
            if (ReferenceEquals(pi1, pi2))
                return true;
            else if (ReferenceEquals(pi1, null) || ReferenceEquals(pi2, null))
                return false;
            else
                return String.Equals(pi1.URI, pi2.URI);
        }

        public int GetHashCode(PartitionInfo pi)
        {
            // The hash comes from URI, with a null partition and a null or empty URI all hashing
            // to 0. This stays consistent with Equals.
            if (ReferenceEquals(pi, null))
                return 0;
            else if (!String.IsNullOrEmpty(pi.URI))
                return pi.URI.GetHashCode();
            else
                return 0;
        }
    }
}
