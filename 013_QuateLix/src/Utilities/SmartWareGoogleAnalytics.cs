using System;
using System.Linq;
using System.Reflection;
using WDGoogleAnalytics;
using System.Windows;
using QuateLix.Backup;

namespace QuateLix.Utilities
{
    class SmartWareGoogleAnalytics
    {

        #region Singleton

        static SmartWareGoogleAnalytics instance;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public static SmartWareGoogleAnalytics Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SmartWareGoogleAnalytics();
                }
                return instance;
            }
        }

        /// <summary>
        /// Events are tagged with the machine name and with the executing assembly's name and
        /// version.
        /// </summary>
        public SmartWareGoogleAnalytics()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            AssemblyName = asm.GetName();
            string version = AssemblyName.Version.ToString();

            GoogleAnalytics = new GoogleAnalytics(Environment.MachineName, "UA-00000000-0", AssemblyName.Name, version);
        }

        #endregion

        /// <summary>
        /// Sends an event to google analytics with information about the type of item that is being backed up.
        /// </summary>
        public void SendBackupTypeEvent(bool isFileFolder)
        {
            string action = isFileFolder ? "File/Folder" : "Category";
            GoogleAnalytics.SendInfo("Backup Type", action, null, true);
        }

        /// <summary>
        /// Sends an event to google analytics with information about the backup frequency.
        /// </summary>
        public void SendBackupFrequencyEvent(Schedule schedule)
        {
            // Reports Continuous with no label when the schedule is null or not scheduled. Flags
            // are tested hourly, daily, weekly, then monthly, and the first match wins. A
            // scheduled plan with none of them set sends a null label.
            string action = "Continuous";
            string label = null;

            if (schedule != null && schedule.Scheduled == true)
            {
                action = "Scheduled";
                if (schedule.IsHourly)
                {
                    label = "Hourly";
                }
                else if (schedule.IsDaily)
                {
                    label = "Daily";
                }
                else if (schedule.IsWeekly)
                {
                    label = "Weekly";
                }
                else if (schedule.IsMonthly)
                {
                    label = "Monthly";
                }
            }

            GoogleAnalytics.SendInfo("Backup Frequency", action, label, true);
        }

        public void SendBackupDestinationEvent(WDDM.WdDrive destination)
        {
            // The action is the enum name of the drive type.
            string action = destination.DriveType.ToString();
            GoogleAnalytics.SendInfo("Backup Target", action, null, true);
        }

        /// <summary>
        /// Sends an event to google analytics with information as to device type that is being backed up.
        /// </summary>
        public void SendBackupSourceEvent(WDDM.WdDrive source)
        {
            // The source may be a composite object
            QuateLix.Controls.DiskGaugeStack search = App.EcoSystem.FirstOrDefault(s => s.Drive.MountPointLabel == source.MountPointLabel);

            // If not found, the source is a raw drive
            WDDM.WdDrive drive = (null == search) ? source : search.Drive;

            string action = drive.DriveType.ToString();
            // Type names carrying this prefix are reported without it. Example: "zzzz_Foo" becomes
            // "Foo".
            if(action.StartsWith("zzzz_"))
            {
                action = action.Substring("zzzz_".Length);
            }

            GoogleAnalytics.SendInfo("Backup Source", action, null, true);
        }

        /// <summary>
        /// Sends an event to google analytics with information as to app version.
        /// </summary>
        public void SendAppVersionEvent()
        {
            GoogleAnalytics.AppVersion(AssemblyName.Name, AssemblyName.Version);
        }

        /// <summary>
        /// Sends an event to google analytics with information as to operating system version.
        /// </summary>
        public void SendOperatingSystemEvent()
        {
            GoogleAnalytics.OperatingSystem();
        }

        protected GoogleAnalytics GoogleAnalytics
        {
            get;
            set;
        }

        protected AssemblyName AssemblyName
        {
            get;
            set;
        }
    }
}
