using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// One direction each: a download's response, or an upload to a file, sent in blocks that
    /// the service joins into the file when the writing ends.
    /// </summary>
    public class BaiduFileStream : BaseFileStream
    {
        private readonly Stream _download;
        private readonly BaiduFile _file;
        private readonly List<string> _blocks = new List<string>();

        public BaiduFileStream(Stream download)
        {
            _download = download;
        }

        public BaiduFileStream(BaiduFile file)
        {
            _file = file;
        }

        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => _download.Read(buffer, 0, count), cancellationToken);
        }

        /// <summary>
        /// Blocks are joined in the order they were written, so each write must end before the
        /// next starts (as BaseFileStream.Write does).
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                if (count > 0)
                {
                    _blocks.Add(new ElsaVio.File(_file.BaiduSession.Api).UploadChunk(buffer, count));
                }
            }, cancellationToken);
        }

        public override void Write(byte[] array, int count)
        {
            WriteAsync(array, count).Wait();
            FinishWrite();
        }

        protected override void FinishWrite()
        {
            var file = new ElsaVio.File(_file.BaiduSession.Api);
            if (_blocks.Count == 0)
            {
                file.Upload(_file.RemotePath, new byte[0]);
            }
            else
            {
                file.CreateSuperFile(_file.RemotePath, _blocks);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed && _download != null)
            {
                _download.Dispose();
            }
            Disposed = true;
        }
    }
}
