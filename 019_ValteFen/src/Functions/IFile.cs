using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    public interface IFile : IItem
    {
        string Extension { get; }

        void Delete();

        IStream OpenRead();

        IStream OpenWrite(bool overwrite = false);

        /// <summary>
        /// Writes the source into this file; without overwrite an existing file throws.
        /// </summary>
        void Copy(IStream source, bool overwrite = false);

        void Copy(IFile source, bool overwrite = false);

        Task CopyAsync(IStream source, CancellationToken cancellationToken, bool overwrite = false);

        Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false);
    }
}
