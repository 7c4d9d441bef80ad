/*
 * Lists a remote folder through ElsaVio and walks its entries, keeping only those that MatchFilter
 * accepts by last path segment, directory flag and size. The item factories pass the current entry
 * to each new BaiduFolder or BaiduFile, so that item's metadata needs no further request.
 */
using System.Collections.Generic;
using System.Linq;
using ElsaVio.DataContracts;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// A folder's listing, fetched by Reset (so by the constructor).
    /// </summary>
    public class BaiduItems : BaseItems
    {
        private readonly BaiduFolder _folder;
        private IEnumerator<MetaData> _entries;

        public BaiduItems(BaiduFolder folder, FilterBy by = FilterBy.All, string find = "*")
        {
            _folder = folder;
            Init(folder, by, find);
            Reset();
        }

        private MetaData Entry
        {
            get { return _entries.Current; }
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new BaiduFolder(_folder.FullName + name, _folder.BaiduSession, Entry);
        }

        protected override IItem CreateFileItem(string name, ulong bytes)
        {
            return new BaiduFile(_folder.FullName + name, _folder.BaiduSession, Entry);
        }

        public override bool MoveNext()
        {
            while (_entries.MoveNext())
            {
                // The service's path uses '/', so its last segment is the entry's name:
                // "/apps/x/a/b.txt" gives "b.txt".
                if (MatchFilter(Entry.Path.Split('/').Last(), Entry.IsDirectory, Entry.Size))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Reset()
        {
            Item = null;
            // Each Reset fetches the listing anew from the service, and clearing Item drops the
            // last item made.
            _entries = ((IEnumerable<MetaData>)new ElsaVio.Folder(_folder.BaiduSession.Api).List(_folder.RemotePath).List).GetEnumerator();
        }

        protected override void Dispose(bool disposing)
        {
            _entries = null;
            Item = null;
            Disposed = true;
        }
    }
}
