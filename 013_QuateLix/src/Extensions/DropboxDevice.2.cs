/*
 * A cloud-storage drive whose lock state, capacity and display name all come from an
 * ISessionAuthentication built from a mount path. Setting MountPointWin32 disposes or drops the
 * previous session, then builds a new one through asyncSetMountPoint on a task that the setter
 * waits for. DropboxDeviceExtension.DeviceAuthenticate then runs the session's Authorize with a
 * DropboxAuthorizationDlg and copies the session's HasValidCredentials onto the device. The copy
 * constructor shares the source's session and marks itself as not owning it, so the
 * MountPointWin32 setter disposes a session only from the instance that owns it. Most state
 * changes end in RefreshProperties, which raises notifications for the bound display properties.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;

using LormeVia;
using WDDM;
using MIVIRIO;

using ValteFen.Factories;

namespace QuateLix.Extensions
{
    public class DropboxDevice : WdDrive, IDisposable
    {
        /// <summary>
        /// Backs Share. Changing it raises BackupLocationLabel because that label is built from
        /// Share.
        /// </summary>
        private string _share;
        /// <summary>
        /// False for copies made by the copy constructor, which share another instance's session.
        /// Set to true whenever the setter creates a new session.
        /// </summary>
        public bool OwnsSession { get; private set; }
        public ISessionAuthentication Session { get; protected set; }
        /// <summary>
        /// Null whenever there is no session, which makes MountPointWin32 read as empty.
        /// </summary>
        protected ValteFen.Functions.IFolder Folder
        {
            get
            {
                if (this.Session != null)
                    return this.Session.Folder;
                return null;
            }
        }
        protected bool _hasValidCredentials;


        public DropboxDevice()
            : base(DriveRadioButtonTypes.DropboxMount, LormeVia.LocaleMgr.Instance.LookupString("DROPBOX_lbl"), false, "DropBox", true)
        {
            OwnsSession = true;
        }

        /// <summary>
        /// Copies the source's session and settings without creating a session, then adds one
        /// PartitionInfo whose Volume is the source's mount path.
        /// </summary>
        public DropboxDevice(DropboxDevice device)
            : base(DriveRadioButtonTypes.DropboxMount, LormeVia.LocaleMgr.Instance.LookupString("DROPBOX_lbl"), false, "DropBox", true)
        {
            OwnsSession = false;
            this.Session = device.Session;
            // MountPointRules is assigned directly rather than through MountPointWin32, so the
            // setter that would dispose and rebuild the session does not run.
            this.MountPointRules = device.MountPointRules;
            this.MountPointLabel = device.MountPointLabel;
            this.Share = device.Share;
            this.BackupLocationLabel = device.BackupLocationLabel;
            // The HasValidCredentials setter also calls RefreshProperties.
            this.HasValidCredentials = device.HasValidCredentials;
            {
                PartitionInfo pInfo = new PartitionInfo();
                pInfo.Name = pInfo.Label = LormeVia.LocaleMgr.Instance.LookupString("DROPBOX_lbl");
                pInfo.Volume = device.MountPointRules;
                this.Partitions.Add(pInfo);
                this.OnPropertyChanged("Partitions");
            }
        }

        public ContextMenu ContextMenu(Control target)
        {
            ContextMenu cm = new ContextMenu();
            // The menu holds only the item that sets up the account.
            WdDeviceExtension.AddContextMenuItem(this, target, cm, Utilities.CommandLibrary.Properties, "SET_DROPBOX_ACCOUNT_mnu");
            return cm;
        }

        /// <summary>
        /// Nothing is released here. The session is disposed only in the MountPointWin32 setter.
        /// </summary>
        public void Dispose()
        {
        }

        public override string Share
        {
            get
            {
                return _share;
            }
            set
            {
                _share = value;
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        public override string BackupLocationLabel
        {
            get
            {
                // For example, Share "Backups" and FriendlyName "Home" give "Backups\Home". A null
                // Share concatenates as empty, giving "\Home".
                return Share + "\\" + this.FriendlyName;
            }
            // The assigned value is discarded. The setter only re-raises the notification, because
            // the label is always computed from Share and FriendlyName.
            set
            {
                OnPropertyChanged("BackupLocationLabel");
            }
        }
        public string LockedTitle { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED"); } }
        public string LockedMessage { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOLOGIN"); } }
        public Uri LockedBadge
        {
            get
            {
                return null;
            }
        }
        public string LockedBadgeToolTip { get { return WdDeviceExtension.LockedBadgeToolTip(this); } }
        public string NoWritablePartitionBadgeToolTip { get { return null; } }

        public Uri ProFeatureBadge { get { return WdDeviceExtension.ProFeatureBadge(this); } }
        public string ProFeatureBadgeToolTip { get { return WdDeviceExtension.ProFeatureBadgeToolTip(this); } }
        public bool CanTally { get { return false; } }
        public bool IsProFeature { get { return true; } }

        public override long TotalCapacity
        {
            get
            {
                if ((this.Session != null) && (this.Session.StorageInfo != null))
                {
                    // Negative values are clamped to 0, and any exception from StorageInfo also
                    // yields 0.
                    try { return Math.Max(0, (long)this.Session.StorageInfo.TotalCapacity); }
                    catch { }
                }
                return 0;
            }
            // The capacity is read-only in practice; assignments are discarded.
            set { }
        }

        public override long FreeCapacity
        {
            get
            {
                if ((this.Session != null) && (this.Session.StorageInfo != null))
                {
                    try { return Math.Max(0, (long)this.Session.StorageInfo.FreeCapacity); }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        /// <summary>
        /// Holds the source for the most recent pending session creation. It is cancelled when the
        /// mount point changes again.
        /// </summary>
        System.Threading.CancellationTokenSource SessionCancellationToken { get; set; }
        /// <summary>
        /// Credentials are cleared before the session is created, so the drive reads as locked
        /// while it is being built. If GetSession returns something that is not an
        /// ISessionAuthentication, the cast yields null and the next line throws. That exception is
        /// caught and logged, and the device stays locked. A cancelled token throws in the same way
        /// and ends up in the same catch block.
        /// </summary>
        System.Action<DropboxDevice, string/*path*/, System.Threading.CancellationToken> asyncSetMountPoint = (device, path, token) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();

                device.HasValidCredentials = false;
                device.Session = SessionFactory.GetSession(path, App.ConfigPath, new LocaleLookupDelegate(App.LocaleLookup)) as ISessionAuthentication;
                device.HasValidCredentials = device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;

                // Makes WPF re-evaluate command CanExecute, since the lock state may have changed.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception e)
            {
                // DIAGNOSTICS - MONITOR FOR UNHANDLED EXCEPTIONS
                System.Diagnostics.Debug.WriteLine(String.Format("DEBUG::ADD ERROR::\n'{0}'", e.ToString()));
                // Walks to the innermost exception, and only that one is logged.
                for (; e.InnerException != null; e = e.InnerException) { }
                QuateLix.Utilities.ApplicationLog.Instance.LogEvent(e);
            }

            // Runs on both the success and the failure path, so bindings always see the final
            // state.
            device.RefreshProperties();
            device.OnPropertyChanged("Session");
        };

        /// <summary>
        /// The internal setter refreshes every bound property, because the lock state depends on
        /// this value.
        /// </summary>
        internal bool HasValidCredentials
        {
            get
            {
                return _hasValidCredentials;
            }
            set
            {
                _hasValidCredentials = value;
                this.RefreshProperties();
            }
        }
        public override bool IsDriveLocked
        {
            get
            {
                // Locked when there is no session or the session's credentials were not valid. The
                // setter ignores its value and only raises notifications.
                return (this.Session == null) || !this.HasValidCredentials;
            }
            set
            {
                RefreshProperties();
            }
        }
        /// <summary>
        /// Raises notifications for the properties that are computed from Session and credentials
        /// rather than stored.
        /// </summary>
        public void RefreshProperties()
        {
            OnPropertyChanged("IsDriveLocked");
            OnPropertyChanged("DeviceLabel");

            OnPropertyChanged("DriveName");
            OnPropertyChanged("DriveName2");
            OnPropertyChanged("DeviceLabel");
            OnPropertyChanged("FriendlyName");
            OnPropertyChanged("TotalCapacity");
            OnPropertyChanged("FreeCapacity");
            OnPropertyChanged("LockedBadgeToolTip");
            OnPropertyChanged("ProFeatureBadgeToolTip");
            OnPropertyChanged("NoWritablePartitionBadgeToolTip");
        }
        /// <summary>
        /// Debug.Assert(false) fails in debug builds whenever this is called. In every build it
        /// returns UnlockSuccess without using the password.
        /// </summary>
        public override WDDM.SecurityState UnlockDrive(string oldPassword)
        {
            System.Diagnostics.Debug.Assert(false);
            return WDDM.SecurityState.UnlockSuccess;
        }
        public override string DriveName
        {
            get
            {
                return LocaleMgr.Instance.LookupString("DROPBOX_lbl");
            }
        }
        public override string DeviceLabel
        {
            get
            {
                return base.DeviceLabel;
            }
        }
        public string MachineName
        {
            get
            {
                if ((this.Session != null) && (this.Session.StorageInfo != null))
                    return this.Session.StorageInfo.MachineName;
                // Empty when no session or storage information is available.
                return String.Empty;
            }
        }
        public override string FriendlyName
        {
            get
            {
                if ((this.Session != null) && (this.Session.SessionConfiguration != null))
                {
                    // Reads the "DisplayName" key from the session configuration's AppSettings. A
                    // missing key gives an empty name.
                    KeyValueConfigurationElement displayName = this.Session.SessionConfiguration.AppSettings.Settings["DisplayName"];
                    if (displayName != null) return displayName.Value;
                }
                return String.Empty;
            }
            // The name always comes from the session configuration, so assignments are ignored.
            protected set
            {
                // NOP
            }
        }
        public override bool SupportsDriveSettings { get { return false; } }
        public override string MountPointWin32
        {
            get
            {
                // An unauthorised session reports no path, even though a folder exists.
                if ((Folder == null) || !HasValidCredentials) return string.Empty;
                return Folder.FullName;
            }
            set
            {
                // dealloc any old property, I don't know where/by whom Session is held so 
                // assume it must not continue to eat memory        
                lock (typeof(DropboxDevice))
                {
                    // An unchanged path, including null compared with null, does nothing, so
                    // repeated assignments do not rebuild the session.
                    if (string.Compare(value, MountPointRules) != 0)
                    {
                        MountPointRules = value;
                        if (Session != null)
                        { // clear out any old property..assume Transfer no longer works
                            // An owned old session is disposed before any replacement, and an
                            // empty value leaves the drive locked with no session.
                            if (OwnsSession) Session.Dispose();
                            Session = null;
                        }
                        // Cancels a creation task that is still pending for an earlier path.
                        if (SessionCancellationToken != null) SessionCancellationToken.Cancel();

                        // An empty or null path leaves the device with no session, which makes it
                        // read as locked.
                        if (!String.IsNullOrEmpty(value))
                        {

                            OwnsSession = true;
                            SessionCancellationToken = new CancellationTokenSource();
                            // Wait blocks the setter, while it still holds the lock, until the
                            // session is built. asyncSetMountPoint catches its own exceptions, so
                            // Wait does not throw for them.
                            var task = Task.Factory.StartNew(() => asyncSetMountPoint(this, value, SessionCancellationToken.Token));
                            task.Wait();
                        }
                    }
                }
            }
        }

        public void SessionLogin()
        {

        }
    }
    public static class DropboxDeviceExtension
    {
        public static List<PartitionInfo> LoadPartitions(this DropboxDevice device)
        {
            List<PartitionInfo> newPartitions = new List<PartitionInfo>();
            try
            {
                // Every device gets the same single App.DropboxPartition entry.
                newPartitions.Add(App.DropboxPartition);
            }
            catch (Exception e)
            {
                // DIAGNOSTICS - MONITOR FOR UNHANDLED EXCEPTIONS
                System.Diagnostics.Debug.WriteLine(String.Format("DEBUG::ADD ERROR::\n'{0}'", e.ToString()));
                for (; e.InnerException != null; e = e.InnerException) { }
                QuateLix.Utilities.ApplicationLog.Instance.LogEvent(e);
            }
            finally
            {
                device.RefreshProperties();
            }
            return newPartitions;
        }

        /// <summary>
        /// Shows a wait cursor on the window and disables the content. clearBusyState undoes both.
        /// </summary>
        static Action<Window, System.Windows.FrameworkElement> setBusyState = (w, c) =>
                                                        {
                                                            w.Cursor = System.Windows.Input.Cursors.Wait;
                                                            c.IsEnabled = false;
                                                        };
        static Action<Window, System.Windows.FrameworkElement> clearBusyState = (w, c) =>
                                                        {
                                                            w.Cursor = null;
                                                            c.IsEnabled = true;
                                                        };

        public static void DeviceAuthenticate(this DropboxDevice device, System.Windows.Threading.Dispatcher d, System.Windows.Window owner,
            System.Windows.FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Thrown before the busy state is set, so nothing needs restoring.
            if (device.Session == null) throw new ArgumentNullException("device.Session");

            try
            {
                try
                {
                    // Put up any dialog
                    d.Invoke(setBusyState, System.Windows.Threading.DispatcherPriority.Background, owner, content);

                    DropboxAuthorizationDlg dlg = new DropboxAuthorizationDlg();
                    dlg.Owner = owner;

                    // Authorize shows the dialog and its content. The credentials are read back
                    // from the session afterwards.
                    device.Session.Authorize(dlg, dlg.PART_Content);

                    device.HasValidCredentials = device.Session.HasValidCredentials;
                    device.MountPointLabel = device.BackupLocationLabel;
                }
                catch (Exception e)
                {
                    // DIAGNOSTICS - MONITOR FOR UNHANDLED EXCEPTIONS
                    System.Diagnostics.Debug.WriteLine(String.Format("DEBUG::ADD ERROR::\n'{0}'", e.ToString()));
                    for (; e.InnerException != null; e = e.InnerException) { }
                    QuateLix.Utilities.ApplicationLog.Instance.LogEvent(e);

                    // e now refers to the innermost exception. A message box appears only when
                    // that exception is a WebException carrying an HTTP response.
                    System.Net.WebException we = e as System.Net.WebException;
                    if (we != null)
                    {
                        System.Net.HttpWebResponse response = we.Response as System.Net.HttpWebResponse;
                        if (response != null)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                }
            }
            finally
            {
                // In the finally block, so the cursor and the content are restored even when
                // authorisation fails.
                d.Invoke(clearBusyState, System.Windows.Threading.DispatcherPriority.Background, owner, content);

                // notify any event
                if (null != OnAuthenticated)
                    OnAuthenticated(device);

                // Because IsDriveLocked already includes missing credentials, this comes to
                // Session != null && HasValidCredentials.
                device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;

                device.RefreshProperties();
                device.OnPropertyChanged("Session");    // just in case of validation.displaysession
            }
        }
    }
}
