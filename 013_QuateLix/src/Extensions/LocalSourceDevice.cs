/*
 * WdDrive for the local computer or a given source type, backed by an ISession created through
 * SessionFactory. Setting MountPointWin32 builds the session for the path, then derives the mount
 * and backup labels from the volume label and drive letter. Path and capacities are read from the
 * session. The copy constructor builds its own session through that setter rather than sharing the
 * source's.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using MIVIRIO;
using LormeVia;
using QuateLix.Utilities;
using ValteFen;
using ValteFen.Factories;
using ValteFen.Functions;
using System.Windows.Controls;


namespace QuateLix.Extensions
{
    public class LocalSourceDevice : WDDM.WdDrive, IDisposable
    {
        /// <summary>
        /// Uses the Laptop type when ComputerMgr reports a laptop and PC otherwise, named after the
        /// machine.
        /// </summary>
        public LocalSourceDevice()
            : base(WDUtilities.ComputerMgr.IsLaptop() ? WDDM.DriveRadioButtonTypes.Laptop : WDDM.DriveRadioButtonTypes.PC, Environment.MachineName, true, string.Empty, false)
        {
        }

        public LocalSourceDevice(WDDM.DriveRadioButtonTypes type, string serial)
            : base(type, serial, false, string.Empty, false)
        {
        }

        public LocalSourceDevice(LocalSourceDevice src)
            : base(WDUtilities.ComputerMgr.IsLaptop() ? WDDM.DriveRadioButtonTypes.Laptop : WDDM.DriveRadioButtonTypes.PC, Environment.MachineName, true, string.Empty, false)
        {
            // Goes through the setter, so a new session is created for the same path.
            this.MountPointWin32 = src.MountPointWin32;
        }

        public void Dispose()
        {
        }

        public ContextMenu ContextMenu(Control target)
        {
            var menu = new ContextMenu();
            this.AddContextMenuItem(target, menu, CommandLibrary.Explorer, "IDS_OPEN_DEVICE");
            this.AddContextMenuItem(target, menu, CommandLibrary.Properties, "IDS_PROPERTIES");
            return menu;
        }

        #region WdDrive Properties and Methods

        public string LockedTitle { get { return string.Empty; } }
        public string LockedMessage { get { return string.Empty; } }
        public string LockedBadgeToolTip { get { return null; } }
        public Uri ProFeatureBadge { get { return null; } }
        public string NoWritePartitionBadgeToolTip { get { return null; } }
        public string ProFeatureBadgeToolTip {  get { return null; } }
        public bool CanTally { get { return true; } }

        public bool IsProFeature { get { return false; } }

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
            this.OnPropertyChanged("NoWritableParitionBadgeToolTip");

        }
        #endregion

        #region Session Properties and Methods

        /// <summary>
        /// Null until MountPointWin32 is set, and every reader below checks for that.
        /// </summary>
        public ISession Session { get; protected set; }

        protected IFolder Folder
        {
            get
            {
                return Session == null ? null : Session.Folder;
            }
        }

        public override long TotalCapacity
        {
            get
            {
                if (Session != null
                    && Session.StorageInfo != null)
                {
                    try
                    {
                        // Negative values clamp to 0, and any read error or a missing session
                        // gives 0. The setter ignores its value.
                        return Math.Max(0, (long)Session.StorageInfo.TotalCapacity);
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
                if (Session != null
                    && Session.StorageInfo != null)
                {
                    try
                    {
                        return Math.Max(0, (long)Session.StorageInfo.FreeCapacity);
                    }
                    catch { }
                }
                return 0;
            }
            set { }
        }

        public override string MountPointWin32
        {
            get
            {
                // Empty until a session with a folder exists.
                if (Folder == null)
                    return string.Empty;
                return Folder.FullName;
            }
            set
            {

                // Locking on the type object serializes path changes across every
                // LocalSourceDevice instance.
                lock (typeof(LocalSourceDevice))
                {
                    if (string.Compare(value, MountPointRules) != 0)
                    {
                        // Cleared before the session is created, so if GetSession throws, a later
                        // set with the same path is not skipped as unchanged.
                        MountPointRules = string.Empty;
                        Session = SessionFactory.GetSession(value, App.ConfigPath, App.LocaleLookup);
                        MountPointRules = value;
                        // Reads the resolved folder path through the getter. If the volume is
                        // labelled "Data" and the letter is "D:\", the trim gives "Data (D:)".
                        var volDriveLetter = MIVIRIO.VolumeInfo.VolumeDriveLetter(this.MountPointWin32);
                        var volLabel = MIVIRIO.VolumeInfo.VolumeLabel(this.MountPointWin32);
                        this.MountPointLabel = string.Format("{0} ({1})", volLabel, volDriveLetter.Trim(System.IO.Path.DirectorySeparatorChar)); 
                        this.BackupLocationLabel = this.MountPointLabel;
                        RefreshProperties();
                        // Makes WPF re-query command availability for the new path.
                        CommandManager.InvalidateRequerySuggested();
                    }
                }
            }
        }
        #endregion
    }
}
