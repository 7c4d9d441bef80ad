/*
 * Reports the total and free bytes of the storage that holds one folder, fixed when the object is
 * built, and queries afresh on every property read. Both capacity properties go through
 * GetCapacity, which calls GetDiskFreeSpaceEx on Windows NT and turns a failure into a thrown
 * exception, and elsewhere asks DriveInfo about the folder's drive.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The capacity of the disk or share a local session's folder is on, read on each call.
    /// </summary>
    public class Win32StorageInfo : IStorageInfo
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        public Win32StorageInfo(string folderName)
        {
            FolderName = folderName;
        }

        public ulong TotalCapacity
        {
            get
            {
                ulong free, total;
                // Each read makes its own query, so reading TotalCapacity and then FreeCapacity
                // makes two calls whose results can come from different moments.
                GetCapacity(out free, out total);
                return total;
            }
        }

        public ulong FreeCapacity
        {
            get
            {
                ulong free, total;
                GetCapacity(out free, out total);
                return free;
            }
        }

        public string MachineName
        {
            get { return Environment.MachineName; }
        }

        public string FolderName { get; private set; }

        /// <summary>
        /// Windows answers for any folder, shares included; elsewhere the mount that holds the
        /// folder answers.
        /// </summary>
        private void GetCapacity(out ulong free, out ulong total)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ulong totalFree;
                // The free figure is the space open to the calling user, which quotas can make
                // smaller than totalFree; totalFree itself is not passed on.
                if (!GetDiskFreeSpaceEx(FolderName, out free, out total, out totalFree))
                {
                    // The last Win32 error becomes an HRESULT and is thrown, so a missing or
                    // unreachable folder gives an exception, not a zero.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            else
            {
                var drive = new DriveInfo(FolderName);
                free = (ulong)drive.AvailableFreeSpace;
                total = (ulong)drive.TotalSize;
            }
        }
    }
}
