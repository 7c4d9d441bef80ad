using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    /// <summary>
    /// A transport stream. Read returns 0 at the end; Write(IStream, ...) copies a whole stream in.
    /// </summary>
    public interface IStream : IDisposable
    {
        int Read(byte[] array, int count);

        Task<int> ReadAsync(byte[] buffer, int count);

        Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken);

        void Write(IStream inputStream, CancellationToken token);

        void Write(IStream inputStream, int bufferSize, CancellationToken token);

        void Write(byte[] array, int count);

        Task WriteAsync(byte[] buffer, int count);

        Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken);
    }
}
