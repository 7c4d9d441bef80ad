using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Factories;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A folder on a local disk or share. FullName and TransportPath are the absolute path, ending
    /// with a directory separator.
    /// </summary>
    public class Win32Folder : Win32Item, IFolder
    {
        /// <summary>
        /// A folder at an absolute path of the session, with no parent.
        /// </summary>
        public Win32Folder(string name, ISession session)
        {
            Session = session;
            FullName = WithSeparator(Normalize(name));
            TransportPath = FullName;
            var tokens = GetTokens(FullName);
            Name = (tokens.Length > 0) ? tokens[tokens.Length - 1] : FullName;
        }

        /// <summary>
        /// A folder named inside parent; without a parent, name is the whole path.
        /// </summary>
        public Win32Folder(string name, IFolder parent = null)
        {
            name = Normalize(name);
            Parent = parent;
            if (parent != null)
            {
                Session = parent.Session;
                FullName = WithSeparator(Session.CombinePath(parent.FullName, name));
            }
            else
            {
                FullName = WithSeparator(name);
            }
            TransportPath = FullName;
            Name = name.TrimEnd('\\', '/');
        }

        protected bool Disposed { get; set; }

        public override bool Exists
        {
            get { return System.IO.Directory.Exists(FullName); }
        }

        protected string[] GetTokens(string name)
        {
            return Session.Tokenize(name);
        }

        /// <summary>
        /// A name of several parts, rooted or relative, is opened inside a folder made for its
        /// parent path, so the result's Parent is the folder that holds it.
        /// </summary>
        public virtual IFolder Folder(string name)
        {
            if (GetTokens(name).Length > 1)
            {
                return new Win32Folder(LastToken(name), new Win32Folder(ParentPath(name), Session));
            }
            return new Win32Folder(name, this);
        }

        public virtual IFile File(string name)
        {
            if (GetTokens(name).Length > 1)
            {
                return new Win32File(LastToken(name), new Win32Folder(ParentPath(name), Session));
            }
            return new Win32File(name, this);
        }

        /// <summary>
        /// Creates the folder and any missing parents; the reference folder, when there is one,
        /// gives the new folder its attributes and times.
        /// </summary>
        public void Create(IFolder reference = null)
        {
            System.IO.Directory.CreateDirectory(FullName);
            if (reference != null && reference.Exists)
            {
                Attributes = reference.Attributes;
                CreationTimeUTC = reference.CreationTimeUTC;
                LastWriteTimeUTC = reference.LastWriteTimeUTC;
                LastAccessTimeUTC = reference.LastAccessTimeUTC;
            }
        }

        public void Delete(bool recursive = true)
        {
            System.IO.Directory.Delete(FullName, recursive);
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.All, string find = "*")
        {
            return new Win32Items(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.All, string find = "*")
        {
            return Task.Factory.StartNew(() => Items(by, find), cancellationToken);
        }

        /// <summary>
        /// With overwrite, a folder already at path is deleted first.
        /// </summary>
        public override void Move(string path, bool overwrite)
        {
            path = Normalize(path).TrimEnd('\\', '/');
            if (System.IO.Directory.Exists(path))
            {
                if (!overwrite) ThrowAlreadyExistsException();
                System.IO.Directory.Delete(path, true);
            }
            System.IO.Directory.Move(FullName.TrimEnd('\\', '/'), path);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }

        private string LastToken(string name)
        {
            var tokens = GetTokens(name);
            return tokens[tokens.Length - 1];
        }

        /// <summary>
        /// The absolute path of the folder that holds name, ending with a separator.
        /// </summary>
        private string ParentPath(string name)
        {
            var path = Session.CombinePath(FullName, Normalize(name)).TrimEnd('\\', '/');
            return path.Substring(0, path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        private static string WithSeparator(string path)
        {
            return (path.EndsWith("\\") || path.EndsWith("/")) ? path : path + System.IO.Path.DirectorySeparatorChar;
        }
    }
}
