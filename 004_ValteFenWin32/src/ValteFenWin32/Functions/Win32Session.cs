using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValteFen.Factories;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A session on a local path: a drive ("C:\..."), a share ("\\server\share\...") or, where the
    /// separator is the slash, a path from the file system root ("/tmp/...").
    /// </summary>
    public class Win32Session : ISession
    {
        /// <summary>
        /// The root of a rooted path: a drive, a share, or nothing before a leading separator.
        /// </summary>
        private static readonly Regex RootExpression = new Regex(@"^(?:[a-zA-Z]:|[\\/]{2}[^\\/]+[\\/][^\\/]+|(?=[\\/]))", RegexOptions.Compiled);

        private Win32Folder _folder;

        public Win32Session(string path)
        {
            BasePath = Win32Item.Normalize(path);
            if (!BasePath.EndsWith("\\") && !BasePath.EndsWith("/")) BasePath += Path.DirectorySeparatorChar;
            StorageInfo = new Win32StorageInfo(BasePath);
            Blacklist = BlacklistFactory.GetBlacklist(BasePath);
        }

        public string Identifier
        {
            get { return BasePath; }
        }

        public string BasePath { get; private set; }

        /// <summary>
        /// The volume's label where it has one, else the path.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                try
                {
                    var label = new DriveInfo(BasePath).VolumeLabel;
                    if (!string.IsNullOrEmpty(label)) return label;
                }
                catch (Exception)
                {
                }
                return BasePath;
            }
        }

        public IFolder Folder
        {
            get { return _folder ?? (_folder = new Win32Folder(BasePath, this)); }
        }

        public IBlacklist Blacklist { get; private set; }

        public IStorageInfo StorageInfo { get; private set; }

        public object Tag { get; set; }

        /// <summary>
        /// A rooted second path stands alone; otherwise the two are joined with one separator.
        /// </summary>
        public string CombinePath(string path1, string path2)
        {
            if (IsPathRooted(path2) || string.IsNullOrEmpty(path1)) return path2;
            if (path1.EndsWith("\\") || path1.EndsWith("/")) return path1 + path2;
            return path1 + Path.DirectorySeparatorChar + path2;
        }

        public bool IsPathRooted(string path)
        {
            return RootExpression.IsMatch(path);
        }

        /// <summary>
        /// The root comes first (for example "C:", "\\server\share", or "" for "/"), then each
        /// folder and the name: "C:\a\b.txt" gives {"C:", "a", "b.txt"} and "/tmp/a" gives
        /// {"", "tmp", "a"}, so joining the tokens with a separator gives the path back.
        /// </summary>
        public string[] Tokenize(string path)
        {
            var tokens = Enumerable.Empty<string>();
            var root = RootExpression.Match(path);
            if (root.Success)
            {
                tokens = new[] { root.Value };
                path = path.Substring(root.Length);
            }
            return tokens.Concat(path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        }

        public bool Exists(string path)
        {
            path = Win32Item.Normalize(path);
            return System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        }

        public ItemAttributes GetAttributes(string path)
        {
            try
            {
                return (ItemAttributes)(uint)System.IO.File.GetAttributes(Win32Item.Normalize(path));
            }
            catch (Exception)
            {
                return ItemAttributes.All;
            }
        }

        public IJournal CreateJournal()
        {
            return new Win32Journal(this);
        }

        public IFolder Snapshot(bool enlistWriters)
        {
            Win32VssFolder.ShadowCopyEnlistWriters = enlistWriters;
            return new Win32VssFolder(BasePath, this);
        }

        public void Dispose()
        {
            if (_folder != null) _folder.Dispose();
            _folder = null;
        }
    }
}
