using System.Threading;
using System.Threading.Tasks;

namespace ValteFen.Functions
{
    public interface IFolder : IItem
    {
        /// <summary>
        /// Name may be relative to this folder or rooted in the session.
        /// </summary>
        IFolder Folder(string name);

        IFile File(string name);

        void Create(IFolder reference = null);

        void Delete(bool recursive = true);

        /// <summary>
        /// Lists the entries whose names match the wildcard find.
        /// </summary>
        IItems<IItem> Items(FilterBy by = FilterBy.All, string find = "*");

        Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.All, string find = "*");
    }
}
