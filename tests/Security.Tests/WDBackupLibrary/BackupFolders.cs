using System;
using System.IO;
using WDCollections;

namespace Security.Tests.WDBackupLibrary
{
    /// <summary>
    /// A temp source and destination folder for one test, with the source's volume (a backup
    /// source is a volume and the rules pick the folders on it) and a user of its own.
    /// </summary>
    public abstract class BackupFolders : IDisposable
    {
        protected readonly string _root;
        protected readonly string _source;
        protected readonly string _volume;
        protected readonly string _destination;
        protected readonly string _user = "user" + Guid.NewGuid().ToString("N");

        protected BackupFolders(string prefix)
        {
            _root = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            _source = Path.Combine(_root, "src") + Path.DirectorySeparatorChar;
            _destination = Path.Combine(_root, "dst") + Path.DirectorySeparatorChar;
            _volume = Path.GetPathRoot(_source);
            Directory.CreateDirectory(_source);
            Directory.CreateDirectory(_destination);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// The rules engine's parameters for this test's user, then the given key/value pairs.
        /// </summary>
        protected WDDictionary Parameters(params object[] pairs)
        {
            WDDictionary dictionary = new WDDictionary();
            dictionary.Add(global::WDBackupLibrary.BackupRules.keyUser, _user);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                dictionary.Add((string)pairs[i], pairs[i + 1]);
            }
            return dictionary;
        }
    }
}
