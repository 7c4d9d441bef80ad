/*
 * Presents the backup service's error log as a fixed-size, read-only list that WPF can bind to.
 * BackupErrorsList asks BackupErrors for the number of entries once and sizes a cache array to
 * match. It turns each raw entry into an immutable BackupError the first time that index is read.
 * Enumeration goes through the same indexer, so walking the list fills the cache in order. Members
 * that would change the list throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WDBackupService;

namespace QuateLix.Backup {

    /// <summary>
    /// Immutable record of one failed item; the raw numeric error code is kept as ErrorKey.
    /// </summary>
    public sealed class BackupError {
        public string SourceVolume { get; private set; }
        public string File { get; private set; }
        public int ErrorKey { get; private set; }
        public long Bytes { get; private set; }
        public long DirectoryID { get; private set; }
        public DateTime Date { get; private set; }

        public BackupError(string source, string file, long directoryID, long bytes, int Hresult, ulong date) {
            SourceVolume = source;
            File = file;
            ErrorKey = Hresult;
            Bytes = bytes;
            DirectoryID = directoryID;
            // The raw value is read as a Windows file time and converted to local time. Values
            // above the signed 64-bit range wrap negative through the cast, and FromFileTime
            // rejects a negative value with an exception.
            Date = DateTime.FromFileTime((long)date);
        }
    }

    /// <summary>
    /// Read-only, lazily filled view over the backup service's error log. The count is taken once
    /// at construction; entries are fetched from BackupErrors only when first indexed, then
    /// cached.
    /// </summary>
    public sealed class BackupErrorsList : IList<BackupError>, IList {
        readonly BackupError[] Items;
        BackupErrors Errors;
        /// <summary>
        /// Holds the count reported at construction; the list does not follow later changes in the
        /// log.
        /// </summary>
        uint _count;

        public BackupErrorsList(string source, string destination) {
            //  instantiate the utility's instance...
            Errors = new BackupErrors();
            // Only the count is queried here; no entry is read until its index is accessed.
            _count = Errors.Count(source, destination);

            // Every slot starts null, and null serves as the "not fetched yet" marker for the
            // indexer.
            Items = new BackupError[_count];
        }

        #region IList<Item> Members (needed for WPF ItemsSource binding collection)

        public bool IsFixedSize {
            get { return true; }
        }

        public BackupError this[int index] {
            get {
                if (index < 0 || index > _count)
                    throw new IndexOutOfRangeException();

                // The first access to an index calls Errors.Error and caches the built item. Later
                // reads of that index return the cached instance, so the service is asked at most
                // once per slot.
                if (Items[index] == null) {
                    string source = string.Empty;
                    string file = string.Empty;
                    // These starting values are placeholders; the out parameters of the call below
                    // overwrite them.
                    long DirectoryId = -1;
                    long bytes = -1;
                    int HResult = 0;
                    ulong lastModifiedDate = 0;
                    Errors.Error(index, out source, out file, out DirectoryId, out bytes, out HResult, out lastModifiedDate);
                    Items[index] = new BackupError(source, file, DirectoryId, bytes, HResult, lastModifiedDate);
                }

                return Items[index];
            }
            set {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The non-generic IList indexer reuses the caching getter, so bindings that go through
        /// IList still fetch lazily.
        /// </summary>
        object IList.this[int index] {
            get {
                return this[index];
            }
            set {
                throw new NotSupportedException();
            }
        }

        public int Add(object value) {
            throw new NotImplementedException();
        }

        public void Add(BackupError item) {
            throw new NotSupportedException();
        }

        public int IndexOf(BackupError item) {
            return this.IndexOf((object)item);
        }

        /// <summary>
        /// Scans only the cache, so an entry that was never indexed is still null and cannot match.
        /// BackupError does not override Equals, so the comparison is by reference. An item the
        /// caller already read is found at its index because it is the same cached instance.
        /// </summary>
        public int IndexOf(object value) {
            int count = Items.Length;
            for (int i = 0; i < count; i++) {
                if (Object.Equals(this.Items[i], value))
                    return i;
            }
            return -1;
        }

        public void Insert(int index, BackupError item) {
            throw new NotImplementedException();
        }

        public void Insert(int index, object item) {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index) {
            throw new NotImplementedException();
        }

        public void Remove(object value) {
            throw new NotSupportedException();
        }

        public void CopyTo(Array array, int index) {
            throw new NotSupportedException();
        }

        #region ICollection Members

        public bool IsSynchronized {
            get { return false; }
        }

        /// <summary>
        /// Returns the list itself as the lock object; the list takes no locks of its own.
        /// </summary>
        public object SyncRoot {
            get { return this; }
        }

        #endregion

        #endregion

        #region ICollection<Item> Members

        /// <summary>
        /// Uses the array length, which equals the count taken at construction.
        /// </summary>
        public int Count {
            get {
                return Items.Length;
            }
        }

        public bool IsReadOnly {
            get { return true; }
        }

        public void Clear() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the same cache-only search as IndexOf.
        /// </summary>
        public bool Contains(BackupError item) {
            return (IndexOf(item) == -1) ? false : true;
        }

        public bool Contains(object value) {
            throw new NotImplementedException();
        }

        public void CopyTo(BackupError[] array, int arrayIndex) {
            throw new NotImplementedException();
        }

        public bool Remove(BackupError item) {
            throw new NotImplementedException();
        }

        #endregion

        #region IEnumerable<Item> Members

        public IEnumerator<BackupError> GetEnumerator() {
            return new BackupErrorsEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// DispId -4 is the COM DISPID_NEWENUM, which marks this method as the enumerator for COM
        /// clients.
        /// </summary>
        [System.Runtime.InteropServices.DispId(-4)]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new BackupErrorsEnumerator(this);
        }

        #endregion

        /// <summary>
        /// Cursor-based enumerator that reads through the list's indexer, so it fetches and caches
        /// entries as it advances.
        /// </summary>
        private class BackupErrorsEnumerator : IEnumerator<BackupError>, IEnumerator {
            private readonly BackupErrorsList _collection;
            private int _cursor;

            public BackupErrorsEnumerator(BackupErrorsList collection) {
                this._collection = collection;
                this._cursor = -1;
            }

            #region IEnumerator<Item> Members
            public BackupError Current {
                // Reading Current may trigger a fetch from the backup service for that entry.
                get { return _collection[_cursor]; }
            }

            #endregion

            #region IEnumerator Members
            object System.Collections.IEnumerator.Current {
                get { return this.Current; }
            }

            /// <summary>
            /// The cursor starts at -1, so the first call moves to 0. With a Count of 3, calls
            /// return true for 0, 1 and 2, and false once the cursor reaches 3.
            /// </summary>
            public bool MoveNext() {
                _cursor++;

                return _cursor < _collection.Count;
            }

            public void Reset() {
                _cursor = -1;
            }
            #endregion

            #region IDisposable Members
            public void Dispose() {
                //  nothing to dispose here
            }
            #endregion
        }
    }
}
