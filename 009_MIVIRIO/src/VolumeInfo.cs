namespace MIVIRIO
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Maps paths between drive-letter form ("C:\Users\a\") and volume form
    /// ("\\?\Volume{GUID}\Users\a\"), the form the engine stores, and tells a volume's root, drive
    /// letter, label and file system.
    /// Linux has no volume names: there a path is its own volume form and drive-letter form, and
    /// the volume of a path is the mount point that holds it ("/" for "/tmp/x"). Only Windows
    /// reaches kernel32.
    /// </summary>
    public static class VolumeInfo
    {
        private const string VolumePrefix = @"\\?\";

        public static bool IsWindows {
            get { return '\\' == System.IO.Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// The volume holding path: "\\?\Volume{GUID}\" on Windows, the mount point on Linux.
        /// </summary>
        public static string RootFromPath(string path) {
            if (!IsWindows) {
                return MountPoint(path);
            }
            if (IsVolumePath(path)) {
                return path.Substring(0, path.IndexOf('\\', VolumePrefix.Length) + 1);
            }
            string mountPoint = VolumePathName(path);
            return (null == mountPoint) ? null : VolumeName(mountPoint);
        }

        /// <summary>
        /// "C:\Users\a\" as "\\?\Volume{GUID}\Users\a\". A path already in volume form, a
        /// network path, or one whose volume is not known, is returned as it is.
        /// </summary>
        public static string PathAsVolume(string path) {
            if (!IsWindows || string.IsNullOrEmpty(path) || path.StartsWith(@"\\")) {
                return path;
            }
            string mountPoint = VolumePathName(path);
            string volume = (null == mountPoint) ? null : VolumeName(mountPoint);
            return (null == volume) ? path : volume + path.Substring(Math.Min(mountPoint.Length, path.Length));
        }

        /// <summary>
        /// "\\?\Volume{GUID}\Users\a\" as "C:\Users\a\"; other paths, and volumes with no drive
        /// letter, are returned as they are.
        /// </summary>
        public static string PathAsDriveLetter(string path) {
            if (!IsWindows || !IsVolumePath(path)) {
                return path;
            }
            string volume = RootFromPath(path);
            string letter = VolumeDriveLetter(volume);
            return string.IsNullOrEmpty(letter) ? path : letter + path.Substring(volume.Length);
        }

        /// <summary>
        /// The first drive letter (or mount folder) of a volume, e.g. "C:\"; empty when it has none.
        /// </summary>
        public static string VolumeDriveLetter(string volume) {
            if (!IsWindows) {
                return RootFromPath(volume);
            }
            char[] names = new char[1024];
            uint length;
            if (!GetVolumePathNamesForVolumeNameW(RootFromPath(volume), names, (uint)names.Length, out length)) {
                return string.Empty;
            }
            return new string(names).Split('\0')[0];
        }

        public static string VolumeLabel(string path) {
            if (!IsWindows) {
                return new System.IO.DriveInfo(RootFromPath(path)).VolumeLabel;
            }
            StringBuilder label = new StringBuilder(261);
            StringBuilder fileSystem = new StringBuilder(261);
            uint serial, maxLength, flags;
            if (!GetVolumeInformation(RootFromPath(path), label, label.Capacity, out serial, out maxLength, out flags, fileSystem, fileSystem.Capacity)) {
                return string.Empty;
            }
            return label.ToString();
        }

        /// <summary>
        /// False for the FAT file systems, which cannot hold the files a backup writes (no file
        /// over 4 GB); true for the others.
        /// </summary>
        public static bool IsSupportedFileSystem(string path) {
            string fileSystem;
            if (!IsWindows) {
                fileSystem = new System.IO.DriveInfo(RootFromPath(path)).DriveFormat;
            }
            else {
                StringBuilder label = new StringBuilder(261);
                StringBuilder name = new StringBuilder(261);
                uint serial, maxLength, flags;
                if (!GetVolumeInformation(RootFromPath(path), label, label.Capacity, out serial, out maxLength, out flags, name, name.Capacity)) {
                    return false;
                }
                fileSystem = name.ToString();
            }
            string[] fat = { "FAT", "FAT12", "FAT16", "FAT32", "vfat", "msdos" };
            return !fat.Contains(fileSystem, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A volume name as a folder name: the "\\?\" prefix is dropped and every character a
        /// folder name cannot hold becomes '_' ("\\?\Volume{GUID}\" gives "Volume{GUID}_",
        /// "C:\" gives "C__", "/" gives "_").
        /// </summary>
        public static string NormalizeVolume(string volume) {
            string name = volume.StartsWith(VolumePrefix) ? volume.Substring(VolumePrefix.Length) : volume;
            StringBuilder builder = new StringBuilder(name);
            foreach (char c in @"\/:*?""<>|") {
                builder.Replace(c, '_');
            }
            return builder.ToString();
        }

        private static bool IsVolumePath(string path) {
            return null != path && path.StartsWith(VolumePrefix + "Volume", StringComparison.OrdinalIgnoreCase) && 0 < path.IndexOf('\\', VolumePrefix.Length);
        }

        /// <summary>
        /// The longest mount point that path starts with, ending in '/'.
        /// </summary>
        private static string MountPoint(string path) {
            string root = "/";
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives()) {
                string mount = drive.RootDirectory.FullName.TrimEnd('/') + "/";
                if (mount.Length > root.Length && (path.TrimEnd('/') + "/").StartsWith(mount)) {
                    root = mount;
                }
            }
            return root;
        }

        private static string VolumePathName(string path) {
            StringBuilder mountPoint = new StringBuilder(32768);
            return GetVolumePathName(path, mountPoint, (uint)mountPoint.Capacity) ? mountPoint.ToString() : null;
        }

        private static string VolumeName(string mountPoint) {
            StringBuilder volume = new StringBuilder(50);
            return GetVolumeNameForVolumeMountPoint(mountPoint, volume, (uint)volume.Capacity) ? volume.ToString() : null;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string lpszFileName, StringBuilder lpszVolumePathName, uint cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, uint cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, char[] lpszVolumePathNames, uint cchBufferLength, out uint lpcchReturnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);
    }
}
