/*
 * Adapts a System.IO.Stream to IStream. Each read or write runs a delegate on a task started by
 * Task.Factory.StartNew, and the synchronous methods block on that task. Write(IStream, ...)
 * copies from another IStream, alternating between two buffers so reading the next chunk overlaps
 * writing the previous one.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    public class dotNetStream : IStream
    {
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes per copy buffer.
        /// </summary>
        private const int CopyBufferSize = 4 * 1024 * 1024;

        /// <summary>
        /// Both delegates use offset 0, so data always fills or leaves from the start of the
        /// buffer.
        /// </summary>
        private Func<Stream, byte[], int, int> asyncRead = (Stream stream, byte[] buffer, int count) => stream.Read(buffer, 0, count);
        private Action<Stream, byte[], int> asyncWrite = (Stream stream, byte[] buffer, int count) => stream.Write(buffer, 0, count);

        public dotNetStream(Stream s)
        {
            Stream = s;
        }

        protected Stream Stream
        {
            get;
            set;
        }

        /// <summary>
        /// Does nothing: the wrapped Stream is not closed here, so whoever passed it in still owns
        /// it.
        /// </summary>
        public void Dispose()
        {
        }

        public int Read(byte[] array, int count)
        {
            var task = ReadAsync(array, count);
            task.Wait();
            if (task.Exception != null)
            {
                throw task.Exception;
            }
            return task.Result;
        }

        public Task<int> ReadAsync(byte[] buffer, int count)
        {
            return ReadAsync(buffer, count, CancellationToken.None);
        }

        /// <summary>
        /// The token only stops the task from starting if it is cancelled before scheduling; a
        /// running Stream.Read is not interrupted.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => { return asyncRead(this.Stream, buffer, count); }, cancellationToken);
        }

        public void Write(IStream inputStream, CancellationToken token)
        {
            Write(inputStream, CopyBufferSize, token);
        }

        /// <summary>
        /// The loop stops as soon as a read returns 0, so unlike BaseFileStream no empty write is
        /// issued. Each new write starts only after the previous one has finished, so the buffer
        /// being refilled is never the one being written.
        /// </summary>
        public void Write(IStream inputStream, int bufferSize, CancellationToken token)
        {
            Task task = null;
            var bufferA = new byte[bufferSize];
            var bufferB = new byte[bufferSize];
            var buffer = bufferA;
            var trueLength = 0;
            while ((trueLength = inputStream.Read(buffer, buffer.Length)) > 0)
            {
                if (task != null)
                {
                    task.Wait();
                    task = null;
                }
                var readBuffer = buffer;
                buffer = buffer == bufferA ? bufferB : bufferA;
                task = WriteAsync(readBuffer, trueLength);
            }
            if (task != null)
            {
                task.Wait();
                task = null;
            }
        }

        public void Write(byte[] array, int count)
        {
            var task = WriteAsync(array, count);
            task.Wait();
            if (task.Exception != null)
            {
                throw task.Exception;
            }
        }

        public Task WriteAsync(byte[] buffer, int count)
        {
            return WriteAsync(buffer, count, CancellationToken.None);
        }

        public Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => { asyncWrite(this.Stream, buffer, count); }, cancellationToken);
        }
    }
}
