/*
 * Represents the local computer as a backup source drive. Its path, capacity and folder come from
 * an ISession that SessionFactory creates when MountPointWin32 is set. Setting the path rebuilds
 * the session, then derives the mount and backup labels from the volume's label and drive letter,
 * and raises change notifications. The context menu offers Explorer and Properties items.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Configuration;            // Configuration.Config

using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

using MIVIRIO;
using WDDM;
using LormeVia;
using QuateLix.Utilities;

using ValteFen.Factories;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Represents local file system
    /// </summary>
    public class LocalSourceDevice : WdDrive, IDisposable
    {
        /// <summary>
        /// Chooses LaptopMount or ComputerMount from ComputerMgr.IsLaptop and uses the machine name
        /// as the drive name.
        /// </summary>
        public LocalSourceDevice()
            : base(ComputerMgr.IsLaptop() ? DriveRadioButtonTypes.LaptopMount : DriveRadioButtonTypes.ComputerMount, Environment.MachineName, true, "", false)
        {
        }

        public LocalSourceDevice(DriveRadioButtonTypes type, string serial)
            : base(type, serial, false, "", false)
        {
        }

        /// <summary>
        /// Assigning through MountPointWin32 runs the setter, so the copy builds its own session
        /// rather than sharing the source's.
        /// </summary>
        public LocalSourceDevice(LocalSourceDevice src)
            : base(ComputerMgr.IsLaptop() ? DriveRadioButtonTypes.LaptopMount : DriveRadioButtonTypes.ComputerMount, Environment.MachineName, true, "", false)
        {
            this.MountPointWin32 = src.MountPointWin32;
        }

        public void Dispose()
        {
        }

        public ContextMenu ContextMenu(Control target)
        {
            ContextMenu cm = new ContextMenu();
            WdDeviceExtension.AddContextMenuItem(this, target, cm, Utilities.CommandLibrary.Explorer, "IDS_OPEN_DEVICE");
            WdDeviceExtension.AddContextMenuItem(this, target, cm, Utilities.CommandLibrary.Properties, "IDS_PROPERTIES");
            return cm;
        }

        public string LockedTitle { get { return String.Empty; } }
        public string LockedMessage { get { return String.Empty; } }
        public string LockedBadgeToolTip { get { return null; } }

        public Uri ProFeatureBadge { get { return null; } }
        public string NoWritePartitionBadgeToolTip { get { return null; } }
        public string ProFeatureBadgeToolTip { get { return null; } }
        public bool CanTally { get { return true; } }
        public bool IsProFeature { get { return false; } }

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
            OnPropertyChanged("NoWritableParitionBadgeToolTip");
        }

        public ValteFen.Factories.ISession Session { get; protected set; }
        protected ValteFen.Functions.IFolder Folder
        {
            get
            {
                if (this.Session != null)
                    return this.Session.Folder;
                return null;
            }
        }
        public override long TotalCapacity
        {
            get
            {
                if ((this.Session != null) && (this.Session.StorageInfo != null))
                {
                    // Negative values are clamped to 0, and any exception from StorageInfo yields
                    // 0.
                    try { return Math.Max(0, (long)this.Session.StorageInfo.TotalCapacity); }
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
                if ((this.Session != null) && (this.Session.StorageInfo != null))
                {
                    try { return Math.Max(0, (long)this.Session.StorageInfo.FreeCapacity); }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        public override string MountPointWin32
        {
            set
            {
                // Serialises this setter across all LocalSourceDevice instances.
                lock (typeof(LocalSourceDevice))
                {
                    if (String.Compare(value, MountPointRules) != 0)
                    {
                        // If GetSession throws, MountPointRules stays empty. The next assignment
                        // of the same path is then not treated as unchanged.
                        MountPointRules = String.Empty; // set as invalidated
                        this.Session = SessionFactory.GetSession(value, App.ConfigPath, new LocaleLookupDelegate(App.LocaleLookup));
                        MountPointRules = value;

                        // Reads the getter, which means the new session's folder path rather than
                        // value. It is empty if the session has no folder.
                        string partitionName = VolumeInfo.VolumeDriveLetter(this.MountPointWin32);
                        string partitionLabel = VolumeInfo.VolumeLabel(this.MountPointWin32);

                        // For example, volume label "OS" on "C:\" gives "OS (C:)". The backup
                        // label then copies this text.
                        this.MountPointLabel = String.Format("{0} ({1})", partitionLabel, partitionName.Trim(System.IO.Path.DirectorySeparatorChar));
                        this.BackupLocationLabel = this.MountPointLabel;

                        RefreshProperties();

                        // Makes WPF re-evaluate command CanExecute against the new path.
                        CommandManager.InvalidateRequerySuggested();
                    }
                }
            }

            get
            {
                if (this.Folder == null) return string.Empty;

                return Folder.FullName;
            }
        }
    }
}
