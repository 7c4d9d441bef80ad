// Stand-in part of the VSS.NET COM server WDLockedFiles.BackupFiles: the COM IStream it returns for a
// file, here over the live file (see BackupFiles.cs).
using System;
using System.IO;
using Marshal = System.Runtime.InteropServices.Marshal;
using System.Runtime.InteropServices.ComTypes;

namespace WDLockedFiles
{
    /// <summary>
    /// Wraps an already opened FileStream as a read-only COM IStream: Read and Seek go straight to
    /// the file and write their counts through the optional out pointers, writing and resizing
    /// throw, and Stat is filled from the file's current metadata.
    /// </summary>
    class FileIStream : IStream
    {
        private readonly FileStream _file;

        internal FileIStream(FileStream file)
        {
            _file = file;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = _file.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new UnauthorizedAccessException();
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = _file.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
        }

        public void SetSize(long libNewSize)
        {
            throw new UnauthorizedAccessException();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            var info = new FileInfo(_file.Name);
            pstatstg = new STATSTG
            {
                pwcsName = info.Name,
                type = 2, // STGTY_STREAM
                cbSize = _file.Length,
                mtime = FileTime(info.LastWriteTimeUtc),
                ctime = FileTime(info.CreationTimeUtc),
                atime = FileTime(info.LastAccessTimeUtc)
            };
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        private static FILETIME FileTime(DateTime utc)
        {
            long value = utc.ToFileTimeUtc();
            return new FILETIME { dwLowDateTime = (int)value, dwHighDateTime = (int)(value >> 32) };
        }
    }
}
