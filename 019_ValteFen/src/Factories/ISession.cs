using System;
using ValteFen.Functions;

namespace ValteFen.Factories
{
    /// <summary>
    /// An open connection to one storage (a local disk, a NAS share, a cloud account) made by a
    /// transport plug-in. Paths are in the session's own form; BasePath is the path the session
    /// was opened on and Folder the folder at it.
    /// </summary>
    public interface ISession : IDisposable
    {
        string Identifier { get; }

        string BasePath { get; }

        string FriendlyName { get; }

        IFolder Folder { get; }

        IBlacklist Blacklist { get; }

        IStorageInfo StorageInfo { get; }

        /// <summary>
        /// Free for the caller: the sign-in dialogs pass the login URL and the code through it.
        /// </summary>
        object Tag { get; set; }

        string CombinePath(string path1, string path2);

        bool IsPathRooted(string path);

        string[] Tokenize(string path);

        bool Exists(string path);

        /// <summary>
        /// Returns all bits set (-1 as int) when the attributes cannot be read.
        /// </summary>
        ItemAttributes GetAttributes(string path);

        IJournal CreateJournal();

        /// <summary>
        /// A folder seen through a snapshot of the session's volume; disposing it ends the snapshot.
        /// </summary>
        IFolder Snapshot(bool enlistWriters);
    }
}
