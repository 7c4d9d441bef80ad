namespace MIVIRIO
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Walks the entries of one folder that match a search pattern, keeping the entry found last
    /// in _current. Subclasses say how Current is read and what disposal clears.
    /// </summary>
    public abstract class FileSystemEnumeratorBase<T> : IEnumerator<T>, IEnumerable<T> where T : class
    {
        public enum FilterType {
            All,
            Files,
            Directories
        }

        protected T _current;

        private IEnumerator<string> _entries;

        public FileSystemEnumeratorBase(string path, string searchPattern, FilterType filter) {
            switch (filter) {
                case FilterType.Files:
                    _entries = System.IO.Directory.EnumerateFiles(path, searchPattern).GetEnumerator();
                    break;
                case FilterType.Directories:
                    _entries = System.IO.Directory.EnumerateDirectories(path, searchPattern).GetEnumerator();
                    break;
                default:
                    _entries = System.IO.Directory.EnumerateFileSystemEntries(path, searchPattern).GetEnumerator();
                    break;
            }
        }

        ~FileSystemEnumeratorBase() {
            Dispose(false);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public abstract T get_Current();

        T IEnumerator<T>.Current {
            get { return get_Current(); }
        }

        object IEnumerator.Current {
            get { return get_Current(); }
        }

        /// <summary>
        /// Moves to the next matching entry; at the end _current is left as it was.
        /// </summary>
        public bool MoveNext() {
            if (null == _entries || !_entries.MoveNext()) {
                return false;
            }
            _current = (T)(object)_entries.Current;
            return true;
        }

        public void Reset() {
            throw new NotSupportedException();
        }

        public IEnumerator<T> GetEnumerator() {
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the folder walk; from the finalizer (disposing false) there is nothing left to close.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing && null != _entries) {
                _entries.Dispose();
                _entries = null;
            }
        }
    }
}
