/*
 * CloudDeviceBase presents a cloud storage session (ISessionAuthentication) as a WdDrive.
 * Capacity, lock state, names and the backup location are all read through the current Session,
 * and they fall back to zero, empty or locked when there is no session. Setting MountPointWin32
 * disposes an owned old session and opens a new one through SessionFactory on a worker task, and
 * the setter blocks until that task finishes. Derived classes implement Authorize for the
 * interactive sign-in and set the localization tags. The copy constructor shares another device's
 * Session without owning it, and RefreshProperties re-raises notifications whenever session or
 * credential state changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WDDM;
using LormeVia;
using QuateLix.Utilities;
using ValteFen;
using ValteFen.Factories;
using ValteFen.Functions;

namespace QuateLix.Extensions
{
    public abstract class CloudDeviceBase : WdDrive, IDisposable
    {
        /// <summary>
        /// The device starts with no session, and any session opened later through MountPointWin32
        /// is marked as owned.
        /// </summary>
        public CloudDeviceBase(DriveRadioButtonTypes type, string name, string serialNumber = "") :
            base(type, name, false, serialNumber, true)
        {
            OwnsSession = true;
        }

        /// <summary>
        /// Copies the session, mount path, labels and credential state of an existing device, so
        /// both point at one session. OwnsSession is false, so this instance never disposes that
        /// shared session when its mount point changes. It adds a single partition named after this
        /// device whose volume is the source's mount path.
        /// </summary>
        public CloudDeviceBase(CloudDeviceBase device, DriveRadioButtonTypes type, string name, string serialNumber = "") :
            base(type, name, false, serialNumber, true)
        {
            OwnsSession = false;
            Session = device.Session;
            MountPointRules = device.MountPointRules;
            MountPointLabel = device.MountPointLabel;
            Share = device.Share;
            BackupLocationLabel = device.BackupLocationLabel;
            HasValidCredentials = device.HasValidCredentials;

            Partitions.Add(
                new PartitionInfo
                {
                    Name = name,
                    Label = name,
                    Volume = device.MountPointRules
                });

            // Partitions was changed in place, so bindings must be told explicitly.
            OnPropertyChanged("Partitions");
        }

        public bool OwnsSession { get; protected set; }

        public string LockedTitle { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED"); } }
        public string LockedMessage { get { return LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOLOGIN"); } }
        public Uri LockedBadge { get { return null; } }
        public string LockedBadgeToolTip { get { return WdDeviceExtension.LockedBadgeToolTip(this); } }
        public string NoWritablePartitionBadgeToolTip { get { return null; } }
        public Uri ProFeatureBadge { get { return WdDeviceExtension.ProFeatureBadge(this); } }
        public string ProFeatureBadgeToolTip { get { return WdDeviceExtension.ProFeatureBadgeToolTip(this); } }
        public bool CanTally { get { return false; } }
        public bool IsProFeature { get { return true; } }
        /// <summary>
        /// The value is read from the session's storage info and clamped with Math.Max, so -5
        /// becomes 0. A missing session, missing storage info or any exception while reading also
        /// yields 0. The setter ignores assignments because capacity is always derived.
        /// </summary>
        public override Int64 TotalCapacity
        {
            get
            {
                if (Session != null && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (long)(Session.StorageInfo.TotalCapacity));
                    }
                    catch
                    {
                    }
                }

                return 0;
            }

            set { }
        }

        public override Int64 FreeCapacity
        {
            get
            {
                if (Session != null && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (long)(Session.StorageInfo.FreeCapacity));
                    }
                    catch
                    {
                    }
                }

                return 0;
            }

            set { }
        }

        /// <summary>
        /// Token source for the most recent mount task, which is cancelled before a new path starts
        /// another one.
        /// </summary>
        private System.Threading.CancellationTokenSource SessionCancellationToken
        {
            get;
            set;
        }

        protected bool _hasValidCredentials;
        /// <summary>
        /// The setter calls RefreshProperties, so lock state, labels and capacity re-bind whenever
        /// credentials change, including from the worker task in asyncSetMountPoint.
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
                RefreshProperties();
            }
        }

        /// <summary>
        /// The drive is locked whenever there is no session or credentials are invalid. The setter
        /// stores nothing and only re-raises notifications.
        /// </summary>
        public override bool IsDriveLocked
        {
            get { return Session == null || !(HasValidCredentials); }
            set { RefreshProperties(); }
        }

        public override string DriveName { get { return LocaleMgr.Instance.LookupString(DriveNameTag); } }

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
                // Empty when either the session or its storage info is null.
                return Session == null || Session.StorageInfo == null ?
                    string.Empty :
                    Session.StorageInfo.MachineName;
            }
        }
        
        /// <summary>
        /// Reads "DisplayName" from the session configuration's app settings. It returns an empty
        /// string when the session, configuration or key is missing, and the setter discards
        /// values.
        /// </summary>
        public override string FriendlyName
        {
            get
            {
                string _friendlyName = string.Empty;
                if (Session != null && Session.SessionConfiguration != null)
                {
                    var friendlyNameKey = Session.SessionConfiguration.AppSettings.Settings["DisplayName"];
                    if(friendlyNameKey != null)
                    {
                        return friendlyNameKey.Value;
                    }
                }
                return _friendlyName;
            }
            protected set { }
        }

        public override bool SupportsDriveSettings
        {
            get { return false; }
        }

        public ISessionAuthentication Session { get; protected set; }

        /// <summary>
        /// Null without a session, which MountPointWin32's getter checks before reading FullName.
        /// </summary>
        protected IFolder Folder { get { return (Session != null) ? Session.Folder : null; } }

        public PartitionInfo PartitionInfo { get; protected set; }

        private string share;
        /// <summary>
        /// Setting Share notifies BackupLocationLabel because that label is built from it.
        /// </summary>
        public override string Share
        {
            get { return share; }
            set
            {
                share = value;
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        public override string BackupLocationLabel
        {
            // Joins Share and FriendlyName with a backslash, so "Cloud" and "Docs" give
            // "Cloud\Docs". An empty FriendlyName leaves a trailing backslash.
            get { return Share + "\\" + FriendlyName; }
            set
            {
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        public string SignInTag { get; protected set; }

        public string LoginRequiredTag { get; protected set; }
        public string OauthInstructionsTag { get; protected set; }
        /// <summary>
        /// Builds a new menu each call with one Properties command item, labelled by the key that
        /// derived classes put in SetAccountMenuTag.
        /// </summary>
        public ContextMenu ContextMenu(Control target)
        {
            ContextMenu contextMenu = new ContextMenu();
            
            this.AddContextMenuItem(target, contextMenu, CommandLibrary.Properties, SetAccountMenuTag);

            return contextMenu;
        }

        /// <summary>
        /// Raises notifications for the properties that derive from Session or credentials, so
        /// bound controls re-read them.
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
        /// DeviceAuthenticate calls this and then copies Session.HasValidCredentials.
        /// </summary>
        public abstract void Authorize(Window owner);

        public override SecurityState UnlockDrive(string oldPassword)
        {
            // Always reports locked, because unlocking goes through Authorize instead.
            return SecurityState.locked;
        }

        public override string MountPointWin32
        {
            // Returns no path unless a session folder exists and credentials are valid.
            get { return (Folder == null || !(HasValidCredentials)) ? string.Empty : Folder.FullName; }
            set
            {
                // Locking on the type object serialises mount-point changes across every instance.
                lock (typeof(CloudDeviceBase))
                {
                    // Setting the current path again is a no-op, so the session is not reopened.
                    if (string.Compare(value, MountPointRules) != 0)
                    {
                        MountPointRules = value;

                        if (Session != null)
                        {
                            // An owned old session is disposed before any new one is opened. An
                            // empty value leaves Session null and the drive locked.
                            if (OwnsSession)
                            {
                                Session.Dispose();
                            }
                            Session = null;
                        }

                        // The previous token is checked only at the start of asyncSetMountPoint,
                        // so cancelling it stops a task that has not yet begun.
                        if(SessionCancellationToken != null)
                        {
                            SessionCancellationToken.Cancel();
                        }

                        if (!(string.IsNullOrEmpty(value)))
                        {
                            SessionCancellationToken = new System.Threading.CancellationTokenSource();

                            // The action runs on a pool thread, but Wait blocks the caller, so
                            // session and credential state are settled when the setter returns.
                            // Exceptions are caught inside the action, so Wait does not rethrow
                            // them.
                            var asyncCompletion = System.Threading.Tasks.Task.Factory.StartNew( 
                            () =>
                            {
                                asyncSetMountPoint(
                                    this, 
                                    value,
                                    SessionCancellationToken.Token);
                            });

                            asyncCompletion.Wait();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Credentials are reset to false first, so the drive shows as locked while the session
        /// opens. The new session is opened from the path and App.ConfigPath, marked owned, and its
        /// credential state copied. If the factory result is not an ISessionAuthentication, Session
        /// becomes null, the next read throws, and the catch logs it. Notifications are raised
        /// whether or not opening succeeded.
        /// </summary>
        private Action<CloudDeviceBase, string, System.Threading.CancellationToken> asyncSetMountPoint =
            new Action<CloudDeviceBase, string, System.Threading.CancellationToken>(
                (CloudDeviceBase device, string path, System.Threading.CancellationToken token) =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        device.HasValidCredentials = false;
                        device.Session = SessionFactory.GetSession(path, App.ConfigPath) as ISessionAuthentication;
                        device.OwnsSession = true;
                        device.HasValidCredentials = device.Session.HasValidCredentials;
                        device.MountPointLabel = device.BackupLocationLabel;

                        // Makes WPF re-query CanExecute for commands, since they may depend on the
                        // new lock state.
                        CommandManager.InvalidateRequerySuggested();
                    }
                    catch (Exception exc)
                    {
                        // Unwraps to the innermost exception so the log records the root cause.
                        while (exc.InnerException != null)
                        {
                            exc = exc.InnerException;
                        }

                        ApplicationLog.Instance.LogEvent(exc);
                    }

                    device.RefreshProperties();
                    device.OnPropertyChanged("Session");
                }
            );

        public void SessionLogin()
        {
        }

        #region IDisposable implementation
        protected bool IsDisposed
        {
            get;
            set;
        }
        ~CloudDeviceBase()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after an explicit Dispose, so the finalizer's
            // Dispose(false) does not run as well.
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool isDisposing)
        {
            if (!(IsDisposed))
            {
            }
        }

        /// <summary>
        /// Localization key for the context menu item, set by derived classes.
        /// </summary>
        protected string SetAccountMenuTag
        {
            get;
            set;
        }

        /// <summary>
        /// Key that DriveName looks up.
        /// </summary>
        protected string DriveNameTag
        {
            get;
            set;
        }

        #endregion
    }
}
