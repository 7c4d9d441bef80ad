/*
 * Adds partition loading and the interactive authentication flow to cloud drives.
 * DeviceAuthenticate marks the window busy on its dispatcher, runs the device's Authorize and
 * copies the session's credential state onto the device. In every case it then restores the
 * window, calls the callback and reselects the device only when it ended up unlocked.
 */
#region Using Directives

using System;
using System.Windows;
using System.Collections.Generic;
using LormeVia;
using WDDM;
using ValteFen.Factories;
using ValteFen.Functions;
using ValteFen;
using System.Windows.Input;
using System.Windows.Controls;
using QuateLix.Utilities;
using System.Windows.Threading;
using System.Net;
#endregion Using Directives

namespace QuateLix.Extensions
{
    /// <summary>
    /// Called by DeviceAuthenticate after each attempt, whether the attempt succeeded or failed.
    /// </summary>
    public delegate void DeviceAuthenticatedDelegate(WdDrive device);

    /// <summary>
    /// Extensions for CloudDeviceBase
    /// </summary>
    public static class CloudDeviceBaseExtension
    {
        public static List<PartitionInfo> LoadPartitions(this CloudDeviceBase device)
        {
            var partitions = new List<PartitionInfo>();
            try
            {
                // The list always gets App.BaiduPartition, whatever the device is. A failure is
                // logged and yields an empty list, and properties are refreshed either way.
                partitions.Add(App.BaiduPartition);
            }
            catch (Exception x)
            {
                while (x.InnerException != null)
                {
                    x = x.InnerException;
                }

                ApplicationLog.Instance.LogEvent(x);
            }
            finally
            {
                device.RefreshProperties();
            }
            return partitions;
        }

        public static void DeviceAuthenticate(this CloudDeviceBase device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (device.Session == null)
            {
                throw new ArgumentNullException("device.Session");
            }

            try
            {
                // Invoke waits for the UI thread to apply the busy cursor and disable the content
                // before authorization starts.
                d.Invoke(new Action<Window, FrameworkElement>((w, c) =>
                {
                    w.Cursor = Cursors.Wait;
                    if (c != null)
                    {
                         c.IsEnabled = false;
                    }
                }), DispatcherPriority.Background, owner, content);
                device.Authorize(owner);
                device.HasValidCredentials=device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;
            }
            catch (Exception x)
            {
                // A failed attempt deselects the device, and the finally block may select it again
                // if it is unlocked.
                device.IsSelected = false;
                while (x.InnerException != null)
                {
                    x = x.InnerException;
                }
                ApplicationLog.Instance.LogEvent(x);
                WebException webEx = x as WebException;
                // Only web errors that carry an HTTP response are shown to the user; all others
                // are only logged.
                if (webEx != null)
                {
                    HttpWebResponse response = webEx.Response as HttpWebResponse;
                    if (response != null)
                    {
                        MessageBox.Show(x.Message);
                    }
                }
            }
            finally
            {
                d.Invoke(new Action<Window, FrameworkElement>((w, c) =>
                {
                    w.Cursor = null;
                    if (c != null)
                    {
                        c.IsEnabled = true;
                    }
                }), DispatcherPriority.Background, owner, content);

                if (OnAuthenticated != null)
                {
                    OnAuthenticated(device);
                }
                // Selection ends up true only when the device has a session and valid credentials.
                device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
                device.RefreshProperties();
                device.OnPropertyChanged("Session");
            }
        }
    }
}
