/*
 * Represents a Dropbox folder as an IFolder. The constructors make the name end in a backslash and
 * derive FullName and TransportPath from either a parent folder or a session. Folder and File
 * build child items. Create, Delete and Move pass the session and FullName straight to DropboxAPI.
 * Dates, size and Contents are fetched lazily by GetMetadata the first time Contents is read while
 * still null. Listing runs the asyncItems lambda on a task through ItemsAsync, which constructs a
 * DropboxItems enumerator; Items blocks until that task finishes.
 */
using ValteFen.Factories;
using ValteFen.Functions;
using System;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using Dropbox.RestApi;
using Dropbox.RestApi.Support;

namespace ValteFenDropbox.Functions
{
    /// <summary>
    /// Implements a folder wrapper for all Dropbox functionality.
    /// </summary>
    public class DropboxFolder : DropboxItem, IFolder
    {
        /// <summary>
        /// Cache for the folder listing. Null means not fetched yet, or the last fetch failed or
        /// returned nothing, so the next read of Contents tries again.
        /// </summary>
        private FileInfoItem[] _contents;
        public static string BaseUrl { get; internal set; }

        /// <summary>
        /// Runs once before the type is first used, copying the API base address into the static
        /// property.
        /// </summary>
        static DropboxFolder()
        {
            BaseUrl = DropboxAPI.BaseURL;
        }

        #region Lambdas

        /// <summary>
        /// Kept as a field so ItemsAsync can run it on a worker task. Constructing DropboxItems
        /// already calls the API, because its constructor calls Reset.
        /// </summary>
        private Func<IFolder, FilterBy, string, IItems<IItem>> asyncItems = (folder, by, find) =>
        {
            return new DropboxItems(folder, by, find);
        };

        #endregion Lambdas

        /// <summary>
        /// Constructor for a child of an existing folder. Session is copied from the parent, so the
        /// parent must already have one.
        /// </summary>
        public DropboxFolder(string name, IFolder parent)
        {
            // We need to terminate with a directory seperator as part of the contract
            if (name.EndsWith("\\"))
            {
                // no-op
            }
            else
            {
                // For example, "photos" becomes "photos\"; a name that already ends in a backslash
                // is left unchanged.
                name += '\\';
            }

            Name = name;

            Parent = parent;

            if (Parent != null)
            {
                Session = parent.Session;

                FullName = Session.CombinePath(Parent.FullName, Name);
            }
            else
            {
                FullName = Name;
            }

            // Removes the "\dropbox" segment plus the separator from the session base path and
            // appends FullName. On Windows, a base path of exactly "\dropbox\" reduces to "", so
            // TransportPath equals FullName.
            TransportPath = Session.BasePath.Replace("\\dropbox" + System.IO.Path.DirectorySeparatorChar, string.Empty) + FullName;
        }

        /// <summary>
        /// A rooted name with more than one token is rebuilt as a chain. If the tokens were
        /// ["dropbox","a","b","c"], the parent becomes the session-rooted "\dropbox\a\b\" and the
        /// result is child "c". Any other name is converted with ConvertPath and treated as
        /// relative to this folder.
        /// </summary>
        public virtual IFolder Folder(string name)
        {
            if (Session.IsPathRooted(name))
            {
                var tokens = Session.Tokenize(name);

                if (tokens.Length > 1)
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("\\{0}\\", "dropbox");

                    // Starts at 1 to skip the first token, and stops before the last token because
                    // that one becomes the leaf name.
                    for (int i = 1; i < tokens.Length - 1; i++)
                    {
                        sb.AppendFormat("{0}\\", tokens[i]);
                    }

                    var previousFolder = new DropboxFolder(sb.ToString(), Session);

                    return new DropboxFolder(tokens[tokens.Length - 1], previousFolder);
                }
            }

            return new DropboxFolder(DropboxAPI.ConvertPath(Session.BasePath, name), this);
        }

        /// <summary>
        /// Mirrors Folder(name), but the leaf becomes a DropboxFile under the rebuilt or current
        /// folder.
        /// </summary>
        public virtual IFile File(string name)
        {
            if (Session.IsPathRooted(name))
            {
                var tokens = Session.Tokenize(name);

                if (tokens.Length > 1)
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("\\{0}\\", "dropbox");

                    for (int i = 1; i < tokens.Length - 1; i++)
                    {
                        sb.AppendFormat("{0}\\", tokens[i]);
                    }

                    var previousFolder = new DropboxFolder(sb.ToString(), Session);

                    return new DropboxFile(tokens[tokens.Length - 1], previousFolder);
                }
            }

            return new DropboxFile(DropboxAPI.ConvertPath(Session.BasePath, name), this);
        }

        /// <summary>
        /// Constructor for a session-rooted folder. The converted name is used directly as
        /// FullName, and Parent is not set.
        /// </summary>
        public DropboxFolder(string name, ISession session)
        {
            Session = session;

            // We need to terminate with a directory seperator as part of the contract
            if (name.EndsWith("\\"))
            {
                // no-op
            }
            else
            {
                name += '\\';
            }

            name = DropboxAPI.ConvertPath(Session.BasePath, name);

            Name = name;

            FullName = Name;

            TransportPath = Session.BasePath.Replace("\\dropbox" + System.IO.Path.DirectorySeparatorChar, string.Empty) + FullName;
        }

        #region IFolder Members

        /// <summary>
        /// Reading Contents while it is null triggers a metadata request, so the first read makes a
        /// network call.
        /// </summary>
        public FileInfoItem[] Contents
        {
            get
            {
                if (_contents == null)
                {
                    GetMetadata();
                }

                return _contents;
            }
            set
            {
                _contents = value;
            }
        }

        /// <summary>
        /// Sends a single metadata request with a limit argument of 10000. The one Modified value
        /// is parsed as UTC and stored as creation, access and write time. Any exception is
        /// swallowed, so the properties keep their earlier values.
        /// </summary>
        protected override void GetMetadata()
        {
            try
            {
                FolderInfoItem info = DropboxAPI.GetFolderMetadata(Session, FullName, 10000, null, true);
                if (info != null)
                {
                    CreationTimeUTC = LastAccessTimeUTC = LastWriteTimeUTC = DateTime.Parse(info.Modified, null, DateTimeStyles.AdjustToUniversal);
                    // Every folder reports Directory plus Normal, whatever the server returns.
                    Attributes = ItemAttributes.Directory | ItemAttributes.Normal;

                    // An unreported issue...the bytes element is returned as this just a string
                    // and it can be a quite large number, so decimal, or double, whichever.
                    Size = Convert.ToUInt64(info.Bytes);
                    // Assigned through the setter, which fills the cache that the Contents getter
                    // checks.
                    Contents = info.Contents;
                }
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// The reference argument is not used; only FullName is sent.
        /// </summary>
        public void Create(IFolder reference = null)
        {
            DropboxAPI.CreateFolder(Session, FullName);
        }

        /// <summary>
        /// A folder that still holds items is deleted only when recursive is true.
        /// </summary>
        public void Delete(bool recursive = true)
        {
            DropboxAPI.Delete(Session, FullName, recursive);
        }

        public override void Move(string path, bool overwrite)
        {
            // FullName is the source and path is the destination; this object's own names are left
            // as they were.
            DropboxAPI.Move(Session, FullName, path, overwrite);
        }

        /// <summary>
        /// Synchronous wrapper around ItemsAsync that uses no cancellation. If the task faults,
        /// Wait throws an AggregateException.
        /// </summary>
        public IItems<IItem> Items(FilterBy by = FilterBy.All, string find = "*")
        {
            var task = ItemsAsync(CancellationToken.None, by, find);

            task.Wait();

            if (task.Exception != null)
            {
                throw task.Exception;
            }

            return task.Result;
        }

        #region Lambdas

        /// <summary>
        /// The token can only stop the task before it starts. It is not passed into the lambda, so
        /// a listing that is already running continues.
        /// </summary>
        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.All, string find = "*")
        {
            return Task.Factory.StartNew(() =>
            {
                return asyncItems(this, by, find);
            }, cancellationToken);
        }

        #endregion Lambdas

        #endregion IFolder Members
    }
}
