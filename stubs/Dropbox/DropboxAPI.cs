// Stands for Dropbox's client library (DropboxAPI and the items its calls return) and for the
// Dropbox service behind it, which cannot be had here. A local folder stands for the account: the
// setting DropboxAccountFolder names it, read from the session configuration's appSettings, else
// from the program's. Each call does on that folder what the service does on the account. A delta
// cursor names a listing of the account kept in the folder's .dropbox.cache, so a delta reports
// what changed since the cursor, whoever changed it; chunked uploads collect there until committed.
// 020's files reach these names through only `using DALMEVIA` or only `using Dropbox.RestApi(.Support)`,
// so the names sit in the plug-in's own namespace, and nothing of those namespaces is used by name.
// Compiled into 020 (stubs/Dropbox/Dropbox.props): OpenRead hands back the plug-in's DropboxFileStream.

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Factories;
using ValteFen.Functions;

namespace DALMEVIA { }

namespace Dropbox.RestApi { }

namespace Dropbox.RestApi.Support { }

namespace ValteFenDropbox.Functions
{
    /// <summary>
    /// The metadata of a file or folder. Path is the account's path ("/a/b.txt"); the dates are in
    /// the service's RFC 1123 form and Bytes is a decimal string.
    /// </summary>
    public class FileInfoItem
    {
        public string Path { get; set; }
        public bool IsDir { get; set; }
        public string Bytes { get; set; }
        public string Modified { get; set; }
        public string ClientMTime { get; set; }
    }

    /// <summary>
    /// The metadata of a folder, with its entries in Contents when they were asked for.
    /// </summary>
    public class FolderInfoItem
    {
        public string Bytes { get; set; }
        public string Modified { get; set; }
        public FileInfoItem[] Contents { get; set; }
    }

    /// <summary>
    /// One page of changes since a cursor. An entry is { path, isDir } for an item that is there
    /// and { path } for one that is gone; reset means the entries start over from an empty account.
    /// </summary>
    public class DeltaInfoItem
    {
        public List<object[]> Entries { get; set; }
        public string Cursor { get; set; }
        public bool HasMore { get; set; }
        public bool reset { get; set; }
    }

    /// <summary>
    /// Where a chunked upload stands: its id and the offset the next chunk goes to.
    /// </summary>
    public class ChunkedUploadResponse
    {
        public string UploadID { get; set; }
        public long Offset { get; set; }
    }

    /// <summary>
    /// Who the account is and how much room it has.
    /// </summary>
    public class AccountInfoItem
    {
        public string DisplayName { get; set; }
        public ulong Quota { get; set; }
        public ulong Free { get; set; }
    }

    public static class DropboxAPI
    {
        public const string AccountFolderSetting = "DropboxAccountFolder";
        private const string CacheFolder = ".dropbox.cache";
        private static readonly char[] Separators = new char[] { '\\', '/' };

        /// <summary>
        /// The stand-in service is reached through file: URIs of the account folder.
        /// </summary>
        public static string BaseURL
        {
            get { return Uri.UriSchemeFile + Uri.SchemeDelimiter; }
        }

        /// <summary>
        /// Takes the transport's root (what comes before the first separator of basePath, such as
        /// "dropbox:{id}") off the front of path, leaving the account's form ("\dropbox\a\b").
        /// </summary>
        public static string ConvertPath(string basePath, string path)
        {
            var end = basePath.IndexOfAny(Separators);
            var root = end > 0 ? basePath.Substring(0, end) : string.Empty;
            if (root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(root.Length);
            }
            return path;
        }

        public static AccountInfoItem AccountInfo(ISession session)
        {
            var account = AccountFolder(session);
            var drive = new DriveInfo(account);
            return new AccountInfoItem { DisplayName = System.IO.Path.GetFileName(account), Quota = (ulong)drive.TotalSize, Free = (ulong)drive.AvailableFreeSpace };
        }

        public static FileInfoItem GetMetadata(ISession session, string path)
        {
            var account = AccountFolder(session);
            return Item(account, LocalPath(account, session, path));
        }

        /// <summary>
        /// The service refuses to list more than limit entries. The hash (an unchanged listing) is
        /// not kept, so every call answers in full.
        /// </summary>
        public static FolderInfoItem GetFolderMetadata(ISession session, string path, int limit, string hash = null, bool list = true)
        {
            var account = AccountFolder(session);
            var local = LocalPath(account, session, path);
            var folder = Item(account, local);
            var info = new FolderInfoItem { Bytes = folder.Bytes, Modified = folder.Modified };
            if (list && folder.IsDir)
            {
                var entries = Entries(account, local).ToArray();
                if (entries.Length > limit)
                {
                    throw new IOException(string.Format("{0} holds more than {1} entries.", path, limit));
                }
                info.Contents = entries.Select(entry => Item(account, entry)).ToArray();
            }
            return info;
        }

        public static bool Exists(ISession session, string path)
        {
            var local = LocalPath(AccountFolder(session), session, path);
            return File.Exists(local) || Directory.Exists(local);
        }

        /// <summary>
        /// Missing parent folders are created too.
        /// </summary>
        public static void CreateFolder(ISession session, string path)
        {
            Directory.CreateDirectory(LocalPath(AccountFolder(session), session, path));
        }

        public static void Delete(ISession session, string path, bool recursive)
        {
            DeleteLocal(LocalPath(AccountFolder(session), session, path), recursive);
        }

        /// <summary>
        /// An item already at the target is replaced only with overwrite; missing parent folders of
        /// the target are created.
        /// </summary>
        public static void Move(ISession session, string from, string to, bool overwrite)
        {
            var account = AccountFolder(session);
            var source = LocalPath(account, session, from);
            var target = LocalPath(account, session, to);
            if (File.Exists(target) || Directory.Exists(target))
            {
                if (!overwrite)
                {
                    // With the HRESULT of ERROR_ALREADY_EXISTS.
                    throw new IOException(string.Format("{0} already exists.", to), unchecked((int)0x800700B7));
                }
                DeleteLocal(target, true);
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            if (Directory.Exists(source))
            {
                Directory.Move(source, target);
            }
            else
            {
                File.Move(source, target);
            }
        }

        public static IStream OpenRead(ISession session, string path)
        {
            var local = LocalPath(AccountFolder(session), session, path);
            return new DropboxFileStream(WebRequest.Create(new Uri(local)).GetResponse());
        }

        /// <summary>
        /// The changes since cursor, in one page. An empty cursor, or one the account no longer
        /// keeps, starts over (reset) with every entry; the cursor moves on only when something
        /// changed.
        /// </summary>
        public static DeltaInfoItem Delta(ISession session, string cursor)
        {
            var account = AccountFolder(session);
            var cursors = Directory.CreateDirectory(System.IO.Path.Combine(account, CacheFolder, "cursors")).FullName;
            var now = Listing(account);
            var delta = new DeltaInfoItem { Entries = new List<object[]>(), Cursor = cursor, HasMore = false };
            var known = string.IsNullOrEmpty(cursor) ? null : System.IO.Path.Combine(cursors, cursor);
            if (known == null || !File.Exists(known))
            {
                delta.reset = true;
                foreach (var entry in now)
                {
                    delta.Entries.Add(new object[] { entry.Key, entry.Value == "D" });
                }
            }
            else
            {
                var then = File.ReadAllLines(known).Select(line => line.Split('\t')).ToDictionary(fields => fields[1], fields => fields[0], StringComparer.Ordinal);
                foreach (var entry in now)
                {
                    string state;
                    if (!then.TryGetValue(entry.Key, out state) || state != entry.Value)
                    {
                        delta.Entries.Add(new object[] { entry.Key, entry.Value == "D" });
                    }
                }
                foreach (var entry in then.Keys.Where(key => !now.ContainsKey(key)))
                {
                    delta.Entries.Add(new object[] { entry });
                }
            }
            if (delta.reset || delta.Entries.Count > 0)
            {
                delta.Cursor = Guid.NewGuid().ToString("N");
                File.WriteAllLines(System.IO.Path.Combine(cursors, delta.Cursor), now.Select(entry => entry.Value + "\t" + entry.Key));
            }
            return delta;
        }

        /// <summary>
        /// Appends a chunk to an upload; no uploadId starts a new one. The service takes a chunk only
        /// at the offset where the upload stands.
        /// </summary>
        public static ChunkedUploadResponse UploadFile(ISession session, string uploadId, long offset, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uploads = Directory.CreateDirectory(System.IO.Path.Combine(AccountFolder(session), CacheFolder, "uploads")).FullName;
            var mode = string.IsNullOrEmpty(uploadId) ? FileMode.CreateNew : FileMode.Open;
            if (string.IsNullOrEmpty(uploadId))
            {
                uploadId = Guid.NewGuid().ToString("N");
            }
            using (var upload = new FileStream(System.IO.Path.Combine(uploads, uploadId), mode, FileAccess.Write))
            {
                if (upload.Length != offset)
                {
                    throw new IOException(string.Format("Upload {0} stands at offset {1}, not {2}.", uploadId, upload.Length, offset));
                }
                upload.Seek(offset, SeekOrigin.Begin);
                upload.Write(buffer, 0, count);
                return new ChunkedUploadResponse { UploadID = uploadId, Offset = upload.Length };
            }
        }

        public static Task<ChunkedUploadResponse> UploadFileTask(ISession session, string uploadId, long offset, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => UploadFile(session, uploadId, offset, buffer, count, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Makes the upload the file at path, replacing any file there.
        /// </summary>
        public static void CommitChunkedUpload(ISession session, string path, string uploadId)
        {
            var account = AccountFolder(session);
            var target = LocalPath(account, session, path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(System.IO.Path.Combine(account, CacheFolder, "uploads", uploadId), target);
        }

        #region The account folder

        /// <summary>
        /// Without the setting, or with a folder that is not there, the session is not signed in to
        /// any account.
        /// </summary>
        private static string AccountFolder(ISession session)
        {
            string folder = null;
            var authentication = session as ISessionAuthentication;
            if (authentication != null && authentication.SessionConfiguration != null)
            {
                var setting = authentication.SessionConfiguration.AppSettings.Settings[AccountFolderSetting];
                folder = setting == null ? null : setting.Value;
            }
            if (string.IsNullOrEmpty(folder))
            {
                folder = ConfigurationManager.AppSettings[AccountFolderSetting];
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new UnauthorizedAccessException(string.Format("No Dropbox account: the setting {0} names no folder.", AccountFolderSetting));
            }
            return System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A rooted path starts with the account's root ("\dropbox\"), which the folder stands for.
        /// </summary>
        private static string LocalPath(string account, ISession session, string path)
        {
            path = ConvertPath(session.BasePath, path);
            var tokens = path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            var first = (path.Length > 0 && Separators.Contains(path[0])) ? 1 : 0;
            return System.IO.Path.Combine(new string[] { account }.Concat(tokens.Skip(first)).ToArray());
        }

        private static string AccountPath(string account, string local)
        {
            return "/" + local.Substring(account.Length).TrimStart(System.IO.Path.DirectorySeparatorChar).Replace(System.IO.Path.DirectorySeparatorChar, '/');
        }

        private static IEnumerable<string> Entries(string account, string local)
        {
            var cache = System.IO.Path.Combine(account, CacheFolder);
            return Directory.EnumerateFileSystemEntries(local).Where(entry => entry != cache);
        }

        private static FileInfoItem Item(string account, string local)
        {
            var isDir = Directory.Exists(local);
            if (!isDir && !File.Exists(local))
            {
                throw new FileNotFoundException("Not found in the Dropbox account.", AccountPath(account, local));
            }
            FileSystemInfo info = isDir ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            var modified = info.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture);
            return new FileInfoItem
            {
                Path = AccountPath(account, local),
                IsDir = isDir,
                Bytes = isDir ? "0" : ((FileInfo)info).Length.ToString(CultureInfo.InvariantCulture),
                Modified = modified,
                ClientMTime = modified
            };
        }

        /// <summary>
        /// Every item of the account by its path: "D" for a folder, size and write time for a file.
        /// </summary>
        private static SortedDictionary<string, string> Listing(string account)
        {
            var listing = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var folders = new Stack<string>();
            folders.Push(account);
            while (folders.Count > 0)
            {
                foreach (var entry in Entries(account, folders.Pop()))
                {
                    if (Directory.Exists(entry))
                    {
                        listing[AccountPath(account, entry)] = "D";
                        folders.Push(entry);
                    }
                    else
                    {
                        var file = new FileInfo(entry);
                        listing[AccountPath(account, entry)] = string.Format(CultureInfo.InvariantCulture, "{0} {1}", file.Length, file.LastWriteTimeUtc.Ticks);
                    }
                }
            }
            return listing;
        }

        private static void DeleteLocal(string local, bool recursive)
        {
            if (Directory.Exists(local))
            {
                Directory.Delete(local, recursive);
            }
            else if (File.Exists(local))
            {
                File.Delete(local);
            }
            else
            {
                throw new FileNotFoundException("Not found in the Dropbox account.", local);
            }
        }

        #endregion
    }
}
