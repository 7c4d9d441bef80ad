/*
 * Reads a file's bytes from a volume snapshot rather than from the live volume. OpenRead finds the
 * Win32VssFolder, asks it for a COM stream for the file's full name, and wraps that first in
 * SnapshotStream and then in Win32FileStream. SnapshotStream reads forward only: it cannot seek,
 * report a position or write. Disposing it releases the COM stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A file read through the volume snapshot of the Win32VssFolder it was opened from; the
    /// snapshot is held by the folder built on the session (the root of this file's folders).
    /// </summary>
    public class Win32VssFile : Win32File
    {
        public Win32VssFile(string name, IFolder parent)
            : base(name, parent)
        {
        }

        public override ValteFen.Functions.IStream OpenRead()
        {
            // The root folder is tried first, and Parent only when Root is null; the "as" cast
            // gives null when the chosen folder is not a Win32VssFolder.
            var folder = (Root ?? Parent) as Win32VssFolder;
            return new Win32FileStream(new SnapshotStream(folder.OpenFileStream(FullName)));
        }

        /// <summary>
        /// Reads the COM stream the snapshot hands out for a file.
        /// </summary>
        class SnapshotStream : Stream
        {
            private System.Runtime.InteropServices.ComTypes.IStream _stream;

            internal SnapshotStream(System.Runtime.InteropServices.ComTypes.IStream stream)
            {
                _stream = stream;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }

            public override long Length
            {
                get
                {
                    STATSTG stat;
                    // With the no-name flag, Stat fills in only the size and allocates no name
                    // string for the caller to free.
                    _stream.Stat(out stat, 1); // STATFLAG_NONAME
                    return stat.cbSize;
                }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override unsafe int Read(byte[] buffer, int offset, int count)
            {
                // The COM Read fills its array from index zero, so for a nonzero offset the bytes
                // land in a temporary array of count bytes and are then copied into buffer at
                // offset.
                var chunk = (offset == 0) ? buffer : new byte[count];
                int read = 0;
                // The number of bytes read is written through the pointer into read; a result of
                // zero tells the caller the stream is at its end.
                _stream.Read(chunk, count, (IntPtr)(&read));
                if (chunk != buffer) Array.Copy(chunk, 0, buffer, offset, read);
                return read;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                // Releasing lets go of the COM stream right away instead of at garbage collection,
                // and clearing _stream makes a second Dispose do nothing more.
                if (_stream != null && System.Runtime.InteropServices.Marshal.IsComObject(_stream))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(_stream);
                }
                _stream = null;
                base.Dispose(disposing);
            }
        }
    }
}
