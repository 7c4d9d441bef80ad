/*
 * Extension methods for DropboxDevice. LoadPartitions returns a list holding App.DropboxPartition.
 * DeviceAuthenticate runs the session's interactive authorization inside a
 * DropboxAuthorizationDlg, with the owner window busy and the content disabled meanwhile, then
 * copies the resulting credential state onto the device. The callback, selection and notifications
 * are handled in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIVIRIO;
using LormeVia;
using QuateLix.Utilities;
using ValteFen;
using ValteFen.Factories;
namespace QuateLix.Extensions
{
	public static class DropboxDeviceExtension
	{
        public static List<WDDM.PartitionInfo> LoadPartitions(this DropboxDevice device)
        {
            var partitions = new List<WDDM.PartitionInfo>();
            try
            {
                // If this throws, the error is logged and an empty list is returned.
                partitions.Add(App.DropboxPartition);
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                ApplicationLog.Instance.LogEvent(e);
            }
            finally
            {
                device.RefreshProperties();
            }
            return partitions;
        }

        /// <summary>
        /// These two run through the dispatcher so the cursor and IsEnabled change on the UI
        /// thread.
        /// </summary>
        private static Action<Window, FrameworkElement> BusyCursor = (Window w, FrameworkElement c) =>
            {
                w.Cursor = Cursors.Wait;
                c.IsEnabled = false;
            };
        private static Action<Window, FrameworkElement> RestoreCursor = (Window w, FrameworkElement c) =>
            {
                w.Cursor = null;
                c.IsEnabled = true;
            };

      
		public static void DeviceAuthenticate(this DropboxDevice device, System.Windows.Threading.Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
		{
            if (device == null)
                throw new ArgumentNullException("device");
            // Authorization needs an existing session, which is created by setting the device's
            // mount point.
            if (device.Session == null)
                throw new ArgumentNullException("device.Session");

            try
            {
                // Invoke is synchronous, so the UI is busy before authorization starts.
                d.Invoke(BusyCursor, System.Windows.Threading.DispatcherPriority.Background, owner, content);

                var dlg = new DropboxAuthorizationDlg();
                dlg.Owner = owner;

                device.Session.Authorize(dlg, dlg.PART_Content);
                device.HasValidCredentials = device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                    e = e.InnerException;
                ApplicationLog.Instance.LogEvent(e);

                // Only web errors that carry an HTTP response are shown to the user. Any other
                // error is just logged.
                var webE = e as WebException;
                if (webE != null)
                {
                    var httpRes = webE.Response as HttpWebResponse;
                    if(httpRes != null){
                        MessageBox.Show(e.Message);
                    }
                }
            }
            finally
            {
                // Restores the cursor and content on every path, including after an error.
                d.Invoke(RestoreCursor, System.Windows.Threading.DispatcherPriority.Background, owner, content);
				if (OnAuthenticated != null)
				{
					OnAuthenticated(device);
				}
				// Selected only when the drive reads as unlocked and credentials are valid.
				device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
				device.RefreshProperties();
                device.OnPropertyChanged("Session");
			}
		}

	}
}
