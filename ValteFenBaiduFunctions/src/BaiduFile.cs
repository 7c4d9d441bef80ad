/*
 * Represents one file of a Baidu account and reaches the service through the ElsaVio client on the
 * session's Api. Reads wrap the download's response in a BaiduFileStream. Writes open a
 * BaiduFileStream over this file after removing any existing file. Each copy, sync or async, ends
 * in the private Copy(IStream), which opens the output and has its Write read the whole source in.
 */
using System.Threading;
using System.Threading.Tasks;
using ElsaVio;
using ElsaVio.DataContracts;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    public class BaiduFile : BaiduItem, IFile
    {
        public BaiduFile(string fullName, BaiduSession session, MetaData metaData = null)
            : base(fullName, session, metaData)
        {
        }

        public string Extension
        {
            get { return System.IO.Path.GetExtension(Name); }
        }

        public void Delete()
        {
            new Item(BaiduSession.Api).Delete(RemotePath);
        }

        public IStream OpenRead()
        {
            return new BaiduFileStream(new File(BaiduSession.Api).Download(RemotePath));
        }

        /// <summary>
        /// An existing file is deleted first, or without overwrite throws.
        /// </summary>
        public IStream OpenWrite(bool overwrite = false)
        {
            if (Exists)
            {
                if (!overwrite)
                {
                    ThrowAlreadyExistsException();
                }
                Delete();
            }
            return new BaiduFileStream(this);
        }

        public void Copy(IStream source, bool overwrite = false)
        {
            Copy(source, CancellationToken.None, overwrite);
        }

        public void Copy(IFile source, bool overwrite = false)
        {
            Copy(source, CancellationToken.None, overwrite);
        }

        public Task CopyAsync(IStream source, CancellationToken cancellationToken, bool overwrite = false)
        {
            // The copy runs synchronously on a pool thread. The token stops the task only if it
            // has not started yet, and it is also passed on to the stream write.
            return Task.Factory.StartNew(() => Copy(source, cancellationToken, overwrite), cancellationToken);
        }

        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false)
        {
            return Task.Factory.StartNew(() => Copy(source, cancellationToken, overwrite), cancellationToken);
        }

        private void Copy(IFile source, CancellationToken cancellationToken, bool overwrite)
        {
            // The source's read stream is disposed when the copy ends or throws; the stream
            // overload disposes the output.
            using (var input = source.OpenRead())
            {
                Copy(input, cancellationToken, overwrite);
            }
        }

        /// <summary>
        /// Nothing is kept on the service until the whole source has been sent.
        /// </summary>
        private void Copy(IStream source, CancellationToken cancellationToken, bool overwrite)
        {
            // Opening the output runs the exists check, so without overwrite an existing file
            // throws before any of the source is read.
            using (var output = OpenWrite(overwrite))
            {
                output.Write(source, cancellationToken);
            }
        }
    }
}
