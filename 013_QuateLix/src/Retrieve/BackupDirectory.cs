/*
 * Models one folder of a backup store as a node in a tree of folders and files, and works out each
 * node's checked state from the backup set's include and exclude tables. Each node's source path
 * is rebuilt by walking up through the Parent links and prepending each ancestor's segment. The
 * root node holds the volume as its Path. ExpandDirectory fills the child lists from the store's
 * item listing. It merges the stored versions of each file into one BackupFile whose instances are
 * sorted newest first. Tree reads and writes of the backup set tables are done while holding
 * BackupSet.SyncRoot.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LormeVia;
using QuateLix.Utilities;
using MIVIRIO;
using WDBackupService;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Represents a single BackupDirectory
    /// </summary>
    public class BackupDirectory: RetrieveItem, IComparable<BackupDirectory>
    {
        /// <summary>
        /// Child directories, kept sorted by Name through InsertFolder; created in the constructor
        /// and emptied by Dispose.
        /// </summary>
        private List<BackupDirectory> _folders = null;
        /// <summary>
        /// Child files, kept sorted by Name through InsertFile; emptied by both Dispose and
        /// CollapseDirectory.
        /// </summary>
        private List<BackupFile> _files = null;

        #region RetrieveItem implementation
        /// <summary>
        /// Returns true if this is a directory
        /// </summary>
        public override bool IsDirectory
        {
            get
            {
                // Always true for this type, so the tree treats every BackupDirectory as a folder
                // node.
                return true;
            }
        }

        /// <summary>
        /// Disposes the backup directory resources
        /// </summary>
        public override void Dispose()
        {
            // Detaches from the parent first, then disposes every file and subdirectory
            // depth-first before emptying both lists. After this, SourceVolume returns this node's
            // own Path, because Parent is null.
            Parent = null;

            foreach( BackupFile backupFile in _files )
            {
                backupFile.Dispose();
            }

            _files.Clear();

            foreach( BackupDirectory backupDirectory in _folders )
            {
                backupDirectory.Dispose();
            }

            _folders.Clear();
        }
        #endregion
        #region RetrieveItem implementation
        /// <summary>
        /// Gets/sets total number of files in the folder
        /// </summary>
        public long TotalFiles
        {
            // Set by ExpandDirectory; counts every file item that is not skipped, so a file stored
            // in three versions adds three.
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the total number of bytes for all the files
        /// </summary>
        public long TotalBytes
        {
            // Set by ExpandDirectory to the sum of the newest version's size of each merged file
            // only.
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the path on the store (BackupSet.SyncRoot 
        /// locked before access)
        /// </summary>
        public string StorePath
        {
            // Store location passed to retrieve.Items when expanding; for child folders it is
            // copied from the store item's FullName.
            get;
            set;
        }

        /// <summary>
        /// Returns the source volume
        /// </summary>
        public override string SourceVolume()
        {
            // Recurses to the root, whose Path is the volume; for example, a root with Path "C:\"
            // makes every descendant report "C:\".
            return Parent == null ? Path : Parent.SourceVolume();
        }

        /// <summary>
        /// Gets/sets path of the backup directory
        /// </summary>
        public string Path
        {
            // This node's own path segment; at the root it is the volume, and below the root it is
            // the store item's Name.
            get;
            set;
        }

        /// <summary>
        /// Gets/sets path of the backup directory
        /// </summary>
        public string SourcePath
        {
            get
            {
                // For example, root Path "C:\", child "Users\" and grandchild "Bob\" build
                // "C:\Users\Bob\" on the grandchild.
                StringBuilder sb = new StringBuilder();
                GetOriginalSourceLocation( sb );
                return sb.ToString();
            }
        }
        #endregion

        #region IComparable Implementation
        /// <summary>
        /// Implements the compareTo method
        /// </summary>
        /// <param name="other">The backup directory to compare to</param>
        /// <returns>A value indicatoing if it's less, greater
        /// or equal to</returns>
        public int CompareTo( BackupDirectory other )
        {
            // Ordering used by the BinarySearch calls in InsertFolder; two directories with equal
            // Name compare as 0, so the second is never inserted.
            return Name.CompareTo( other.Name );
        }
        #endregion

        /// <summary>
        /// Constructs the source location using the path
        /// </summary>
        /// <param name="sb">StringBuild where the path is pre-pended</param>
        /// <returns>true if more reconstruction should happen</returns>
        public override void GetOriginalSourceLocation( StringBuilder sb )
        {
            // Prepends before recursing, so each ancestor's segment lands further left and the
            // root's segment ends up first.
            sb.Insert( 0, Path );

            if( Parent != null )
            {
                Parent.GetOriginalSourceLocation( sb );
            }
        }

        /// <summary>
        /// Constructs the original source location using replacing
        /// the guid with the original drive letter.
        /// </summary>
        /// <param name="sb">StringBuild where the path is pre-pended</param>
        /// <returns>true if more reconstruction should happen</returns>
        public override void GetOriginalDriveLetterLocation( StringBuilder sb )
        {
            // Only the root contributes its Name instead of its Path, so this result differs from
            // SourcePath only in the leftmost segment.
            sb.Insert( 0, Parent == null ? Name : Path );

            if( Parent != null )
            {
                Parent.GetOriginalDriveLetterLocation( sb );
            }
        }

        /// <summary>
        /// Parses the source location and sets it to the original local
        /// drive letter.
        /// </summary>
        /// <returns>returns the PathReplaceRoot string</returns>
        public override string PathReplaceRoot
        {
            get
            {
                // Built fresh on every read by walking to the root; used as the path handed to the
                // shell calls in Icon.
                StringBuilder sb = new StringBuilder();
                GetOriginalDriveLetterLocation( sb );
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets/sets the icon for this retrieve item
        /// </summary>
        public override ImageSource Icon
        {
            get
            {
                ImageSource iconSource = null;

                try
                {
                    // Asks the shell for the icon of PathReplaceRoot; a zero return takes the
                    // bundled folder image instead.
                    WinApi.SHFILEINFO shinfo = new WinApi.SHFILEINFO();
                    if( WinApi.SHGetFileInfo(
                        PathReplaceRoot,
                        0,
                        ref shinfo,
                        (uint)Marshal.SizeOf( shinfo ),
                        WinApi.SHGFI_ICON ) !=
                        IntPtr.Zero )
                    {
                        // The shell icon is converted into a WPF bitmap first, and only then is
                        // the native handle released with DestroyIcon.
                        using( System.Drawing.Icon ico =
                            System.Drawing.Icon.FromHandle( shinfo.hIcon ) )
                        {
                            iconSource = Imaging.CreateBitmapSourceFromHIcon(
                                 ico.Handle,
                                 new System.Windows.Int32Rect( 0, 0, ico.Width, ico.Height ),
                                 BitmapSizeOptions.FromEmptyOptions() );
                        }

                        // free the icon handle
                        WinApi.DestroyIcon( shinfo.hIcon );
                    }
                    else
                    {
                        // Fallback used when the shell returns no icon for the path.
                        BitmapImage image = new BitmapImage();

                        image.BeginInit();
                        image.UriSource = new Uri(
                            "pack://application:,,,/QuateLix;component/Resources/folder.png" );
                        image.EndInit();

                        iconSource = image;
                    }
                }
                catch
                {
                    // Any exception during the shell or conversion calls also yields the bundled
                    // folder image, so this getter returns an image rather than throwing.
                    BitmapImage image = new BitmapImage();

                    image.BeginInit();
                    image.UriSource = new Uri(
                        "pack://application:,,,/QuateLix;component/Resources/folder.png" );
                    image.EndInit();

                    iconSource = image;
                }

                return iconSource;
            }
        }

        /// <summary>
        /// Gets/sets the display name for this retrieve item
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Strips trailing separators and the volume colon; for example, a root Name "C:\"
                // displays as "C".
                return Name.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.VolumeSeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar );
            }
        }

        /// <summary>
        /// Returns the indeterminate state of this directory based on whether or
        /// not it contains explicitly included files/folders
        /// </summary>
        protected bool? IsIndeterminate
        {
            get
            {
                // Returns null when any included folder or file lies strictly beneath this folder,
                // and false otherwise; it never returns true.
                string sourceFolderPath = SourcePath;
                string sourceVolume = SourceVolume();

                if( BackupSet.IncludedFolders.Count > 0 )
                {
                    // The volume root counts as partly selected whenever any folder at all is
                    // included.
                    if( sourceFolderPath.Equals( sourceVolume ) )
                    {
                        return null;
                    }

                    foreach( KeyValuePair<string, BackupDirectory> pair in BackupSet.IncludedFolders )
                    {
                        // Only keys longer than this folder's path that start with it can lie
                        // beneath it.
                        if( pair.Key.Length > sourceFolderPath.Length &&
                            pair.Key.StartsWith( sourceFolderPath ) )
                        {
                            // Splitting on both the volume text and the separator gives the bare
                            // segments; for example, "C:\Users\Bob\Docs\" with volume "C:\" gives
                            // Users, Bob and Docs.
                            string[ ] pathComponents =
                                pair.Key.Split( new string[ ] { sourceVolume, System.IO.Path.DirectorySeparatorChar.ToString( ) }, StringSplitOptions.RemoveEmptyEntries );

                            // Rebuilds ever shorter prefixes with trailing separators,
                            // "C:\Users\Bob\Docs\", then "C:\Users\Bob\", then "C:\Users\", and
                            // stops at the first one equal to this folder's path.
                            for( int i = pathComponents.Length; i > 0; --i )
                            {
                                StringBuilder newPath = new StringBuilder( sourceVolume );

                                for( int path = 0; path < i; ++path )
                                {
                                    newPath.Append( pathComponents[ path ] );
                                    newPath.Append( System.IO.Path.DirectorySeparatorChar );
                                }

                                if( sourceFolderPath.Equals( newPath.ToString( ) ) )
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }

                // Same test for included files, except that the file's own name is never part of a
                // rebuilt prefix.
                if( BackupSet.IncludedFiles.Count > 0 )
                {
                    foreach( KeyValuePair<string, BackupFile> pair in BackupSet.IncludedFiles )
                    {
                        if( pair.Key.Length > sourceFolderPath.Length &&
                            pair.Key.StartsWith( sourceFolderPath ) )
                        {
                            string[ ] pathComponents =
                                pair.Key.Split( new string[ ] { sourceVolume, System.IO.Path.DirectorySeparatorChar.ToString( ) }, StringSplitOptions.RemoveEmptyEntries );

                            List<string> tempComponents = new List<string>( );
                            // Puts the volume back as the first segment without its separator; for
                            // example, "C:\" becomes "C:", so "C:\Users\a.txt" yields C:, Users
                            // and a.txt.
                            tempComponents.Add( sourceVolume.TrimEnd( System.IO.Path.DirectorySeparatorChar ) );
                            tempComponents.AddRange( pathComponents );

                            // Starts one short of the count, which leaves out the file name, and
                            // keeps i above 0 so the volume is always present; the example above
                            // tests "C:\Users\" and then "C:\".
                            for( int i = tempComponents.Count - 1; i > 0; --i )
                            {
                                StringBuilder newPath = new StringBuilder( );

                                for( int path = 0; path < i; ++path )
                                {
                                    newPath.Append( tempComponents[ path ] );
                                    newPath.Append( System.IO.Path.DirectorySeparatorChar );
                                }

                                if( sourceFolderPath.Equals( newPath.ToString( ) ) )
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }

                // No included item was found beneath this folder.
                return false;
            }
        }

        /// <summary>
        /// Gets/sets the checked marked for the retrieve item
        /// </summary>
        public override bool? IsChecked
        {
            get
            {
                // Recursive reads up the parent chain take the same lock again, which Monitor
                // allows on the same thread.
                lock( BackupSet.SyncRoot )
                {
                    string path = SourcePath;

                    // BackupSetFolders take precedence over any other
                    // inclusive or exclusive rules.
                    if( BackupSet.IncludedFolders.ContainsKey( path ) )
                    {
                        // Explicit inclusion wins over every other rule.
                        return true;
                    }
                    else if( BackupSet.ExcludedFolders.ContainsKey( path ) )
                    {
                        // An excluded folder shows as partial (null) if something inside it is
                        // explicitly included, and otherwise unchecked.
                        return IsIndeterminate;
                    }
                    else
                    {
                        if( Parent != null )
                        {
                            // With no entry of its own, a folder takes its parent's definite
                            // state. This recurses toward the root until some ancestor has an
                            // entry or is indeterminate.
                            bool? isChecked = Parent.IsChecked;
                            if( isChecked.HasValue )
                            {
                                return isChecked;
                            }
                        }

                        // The root, or any folder under an indeterminate parent, falls back to
                        // whether something beneath it is included.
                        return IsIndeterminate;
                    }
                }
            }
            set
            {
                lock( BackupSet.SyncRoot )
                {
                    // Assigning null changes nothing, though the change notification below is
                    // still raised.
                    if( value.HasValue )
                    {
                        string path = SourcePath;

                        // Unchecking a folder that currently reads as indeterminate is handled as
                        // a check.
                        if( value.Value || !IsChecked.HasValue )
                        {
                            // Clears any exclusion first, so a path is never in both tables after
                            // this branch.
                            BackupSet.ExcludedFolders.Remove( path );

                            if( !BackupSet.IncludedFolders.ContainsKey( path ) )
                            {
                                // An inclusion is recorded only when the parent is not already
                                // included, which avoids redundant entries; the root has no
                                // parent, so it is always recorded.
                                if( Parent != null &&
                                    !Parent.IsIncluded )
                                {
                                    BackupSet.IncludedFolders.Add( path, this );
                                }
                                else if( Parent == null )
                                {
                                    BackupSet.IncludedFolders.Add( path, this );
                                }
                            }
                        }
                        else
                        {
                            // Unchecking removes any explicit inclusion of this path.
                            BackupSet.IncludedFolders.Remove( path );

                            if( !BackupSet.ExcludedFolders.ContainsKey( path ) )
                            {
                                // An exclusion is recorded only when it changes something, that
                                // is, when the parent is included; the root is always recorded.
                                if( Parent != null &&
                                    Parent.IsIncluded )
                                {
                                    BackupSet.ExcludedFolders.Add( path, this );
                                }
                                else if( Parent == null )
                                {
                                    BackupSet.ExcludedFolders.Add( path, this );
                                }
                            }
                        }
                    }
                }
                // Raised after the lock is released, whatever value was assigned.
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Gets/sets the Included state for the retrieve item
        /// </summary>
        public override bool IsIncluded
        {
            get
            {
                // Same lookup order as the IsChecked getter, but it collapses the partial states
                // to false so the result is always a definite bool.
                lock( BackupSet.SyncRoot )
                {
                    string path = SourcePath;

                    if( BackupSet.IncludedFolders.ContainsKey( path ) )
                    {
                        return true;
                    }
                    else if( BackupSet.ExcludedFolders.ContainsKey( path ) )
                    {
                        return false;
                    }
                    else
                    {
                        if( Parent != null )
                        {
                            // A parent that reads as indeterminate makes this folder count as not
                            // included.
                            bool? isChecked = Parent.IsChecked;
                            if( isChecked.HasValue )
                            {
                                return isChecked.Value;
                            }
                        }

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the collection of folders
        /// </summary>
        public List<BackupDirectory> Folders
        {
            get
            {
                // Returns the live list itself, which is the same list that InsertFolder keeps
                // sorted.
                return _folders;
            }
        }

        /// <summary>
        /// Inserts a folder into the collection in the correct way
        /// </summary>
        /// <param name="directory">folder to insert</param>
        public void InsertFolder( BackupDirectory directory )
        {
            lock( BackupSet.SyncRoot )
            {
                // A negative result is the bitwise complement of the insertion point; for example,
                // with [A, C], inserting B returns -2 and ~(-2) is 1. An existing entry with the
                // same name is left in place and the new one is dropped.
                int index = _folders.BinarySearch( directory );

                if( index < 0 )
                {
                    _folders.Insert( ~index, directory );
                }
            }
        }

        /// <summary>
        /// Retrieves the collection of files
        /// </summary>
        public List<BackupFile> Files
        {
            get
            {
                return _files;
            }
        }

        /// <summary>
        /// Inserts a file into the collection in the correct way
        /// </summary>
        /// <param name="file">file to insert</param>
        public void InsertFile( BackupFile file )
        {
            lock( BackupSet.SyncRoot )
            {
                // Same sorted insert for files, by the Name comparison in BackupFile.CompareTo; a
                // file whose name is already present is not added.
                int index = _files.BinarySearch( file );

                if( index < 0 )
                {
                    _files.Insert( ~index, file );
                }
            }
        }

        /// <summary>
        /// Refreshes the sub directories for the retrieve item.
        /// </summary>
        public void ExpandDirectory(
            WDBackupService.Retrieve retrieve,
            string StoreLocation,
            string OriginalSourceVolume,
            bool isGuestRetrieve )
        {
            // The special-folder paths are fetched in volume form so they can be compared by
            // prefix against SourcePath further down.
            string documentsAndSettings =
                VolumeInfo.PathAsVolume( SpecialFolderPath.DocumentsAndSettings() );
            string currentUser =
                VolumeInfo.PathAsVolume( SpecialFolderPath.CurrentUser() );
            string publicUser =
                VolumeInfo.PathAsVolume( SpecialFolderPath.PublicFolder() );
            // Orders the stored versions of one file newest first.
            IFileComparer comparer = new IFileComparer();

            try
            {
                long totalFiles = 0;
                long totalBytes = 0;

                // Each item from the store is either a folder or one stored version of a file.
                IItems items = retrieve.Items( StorePath );
                // Both maps ignore case, so "A.txt" and "a.txt" merge into one BackupFile and one
                // version list.
                Dictionary<string, BackupFile> files = new Dictionary<string, BackupFile>(
                    StringComparer.InvariantCultureIgnoreCase );
                Dictionary<string, List<IItem>> groups = new Dictionary<string, List<IItem>>(
                    StringComparer.InvariantCultureIgnoreCase );

                while( items.MoveNext() )
                {
                    try
                    {
                        IItem item = items.Current;

                        // The directory attribute bit decides whether the item becomes a child
                        // folder or a file version.
                        if( ( item.Attributes & ( uint )System.IO.FileAttributes.Directory ) != 0 )
                        {
                            // Ignore system files in user directories
                            string sourcePath = SourcePath;
                            string folderNameFormatted = string.Format( "{0}{1}", sourcePath, item.Name );

                            // Under the documents-and-settings root, only the current user's and
                            // the public folders are listed, unless this is a guest retrieve.
                            if( sourcePath.StartsWith( documentsAndSettings, StringComparison.InvariantCultureIgnoreCase ) &&
                                !folderNameFormatted.StartsWith( currentUser, StringComparison.InvariantCultureIgnoreCase ) &&
                                !folderNameFormatted.StartsWith( publicUser, StringComparison.InvariantCultureIgnoreCase ) &&
                                !isGuestRetrieve )
                            {
                                continue;
                            }

                            // Path and Name get the same store item name, and the new folder's
                            // StorePath lets it be expanded in turn later.
                            BackupDirectory backupDirectory = new BackupDirectory( this );
                            backupDirectory.StorePath = item.FullName;
                            backupDirectory.Path = backupDirectory.Name = item.Name;

                            // Re-expanding keeps the existing child with that name, because
                            // InsertFolder skips duplicates.
                            InsertFolder( backupDirectory );
                        }
                        else
                        {
                            // Temporary files and the store's metadata file are never shown.
                            if( item.Name.EndsWith( ".tmp", StringComparison.InvariantCultureIgnoreCase ) ||
                                string.Compare( ".com.wdc.metadata.xml", item.Name, true ) == 0 )
                            {
                                continue;
                            }

                            // Counted before versions are merged, so each stored version counts
                            // once.
                            ++totalFiles;
                            string fileName = item.Name;

                            // Removes an "@" followed by 32 hex digits from the name, so versions
                            // that differ only in that suffix share one BackupFile.
                            Regex regEx = new Regex( "@[0-9a-fA-F]{32}" );
                            Match match = regEx.Match( fileName );

                            if( match.Success )
                            {
                                fileName = fileName.Replace( match.Value, string.Empty );
                            }

                            BackupFile backupFile = null;

                            // The first version seen creates the BackupFile and its empty version
                            // list; later versions only add to that list.
                            if( false == files.ContainsKey( fileName ) )
                            {
                                backupFile = new BackupFile( this );
                                backupFile.Name = fileName;
                                // The file is marked deleted when the combined source path no
                                // longer exists at the destination that retrieve checks.
                                backupFile.IsDeleted = !retrieve.DestinationFileExists( System.IO.Path.Combine( backupFile.SourcePath, backupFile.Name ) );
                                // The store location, then the source path with the original
                                // volume removed, then the cleaned file name.
                                backupFile.StorePath = string.Format( "{0}{1}",
                                    StoreLocation + SourcePath.Replace( OriginalSourceVolume, string.Empty ),
                                    fileName );

                                files.Add( fileName, backupFile );
                                groups.Add( fileName, new List<IItem>() );
                            }

                            // Keeps the list sorted newest first; a version whose Modified equals
                            // one already present is dropped.
                            List<IItem> instances = groups[ fileName ];
                            int index = instances.BinarySearch( item, comparer );

                            if( index < 0 )
                            {
                                instances.Insert( ~index, item );
                            }
                        }
                    }
                    catch
                    {
                        // skip the item if this happens.
                    }
                }

                // The second pass builds the instances once every version of every file has been
                // gathered.
                foreach( var file in files.Values )
                {
                    try
                    {
                        if( groups.ContainsKey( file.Name ) )
                        {
                            List<IItem> instances = groups[ file.Name ];

                            // Instance indexes are shorts, matching BackupFileInstance's Index
                            // type.
                            short instanceCount = ( short )instances.Count;

                            for( short index = 0; index < instanceCount; ++index )
                            {
                                try
                                {
                                    IItem instance = instances[ index ];
                                    // Position in the newest-first list becomes the instance
                                    // index, so index 0 is the latest version.
                                    BackupFileInstance backupFileInstance = new BackupFileInstance( file, index );

                                    // figure total bytes for the first result which is most common
                                    if( 0 == index )
                                    {
                                        // Only the newest version's size is added to the totals.
                                        // Checking it sets the file's CurrentInstance to 0 through
                                        // BackupFileInstance's setter.
                                        totalBytes += ( long )instance.bytes;
                                        backupFileInstance.IsChecked = true;
                                    }


                                    backupFileInstance.Name = instance.FullName;
                                    backupFileInstance.Bytes = ( long )instance.bytes;
                                    backupFileInstance.Attributes = ( int )instance.Attributes;
                                    backupFileInstance.Created = instance.Created;
                                    backupFileInstance.Modified = instance.Modified;

                                    file.InsertInstance( backupFileInstance );
                                }
                                catch
                                {
                                    // ignore any file instances that are invalid. This should
                                    // not happen if retrieve is coded correctly but just in case.
                                }
                            }
                        }

                        // Added after its instances are complete; an exception for one file skips
                        // only that file.
                        InsertFile( file );
                    }
                    catch
                    {
                    }
                }

                // Assigned only after both passes finish, so an exception caught below leaves the
                // previous totals in place.
                TotalBytes = totalBytes;
                TotalFiles = totalFiles;
            }
            catch( Exception ex )
            {
                // Failures of the whole listing are logged and swallowed, so the folder may be
                // left partly filled.
                ApplicationLog.Instance.LogEvent ("Retrieve.BackupDirectory.ExpandDirectory"+ex.ToString());
            }
        }

        /// <summary>
        /// Collapses the folder and clears 
        /// </summary>
        public void CollapseDirectory()
        {
            // Only files are disposed; subfolders stay in place, so a later ExpandDirectory keeps
            // them and rebuilds the files.
            foreach( BackupFile backupFile in _files )
            {
                backupFile.Dispose();
            }

            _files.Clear();
            // _isExpanded is not declared in this class.
            _isExpanded = false;
        }

        /// <summary>
        /// Defines a comparer for sorting backup files with multiple
        /// instances.
        /// </summary>
        public class IFileComparer: IComparer<IItem>
        {
            public int Compare( IItem x, IItem y )
            {
                // Reversed arguments give descending order; for example, x.Modified 200 and
                // y.Modified 100 give -1, so x sorts first.
                return y.Modified.CompareTo( x.Modified );
            }
        }

        /// <summary>
        /// Initializes the BackupDirectory object
        /// </summary>
        public BackupDirectory( BackupDirectory parent )
        {
            // Both lists exist from construction, so Dispose, CollapseDirectory and the insert
            // methods can use them without null checks.
            _folders = new List<BackupDirectory>();
            _files = new List<BackupFile>();
            IsExpandable = true;
            Parent = parent;
            // Depth in the tree; for example, a root is 0, its child 1 and its grandchild 2.
            Indent = Parent != null
                     ? Parent.Indent + 1 : 0;
            TotalFiles = 0;
            TotalBytes = 0;
        }
    }
}
