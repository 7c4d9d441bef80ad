/*
 * WdDrive for a Dropbox backup target whose state all comes from an ISessionAuthentication
 * session. Setting MountPointWin32 replaces that session: an owned old session is disposed, any
 * pending load is cancelled, and a new session is built on a task through asyncSetMountPoint,
 * which the setter waits for. Lock state, capacities, labels and path are read from the current
 * session, and RefreshProperties raises change notifications so the UI re-reads them. The copy
 * constructor shares another device's session without owning it, so replacing it there never
 * disposes the source's session.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WDDM;
using LormeVia;
using QuateLix.Utilities;
using QuateLix.Extensions;
using ValteFen;
using ValteFen.Factories;
using ValteFen.Functions;
using System.Threading;

namespace QuateLix.Extensions
{
    public class DropboxDevice : WdDrive, IDisposable
    {
        /// <summary>
        /// True when this instance created its session and must dispose it on replacement. False
        /// for copies that borrow another device's session.
        /// </summary>
        public bool OwnsSession
        {
            get;
            private set;
        }

        /// <summary>
        /// Body of the session load run on a worker task. Credentials are cleared first so the
        /// device reads as locked while loading. Any error is logged as its innermost exception,
        /// and change notifications are raised whether or not loading worked.
        /// </summary>
        private Action<DropboxDevice, string, CancellationToken> asyncSetMountPoint = (DropboxDevice device, string path, CancellationToken token) =>
            {
                try
                {
                    // A cancellation seen here throws and is caught and logged below, so the
                    // session stays null.
                    token.ThrowIfCancellationRequested();
                    device.HasValidCredentials = false;
                    // The as cast yields null if the session lacks ISessionAuthentication, and the
                    // next line then throws into the catch.
                    device.Session = SessionFactory.GetSession(path, App.ConfigPath, App.LocaleLookup) as ISessionAuthentication;
                    device.HasValidCredentials = device.Session.HasValidCredentials;
                    device.MountPointLabel = device.BackupLocationLabel;
                    // Makes WPF re-query CanExecute on commands now that the lock state may have
                    // changed.
                    CommandManager.InvalidateRequerySuggested();
                }
                catch (Exception e)
                {
                    // Unwraps to the innermost exception so the root cause is logged.
                    while (e.InnerException != null)
                        e = e.InnerException;
                    ApplicationLog.Instance.LogEvent(e);
                }
                device.RefreshProperties();
		        device.OnPropertyChanged("Session");
	        };

	    public DropboxDevice()
            : base(DriveRadioButtonTypes.LocalDropBox, LocaleMgr.Instance.LookupString("DROPBOX_lbl"), false, "DropBox", true)
        {
            this.OwnsSession = true;
        }

	    /// <summary>
	    /// Copy that shares the source's session and state but marks it as not owned.
	    /// </summary>
	    public DropboxDevice(DropboxDevice device)
            : base(DriveRadioButtonTypes.LocalDropBox, LocaleMgr.Instance.LookupString("DROPBOX_lbl"), false, "DropBox", true)
        {
            this.OwnsSession = false;
            this.Session = device.Session;
            this.MountPointRules = device.MountPointRules;
            this.MountPointLabel = device.MountPointLabel;
            this.Share = device.Share;
            this.BackupLocationLabel = device.BackupLocationLabel;
            this.HasValidCredentials = device.HasValidCredentials;
            // One partition whose Volume is the source's MountPointRules path.
            this.Partitions.Add(new PartitionInfo() { Name = LocaleMgr.Instance.LookupString("DROPBOX_lbl"), Label = LocaleMgr.Instance.LookupString("DROPBOX_lbl"), Volume = device.MountPointRules });
            this.OnPropertyChanged("Partitions");
        }

        public System.Windows.Controls.ContextMenu ContextMenu(System.Windows.Controls.Control target)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            this.AddContextMenuItem(target, menu, CommandLibrary.Properties, "SET_DROPBOX_ACCOUNT_mnu");
            return menu;
        }

        public void Dispose()
        {
        }

        #region WdDrive

        #region WdDrive Properties and Methods

        /// <summary>
        /// Notifies BackupLocationLabel because that label is built from Share.
        /// </summary>
        public override string Share { 
            get
            {
                return this._share;
            }
            set
            {
                this._share = value;
                this.OnPropertyChanged("BackupLocationLabel");
            }
        }
        private string _share;

        /// <summary>
        /// Joined as Share\FriendlyName, so "X" and "Y" give "X\Y". The setter ignores its value
        /// and only raises the notification.
        /// </summary>
        public override string BackupLocationLabel { get { return string.Format("{0}\\{1}", this.Share, this.FriendlyName); } set { this.OnPropertyChanged("BackupLocationLabel"); } }
        public string LockedTitle { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED"); } }
        public string LockedMessage { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOLOGIN"); } }
        public Uri LockedBadge { get { return null; } }
        public string LockedBadgeToolTip { get { return WdDeviceExtension.LockedBadgeToolTip(this); } }
        public string NoWritablePartitionBadgeToolTip { get { return null; } }
        public Uri ProFeatureBadge { get { return WdDeviceExtension.ProFeatureBadge(this); } }
        public string ProFeatureBadgeToolTip { get { return WdDeviceExtension.ProFeatureBadgeToolTip(this); } }
        public bool CanTally { get { return false; } }

        public bool IsProFeature { get { return true; } }

        public override long TotalCapacity
        {
            get {
                if (this.Session != null
                    && this.Session.StorageInfo != null)
                {
                    try
                    {
                        // Negative values clamp to 0, and any exception while reading falls
                        // through to 0. The setter ignores its value.
                        return Math.Max(0, (long)this.Session.StorageInfo.TotalCapacity);
                    }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        public override long FreeCapacity
        {
            get
            {
                if (this.Session != null
                    && this.Session.StorageInfo != null)
                {
                    try
                    {
                        // Same as TotalCapacity: clamps to 0 and falls back to 0 on error or with
                        // no session.
                        return Math.Max(0, (long)this.Session.StorageInfo.FreeCapacity);
                    }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        /// <summary>
        /// Source for the current session load, kept so a newer mount point can cancel it.
        /// </summary>
        private CancellationTokenSource SessionCancellationToken { get; set; }

        internal bool HasValidCredentials
        {
            get
            {
                return _hasValidCredentials;
            }
            set
            {
                _hasValidCredentials = value;
                // Raises the notifications so IsDriveLocked, which depends on this flag, is
                // re-read.
                RefreshProperties();
            }
        }

        protected bool _hasValidCredentials = false;

        public override bool IsDriveLocked
        {
            // Locked whenever there is no session or its credentials are not valid. The setter
            // only re-raises notifications.
            get { return (Session == null) || (!HasValidCredentials); }
            set { RefreshProperties(); }
        }

        public void RefreshProperties()
        {
            this.OnPropertyChanged("IsDriveLocked");
            this.OnPropertyChanged("DeviceLabel");
            this.OnPropertyChanged("DriveName");
            this.OnPropertyChanged("DriveName2");
            this.OnPropertyChanged("DeviceLabel");
            this.OnPropertyChanged("FriendlyName");
            this.OnPropertyChanged("TotalCapacity");
            this.OnPropertyChanged("FreeCapacity");
            this.OnPropertyChanged("LockedBadgeToolTip");
            this.OnPropertyChanged("ProFeatureBadgeToolTip");
            this.OnPropertyChanged("NoWritablePartitionBadgeToolTip");
        }

        /// <summary>
        /// Always reports Disabled and ignores the password, since access comes from the session's
        /// authorization in DropboxDeviceExtension.
        /// </summary>
        public override SecurityState UnlockDrive(string oldPassword)
        {
            return SecurityState.Disabled;
        }

        public override string DriveName
        {
            get { return LocaleMgr.Instance.LookupString("DROPBOX_lbl"); }
        }

        public override string DeviceLabel
        {
            get { return base.DeviceLabel; }
        }

        public string MachineName
        {
            get
            {
                if (this.Session != null
                    && this.Session.StorageInfo != null)
                {
                    return this.Session.StorageInfo.MachineName;
                }
                // Empty when there is no session or no storage info.
                return string.Empty;
            }
        }

        public override string FriendlyName
        {
            get
            {
                if (this.Session != null
                    && this.Session.SessionConfiguration != null)
                {
                    // Display name comes from the "DisplayName" app setting in the session
                    // configuration, and is empty if the setting or session is absent.
                    var setting = this.Session.SessionConfiguration.AppSettings.Settings["DisplayName"];
                    if (setting != null)
                    {
                        return setting.Value;
                    }
                }
                return string.Empty;
            }
            protected set { }
        }

        #endregion

        #region Session Properties and Methods
        public override bool SupportsDriveSettings
        {
            get
            {
                return false;
            }
        }

        public ISessionAuthentication Session { get; protected set; }

        protected IFolder Folder
        {
            get
            {
                return Session == null ? null : Session.Folder;
            }
        }

        public override string MountPointWin32
        {
            get
            {
                // No path is exposed until the session exists and holds valid credentials.
                if (Folder == null || !HasValidCredentials)
                    return string.Empty;
                return Folder.FullName;
            }
            set
            {
                // Locking on the type object serializes mount-point changes across every
                // DropboxDevice instance.
                lock (typeof(DropboxDevice))
                {
                    // Setting the same value is a no-op. Otherwise an owned old session is disposed
                    // and any pending load is cancelled before a new one starts.
                    if (string.Compare(value, MountPointRules) != 0)
                    {
                        MountPointRules = value;
                        if (Session != null)
                        {
                            if (OwnsSession)
                                Session.Dispose();
                            Session = null;
                        }
                        // The session created below belongs to this instance.
                        OwnsSession = true;

                        if (SessionCancellationToken != null)
                            SessionCancellationToken.Cancel();
                            
                        // An empty value leaves the session null, so the device reads as locked.
                        if (!string.IsNullOrEmpty(value))
                        {
                            // A fresh source for each load, so cancelling an older load does not
                            // affect this one.
                            SessionCancellationToken = new CancellationTokenSource();
                            var t = System.Threading.Tasks.Task.Factory.StartNew(()=>{ asyncSetMountPoint(this, value, SessionCancellationToken.Token); });
                            // Blocks until the load finishes, so Session is set when the setter
                            // returns. Session creation errors are caught inside the action, so
                            // they don't surface here.
                            t.Wait();
                        }
                    }
                }
            }
        }

        public void SessionLogin()
        {
        }
        #endregion
        #endregion
    }
}
