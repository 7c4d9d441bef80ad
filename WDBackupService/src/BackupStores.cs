using System;
using System.Collections.Generic;

namespace WDBackupService
{
    /// <summary>
    /// One volume's backup store on a backup drive.
    /// </summary>
    public class BackupStore
    {
        public string Machine { get; internal set; }

        public string DriveName { get; internal set; }

        public string StorePath { get; internal set; }

        public string Volume { get; internal set; }
    }

    /// <summary>
    /// The backup stores found on a backup drive.
    /// </summary>
    public class BackupStores
    {
        private readonly List<BackupStore> _stores = new List<BackupStore>();

        internal void Add(BackupStore store)
        {
            _stores.Add(store);
        }

        public ushort Count
        {
            get { return (ushort)_stores.Count; }
        }

        public BackupStore this[ushort index]
        {
            get { return _stores[index]; }
        }
    }
}
