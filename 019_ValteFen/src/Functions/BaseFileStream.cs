/*
 * Abstract IStream base that wraps two abstract async primitives with synchronous and token-free
 * overloads and adds a double-buffered copy from another IStream. The copy calls WriteAsync for
 * each chunk and FinishWrite once after the last write completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    public abstract class BaseFileStream : IStream
    {
        /// <summary>
        /// Default chunk size: 4 * 1024 * 1024 = 4,194,304 bytes, used by Write(IStream,
        /// CancellationToken).
        /// </summary>
        public virtual int CopyBufferSize
        {
            get
            {
                return 4 * 1024 * 1024;
            }
        }

        protected bool Disposed
        {
            get;
            set;
        }

        public abstract Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken);

        public abstract Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken);

        public virtual Task WriteAsync(byte[] buffer, int count)
        {
            return WriteAsync(buffer, count, CancellationToken.None);
        }

        /// <summary>
        /// Blocks the caller until ReadAsync finishes and returns the byte count it reported.
        /// </summary>
        public virtual int Read(byte[] array, int count)
        {
            var task = ReadAsync(array, count);
            task.Wait();
            if (task.Exception != null)
            {
                throw task.Exception;
            }
            return task.Result;
        }

        public virtual Task<int> ReadAsync(byte[] buffer, int count)
        {
            return ReadAsync(buffer, count, CancellationToken.None);
        }

        public virtual void Write(IStream inputStream, CancellationToken token)
        {
            Write(inputStream, CopyBufferSize, token);
        }

        /// <summary>
        /// Two buffers alternate, so the next read fills one while the previous chunk is still
        /// being written from the other. Waiting on the prior task before starting a new write
        /// keeps at most one write in flight. With reads of 4 MiB, 4 MiB, 2 MiB and 0, WriteAsync
        /// runs four times, the last time with count 0.
        /// </summary>
        public virtual void Write(IStream inputStream, int bufferSize, CancellationToken token)
        {
            Task task = null;
            var bufferA = new byte[bufferSize];
            var bufferB = new byte[bufferSize];
            var buffer = bufferA;
            var trueLength = 0;
            do
            {
                trueLength = inputStream.Read(buffer, buffer.Length);
                var readBuffer = buffer;
                buffer = buffer == bufferA ? bufferB : bufferA;
                if (task != null)
                {
                    task.Wait();
                    task = null;
                }
                task = WriteAsync(readBuffer, trueLength);
                // Throwing here leaves the write just started unawaited and skips FinishWrite.
                if (token.CanBeCanceled && token.WaitHandle.WaitOne(0))
                {
                    throw new OperationCanceledException();
                }
            }
            while (trueLength > 0);
            if (task != null)
            {
                task.Wait();
                task = null;
            }
            FinishWrite();
        }

        public abstract void Write(byte[] array, int count);

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void FinishWrite();

        protected abstract void Dispose(bool disposing);
    }
}
