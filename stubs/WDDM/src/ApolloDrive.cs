// Stand-in for the drive manager's device objects (WDDriveManager.IApolloDrive, IApolloDrives and
// the ApolloDrive coclass): one attached drive as the drive manager service sees it. The service
// talks to the device's firmware; here the device is its state in memory. The drive manager
// (WDDriveManager.DriveManager) makes a device for an attached volume and fills in what it reports.
using System;
using System.Collections;
using System.Collections.Generic;
using WDDM;

namespace WDDriveManager
{
    public interface IApolloDrive
    {
        string FriendlyName { get; }
        string SerialNumber { get; }
        bool IsLocked { get; }
        bool IsLockedOut { get; }
    }

    public interface IApolloDrives : IEnumerable
    {
        int Count { get; }
    }

    /// <summary>The drives a drive manager lists.</summary>
    public class ApolloDrives : IApolloDrives
    {
        private readonly List<IApolloDrive> _drives;

        public ApolloDrives(IEnumerable<IApolloDrive> drives)
        {
            _drives = new List<IApolloDrive>(drives);
        }

        public int Count
        {
            get { return _drives.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _drives.GetEnumerator();
        }
    }

    public class ApolloDrive : IApolloDrive
    {
        /// <summary>Wrong passwords a drive takes before it refuses every unlock until erased.</summary>
        public const int MaxUnlockAttempts = 5;

        public ApolloDrive(DriveRadioButtonTypes driveType, string friendlyName, string serialNumber)
        {
            DriveType = driveType;
            FriendlyName = friendlyName;
            SerialNumber = serialNumber;
            DeviceUniqueId = serialNumber;
            VolumeGUIDs = new List<string>();
            DriveLetters = String.Empty;
        }

        // What the device reports about itself.
        public DriveRadioButtonTypes DriveType { get; set; }
        public string FriendlyName { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceUniqueId { get; set; }
        public string PID { get; set; }
        public string ModelNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string Description { get; set; }
        public WdDrive.enumBusType BusType { get; set; }
        public bool IsNAS { get; set; }
        public string IPAddress { get; set; }
        public string DeviceWebPage { get; set; }
        public string SetupURL { get; set; }
        /// <summary>The device's alerts as an RSS document, or null.</summary>
        public string Alerts { get; set; }
        /// <summary>The port of a NAS device's REST interface.</summary>
        public int RestPort { get; set; }
        /// <summary>True when a NAS device has the share the program backs up to.</summary>
        public bool HasSmartWareShare { get; set; }
        public long Capacity { get; set; }
        public long FreeSpace { get; set; }
        public List<string> VolumeGUIDs { get; set; }
        /// <summary>The letters of the drive's mounted volumes, for example "EF".</summary>
        public string DriveLetters { get; set; }
        public bool SupportsDriveSettings { get; set; }
        /// <summary>Key length of the drive's hardware encryption: 32 for 256-bit, 0 without security.</summary>
        public int PasswordLength { get; set; }
        public bool IsSecurityMismatched { get; set; }
        public bool IsLabelSupported { get; set; }
        public bool HasMediaErrors { get; set; }
        public bool DisableCDROM { get; set; }
        /// <summary>True until the drive is ejected; a drive manager lists only attached drives.</summary>
        public bool IsAttached { get; set; }

        // What the device keeps and changes on request.
        public string Password { get; set; }
        public string PasswordHint { get; set; }
        public int FailedUnlocks { get; set; }
        public bool Locked { get; set; }
        public string Label { get; set; }
        public bool IsInvertedLabel { get; set; }
        public uint StandByTimer { get; set; }
        public SelfTestCodes RunningTest { get; set; }
        /// <summary>Set to stop the running self test.</summary>
        internal volatile bool CancelTest;

        public bool IsLocked
        {
            get { return Password != null && Locked; }
        }

        public bool IsLockedOut
        {
            get { return FailedUnlocks >= MaxUnlockAttempts; }
        }
    }
}
