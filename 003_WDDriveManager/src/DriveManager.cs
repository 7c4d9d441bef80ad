// Stand-in for the drive manager COM server (WDDriveManager.DriveManager, CLSID
// 2E3EA04A-5ECA-47C0-9CD1-AEFDF7BEFC20) and its NAS objects (NASDrive, the INASDrives
// collection). The server finds the drives and NAS devices on the machine and its network; this
// one lists the devices attached to it, which are none until Attach is called. It is created
// with new, in the caller's process.
using System.Collections;
using System.Collections.Generic;
using WDDM;

namespace WDDriveManager
{
    public class DriveManager
    {
        private readonly List<ApolloDrive> _devices = new List<ApolloDrive>();

        /// <summary>Attaches a device: a NASDrive is listed by NASDrives, any other drive by Drives.</summary>
        public void Attach(ApolloDrive device)
        {
            lock (_devices)
            {
                device.IsAttached = true;
                if (!_devices.Contains(device))
                    _devices.Add(device);
            }
        }

        /// <summary>The attached drives that are not NAS and have not been ejected.</summary>
        public IApolloDrives Drives
        {
            get
            {
                lock (_devices)
                    return new ApolloDrives(_devices.FindAll(x => x.IsAttached && !(x is NASDrive)).ConvertAll(x => (IApolloDrive)x));
            }
        }

        /// <summary>The attached NAS devices.</summary>
        public INASDrives NASDrives
        {
            get
            {
                lock (_devices)
                    return new NASDriveCollection(_devices.FindAll(x => x.IsAttached && x is NASDrive).ConvertAll(x => (INASDrive)x));
            }
        }
    }

    /// <summary>A NAS device on the network, known by its name, unique device name and address.</summary>
    public class NASDrive : ApolloDrive, INASDrive
    {
        public NASDrive(DriveRadioButtonTypes driveType, string friendlyName, string uniqueDeviceName, string ipAddress)
            : base(driveType, friendlyName, uniqueDeviceName)
        {
            IsNAS = true;
            BusType = WdDrive.enumBusType.LAN;
            IPAddress = ipAddress;
        }

        public string UniqueDeviceName
        {
            get { return DeviceUniqueId; }
        }
    }

    internal class NASDriveCollection : INASDrives
    {
        private readonly List<INASDrive> _drives;

        public NASDriveCollection(List<INASDrive> drives)
        {
            _drives = drives;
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
}
