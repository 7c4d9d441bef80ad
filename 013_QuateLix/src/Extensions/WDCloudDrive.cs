/*
 * Presents a Dropbox account as a drive whose displayed values all come from an
 * ISessionAuthentication session. SessionFactory builds that session for the path assigned to
 * MountPointWin32. The setter disposes any session this device owns, then builds the new one on a
 * task that it waits for, so HasValidCredentials and the labels are settled when it returns. The
 * drive counts as locked whenever no session with valid credentials exists. CloudDeviceExtension
 * supplies the partition list and the interactive authorization step, which afterwards updates
 * credentials, selection and notifications.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using WDDM;
using MIVIRIO;
using LormeVia;
using QuateLix.Utilities;

using ValteFen.Factories;
using ValteFen.Functions;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Overrides the WdDrive name, capacity and lock properties so each reads from Session and
    /// falls back to empty, zero or locked when no session exists.
    /// </summary>
    public class CloudSourceDevice : WdDrive, IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CloudSourceDevice()
            :base(DriveRadioButtonTypes.DropboxPublic, LocaleMgr.Instance.LookupString("DROPBOX_lbl"))
        {
            // Sessions this device creates are its own, so the MountPointWin32 setter disposes
            // them when replacing them.
            OwnsSession = true;
        }

        /// <summary>
        /// Runs on the task started by the MountPointWin32 setter. Credentials are marked invalid
        /// before the new session is requested, so the device reads as locked meanwhile, and are
        /// then copied from the session. Cancellation is checked only once, before any work. Any
        /// exception, including that cancellation, is reduced to its innermost exception and logged
        /// instead of rethrown, and RefreshProperties runs in every case.
        /// </summary>
        Action<CloudSourceDevice, string, CancellationToken> asyncSetMountPoint = (device, path, token ) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();

                device.HasValidCredentials = false;
                device.Session = SessionFactory.GetSession(path, App.ConfigPath, App.LocaleLookup) as ISessionAuthentication;
                device.HasValidCredentials = device.Session.HasValidCredentials;
                // DriveName returns MountPointLabel, so this makes the drive show
                // Share\DisplayName once the session's configuration is loaded.
                device.MountPointLabel = device.BackupLocationLabel;

                System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            }
            catch (Exception e)
            {
                while( e.InnerException != null)
                    e = e.InnerException;
                
                ApplicationLog.Instance.LogEvent(e);
            }

            device.RefreshProperties();
        };

        private string _share;
        public override string Share
        {
            get
            {
                return _share;
            }
            set
            {
                // Raises BackupLocationLabel's notification because that label is built from
                // Share.
                _share = value;
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        public override string BackupLocationLabel
        {
            get
            {
                // Built on every read. For example, Share Backups and display name Work give
                // Backups\Work, and with no session the name part is empty, giving Backups\. The
                // setter discards the assigned value and only raises the notification.
                return Share + "\\" + FriendlyName;
            }
            set
            {
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        /// <summary>
        /// True for a device built by the default constructor and after every mount point change;
        /// false only for a copy.
        /// </summary>
        public bool OwnsSession
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor for device that doesn't fully implement Session interface
        /// </summary>
        /// <param name="src"></param>
        public CloudSourceDevice(CloudSourceDevice src)
            :base(DriveRadioButtonTypes.DropboxPublic, LocaleMgr.Instance.LookupString("DROPBOX_lbl"))
        {
            // The copy shares the source's session object and does not own it, so its
            // MountPointWin32 setter leaves that session to the source.
            OwnsSession = false;
            
            this.Session = src.Session;
            this.MountPointRules = src.MountPointRules;
            this.MountPointLabel = src.MountPointLabel;
            this.Share = src.Share;
            // This setter ignores the value and only raises a notification; the copy's label is
            // still computed from the copied Share and Session.
            this.BackupLocationLabel = src.BackupLocationLabel;
            // Assigning this also runs RefreshProperties.
            this.HasValidCredentials = src.HasValidCredentials;

            // The copy exposes one partition labelled with the localized Dropbox string, whose
            // volume is the source's mount point path.
            PartitionInfo part = new PartitionInfo();
            part.Name = part.Label = LocaleMgr.Instance.LookupString("DROPBOX_lbl");
            part.Volume = src.MountPointRules;
            this.Partitions.Add(part);
            OnPropertyChanged("Partitions");
        }

        public void Dispose()
        {
        }

        #region Device Context Menu
        public ContextMenu ContextMenu(Control target)
        {
            // The only entry is an account-settings item bound to the Properties command; cloud
            // devices get no open or stop entries.
            ContextMenu theMenu = new ContextMenu();

            this.AddContextMenuItem(target, theMenu, CommandLibrary.Properties, "SET_DROPBOX_ACCOUNT_mnu");

            return theMenu;
        }

        #endregion

        #region Locked Device Props

        public string LockedTitle
        {
            get { return LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED"); }
        }

        public string LockedMessage
        {
            get { return String.Empty; }
        }

        public string LockedBadgeToolTip
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region Communication with this Device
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

        /// <summary>
        /// These are fixed values: a cloud device never tallies and is always a pro feature,
        /// whereas DASDevice derives IsProFeature from bus and drive type.
        /// </summary>
        public Boolean CanTally
        {
            get { return false; }
        }

        public Boolean IsProFeature
        {
            get { return true; }
        }

        #endregion

        #region Session management
        /// <summary>
        /// Holds the source for the most recent mount point task; the next mount point change
        /// cancels it before starting another.
        /// </summary>
        private CancellationTokenSource SessionCancellationToken { get; set; }

        protected bool _hasValidCredentials;
        /// <summary>
        /// Every assignment, even of the same value, raises all the notifications in
        /// RefreshProperties.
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

        public override bool IsDriveLocked
        {
            get
            {
                // return true if no active session available
                return (Session == null || !HasValidCredentials);
            }
            // The assigned value is ignored, because lock state always derives from Session and
            // HasValidCredentials, so setting it only re-raises notifications.
            set
            {
                RefreshProperties();
            }
        }

        /// <summary>
        /// Same list as DASDevice's RefreshProperties minus BackupLocationLabel, which the Share
        /// setter notifies instead.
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
        /// Not used. Cloud devices are not unlocked with passwords
        /// </summary>
        /// <param name="oldPassword"></param>
        /// <returns></returns>
        public override SecurityState UnlockDrive(string oldPassword)
        {
            return SecurityState.Unlocked;
        }

        #endregion

        #region Data Properties
        /// <summary>
        /// Shows the mount point label, which is set to BackupLocationLabel after a session is
        /// created or authorized.
        /// </summary>
        public override string DriveName
        {
            get
            {
                return MountPointLabel;
            }
        }

        public string MachineName
        {
            get
            {
                if (Session != null && Session.StorageInfo != null)
                    return Session.StorageInfo.MachineName;
                else
                    return String.Empty;
            }
        }

        public override string FriendlyName
        {
            get
            {
                // The display name is the DisplayName entry in the session's appSettings. A
                // missing session, configuration or entry yields an empty string, and the setter
                // discards assignments.
                if (Session != null && Session.SessionConfiguration != null)
                {
                    System.Configuration.KeyValueConfigurationElement value = Session.SessionConfiguration.AppSettings.Settings["DisplayName"];
                    return (value != null) ? value.Value : string.Empty;
                }
                return string.Empty;
            }

            protected set { }
        }

        public ISessionAuthentication Session
        {
            get;
            protected set;
        }

        /// <summary>
        /// Unlike DASDevice, only Session is checked here, not StorageInfo.
        /// </summary>
        protected IFolder Folder
        {
            get
            {
                if (Session != null)
                    return Session.Folder;
                else
                    return null;
            }
        }

        public override Int64 TotalCapacity
        {
            get
            {
                // Any exception while reading storage info gives 0, and Math.Max turns a negative
                // cast result into 0, so the value is never below zero; FreeCapacity below works
                // the same way.
                if (Session != null && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (Int64)Session.StorageInfo.TotalCapacity);
                    }
                    catch { }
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
                        return Math.Max(0, (Int64)Session.StorageInfo.FreeCapacity);
                    }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        #endregion

        #region App write properties
        public override string MountPointWin32
        {
            get
            {
                // Stays empty until credentials are valid, so an unauthorized session exposes no
                // path.
                if (Folder == null || !HasValidCredentials)
                    return String.Empty;
                else
                    return Folder.FullName;
            }
            set
            {
                // Locks the CloudSourceDevice type object, so mount point changes on all instances
                // run one at a time.
                lock( typeof(CloudSourceDevice) )
                {
                    // String.Compare treats null as less than any string and equal only to null.
                    // Setting null after an empty path therefore still runs the body and drops the
                    // session.
                    if( String.Compare( value, MountPointRules) != 0)
                    {
                        // The path is stored before the new session is requested, so it stays
                        // recorded even when session creation fails inside the task.
                        MountPointRules = value;

                        if (Session != null)
                        {
                            // The old session is disposed only when this device owns it. A session
                            // shared from another device is left for its owner.
                            if (OwnsSession)
                                Session.Dispose();
                            Session = null;
                        }
                        // The session created below belongs to this device, even on a former copy,
                        // so it will be disposed at the next change.
                        OwnsSession = true;

                        // cancel any other mountpoint setting in progress
                        if (SessionCancellationToken != null)
                            SessionCancellationToken.Cancel();

                        // A null or empty path leaves the device with no session, which makes
                        // IsDriveLocked true.
                        if (!String.IsNullOrEmpty(value))
                        {
                            SessionCancellationToken = new CancellationTokenSource();
                            // asyncSetMountPoint catches and logs its own exceptions, so the wait
                            // below returns even when creating the session fails.
                            Task setTask = Task.Factory.StartNew(() => { asyncSetMountPoint(this, value, SessionCancellationToken.Token); });
                            setTask.Wait(); // wait for completion to ensure valid credentials on return
                        }
                    }
                }
            }
        }

        #endregion

        public void SessionLogin()
        {
        }
    }

    public static class CloudDeviceExtension
    {
        /// <summary>
        /// Returns a list holding App.DropboxPartition. If reading it throws, the innermost
        /// exception is logged and an empty list is returned; notifications are raised either way.
        /// </summary>
        public static List<PartitionInfo> LoadPartitions(this CloudSourceDevice device)
        { 
            List<PartitionInfo> parts = new List<PartitionInfo>();
            try
            {
                parts.Add(App.DropboxPartition);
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

            return parts;
        }

        /// <summary>
        /// Requires a device with an existing session and throws ArgumentNullException before any
        /// dialog appears otherwise. The session is authorized through a DropboxAuthorizationDlg
        /// owned by owner, and credentials and label are then refreshed from it.
        /// </summary>
        public static void DeviceAuthenticate(this CloudSourceDevice device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (device.Session == null)
                throw new ArgumentNullException("device.Session");

            try
            {
                // create a content dialog and authorize device
                DropboxAuthorizationDlg authDlg = new DropboxAuthorizationDlg();
                authDlg.Owner = owner;
                device.Session.Authorize(authDlg, authDlg.PART_Content);

                // refresh state
                device.HasValidCredentials = device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;
            }
            catch (Exception e)
            {
                while( e.InnerException != null)
                    e = e.InnerException;

                ApplicationLog.Instance.LogEvent(e);
                // Every failure is logged as its innermost exception, but a message box appears
                // only when that exception is a WebException carrying an HTTP response.
                var wex = e as System.Net.WebException;
                if( wex != null )
                {
                    var wexResponse = wex.Response as System.Net.HttpWebResponse;
                    if( wexResponse != null )
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }
            finally
            {
                // dispatch authentication delegate
                if (OnAuthenticated != null)
                    OnAuthenticated(device);

                // update properties
                device.IsSelected = (!device.IsDriveLocked && device.HasValidCredentials);
                // Runs after both success and failure, once the callback has received the device
                // and IsSelected has been set true only for a session with valid credentials; the
                // extra Session notification covers bindings to the session itself.
                device.RefreshProperties();
                device.OnPropertyChanged("Session");
            }
        }
    }
}
