/*
 * Represents a locally attached drive on top of WdDrive. It adds display names chosen by product
 * ID, a context menu, badge and licence properties, and a file-system session opened for the
 * drive's mount point. Assigning MountPointWin32 creates or drops the Session, and Folder, both
 * capacities and the mount point getter read through that session, falling back to empty or zero
 * without it. Lock and name changes reach bound views through RefreshProperties, and UnlockDrive
 * also signals App.DASDevicesChanged. The WasUnlocked flag and the mount point setter share one
 * type-wide lock.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using WDDM;
using MIVIRIO;
using LormeVia;
using ValteFen.Factories;
using QuateLix.Utilities;
using WDDriveManager;
using System.IO;
using ValteFen.Functions;
using System.Windows;

namespace QuateLix.Extensions
{
    /// <summary>
    /// Each DASDevice keeps its own Session, so a device made by the copy constructor starts with a
    /// null Session until its MountPointWin32 is assigned.
    /// </summary>
    public class DASDevice : WdDrive
    {
        /// <summary>
        /// A drive the drive manager lists; its partitions are loaded by DevicePartitions.
        /// </summary>
        public DASDevice(ApolloDrive drive)
            : base(drive)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DASDevice(WdDrive src, PartitionInfo partition)
            : base(src, partition)
        {
            
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="src">Source device.</param>
        public DASDevice(DASDevice src)
            : base(src, null)
        {
            // use source Drive Mount Point for label because the label is tied to formatted drive
            PartitionInfo part = new PartitionInfo();
            // The copy gets exactly one partition, whose name and label are the source's
            // MountPointLabel and whose volume is the source's MountPointRules path.
            part.Name = part.Label = src.MountPointLabel;
            part.Volume = src.MountPointRules;
            this.Partitions.Add(part);
            // Notifies bindings that Partitions now holds this single entry.
            this.OnPropertyChanged("Partitions");
        }

        #region Device Properties
        //DriveName and DriveName2 are bound to the drive list and 2012 Home desktop
        public override string DriveName
        {
            get
            {
                // Starts from the base name, and only the PIDs listed below replace it with a
                // localized product string; any other PID, including null, keeps the base value.
                string name = base.DriveName;
                switch (PID)
                {
                    case "0816":
                    case "0826":
                    case "0836":
                    case "0846":
                        name = LocaleMgr.Instance.LookupString("GENERIC_DEVICE_MYPASSPORT_AIR");
                        break;

                    // A PID in this group maps to the GENERIC_DEVICE_MYPASSPORT_ULTRA string; the
                    // four values 082A, 082B, 083A and 083B also get a second name in DriveName2.
                    case "0741":
                    case "0820":
                    case "0810":
                    case "0743":
                    case "0812":
                    case "0822":
                    case "0830":
                    case "0832":
                    case "0827":
                    case "0828":
                    case "0837":
                    case "0838":
                    case "082A":
                    case "082B":
                    case "083A":
                    case "083B":
                    case "259D":
                    case "259E":
                    case "259F":
                    case "25A0":
                        name = LocaleMgr.Instance.LookupString("GENERIC_DEVICE_MYPASSPORT_ULTRA");
                        break;
                }

                return name;
            }
        }

        public override string DriveName2
        {
            get
            {
                // Keeps the base value unless PID is one of the four listed below. All four are
                // also in DriveName's ULTRA group, so those devices show both localized strings.
                String name2 = base.DriveName2;
                switch (this.PID)
                {
                    case "082A":
                    case "082B":
                    case "083A":
                    case "083B":
                        name2 = LocaleMgr.Instance.LookupString("GENERIC_DEVICE_METALEDITION");
                        break;
                }

                return name2;
            }
        }
        #endregion

        #region Device Context Menu
        public ContextMenu ContextMenu(Control target)
        {
            // The open and properties entries are added for every device. The separator and stop
            // entry follow only for the two removable bus types, so any other bus type yields a
            // two-item menu.
            ContextMenu theMenu = new ContextMenu();

            this.AddContextMenuItem(target, theMenu, CommandLibrary.Explorer, "IDS_OPEN_DEVICE");
            this.AddContextMenuItem(target, theMenu, CommandLibrary.Properties, "IDS_PROPERTIES");

            // only add stop menu item if we are disk removable (should always be true)
            switch (this.BusType)
            {
                case WdDrive.enumBusType.OtherRemovable:
                case WdDrive.enumBusType.USBRemovable:
                    theMenu.Items.Add(new Separator());
                    this.AddContextMenuItem(target, theMenu, CommandLibrary.SafeRemove, "IDS_STOP");
                    break;
            }

            return theMenu;
        }

        #region Validate Credentials
        /// <summary>
        /// CheckForValidCredentials runs this off the calling thread. It reads the base lock state,
        /// re-raises the property notifications, then asks WPF's CommandManager to requery
        /// CanExecute so command-bound controls pick up the new lock state.
        /// </summary>
        Action<DASDevice> asyncValidCredentialsCheck = (device) =>
        {
            device.GetIsDriveLocked();
            device.RefreshProperties();

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        };

        /// <summary>
        /// Returns at once with a Task that runs the check on the task scheduler; callers that need
        /// the updated properties must wait on or continue from the task.
        /// </summary>
        public Task CheckForValidCredentials()
        {
            return Task.Factory.StartNew(()=> { asyncValidCredentialsCheck(this); });
        }

        #endregion
        #endregion

        #region Locked Device Props

        public string LockedTitle
        {
            get { return LocaleMgr.Instance.LookupString("HOME_LABEL_DRIVEISLOCKED"); }
        }

        public string LockedMessage
        {
            get { return LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOUNLOCK"); }
        }

        public Uri LockedBadge
        {
            get { return new Uri("pack://application:,,,/WDDM;component/Resources/LockIcon_WD_Closed_64x64.png", UriKind.Absolute); }
        }

        /// <summary>
        /// Each read recomputes the value through the LockedBadgeToolTip() call, and
        /// RefreshProperties raises this name so bindings read it again; the two tooltip properties
        /// below work the same way.
        /// </summary>
        public string LockedBadgeToolTip
        {
            get
            {
                return this.LockedBadgeToolTip();
            }
        }
        #endregion

        #region Communication with this Device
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

        public Boolean CanTally
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new one-element array on every read; IsProFeature uses it to exempt LacieMy4
        /// drives from the pro badge.
        /// </summary>
        protected DriveRadioButtonTypes[] SupportedDriveType
        {
            get 
            {
                return new DriveRadioButtonTypes[] 
                {
                    DriveRadioButtonTypes.LacieMy4
                };
            }
        }

        /// <summary>
        /// Only the six listed bus types can be a pro feature, and on those the answer is true
        /// unless DriveType matches an entry in SupportedDriveType. For example, a USB drive of
        /// type LacieMy4 gives false, a USB drive of any other type gives true, and any other bus
        /// type gives false.
        /// </summary>
        public Boolean IsProFeature
        {
            get 
            {
                switch (BusType)
                {
                    case WdDrive.enumBusType.USB:
                    case WdDrive.enumBusType.FireWire:
                    case WdDrive.enumBusType.LAN:
                    case WdDrive.enumBusType.LAN_VPN:
                    case WdDrive.enumBusType.WAN:
                    case WdDrive.enumBusType.ESATA:

                        return (!SupportedDriveType.Any(x=>x.Equals(this.DriveType))); 

                    default :

                        return false; 
                }
            }
        }

        /// <summary>
        /// Device was purchased so valid for free my4 cloud upgrade
        /// </summary>
        public bool EligibleForFreeUpgrade
        {
            get
            {
                // DriveType decides the result first: the eight cloud and My4 types qualify,
                // MyPassport qualifies only for the listed PIDs, and the two TransporterPro types
                // never qualify. Every type not named falls to the default and qualifies. For
                // example, MyPassport with PID 1130 gives true, while MyPassport with PID 0816
                // gives false.
                bool qualifies = false;

                DriveRadioButtonTypes dt = DriveType;
                switch (dt)
                {
                    case DriveRadioButtonTypes.MyCloudEXMIR:
                    case DriveRadioButtonTypes.MyCloudPIR:
                    case DriveRadioButtonTypes.MyCloudDLNA:
                    case DriveRadioButtonTypes.LacieMy4:
                    case DriveRadioButtonTypes.LacieMy4Special:
                    case DriveRadioButtonTypes.My4SpecEdition:
                    case DriveRadioButtonTypes.LacieMy4SpecialMkII:
                    case DriveRadioButtonTypes.MyCloudWAN:
                        qualifies = true;
                        break;

                    case DriveRadioButtonTypes.MyPassport:

                        // qualifying PIDs
                        switch (PID)
                        {
                            case "1130":
                            case "1132":
                            case "1140":
                            case "1142":
                            case "1150":
                            case "1152":
                            case "1110":
                            case "111A":
                            case "1170":
                            case "1172":
                            case "11A0":
                            case "11A2":
                            case "1148":
                            case "1178":
                                qualifies = true;
                                break;

                            default:
                                qualifies = false;
                                break;
                        }

                        break;

                    case DriveRadioButtonTypes.TransporterPro:
                    case DriveRadioButtonTypes.TransporterProNo4Support:
                        qualifies = false;
                        break;

                    default:
                        qualifies = true;
                        break;
                }

                return qualifies;
            }
        }

        /// <summary>
        /// 0 when My Cloud has expired
        /// </summary>
        public Int32 RemainingLicenses { get; set; }

        #endregion

        #region Session management

        public ISession Session
        {
            get;
            protected set;
        }

        /// <summary>
        /// Null unless both Session and its StorageInfo exist, so a session without storage info
        /// counts as having no folder and MountPointWin32 then reads as empty.
        /// </summary>
        protected IFolder Folder
        {
            get
            {
                if (Session != null && Session.StorageInfo != null)
                    return Session.Folder;
                else
                    return null;
            }
        }

        /// <summary>
        /// Both capacities come only from the session's StorageInfo, cast to Int64. With no session
        /// they read 0, and the empty setters discard any assigned value.
        /// </summary>
        public override Int64 TotalCapacity
        {
            get
            {
                if (Session != null && Session.StorageInfo!= null)
                    return (Int64)Session.StorageInfo.TotalCapacity;
                else
                    return 0;
            }
            set { }
        }

        public override Int64 FreeCapacity
        {
            get
            {
                if (Session != null && Session.StorageInfo != null)
                    return (Int64)Session.StorageInfo.FreeCapacity;
                else
                    return 0;
            }
            set { }
        }

        /// <summary>
        /// Calls WdDrive's IsDriveLocked implementation directly, bypassing any override.
        /// </summary>
        protected bool GetIsDriveLocked()
        {
            return base.IsDriveLocked;
        }

        /// <summary>
        /// Guarded by a lock on the DASDevice type object, the same one the MountPointWin32 setter
        /// takes, so reads and writes here wait for any instance's mount point change in progress.
        /// </summary>
        bool _wasUnlocked = false;
        public bool WasUnlocked
        {
            get
            {
                lock (typeof(DASDevice))
                {
                    return _wasUnlocked;
                }
            }
            set
            {
                lock (typeof(DASDevice))
                {
                    _wasUnlocked = value;
                }
            }
        }

        public override SecurityState UnlockDrive(string password)
        {
            // For a locked or locked-out drive, the partition list is replaced by one blank
            // PartitionInfo before the unlock attempt, whatever that attempt's outcome.
            if (ApolloDrive.IsLockedOut || ApolloDrive.IsLocked)
            {
                Partitions.Clear();
                Partitions.Add(new PartitionInfo());
            }

            // The signal below is set after every attempt, whether base.UnlockDrive reports
            // success or not, and the state is returned unchanged.
            SecurityState state = base.UnlockDrive(password);

            // signal drive devices changed
            App.DASDevicesChanged.Set();

            return state;
        }
        
		/// <summary>
		/// Raises change notifications for every displayed property that derives from lock state,
		/// session or names, so bindings re-read them; it sends no data itself. It is called after
		/// credential checks and after a mount point change.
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
            OnPropertyChanged("BackupLocationLabel");
            OnPropertyChanged("LockedBadgeToolTip");
            OnPropertyChanged("ProFeatureBadgeToolTip");
            OnPropertyChanged("NoWritablePartitionBadgeToolTip");
        }

        #endregion

        #region App write properties
        public override string MountPointWin32
        {
            get
            {
                // The path comes from the session's folder, not from MountPointRules, so it stays
                // empty until a session with storage info exists.
                if (Folder == null)
                    return String.Empty;
                else
                    return Folder.FullName;
            }
            set
            {
                lock (typeof(DASDevice))
                {
                    // A null or empty value drops the session reference and clears
                    // MountPointRules; the old session object is not disposed here.
                    if (!String.IsNullOrEmpty(value))
                    {
                        // Setting the same path again does nothing. String.Compare is
                        // case-sensitive and culture-aware here.
                        if (String.Compare(value, MountPointRules) != 0)
                        {
                            // Cleared before the session is built, so if GetSession throws,
                            // MountPointRules stays empty and a later assignment of the same path
                            // is not skipped as unchanged.
                            MountPointRules = String.Empty;

                            Session = SessionFactory.GetSession(
                                value,
                                App.ConfigPath,
                                App.LocaleLookup);

                            // set drive properties
                            MountPointRules = value;
                            // These calls go through the getter, so the drive letter and volume
                            // label are looked up from the new session folder's FullName. With
                            // volume label Data and drive letter E:\, trimming the separator gives
                            // the label Data (E:).
                            string driveLetter = VolumeInfo.VolumeDriveLetter(MountPointWin32);
                            string labelName = VolumeInfo.VolumeLabel(MountPointWin32);
                            MountPointLabel = String.Format("{0} ({1})", labelName, driveLetter.Trim(System.IO.Path.DirectorySeparatorChar));
                            BackupLocationLabel = MountPointLabel;
                            // The refresh runs after both labels are set, so bindings see the new
                            // capacity, label and lock state together; commands are then
                            // requeried.
                            RefreshProperties();
                            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                        }
                    }
                    else
                    {
                        MountPointRules = String.Empty;
                        Session = null;
                    }
                }
            }
        }

        #endregion

        public void SessionLogin()
        {
        }
    }
}
