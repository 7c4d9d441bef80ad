/*
 * Adapts a .NET Stream to the transport stream interface by forwarding reads, writes and flushes.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A transport stream over a file; it owns the file and closes it on Dispose.
    /// </summary>
    public class Win32FileStream : BaseFileStream
    {
        private readonly Stream _stream;

        public Win32FileStream(Stream stream)
        {
            _stream = stream;
        }

        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            // Reads and writes always start at offset 0 of the buffer.
            return _stream.ReadAsync(buffer, 0, count, cancellationToken);
        }

        public override Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return _stream.WriteAsync(buffer, 0, count, cancellationToken);
        }

        public override void Write(byte[] array, int count)
        {
            _stream.Write(array, 0, count);
        }

        protected override void FinishWrite()
        {
            // Flushing at the end of a write pushes buffered bytes to the file before it is
            // closed.
            _stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose skips the inner stream, which has already been closed.
            if (!Disposed)
            {
                _stream.Dispose();
            }
            Disposed = true;
        }
    }
}
