// Stand-in for the drive manager COM server (WDDriveManager.DriveManager, CLSID
// 2E3EA04A-5ECA-47C0-9CD1-AEFDF7BEFC20) and its NAS objects (NASDrive, the INASDrives
// collection). The server finds the drives and NAS devices on the machine and its network; this
// one lists the drives attached to the machine, read anew from the machine's volume list
// (System.IO.DriveInfo) each time Drives or NASDrives is asked. How a drive is chosen:
// WDDM.MachineVolumes takes the removable and network volumes, on Windows those on a disk whose
// interface is USB (WMI), and on Linux every volume mounted under /media, /mnt or /run/media; the
// other fixed volumes are the computer's own.
// - A network volume stands for its server, listed once by NASDrives and named by its host (from
//   the mapped share on Windows, from /proc/mounts on Linux); its shares are asked of the server.
// - Any other attached volume is a drive listed by Drives, with that volume as its one partition
//   and the volume's size and free space. A removable volume, on Windows one on a disk whose
//   interface is USB, or on Linux one whose block device udev found on a USB bus, is on USB,
//   which makes it a Pro drive; any other is removable on a bus the stand-in does not know
//   (OtherRemovable). It is a generic
//   device of no known product (type External, PID 0000, model External, firmware 1000) whose
//   settings, label and 256-bit security the device keeps in memory (WDDriveManager.ApolloDrive).
// A device stays the same object while its volume is mounted, so what it keeps lasts between
// listings; an ejected drive stays off the list until its volume goes and comes back. It is
// created with new, in the caller's process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using VolumeInfo = MIVIRIO.VolumeInfo;
using QuateLix.Utilities;
using WDDM;

namespace WDDriveManager
{
    public class DriveManager
    {
        /// <summary>The devices of the volumes mounted at the last listing, by volume or server.</summary>
        private readonly Dictionary<string, ApolloDrive> _devices = new Dictionary<string, ApolloDrive>();

        /// <summary>The attached drives that are not NAS and have not been ejected.</summary>
        public IApolloDrives Drives
        {
            get { return new ApolloDrives(Devices().FindAll(x => !(x is NASDrive)).ConvertAll(x => (IApolloDrive)x)); }
        }

        /// <summary>The servers of the network drives.</summary>
        public INASDrives NASDrives
        {
            get { return new NASDriveCollection(Devices().FindAll(x => x is NASDrive).ConvertAll(x => (INASDrive)x)); }
        }

        /// <summary>
        /// The devices of the attached volumes now, not ejected. A volume seen before keeps its
        /// device, with its size and free space read again; the devices of volumes gone are dropped.
        /// </summary>
        private List<ApolloDrive> Devices()
        {
            lock (_devices)
            {
                Dictionary<string, ApolloDrive> found = new Dictionary<string, ApolloDrive>();
                foreach (DriveInfo volume in MachineVolumes.AttachedDrives())
                {
                    try
                    {
                        ApolloDrive device;
                        if (volume.DriveType == DriveType.Network)
                        {
                            string server = Server(volume);
                            if (String.IsNullOrEmpty(server) || found.ContainsKey(server))
                                continue;
                            if (!_devices.TryGetValue(server, out device))
                                device = new NASDrive(DriveRadioButtonTypes.External, server, server, server) { IsAttached = true };
                            found[server] = device;
                        }
                        else
                        {
                            string root = VolumeInfo.RootFromPath(volume.Name);
                            if (!_devices.TryGetValue(root, out device))
                                device = NewDrive(volume, root);
                            device.Capacity = volume.TotalSize;
                            device.FreeSpace = volume.AvailableFreeSpace;
                            found[root] = device;
                        }
                    }
                    catch (Exception)
                    {
                        // A volume that goes while it is read is left out.
                    }
                }
                _devices.Clear();
                foreach (KeyValuePair<string, ApolloDrive> pair in found)
                    _devices.Add(pair.Key, pair.Value);
                return new List<ApolloDrive>(found.Values).FindAll(x => x.IsAttached);
            }
        }

        /// <summary>The device of an attached volume, named by its label (or its name when it has none).</summary>
        private static ApolloDrive NewDrive(DriveInfo volume, string root)
        {
            string label = volume.VolumeLabel;
            ApolloDrive device = new ApolloDrive(DriveRadioButtonTypes.External, String.IsNullOrEmpty(label) ? volume.Name : label, root);
            device.BusType = volume.DriveType == DriveType.Removable || IsOnUsb(volume) ? WdDrive.enumBusType.USB : WdDrive.enumBusType.OtherRemovable;
            device.PID = "0000";
            device.ModelNumber = "External";
            device.FirmwareVersion = "1000";
            device.SupportsDriveSettings = true;
            device.IsLabelSupported = true;
            device.PasswordLength = 32;
            device.VolumeGUIDs.Add(root);
            device.DriveLetters = VolumeInfo.IsWindows ? volume.Name.Substring(0, 1) : String.Empty;
            device.IsAttached = true;
            return device;
        }

        /// <summary>
        /// The host a network volume is mounted from: "\\NAS1\Public" (Windows), "//NAS1/Public"
        /// (cifs), "NAS1:/export" (nfs) and "user@NAS1:/dir" all give "NAS1".
        /// </summary>
        private static string Server(DriveInfo volume)
        {
            string source = VolumeInfo.IsWindows ? NetworkAPI.GetConnectionPath(volume.Name.TrimEnd('\\')) : MountSource(volume);
            string host = source.TrimStart('\\', '/').Split('\\', '/', ':')[0];
            return host.Substring(host.IndexOf('@') + 1);
        }

        /// <summary>What a volume is mounted from on Linux (/proc/mounts): "/dev/sdb1", "//NAS1/Public".</summary>
        private static string MountSource(DriveInfo volume)
        {
            string source = String.Empty;
            // The last mount on the folder is the one in use; a space is written as \040.
            foreach (string line in File.ReadAllLines("/proc/mounts"))
            {
                string[] fields = line.Split(' ');
                if (fields.Length > 1 && fields[1].Replace("\\040", " ") == volume.RootDirectory.FullName)
                    source = fields[0];
            }
            return source;
        }

        /// <summary>
        /// Whether the volume's disk is on USB: on Windows its interface (WMI), on Linux the bus udev
        /// found its block device on.
        /// </summary>
        private static bool IsOnUsb(DriveInfo volume)
        {
            if (VolumeInfo.IsWindows)
                return MachineVolumes.UsbVolumes().Contains(volume.Name);
            string device = "/sys/class/block/" + Path.GetFileName(MountSource(volume)) + "/dev";
            string udev = File.Exists(device) ? "/run/udev/data/b" + File.ReadAllText(device).Trim() : String.Empty;
            return File.Exists(udev) && Array.IndexOf(File.ReadAllLines(udev), "E:ID_BUS=usb") >= 0;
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
