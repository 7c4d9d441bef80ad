/*
 * Extension methods that let callers treat any WdDrive the same way by testing its runtime class
 * (DASDevice, NASDevice, DropboxDevice, BaiduDevice and the source-device classes) in a fixed
 * order and forwarding to that class's own member, with a fallback value for classes not listed.
 * Partition refresh is split in two: loading happens on the calling thread, and merging into the
 * drive's sorted Partitions list happens on a WPF dispatcher. Badge and tooltip helpers combine
 * IsProFeature with activation and trial state read from the running App. License helpers query
 * either the drive or a backup manager. The methods keep no state of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WDDM;
using LormeVia;
using System.Windows.Threading;
using System.Windows;
using QuateLix.Controls;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;

namespace QuateLix.Extensions
{
    public static class WdDeviceExtension
    {
        /// <summary>
        /// The drive's name as prompts show it, with its drive letter when it has one, for
        /// example "Backup Drive (E:)".
        /// </summary>
        public static string ToShortString(this WdDrive device)
        {
            // Null is treated as no mount point, and trailing backslashes are trimmed so a root
            // such as E:\ shows as E:.
            string mountPoint = (device.MountPointWin32 ?? string.Empty).TrimEnd('\\');
            // When no mount point is left, only the friendly name is returned, without empty
            // parentheses.
            return string.IsNullOrEmpty(mountPoint) ? device.FriendlyName : string.Format("{0} ({1})", device.FriendlyName, mountPoint);
        }

        /// <summary>
        /// Reports whether two drives of the same class have the same set of partitions. Order and
        /// duplicates are ignored because the comparison uses set difference in both directions.
        /// Drives of different classes, classes not listed, or a null on either side fall through
        /// to true.
        /// </summary>
        public static bool EqualPartitions(this WdDrive device, WdDrive other)
        {
            if (device is DASDevice && other is DASDevice)
            {
                // DAS drives are compared by volume GUID strings, and any GUID present on one side
                // only makes the result false.
                List<string> removed = new List<string>(device.VolumeGUIDs.Except(other.VolumeGUIDs));
                List<string> added = new List<string>(other.VolumeGUIDs.Except(device.VolumeGUIDs));

                return (removed.Count > 0 || added.Count > 0) ? false : true;
            }
            else if (device is NASDevice && other is NASDevice)
            {
                PartitionInfoEqualityComparer comparer = new PartitionInfoEqualityComparer();
                // For NAS the other drive's partitions are loaded fresh rather than taken from its
                // Partitions property. This drive's cached Partitions list is used as is, and
                // entries are matched with PartitionInfoEqualityComparer.
                List<PartitionInfo> backupPartitions = (other as NASDevice).LoadPartitions();
                
                List<PartitionInfo> removed = new List<PartitionInfo>(device.Partitions.Except(backupPartitions, comparer));
                List<PartitionInfo> added = new List<PartitionInfo>(backupPartitions.Except(device.Partitions, comparer));

                return (removed.Count > 0 || added.Count > 0) ? false : true;
            }
            else if (device is DropboxDevice && other is DropboxDevice)
            {
                // For Dropbox and Baidu drives nothing is compared. WaitOne(0) tests the shared
                // change handle without blocking, and a signaled handle means the partitions
                // changed, so the result is false.
                return App.DropboxPartitionChanged.WaitOne(0) ? false : true;
            }
            else if (device is BaiduDevice && other is BaiduDevice)
            {
                return App.BaiduPartitionChanged.WaitOne(0) ? false : true;
            }
            return true;
        }

        /// <summary>
        /// Appends one item to menu whose header is the localized text for key at font size 10. The
        /// target control becomes the command parameter. The command target is bound to the menu's
        /// PlacementTarget, so a routed command is raised on the element the menu was opened for.
        /// </summary>
        public static void AddContextMenuItem(this WdDrive device, 
            Control target, 
            ContextMenu menu,
            ICommand command,
            string key)
        {
            MenuItem menuItem = new MenuItem();
            Binding bindingPartition;
            bindingPartition = new Binding();
            bindingPartition.Source = menu;
            bindingPartition.Path = new PropertyPath("PlacementTarget");
            TextBlock tbl = new TextBlock();
            Run run1 = new Run(LormeVia.LocaleMgr.Instance.LookupString(key));
            run1.FontSize = 10;
            tbl.Inlines.Add(run1);

            menuItem.CommandParameter = target;
            menuItem.SetBinding(MenuItem.CommandTargetProperty, bindingPartition);
            menuItem.Header = tbl;
            menuItem.Command = command;

            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// Only NAS drives are searched. The name must equal "SmartWare" exactly, case included,
        /// and every other class returns false.
        /// </summary>
        public static bool IsSmartWareParatitionPresent(this WdDrive device)
        {
            if (device is NASDevice)
            {
                foreach (PartitionInfo f in device.Partitions)
                {
                    if (string.Equals(f.Name, "SmartWare"))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Refreshes device.Partitions in place. Loading runs synchronously on the calling thread,
        /// which may block it. The merge is queued on dispatcher d at Background priority, so the
        /// list has not changed yet when this method returns.
        /// </summary>
        public static void DevicePartitions(this WdDrive device, Dispatcher d)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            // Classes not listed leave this null, and then nothing is queued.
            List<PartitionInfo> partitions = null;

            if (device is DASDevice)
            {
                partitions = (device as DASDevice).LoadPartitions();
            }
            else if (device is NASDevice)
            {
                partitions = (device as NASDevice).LoadPartitions();
            }
            else if (device is DropboxDevice)
            {
                partitions = (device as DropboxDevice).LoadPartitions();
            }
            else if (device is BaiduDevice)
            {
                partitions = (device as BaiduDevice).LoadPartitions();
            }
            else if (device is CloudSourceDevice)
            {
                partitions = (device as CloudSourceDevice).LoadPartitions();
            }
            else if (device is BaiduSourceDevice)
            {
                partitions = (device as BaiduSourceDevice).LoadPartitions();
            }

            if (partitions != null)
            {
                d.BeginInvoke(DispatcherPriority.Background, (Action<List<PartitionInfo>, WdDrive>)((x, y) =>
                {
                    // Locking the list itself keeps other code that locks it from seeing a
                    // half-merged state.
                    lock (y.Partitions)
                    {
                        PartitionInfoEqualityComparer comparer = new PartitionInfoEqualityComparer();
                        // Partitions to drop are found with PartitionInfoEqualityComparer. They
                        // are then located and inserted with BinarySearch, which uses
                        // PartitionInfo's default ordering, so the list must already be sorted by
                        // that ordering.
                        List<PartitionInfo> removed = new List<PartitionInfo>(y.Partitions.Except(partitions, comparer));

                        foreach (PartitionInfo pi in removed.ToList())
                        {
                            // An entry whose search misses is left in place.
                            int index = y.Partitions.BinarySearch(pi);
                            if (index >= 0)
                            {
                                y.Partitions.RemoveAt(index);
                            }
                        }

                        // Insertion uses the bitwise complement of a failed search as the sorted
                        // position. For example, the list holds [C] and the load gives [B, C].
                        // Searching for B returns ~0, which is -1, and ~(-1) is 0, so B goes in
                        // front to give [B, C]. Entries that are already found are not replaced.
                        foreach (PartitionInfo pi in partitions)
                        {
                            int index = y.Partitions.BinarySearch(pi);
                            if (index < 0)
                            {
                                y.Partitions.Insert(~index, pi);
                            }
                        }
                    }

                    // This is raised after the lock is released, so bound views re-read Partitions
                    // once per refresh.
                    y.OnPropertyChanged("Partitions");

                    // Makes WPF re-evaluate CanExecute on commands, since their availability may
                    // depend on the partitions.
                    CommandManager.InvalidateRequerySuggested();
                }), partitions, device);
            }
        }

        /// <summary>
        /// Forwards to the matching class's own DeviceAuthenticate. For any other class,
        /// LocalSourceDevice included, nothing is called.
        /// </summary>
        public static void DeviceAuthenticate(this WdDrive device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if (device is DASDevice)
            {
                (device as DASDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
            else if (device is NASDevice)
            {
                (device as NASDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
            else if (device is DropboxDevice)
            {
                (device as DropboxDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
            else if (device is BaiduDevice)
            {
                (device as BaiduDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
            else if (device is CloudSourceDevice)
            {
                (device as CloudSourceDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
            else if (device is BaiduSourceDevice)
            {
                (device as BaiduSourceDevice).DeviceAuthenticate(d, owner, content, OnAuthenticated);
            }
        }

        /// <summary>
        /// Classes not listed here, LocalSourceDevice among them, count as not a pro feature, which
        /// also hides the pro badges below.
        /// </summary>
        public static bool IsProFeature(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).IsProFeature;
            }
            else if (device is NASDevice)
            {
                return (device as NASDevice).IsProFeature;
            }
            else if (device is DropboxDevice)
            {
                return (device as DropboxDevice).IsProFeature;
            }
            else if (device is BaiduDevice)
            {
                return (device as BaiduDevice).IsProFeature;
            }
            else if (device is CloudSourceDevice)
            {
                return (device as CloudSourceDevice).IsProFeature;
            }
            else if (device is BaiduSourceDevice)
            {
                return (device as BaiduSourceDevice).IsProFeature;
            }

            return false;
        }

        public static string LockedBadgeToolTip(this WdDrive device)
        {
            return LormeVia.LocaleMgr.Instance.LookupString("DEVICE_BADGE_TOOLTIP_LOGINREQUIRED");
        }

        public static string NoWritablePartitionBadgeToolTip(this WdDrive device)
        {
            string tooltip = LormeVia.LocaleMgr.Instance.LookupString("DEVICE_BADGE_TOOLTIP_NOWRITABLEPARTITION");

            return tooltip;
        }
        
        /// <summary>
        /// Picks the badge image. A drive that is not a pro feature, or an activated app, gives
        /// null, meaning no badge. Otherwise the locked icon is shown when no trial days are left
        /// or the trial has not started, and the countdown icon is shown in all other cases. For
        /// example, an unactivated app with a started trial and 5 days left gives the countdown
        /// icon, while 0 days gives the locked icon.
        /// </summary>
        public static Uri ProFeatureBadge(this WdDrive device)
        {
            return (device.IsProFeature()) ? 
                 (((Application.Current as App).IsActivated) ? 
                    null : 
                    ((((Application.Current as App).FreeTrialDaysLeft == 0) || !(Application.Current as App).FreeTrialStarted) ? 
                        new Uri("pack://application:,,,/QuateLix.Controls;component/Resources/BadgeIcon_DriveLocked.png") : 
                        new Uri("pack://application:,,,/QuateLix.Controls;component/Resources/BadgeIcon_FreeTrialCountdown.png"))) : 
                 null;
        }

        /// <summary>
        /// Follows the same decision order as ProFeatureBadge, so the tooltip matches the icon:
        /// null with no badge, the pro-required text with the locked icon, and the free-trial text
        /// with the countdown icon.
        /// </summary>
        public static string ProFeatureBadgeToolTip(this WdDrive device)
        {
            return (device.IsProFeature()) ?
                 (((Application.Current as App).IsActivated) ?
                    null :
                    ((((Application.Current as App).FreeTrialDaysLeft == 0) || !(Application.Current as App).FreeTrialStarted) ?
                        LormeVia.LocaleMgr.Instance.LookupString("DEVICE_BADGE_TOOLTIP_PROREQUIRED") :
                        LormeVia.LocaleMgr.Instance.LookupString("DEVICE_BADGE_TOOLTIP_FREETRIAL"))) :
                 null;
        }

        /// <summary>
        /// Returns the session of the matching class, or null for any other class,
        /// LocalSourceDevice included, so callers must handle a null session.
        /// </summary>
        public static ValteFen.Factories.ISession GetSession(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).Session;
            }
            else if (device is NASDevice)
            {
                return (device as NASDevice).Session;
            }
            else if (device is DropboxDevice)
            {
                return (device as DropboxDevice).Session;
            }
            else if (device is BaiduDevice)
            {
                return (device as BaiduDevice).Session;
            }
            else if (device is CloudSourceDevice)
            {
                return (device as CloudSourceDevice).Session;
            }
            else if (device is BaiduSourceDevice)
            {
                return (device as BaiduSourceDevice).Session;
            }

            return null;
        }

        /// <summary>
        /// Starts a session login on the matching class. Any other class is left alone without
        /// error.
        /// </summary>
        public static void Login(this WdDrive device)
        {
            if (device is DASDevice)
            {
                (device as DASDevice).SessionLogin();
            }
            else if (device is NASDevice)
            {
                (device as NASDevice).SessionLogin();
            }
            else if (device is DropboxDevice)
            {
                (device as DropboxDevice).SessionLogin();
            }
            else if (device is BaiduDevice)
            {
                (device as BaiduDevice).SessionLogin();
            }
            else if (device is CloudSourceDevice)
            {
                (device as CloudSourceDevice).SessionLogin();
            }
            else if (device is BaiduSourceDevice)
            {
                (device as BaiduSourceDevice).SessionLogin();
            }
        }

        /// <summary>
        /// Unlike the forwarding methods above it, this one also covers LocalSourceDevice. A null
        /// result means the drive's class has no menu here.
        /// </summary>
        public static ContextMenu ContextMenu(this WdDrive device, Control target)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).ContextMenu(target);
            }
            else if (device is NASDevice)
            {
                return (device as NASDevice).ContextMenu(target);
            }
            else if (device is DropboxDevice)
            {
                return (device as DropboxDevice).ContextMenu(target);
            }
            else if (device is BaiduDevice)
            {
                return (device as BaiduDevice).ContextMenu(target);
            }
            else if (device is LocalSourceDevice)
            {
                return (device as LocalSourceDevice).ContextMenu(target);
            }
            else if (device is CloudSourceDevice)
            {
                return (device as CloudSourceDevice).ContextMenu(target);
            }
            else if (device is BaiduSourceDevice)
            {
                return (device as BaiduSourceDevice).ContextMenu(target);
            }

            return null;
        }

        /// <summary>
        /// Builds a new object through the class's copy constructor, so the result keeps the
        /// concrete class. Classes not listed give null.
        /// </summary>
        public static WdDrive CloneWithSelectedPartition(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return new DASDevice(device as DASDevice);
            }
            else if (device is NASDevice)
            {
                return new NASDevice(device as NASDevice);
            }
            else if (device is DropboxDevice)
            {
                return new DropboxDevice(device as DropboxDevice);
            }
            else if (device is BaiduDevice)
            {
                return new BaiduDevice(device as BaiduDevice);
            }
            else if (device is LocalSourceDevice)
            {
                return new LocalSourceDevice(device as LocalSourceDevice);
            }
            else if (device is CloudSourceDevice)
            {
                return new CloudSourceDevice(device as CloudSourceDevice);
            }
            else if (device is BaiduSourceDevice)
            {
                return new BaiduSourceDevice(device as BaiduSourceDevice);
            }

            return null;
        }

        /// <summary>
        /// Only the four cloud-backed classes are excluded. Every other class, and a null device,
        /// allow continuous backup.
        /// </summary>
        public static bool AllowContinuousBackup(this WdDrive device)
        {
            return ((device is DropboxDevice) || (device is BaiduDevice) || (device is CloudSourceDevice) || (device is BaiduSourceDevice)) ? false : true;
        }

        /// <summary>
        /// Only DAS and NAS drives can be eligible, and the rest return false.
        /// </summary>
        public static bool EligibleForFreeUpgrade(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).EligibleForFreeUpgrade;
            }
            else if (device is NASDevice)
            {
                return (device as NASDevice).EligibleForFreeUpgrade;
            }

            return false;
        }

        /// <summary>
        /// Only DAS and NAS drives carry a count, and other classes report 0.
        /// </summary>
        public static int RemainingLicenses(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).RemainingLicenses;
            }

            else if (device is NASDevice)
            {
                return (device as NASDevice).RemainingLicenses;
            }

            return 0;
        }

        
        /// <summary>
        /// Asks the backup service rather than the drive. A null or empty PID, model number or
        /// serial number is passed as an empty string.
        /// </summary>
        public static int GetRemainingLicenses(this WdDrive device)
        {
            int RemainingLicenses = 0;
            // The backup manager is created anew on every call and is never cached.
            WDBackupService.WDBackupManager backupManager = new WDBackupService.WDBackupManager();

            string licenseString;
            int errorCode;

            backupManager.GetRemainingLicenses((String.IsNullOrEmpty(device.PID)) ? string.Empty : device.PID,
                    (String.IsNullOrEmpty(device.ModelNumber)) ? string.Empty : device.ModelNumber,
                    (String.IsNullOrEmpty(device.SerialNumber)) ? string.Empty : device.SerialNumber,
                    out licenseString,
                    out errorCode);

            // The answer is used only with code 104 and a non-empty string. Any other outcome
            // leaves the result at 0.
            if (errorCode == 104 && !string.IsNullOrEmpty(licenseString))
            {
                // Convert.ToInt16 throws FormatException on non-numeric text and OverflowException
                // outside the Int16 range, and either exception reaches the caller.
                RemainingLicenses = Convert.ToInt16(licenseString);
                // Two negative answers are mapped: -1 becomes 3 and -2 becomes 0. Any other value,
                // including other negatives, is returned as parsed. For example, "2" gives 2 and
                // "-1" gives 3.
                switch (RemainingLicenses)
                {
                    case -1:
                        RemainingLicenses = 3;
                        break;
                    case -2:
                        RemainingLicenses = 0;
                        break;
                }
            }

            return RemainingLicenses;
        }

        /// <summary>
        /// Covers all seven classes, and any other class cannot tally.
        /// </summary>
        public static bool CanTally(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return (device as DASDevice).CanTally;
            }
            else if (device is NASDevice)
            {
                return (device as NASDevice).CanTally;
            }
            else if (device is DropboxDevice)
            {
                return (device as DropboxDevice).CanTally;
            }
            else if (device is BaiduDevice)
            {
                return (device as BaiduDevice).CanTally;
            }
            else if (device is LocalSourceDevice)
            {
                return (device as LocalSourceDevice).CanTally;
            }
            else if (device is CloudSourceDevice)
            {
                return (device as CloudSourceDevice).CanTally;
            }
            else if (device is BaiduSourceDevice)
            {
                return (device as BaiduSourceDevice).CanTally;
            }

            return false;
        }

        /// <summary>
        /// DAS, NAS, local source and unlisted classes report this computer's name. The cloud
        /// classes report the machine name they store.
        /// </summary>
        public static string MachineName(this WdDrive device)
        {
            if (device is DASDevice)
            {
                return Environment.MachineName;
            }
            else if (device is NASDevice)
            {
                return Environment.MachineName;
            }
            else if (device is DropboxDevice)
            {
                return (device as DropboxDevice).MachineName;
            }
            else if (device is BaiduDevice)
            {
                return (device as BaiduDevice).MachineName;
            }
            else if (device is LocalSourceDevice)
            {
                return Environment.MachineName;
            }
            else if (device is CloudSourceDevice)
            {
                return (device as CloudSourceDevice).MachineName;
            }
            else if (device is BaiduSourceDevice)
            {
                return (device as BaiduSourceDevice).MachineName;
            }

            return Environment.MachineName;
        }

        /// <summary>
        /// BaiduSourceDevice is tested before CloudSourceDevice and gives 1, and CloudSourceDevice
        /// gives 2. Every other class, and null, give 0.
        /// </summary>
        public static int GetViewIndex(this WdDrive device)
        {
            int tabIndex = 0;

            if (device is BaiduSourceDevice)
                tabIndex = 1;
            else if (device is CloudSourceDevice)
                tabIndex = 2;

            return tabIndex;
        }
    }
}
