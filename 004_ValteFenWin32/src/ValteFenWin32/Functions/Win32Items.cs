/*
 * Walks a folder's entries one at a time. Each entry is tested by MatchFilter with its name, kind
 * and size, and the derived item creators build Win32Folder or Win32File children of the listed
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The entries of a local folder whose names match a wildcard, read from the disk as the
    /// enumeration moves on.
    /// </summary>
    public class Win32Items : BaseItems
    {
        private IEnumerator<FileSystemInfo> _entries;

        public Win32Items(IFolder folder, FilterBy by = FilterBy.All, string find = "*")
        {
            Init(folder, by, find);
            // The enumeration is opened here so MoveNext can be called straight after
            // construction.
            Reset();
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new Win32Folder(name, Folder);
        }

        protected override IItem CreateFileItem(string name, ulong bytes)
        {
            return new Win32File(name, Folder, bytes);
        }

        public override bool MoveNext()
        {
            while (_entries.MoveNext())
            {
                var entry = _entries.Current;
                var isFolder = (entry.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
                // Folders are tested with size 0; a non-directory entry is a FileInfo, so the cast
                // gives its length. Entries that fail the filter are skipped until one matches or
                // the folder runs out.
                if (MatchFilter(entry.Name, isFolder, isFolder ? 0 : (ulong)((FileInfo)entry).Length))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Reset()
        {
            Item = null;
            // No pattern is passed, so every entry is listed and the name and kind filter is left
            // to MatchFilter.
            _entries = new DirectoryInfo(Folder.FullName).EnumerateFileSystemInfos().GetEnumerator();
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed && _entries != null)
            {
                _entries.Dispose();
                // Clearing the field makes a later Dispose call skip this block.
                _entries = null;
            }
            Item = null;
            Disposed = true;
        }
    }
}
