/*
 * Represents a network storage device as a drive whose login state comes from a ValteFen session.
 * Setting MountPointWin32 to a new path drops the old session, cancels any earlier attempt and
 * starts asyncSetMountPoint on a background task. That task creates the session, copies labels
 * onto the device and checks credentials with retries. Properties such as IsDriveLocked,
 * TotalCapacity and BackupLocationLabel are read from that session and the share, and
 * RefreshProperties raises change notifications so bindings reread them. The copy constructor
 * shares the source's session without owning it, so disposing the copy leaves that session open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using WDActivation;
using WDDM;
using LormeVia;
using QuateLix.Utilities;
using ValteFen.Factories;
using System.Threading.Tasks;
using System.Threading;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Network storage device shown as a drive. Its shares become partitions, and its login state
    /// comes from a ValteFen session that is set up on a background task.
    /// </summary>
    public class NASDevice : WdDrive, IDisposable
    { 
        /// <summary>
        /// Lock object around session replacement: the MountPointWin32 setter holds it while
        /// resetting, and the background task takes it to assign the new session, so the task waits
        /// until the setter has finished.
        /// </summary>
        internal object token = new object();
        /// <summary>
        /// Cached result of the session's credential check. It is reset to false at the start of
        /// each session attempt and read by IsDriveLocked when a session exists.
        /// </summary>
        internal bool HasValidCredentials;
        private string _share;

        public NASDevice(WdDrive src, PartitionInfo partition)
            : base(src, partition)
        {
            // A device built from a drive owns whatever session it later creates, so Dispose will
            // dispose it.
            this.OwnsSession = true;
        }

        public NASDevice(NASDevice src)
            : base((WdDrive)src, null)
        {
            // The copy shares the source's session instead of creating one, and OwnsSession false
            // keeps disposal of this copy from closing a session the source still uses.
            this.OwnsSession = false;
            this.Session = src.Session;
            this.MountPointRules = src.MountPointRules;
            this.MountPointLabel = src.MountPointLabel;
            // The Share setter also raises BackupLocationLabel and reports this device to
            // App.SetLastSelected.
            this.Share = src.Share;
            this.BackupLocationLabel = src.BackupLocationLabel;
            this.HasValidCredentials = src.HasValidCredentials;

            // Exposes the share as a partition of the copy, with the mount path as its volume.
            PartitionInfo partition = new PartitionInfo();
            partition.Label = src.Share;
            partition.Name = src.Share;
            partition.Volume = src.MountPointRules;
            this.Partitions.Add(partition);

            // Raised by hand because Partitions was changed in place rather than replaced.
            base.OnPropertyChanged("Partitions");
        }

        public bool OwnsSession { get; private set; }

        #region Context Menus

        /// <summary>
        /// Builds a new menu on each call with items in a fixed order. The separator splits the
        /// open and dashboard items from the map, shortcut, alerts and properties items.
        /// </summary>
        public ContextMenu ContextMenu(Control target)
        {
            ContextMenu cm = new ContextMenu();
            this.AddContextMenuItem(target, cm, CommandLibrary.Explorer, "IDS_OPEN_DEVICE");
            this.AddContextMenuItem(target, cm, CommandLibrary.Dashboard, "IDS_LAUNCH_DASHBOARD");
            cm.Items.Add(new Separator());
            this.AddContextMenuItem(target, cm, CommandLibrary.MapDriveLetter, "IDS_MAP_DEVICE");
            this.AddContextMenuItem(target, cm, CommandLibrary.CreateShortcut, "IDS_CREATE_SHORTCUT");
            this.AddContextMenuItem(target, cm, CommandLibrary.Alerts, "IDS_MENUITEM_ALERTS");
            this.AddContextMenuItem(target, cm, CommandLibrary.Properties, "IDS_PROPERTIES");
            return cm;
        }

        #endregion

        #region IDisposable Members

        ~NASDevice()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected bool Disposed { get; set; }

        /// <summary>
        /// Once Disposed is set, later calls do nothing. The session is disposed only if this
        /// device owns it, but the reference is dropped either way. The disposing flag is not read,
        /// so the finalizer path does the same work.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this.Disposed)
            {
                if (this.OwnsSession)
                {
                    if (Session != null)
                    {
                        Session.Dispose();
                    }
                }
                this.Session = null;
            }

            this.Disposed = true;
        }

        #endregion

        /// <summary>
        /// Session setup that runs on a thread-pool task. It is written as a field lambda taking
        /// the device as a parameter because a field initializer cannot reference this.
        /// </summary>
        private Action<NASDevice, string, CancellationToken> asyncSetMountPoint = (NASDevice device, string path, CancellationToken token) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();

                // Cleared first so a result from the previous session is not kept if this attempt
                // fails.
                device.HasValidCredentials = false;
                lock (device.token)
                {
                    // The as cast yields null for a session that is not ISessionAuthentication,
                    // and with a null session nothing else on the device changes.
                    device.Session = SessionFactory.GetSession(path, App.ConfigPath, App.LocaleLookup) as ISessionAuthentication;
                }
                if (device.Session != null)
                {
                    device.MountPointRules = path;
                    device.MountPointLabel = device.FriendlyName;
                    device.BackupLocationLabel = device.Share;
                    // Reads the credential state up to three times, sleeping one second after each
                    // failure and logging the innermost message. A cancellation thrown inside the
                    // loop is caught here too and counts as one of the tries.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            bool credentials = device.Session.HasValidCredentials;
                            token.ThrowIfCancellationRequested();
                            device.HasValidCredentials = credentials;
                            break;
                        }
                        catch (Exception exception)
                        {
                            while (exception.InnerException != null) exception = exception.InnerException;
                            Console.WriteLine(exception.Message);
                            System.Threading.Thread.Sleep(1000); // pause for a second (this will be on a background thread by design)
                        }
                    }

                    // With no valid credentials the device is deselected. A cancelled attempt
                    // stops here, before bindings are refreshed.
                    if (!device.HasValidCredentials)
                    {
                        device.IsSelected = false;
                        token.ThrowIfCancellationRequested();
                    }

                    device.RefreshProperties();

                    // Asks WPF to requery the CanExecute state of commands, which may depend on
                    // the new credential state.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception exception)
            {
                // here we hit a NullReference exception when the NAS is lost unexpectedly
                // a lib error, but we don't want to crash the UI
                while (exception.InnerException != null) exception = exception.InnerException;
                // Cancellation thrown by the token also lands here, so a superseded attempt ends
                // with only a console message.
                Console.WriteLine(exception.Message);
            }
        };

        /// <summary>
        /// Source for the current session attempt. It is replaced each time the mount point
        /// changes, after the previous one is cancelled.
        /// </summary>
        private CancellationTokenSource SessionCancellationToken { get; set; }

        /// <summary>
        /// Backed by a plain field. Setting it notifies BackupLocationLabel, which is built from
        /// the share.
        /// </summary>
        public override string Share
        {
            get
            {
                return this._share;
            }
            set
            {
                this._share = value;
                base.OnPropertyChanged("BackupLocationLabel");
                App.SetLastSelected(this, this._share);
            }
        }

        public string LockedTitle
        {
            get
            {
                return LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED", null);
            }
        }

        public string LockedMessage
        {
            get
            {
                return LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOLOGIN", null);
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
                // These badge properties forward to extension methods of the same name so bindings
                // can reach them.
                return this.LockedBadgeToolTip();
            }
        }

        public string NoWritablePartitionBadgeToolTip
        {
            get
            {
                return this.NoWritablePartitionBadgeToolTip();
            }
        }

        public Uri ProFeatureBadge
        {
            get
            {
                return this.ProFeatureBadge();
            }
        }

        public string ProFeatureBadgeToolTip
        {
            get
            {
                return this.ProFeatureBadgeToolTip();
            }
        }

        public bool CanTally
        {
            get
            {
                return true;
            }
        }

        public bool IsProFeature
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// True only for the listed drive types; any other DriveType gives false.
        /// </summary>
        public bool EligibleForFreeUpgrade
        {
            get
            {
                bool eligible = false;
                switch (this.DriveType)
                {
                    case DriveRadioButtonTypes.Mobile:
                    case DriveRadioButtonTypes.Mirrored:
                    case DriveRadioButtonTypes.Set2:
                    case DriveRadioButtonTypes.Set1:
                    case DriveRadioButtonTypes.Set3:
                    case DriveRadioButtonTypes.Mr2_Default:
                    case DriveRadioButtonTypes.Mr2_PIO:
                    case DriveRadioButtonTypes.Mr2_TimeMachine:
                    case DriveRadioButtonTypes.Mr2_DataGuard:
                    case DriveRadioButtonTypes.Mr2_Stripe:
                    case DriveRadioButtonTypes.Mr2_LiveData:
                        eligible = true;
                        break;
                }
                return eligible;
            }
        }
        public int RemainingLicenses { get; set; }

        // a NAS Device is never truely 'locked', but it can be not selectable
        public override string DeviceLabel
        {
            get
            {
                return base.DeviceLabel;
            }
        }

        /// <summary>
        /// With a session, locked means the credential check failed. Without one, the device counts
        /// as locked whenever it has partitions: a device with one share and no session yet reads
        /// as locked, while one with no partitions does not.
        /// </summary>
        public override bool IsDriveLocked
        {
            get
            {
                if (this.Session != null)
                {
                    return !this.HasValidCredentials;
                }
                else
                {
                    return (this.Partitions.Count > 0);
                }
            }
            // The assigned value is ignored; assigning only re-raises notifications so bindings
            // reread the computed state.
            set
            {
                this.RefreshProperties();
            }
        }

        /// <summary>
        /// Raises change notifications for the values derived from the session or share. Call it
        /// after the session or credential state changes.
        /// </summary>
        public void RefreshProperties()
        {
            base.OnPropertyChanged("IsDriveLocked");
            base.OnPropertyChanged("DeviceLabel");
            base.OnPropertyChanged("DriveName");
            base.OnPropertyChanged("DriveName2");
            base.OnPropertyChanged("DeviceLabel");
            base.OnPropertyChanged("FriendlyName");
            base.OnPropertyChanged("TotalCapacity");
            base.OnPropertyChanged("FreeCapacity");
            base.OnPropertyChanged("LockedBadgeToolTip");
            base.OnPropertyChanged("ProFeatureBadgeToolTip");
            base.OnPropertyChanged("NoWritablePartitionBadgeToolTip");
        }

        /// <summary>
        /// Returns Unlocked for any password; no password check is made here.
        /// </summary>
        public override SecurityState UnlockDrive(string oldPassword)
        {
            return SecurityState.Unlocked;
        }

        public override bool SupportsDriveSettings
        {
            get
            {
                // True when DeviceWebPage is a non-empty string.
                return (!string.IsNullOrEmpty(this.DeviceWebPage));
            }
        }

        /// <summary>
        /// Gets the ValteFen session.  Null implies the session has not been setup.
        /// </summary>
        public ValteFen.Factories.ISessionAuthentication Session { get; protected set; }

        /// <summary>
        /// Null until a session exists; MountPointWin32 reads its path.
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

        public override string BackupLocationLabel
        {
            get
            {
                // Built from FriendlyName and Share, so FriendlyName Nas1 and Share Public give
                // Nas1\Public. The setter ignores its value and only raises the notification.
                return string.Format("{0}\\{1}", this.FriendlyName, this.Share);
            }
            set
            {
                base.OnPropertyChanged("BackupLocationLabel");
            }
        }

        /// <summary>
        /// Reading gives the session folder's full path, or an empty string when there is no
        /// session. Setting restarts session setup only when the path differs from MountPointRules.
        /// </summary>
        public override string MountPointWin32
        {
            get
            {
                if (this.Folder != null)
                    return this.Folder.FullName;
                return String.Empty;
            }
            set
            {
                lock (this.token)
                {
                    // String.Compare here is culture-sensitive and case-sensitive. An equal path
                    // leaves the session and any running attempt untouched.
                    if (String.Compare(value, this.MountPointRules) != 0)
                    {
                        this.MountPointRules = value;
                        
                        // if there is an existing session object, let it go
                        if (this.Session != null)
                        {
                            if (this.OwnsSession)
                                this.Session.Dispose();
                            this.Session = null;
                        }
                        // This device will create the new session, so it takes ownership even if
                        // the old session was shared from a copy source.
                        this.OwnsSession = true;
                        
                        // if there is an existing session establishment attempt, let it go
                        if (this.SessionCancellationToken != null)
                        {
                            // Cancelling only signals the token; the earlier task stops at its
                            // next ThrowIfCancellationRequested check.
                            this.SessionCancellationToken.Cancel();
                        }
                        
                        // push updated values to any bindings
                        this.RefreshProperties();

                        // start an asynchronous session establishment attempt
                        this.SessionCancellationToken = new CancellationTokenSource();
                        CancellationToken sessionToken = this.SessionCancellationToken.Token;
                        // The value and sessionToken are captured so the task works with this path
                        // and this attempt's token even if another change follows.
                        Task.Factory.StartNew(() => this.asyncSetMountPoint(this, value, sessionToken));
                    }
                }
            }
        }

        public override long TotalCapacity
        {
            get
            {
                if (this.Session != null && this.Session.StorageInfo != null)
                {
                    // Returns zero without a session or storage info, and negative values from the
                    // session are clamped to zero. Assignments are ignored.
                    return Math.Max(0, this.Session.StorageInfo.TotalCapacity);
                }
                return 0;
            }
            set
            {
                // nothing to do
            }
        }

        public override long FreeCapacity
        {
            get
            {
                if (this.Session != null && this.Session.StorageInfo != null)
                {
                    // Follows the same rules as TotalCapacity: zero without session data,
                    // negatives clamped to zero, and assignments ignored.
                    return Math.Max(0, this.Session.StorageInfo.FreeCapacity);
                }
                return 0;
            }
            set
            {
                // nothing to do
            }        
        }

        public void SessionLogin()
        {
        }
    }
}
