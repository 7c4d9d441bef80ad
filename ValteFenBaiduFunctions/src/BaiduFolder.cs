using System.Threading;
using System.Threading.Tasks;
using ElsaVio;
using ElsaVio.DataContracts;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// A folder of the account; its FullName ends with a separator.
    /// </summary>
    public class BaiduFolder : BaiduItem, IFolder
    {
        public BaiduFolder(string fullName, BaiduSession session, MetaData metaData = null)
            : base(fullName.TrimEnd('\\') + "\\", session, metaData)
        {
        }

        /// <summary>
        /// Name may be relative to this folder or rooted in the account.
        /// </summary>
        public IFolder Folder(string name)
        {
            return new BaiduFolder(Resolve(name), BaiduSession);
        }

        public IFile File(string name)
        {
            return new BaiduFile(Resolve(name), BaiduSession);
        }

        private string Resolve(string name)
        {
            return BaiduSession.FullPath(Session.CombinePath(FullName, name));
        }

        /// <summary>
        /// The service makes the missing parents too.
        /// </summary>
        public void Create(IFolder reference = null)
        {
            new ElsaVio.Folder(BaiduSession.Api).Create(RemotePath);
        }

        public void Delete(bool recursive = true)
        {
            new Item(BaiduSession.Api).Delete(RemotePath);
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.All, string find = "*")
        {
            return new BaiduItems(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.All, string find = "*")
        {
            return Task.Factory.StartNew(() => Items(by, find), cancellationToken);
        }
    }
}
