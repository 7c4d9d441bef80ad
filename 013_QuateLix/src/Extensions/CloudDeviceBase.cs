/*
 * Serves as the shared base for cloud drives, presenting a storage session as a drive with
 * capacity, names, lock state and a mount point. Setting MountPointWin32 is the central path.
 * Under a type-wide lock it drops the old session, disposing it only when this device owns it,
 * then opens a new one through SessionFactory on a pool thread and waits for it. Lock state
 * follows Session and HasValidCredentials, and most changes end in RefreshProperties, which raises
 * notifications for the bound display properties. Subclasses fill in the locale keys and
 * PartitionInfo and implement Authorize.
 */
#region Using Directives

using System;
using System.Linq;
using System.ComponentModel;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Input;
using LormeVia;
using WDDM;
using QuateLix.Utilities;
using ValteFen.Factories;
using ValteFen.Functions;
using System.Threading.Tasks;
#endregion Using Directives

namespace QuateLix.Extensions
{
    /// <summary>
    /// Base class for cloud service details
    /// These classes provide the same type of information for each
    ///  supported cloud service.
    /// </summary>
    public abstract class CloudDeviceBase : WdDrive, IDisposable
    {
        protected bool _hasValidCredentials;

        private string _share;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the CloudDeviceBase class
        /// </summary>
        public CloudDeviceBase(
            DriveRadioButtonTypes type,
            string name,
            string serialNumber = "")
            : base(
                type,
                name,
                false,
                serialNumber,
                true)
        {
            // A device built from scratch has no session yet; any session it later opens through
            // MountPointWin32 is its own to dispose.
            OwnsSession = true;
            
        }

        /// <summary>
        /// Initializes a new instance of the CloudDeviceBase class
        /// </summary>
        public CloudDeviceBase(
            CloudDeviceBase device,
            DriveRadioButtonTypes type,
            string name,
            string serialNumber = "")
            : base(
                type,
                name,
                false,
                serialNumber,
                true)
        {
            // The copied device shares the source's session object, so it must not dispose that
            // session when its own mount point changes.
            OwnsSession = false;
            Session = device.Session;
            MountPointRules = device.MountPointRules;
            MountPointLabel = device.MountPointLabel;
            Share = device.Share;
            BackupLocationLabel = device.BackupLocationLabel;
            HasValidCredentials = device.HasValidCredentials;

            // Adds one partition named after this device, whose volume is the source's mount point
            // rules.
            Partitions.Add(
                new PartitionInfo()
                {
                    Name = name,
                    Label = name,
                    Volume = device.MountPointRules
                });

            OnPropertyChanged("Partitions");
        }
        #endregion

        #region ICloudDevice
        #region Properties
        #region Behavior
        /// <summary>
        /// Checked by the MountPointWin32 setter to decide whether the outgoing session is disposed
        /// or only released.
        /// </summary>
        public bool OwnsSession { get; protected set; }

        /// <summary>
        /// The lock texts come from fixed locale keys that are the same for every cloud drive.
        /// </summary>
        public string LockedTitle
        {
            get
            {
                return LocaleMgr.Instance.LookupString(
                    "HOME_LABEL_LOGINREQUIRED",
                    null);
            }
        }

        public string LockedMessage
        {
            get
            {
                return LocaleMgr.Instance.LookupString(
                    "HOME_LABEL_CLICKTOLOGIN",
                    null);
            }
        }

        public Uri LockedBadge
        {
            get
            {
                return null;
            }
        }

        public string LockedBadgeToolTip
        {
            get
            {
                return WdDeviceExtension.LockedBadgeToolTip(this);
            }
        }

        public string NoWritablePartitionBadgeToolTip
        {
            get
            {
                return null;
            }
        }

        public Uri ProFeatureBadge
        {
            get
            {
                return WdDeviceExtension.ProFeatureBadge(this);
            }
        }

        public string ProFeatureBadgeToolTip
        {
            get
            {
                return WdDeviceExtension.ProFeatureBadgeToolTip(this);
            }
        }

        public bool CanTally
        {
            get
            {
                return false;
            }
        }

        public bool IsProFeature
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reports zero when there is no session or storage info, clamps negative values to zero
        /// (for example, -5 becomes 0) and turns any exception while reading into zero; the setter
        /// ignores assigned values.
        /// </summary>
        public override long TotalCapacity
        {
            get
            {
                if (Session != null
                    && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (long)Session.StorageInfo.TotalCapacity);
                    }
                    catch
                    {
                    }
                }

                return 0;
            }

            set { return; }    
        }

        /// <summary>
        /// Follows the same rules as TotalCapacity, applied to free space.
        /// </summary>
        public override long FreeCapacity
        {
            get
            {
                if (Session != null
                    && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (long)Session.StorageInfo.FreeCapacity);
                    }
                    catch
                    {
                    }
                }

                return 0;
            }

            set { return; }
        }
        #endregion Behavior

        /// <summary>
        /// Replaced on each non-empty mount point change, after the previous source has been
        /// cancelled.
        /// </summary>
        private CancellationTokenSource SessionCancellationToken { get; set; }

        internal bool HasValidCredentials
        {
            get
            {
                return _hasValidCredentials;
            }

            // Every assignment refreshes notifications, so the bound lock state and badges follow
            // credential changes.
            set
            {
                _hasValidCredentials = value;

                RefreshProperties();
            }
        }
        #region Presentation

        public override bool IsDriveLocked
        {
            get
            {
                // Locked when there is no session or its credentials were not confirmed; the
                // setter stores nothing and only refreshes notifications.
                return Session == null || !HasValidCredentials;
            }

            set { RefreshProperties(); }
        }

        public override string DriveName
        {
            get
            {
                return LocaleMgr.Instance.LookupString(
                    DriveNameTag,
                    null);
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
                if (Session != null
                    && Session.StorageInfo != null)
                {
                    return Session.StorageInfo.MachineName;
                }

                return string.Empty;
            }
        }

        public override string FriendlyName
        {
            get
            {
                // The name comes from the DisplayName app setting of the session configuration.
                // Without a session, a configuration or that setting, it is empty, and assignments
                // are ignored.
                if (Session != null
                    && Session.SessionConfiguration != null)
                {
                    KeyValueConfigurationElement setting = Session.SessionConfiguration.AppSettings.Settings["DisplayName"];

                    if (setting != null)
                    {
                        return setting.Value;
                    }
                }

                return string.Empty;
            }

            protected set { return; }
        }
        #endregion Presentation

        #region Appearance

        public override bool SupportsDriveSettings
        {
            get { return false; }
        }
        #endregion

        #region Status and Information

        public ISessionAuthentication Session { get; protected set; }

        protected IFolder Folder
        {
            get
            {
                if (Session != null)
                {
                    return Session.Folder;
                }

                return (IFolder)null;
            }
        }

        public PartitionInfo PartitionInfo { get; protected set; }

       
        #endregion

        #region Relationships
        public override string Share
        {
            get
            {
                return _share;
            }
            // BackupLocationLabel is built from Share, so a change here raises a notification for
            // it.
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
                // Joins Share and FriendlyName with a backslash: Share Cloud and name Home give
                // Cloud\Home, and an empty name gives Cloud\. The setter ignores the value and
                // only raises a notification.
                return Share + "\\" + FriendlyName;
            }
            set
            {
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        /// <summary>
        /// Locale keys for the sign-in texts, assigned by subclasses.
        /// </summary>
        public string SignInTag { get; protected set; }

        public string LoginRequiredTag { get; protected set; }

        public string OauthInstructionsTag { get; protected set; }
        #endregion
        #endregion Properties

        #region Methods
        #region Abstractions
        /// <summary>
        /// Provides the drive with the set of context menu items
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public ContextMenu ContextMenu(Control target)
        {
            // The menu holds a single Properties command item, built with the SetAccountMenuTag
            // key.
            ContextMenu menu = new ContextMenu();

            this.AddContextMenuItem(
                target,
                menu,
                CommandLibrary.Properties,
                SetAccountMenuTag);

            return menu;
        }

        public void RefreshProperties()
        {
            // Raises notifications for lock state, names, capacities and badge tooltips, so
            // bindings re-read values that derive from Session and the credentials.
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

        public abstract void Authorize(Window owner);

        public override SecurityState UnlockDrive(string oldPassword)
        {
            // Returns the same state for every input; the password is not examined.
            return SecurityState.SecurityEnabled;
        }

        /// <summary>
        /// Sets the mount point (stored as a partition rule) and sets the Session as a result of the change
        /// </summary>
        public override string MountPointWin32
        {
            get
            {
                // Without a folder or confirmed credentials the mount point reads as empty, even
                // when MountPointRules is set.
                if (Folder == null || !HasValidCredentials)
                {
                    return string.Empty;
                }

                return Folder.FullName;
            }

            set
            {
                // Locking on the type object serializes mount point changes across all cloud drive
                // instances, not only this one.
                lock (typeof(CloudDeviceBase))
                {
                    // Assigning the current value does nothing, so the session is not reopened.
                    // The comparison is case-sensitive.
                    if (string.Compare(value, MountPointRules) != 0)
                    {
                        MountPointRules = value;

                        if (Session != null)
                        {
                            // The old session is disposed when owned and cleared before a new one
                            // opens, so the drive reads as locked in between.
                            if (OwnsSession)
                            {
                                Session.Dispose();
                            }

                            Session = null;
                        }

                        if (SessionCancellationToken != null)
                        {
                            SessionCancellationToken.Cancel();
                        }

                        // A null or empty value leaves the device with no session, so it reads as
                        // locked.
                        if (!String.IsNullOrEmpty(value))
                        {
                            SessionCancellationToken = new CancellationTokenSource();

                            // The work runs on a pool thread, but Wait makes the setter block
                            // until the session attempt ends, and the lock is still held during
                            // that time.
                            var task = Task.Factory.StartNew(() => asyncSetMountPoint(this, value, SessionCancellationToken.Token));
                            task.Wait();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the session for a path and records its credential state on the given device.
        /// Credentials are marked invalid before opening, so the drive stays locked if opening
        /// fails. A factory result that is not an ISessionAuthentication leaves Session null, and
        /// reading its credentials then throws, which lands in the catch.
        /// </summary>
        private Action<CloudDeviceBase, string, CancellationToken> asyncSetMountPoint = new Action<CloudDeviceBase, string, CancellationToken>((device, path, token) =>
        {
            try
            {
                // Stops here if a newer mount point change has already cancelled this one.
                token.ThrowIfCancellationRequested();
                device.HasValidCredentials = false;
                device.Session = SessionFactory.GetSession(
                    path,
                    App.ConfigPath,
                    null) as ISessionAuthentication;
                // The session just opened belongs to this device.
                device.OwnsSession = true;
                device.HasValidCredentials = device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;

                // Makes WPF re-query CanExecute on commands, since their availability may depend
                // on the new session.
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception x)
            {
                // Only the innermost exception is logged, and failures do not reach the setter.
                while (x.InnerException != null)
                {
                    x = x.InnerException;
                }

                ApplicationLog.Instance.LogEvent(x);
            }

            // Runs after both success and failure, so bindings always see the outcome.
            device.RefreshProperties();

            // cannot get OnPropertyChanged to successfully update MountPointWin32 from here so calling OnPropertyChanged by name
            device.OnPropertyChanged("Session");
        });
        #endregion Abstractions

        #region Protected and Private Members

        public void SessionLogin()
        {
           
        }

        protected bool IsDisposed { get; set; }

        ~CloudDeviceBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Use SupressFinalize in case a subclass 
            // of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool isDisposing)
        {
            if (!IsDisposed)
            {
            }
        }

        /// <summary>
        /// Locale key used for the context-menu item; subclasses set it.
        /// </summary>
        protected string SetAccountMenuTag { get; set; }

        /// <summary>
        /// Locale key that DriveName looks up.
        /// </summary>
        protected string DriveNameTag { get; set; }
        #endregion Protected and Private Members
        #endregion
        #endregion ICloudDevice
    }
}
