/*
 * Abstract enumerator over a folder's entries that is also its own enumerable. Init sets the
 * wildcard pattern and the filter. The subclass MoveNext feeds each raw entry to MatchFilter,
 * which builds Item through CreateFolderItem or CreateFileItem when the entry passes. Current then
 * returns that Item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ValteFen.Functions
{
    public abstract class BaseItems : IItems<IItem>
    {
        /// <summary>
        /// Win32 error code that subclasses can compare against to detect the end of a listing.
        /// </summary>
        protected const int ERROR_NO_MORE_FILES = 18;

        protected virtual bool Disposed
        {
            get;
            set;
        }

        protected virtual Regex Pattern
        {
            get;
            set;
        }

        protected virtual FilterBy FilterBy
        {
            get;
            set;
        }

        protected virtual IItem Item
        {
            get;
            set;
        }

        protected virtual IFolder Folder
        {
            get;
            set;
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Converts a wildcard pattern into an anchored regex: Escape turns * and ? into \* and \?,
        /// which become .* and .?, so "*.txt" becomes "^.*\.txt$". Because .? also matches nothing,
        /// "a?c" matches "ac".
        /// </summary>
        protected virtual void Init(IFolder folder, FilterBy by = FilterBy.All, string find = "*")
        {
            Item = null;
            Pattern = new Regex(string.Format("^{0}$", Regex.Escape(find.Trim()).Replace("\\*", ".*").Replace("\\?", ".?")));
            FilterBy = by;
            Folder = folder;
        }

        /// <summary>
        /// Clears Item first, so a rejected entry never leaves the previous item as Current. The
        /// entries "." and ".." are always skipped. Folders pass only when FilterBy includes
        /// Directory, and files only when it includes File.
        /// </summary>
        protected virtual bool MatchFilter(string name, bool isFolder, ulong bytes)
        {
            Item = null;
            if (name.Equals(".") || name.Equals(".."))
            {
                return false;
            }
            if (Pattern.IsMatch(name))
            {
                if (isFolder)
                {
                    if ((FilterBy & FilterBy.Directory) == FilterBy.Directory)
                    {
                        Item = CreateFolderItem(name);
                        return true;
                    }
                }
                else if ((FilterBy & FilterBy.File) == FilterBy.File)
                {
                    Item = CreateFileItem(name, bytes);
                    return true;
                }
            }
            return false;
        }

        IItem IEnumerator<IItem>.Current
        {
            get
            {
                return Item;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return ((IEnumerator<IItem>)this).Current;
            }
        }

        /// <summary>
        /// DispId -4 marks this as the COM enumerator member.
        /// </summary>
        [DispId(-4)]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns the same object, so every enumeration of one instance shares its position and
        /// Item.
        /// </summary>
        public virtual IEnumerator<IItem> GetEnumerator()
        {
            return this;
        }

        public abstract bool MoveNext();

        public abstract void Reset();

        protected abstract void Dispose(bool disposing);

        protected abstract IItem CreateFolderItem(string name);

        protected abstract IItem CreateFileItem(string name, ulong bytes);
    }
}
