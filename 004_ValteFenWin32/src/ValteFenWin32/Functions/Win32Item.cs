using System;
using System.IO;
using System.Security.AccessControl;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// State shared by local files and folders: attributes, times and access control are read from
    /// and written to the file system at FullName on each call.
    /// </summary>
    public abstract class Win32Item : BaseItem
    {
        private ulong _size;

        /// <summary>
        /// Windows keeps a security descriptor per item; other platforms have none to copy, so
        /// the value is null there and setting it does nothing.
        /// </summary>
        public override byte[] AccessControl
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
                FileSystemSecurity security = (this is IFolder) ? (FileSystemSecurity)System.IO.Directory.GetAccessControl(FullName) : System.IO.File.GetAccessControl(FullName);
                return security.GetSecurityDescriptorBinaryForm();
            }
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || value == null) return;
                if (this is IFolder)
                {
                    var security = new DirectorySecurity();
                    security.SetSecurityDescriptorBinaryForm(value);
                    System.IO.Directory.SetAccessControl(FullName, security);
                }
                else
                {
                    var security = new FileSecurity();
                    security.SetSecurityDescriptorBinaryForm(value);
                    System.IO.File.SetAccessControl(FullName, security);
                }
            }
        }

        public override ItemAttributes Attributes
        {
            get { return (ItemAttributes)(uint)System.IO.File.GetAttributes(FullName); }
            set { System.IO.File.SetAttributes(FullName, (FileAttributes)(uint)value); }
        }

        public override DateTime CreationTimeUTC
        {
            get { return System.IO.File.GetCreationTimeUtc(FullName); }
            set
            {
                if (this is IFolder) System.IO.Directory.SetCreationTimeUtc(FullName, value);
                else System.IO.File.SetCreationTimeUtc(FullName, value);
            }
        }

        public override DateTime LastAccessTimeUTC
        {
            get { return System.IO.File.GetLastAccessTimeUtc(FullName); }
            set
            {
                if (this is IFolder) System.IO.Directory.SetLastAccessTimeUtc(FullName, value);
                else System.IO.File.SetLastAccessTimeUtc(FullName, value);
            }
        }

        public override DateTime LastWriteTimeUTC
        {
            get { return System.IO.File.GetLastWriteTimeUtc(FullName); }
            set
            {
                if (this is IFolder) System.IO.Directory.SetLastWriteTimeUtc(FullName, value);
                else System.IO.File.SetLastWriteTimeUtc(FullName, value);
            }
        }

        /// <summary>
        /// A file reports its length on disk; a folder, or a file that is gone, reports the size
        /// it was listed with.
        /// </summary>
        public override ulong Size
        {
            get
            {
                if (!(this is IFolder) && System.IO.File.Exists(FullName)) return (ulong)new FileInfo(FullName).Length;
                return _size;
            }
            set { _size = value; }
        }

        public override bool IsBlacklisted
        {
            get { return (Session.Blacklist != null) && Session.Blacklist.IsBlacklisted(FullName, Attributes); }
        }

        /// <summary>
        /// Paths the callers build with backslashes name the same items on a system whose
        /// separator is the slash.
        /// </summary>
        internal static string Normalize(string path)
        {
            return (System.IO.Path.DirectorySeparatorChar == '/') ? path.Replace('\\', '/') : path;
        }
    }
}
