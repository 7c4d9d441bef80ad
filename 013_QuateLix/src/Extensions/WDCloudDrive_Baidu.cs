/*
 * Presents a Baidu cloud account as a source drive and follows the same session pattern as
 * CloudSourceDevice. Lock state, names and capacities all read from an ISessionAuthentication
 * session and fall back to locked, empty or zero without one. A copy shares the source's session
 * with OwnsSession false, and BaiduDeviceExtension supplies a partition list holding
 * App.BaiduPartition.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using WDDM;
using MIVIRIO;
using LormeVia;
using QuateLix.Utilities;

using ValteFen.Factories;
using ValteFen.Functions;

namespace QuateLix.Extensions
{
    public class BaiduSourceDevice : BaiduDevice, IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BaiduSourceDevice()
        {
            // Marks sessions created for this device as its own.
            this.OwnsSession = true;
        }

        /// <summary>
        /// Takes the same steps as CloudSourceDevice's asyncSetMountPoint, except that null is
        /// passed for the locale lookup when the session is built. Failures, including a
        /// cancellation checked once at the start, are logged as the innermost exception, and
        /// RefreshProperties always runs.
        /// </summary>
        Action<BaiduSourceDevice, string, CancellationToken> asyncSetMountPoint = (device, path, token ) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();

                device.HasValidCredentials = false;
                device.Session = SessionFactory.GetSession(path, App.ConfigPath, null) as ISessionAuthentication;
                device.HasValidCredentials = device.Session.HasValidCredentials;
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
                _share = value;
                // Raises BackupLocationLabel's notification because that label is built from
                // Share.
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        public override string BackupLocationLabel
        {
            get
            {
                // Share, a backslash, then the session display name, e.g. Backups\Work; the setter
                // ignores its value and only notifies.
                return Share + "\\" + FriendlyName;
            }
            set
            {
                OnPropertyChanged("BackupLocationLabel");
            }
        }

        /// <summary>
        /// Constructor for device that doesn't fully implement Session interface
        /// </summary>
        /// <param name="src"></param>
        public BaiduSourceDevice(BaiduSourceDevice src)
        {
            // The copy reuses the source's session without owning it and takes one partition
            // labelled with the localized Baidu string, whose volume is the source's mount point
            // path.
            this.OwnsSession = false;
            
            this.Session = src.Session;
            this.MountPointRules = src.MountPointRules;
            this.MountPointLabel = src.MountPointLabel;
            this.Share = src.Share;
            this.BackupLocationLabel = src.BackupLocationLabel;
            this.HasValidCredentials = src.HasValidCredentials;

            PartitionInfo part = new PartitionInfo();
            part.Name = part.Label = LocaleMgr.Instance.LookupString("BAIDU_lbl");
            part.Volume = src.MountPointRules;
            this.Partitions.Add(part);
            OnPropertyChanged("Partitions");
        }

        #region Session management

        private CancellationTokenSource SessionCancellationToken { get; set; }

        /// <summary>
        /// True whenever no session exists or its credentials are invalid; the setter ignores the
        /// value and only refreshes notifications.
        /// </summary>
        public override bool IsDriveLocked
        {
            get
            {
                // return true if no active session available
                return (Session == null || !HasValidCredentials);
            }
            set
            {
                RefreshProperties();
            }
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

        public override string DriveName
        {
            get
            {
                return MountPointLabel;
            }
        }

        /// <summary>
        /// Reads DisplayName from the session's appSettings; empty when the session, its
        /// configuration or the entry is missing.
        /// </summary>
        public override string FriendlyName
        {
            get
            {
                if (Session != null && Session.SessionConfiguration != null)
                {
                    System.Configuration.KeyValueConfigurationElement value = Session.SessionConfiguration.AppSettings.Settings["DisplayName"];
                    return (value != null) ? value.Value : string.Empty;
                }
                return string.Empty;
            }

            protected set { }
        }

        public override Int64 TotalCapacity
        {
            get
            {
                // Exceptions while reading give 0, and negative cast results are clamped to 0;
                // FreeCapacity below works the same way.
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
    }

    public static class BaiduDeviceExtension
    {
        /// <summary>
        /// Returns a list holding App.BaiduPartition, or an empty list after logging the innermost
        /// exception if reading it fails; notifications are raised either way.
        /// </summary>
        public static List<PartitionInfo> LoadPartitions(this BaiduSourceDevice device)
        { 
            List<PartitionInfo> parts = new List<PartitionInfo>();
            try
            {
                parts.Add(App.BaiduPartition);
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
    }
}
