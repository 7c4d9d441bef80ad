using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using QuateLix.Utilities;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Represents a single BackupFile
    /// </summary>
    public class BackupFile: RetrieveItem, IComparable<BackupFile>
    {
        private List<BackupFileInstance> _instance = null;
        protected short _currentInstance;

        #region IComparable Implementation
        /// <summary>
        /// Implements the compareTo method
        /// </summary>
        /// <param name="other">The backup file to compare to</param>
        /// <returns>A value indicatoing if it's less, greater
        /// or equal to</returns>
        public int CompareTo( BackupFile other )
        {
            // Ordinal ordering by Name, culture-sensitive through string.CompareTo; InsertFile
            // relies on it for sorted insertion.
            return Name.CompareTo( other.Name );
        }
        #endregion

                #region RetrieveItem implementation
        /// <summary>
        /// Disposes the resources
        /// </summary>
        public override void Dispose()
        {
            Parent = null;

            foreach( BackupFileInstance instance in Instances )
            {
                instance.Dispose();
            }

            Instances.Clear();
        }

        /// <summary>
        /// Gets/sets the path on the store (BackupSet.SyncRoot 
        /// locked before access)
        /// </summary>
        public string StorePath
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the source volume
        /// </summary>
        public override string SourceVolume()
        {
            // Throws if the file has been disposed, because Dispose clears Parent.
            return Parent.SourceVolume();
        }

        /// <summary>
        /// Gets/sets path of the backup file
        /// </summary>
        public string SourcePath
        {
            // The path of the containing folder only, without the file name; use SourceName to get
            // the full path.
            get
            {
                StringBuilder sb = new StringBuilder();
                Parent.GetOriginalSourceLocation( sb );
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the source name
        /// </summary>
        public string SourceName
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                GetOriginalSourceLocation( sb );
                return sb.ToString();
            }
        }

        /// <summary>
        /// Constructs the source location using the path
        /// </summary>
        /// <param name="sb">StringBuild where the path is pre-pended</param>
        /// <returns>true if more reconstruction should happen</returns>
        public override void GetOriginalSourceLocation( StringBuilder sb )
        {
            // The name is prepended, then the parent chain adds the folder path in front of it.
            sb.Insert( 0, Name );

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
            sb.Insert( 0, Name );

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
                    WinApi.SHFILEINFO shinfo = new WinApi.SHFILEINFO();
                    if( WinApi.SHGetFileInfo(
                        PathReplaceRoot,
                        0,
                        ref shinfo,
                        (uint)Marshal.SizeOf( shinfo ),
                        WinApi.SHGFI_ICON ) !=
                        IntPtr.Zero )
                    {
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
                        BitmapImage image = new BitmapImage();

                        image.BeginInit();

                        image.UriSource = new Uri(
                            "pack://application:,,,/QuateLix;component/Resources/Document_icon.png" );


                        image.EndInit();

                        iconSource = image;
                    }
                }
                catch
                {
                    BitmapImage image = new BitmapImage();

                    image.BeginInit();

                    image.UriSource = new Uri(
                        "pack://application:,,,/QuateLix;component/Resources/Document_icon.png" );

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
                // The trimmed name is kept whenever the shell gives back no display name or
                // throws.
                string name = Name.TrimEnd( Path.DirectorySeparatorChar );

                WinApi.SHFILEINFO shinfo = new WinApi.SHFILEINFO();
                try
                {
                    WinApi.SHGetFileInfo(
                        PathReplaceRoot,
                        0,
                        ref shinfo,
                        (uint)Marshal.SizeOf( shinfo ),
                        WinApi.SHGFI_DISPLAYNAME );

                    if( false == string.IsNullOrEmpty(
                            shinfo.szDisplayName ) )
                    {
                        name = shinfo.szDisplayName;
                    }
                }
                catch
                {
                }

                return name;
            }
        }

        /// <summary>
        /// Gets/sets the checked marked for the retrieve item
        /// </summary>
        public override bool? IsChecked
        {
            get
            {
                lock( BackupSet.SyncRoot )
                {
                    // File rules are keyed by the full source path, including the file name.
                    string path = SourceName;

                    if( BackupSet.IncludedFiles.ContainsKey( path ) )
                    {
                        return true;
                    }
                    else if( BackupSet.ExcludedFiles.ContainsKey( path ) )
                    {
                        // Unlike folders, an excluded file is always false and never partial,
                        // because a file has no children.
                        return false;
                    }
                    else
                    {
                        if( Parent != null )
                        {
                            bool? isChecked = Parent.IsChecked;
                            if( isChecked.HasValue )
                            {
                                return isChecked;
                            }
                        }

                        // A partial or missing parent leaves the file unchecked unless it has its
                        // own include.
                        return false;
                    }
                }
            }
            set
            {
                lock( BackupSet.SyncRoot )
                {
                    if( value.HasValue )
                    {
                        string path = SourceName;

                        if( value.Value )
                        {
                            BackupSet.ExcludedFiles.Remove( path );

                            // An include is recorded only when the parent folder is not already
                            // included, and an exclude only when it is, so redundant rules are
                            // avoided. Parent must not be null here.
                            if( !BackupSet.IncludedFiles.ContainsKey( path ) &&
                                !Parent.IsIncluded )
                            {
                                BackupSet.IncludedFiles.Add( path, this );
                            }
                        }
                        else
                        {
                            BackupSet.IncludedFiles.Remove( path );

                            if( !BackupSet.ExcludedFiles.ContainsKey( path ) &&
                                Parent.IsIncluded )
                            {
                                BackupSet.ExcludedFiles.Add( path, this );
                            }
                        }
                    }
                }

                OnPropertyChanged("IsChecked");
            }
        }
        #endregion

        /// <summary>
        /// Gets the instances for this particular file.
        /// </summary>
        public List<BackupFileInstance> Instances
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Inserts a backup file instance into the collection in the
        /// correct way
        /// </summary>
        /// <param name="instance">instance to insert</param>
        public void InsertInstance( BackupFileInstance instance )
        {
            // Appends without sorting, so callers must add versions in the order their Index
            // values go (ExpandDirectory adds them newest first).
            _instance.Add( instance );
        }

        /// <summary>
        /// Sets the active instance for this backup file
        /// </summary>
        public short CurrentInstance
        {
            get
            {
                return _currentInstance;
            }
            set
            {
                // Selecting a version unchecks every other one, which leaves at most one version
                // checked.
                _currentInstance = value;

                int instanceCount = _instance.Count;

                for( int i = 0; i < instanceCount; ++i )
                {
                    if( i != _currentInstance )
                    {
                        // force setter
                        _instance[ i ].IsChecked = false;
                    }
                }
           }
        }


        /// <summary>
        /// Gets/sets the bytes for this backup file or instance
        /// </summary>
        public override long Bytes
        {
            get
            {
                long bytes = 0;

                // Gives 0 when there is no version, or when CurrentInstance is out of range.
                if( CurrentInstance < _instance.Count &&
                    CurrentInstance >= 0 )
                {
                    bytes = _instance[ CurrentInstance ].Bytes;
                }

                return bytes;
            }
            // The setter does nothing on purpose, because the size always comes from the selected
            // version.
            set
            {
            }
        }

        /// <summary>
        /// Gets/sets the date for this backup file or instance
        /// </summary>
        public override string Date
        {
            get
            {
                string dateTime = string.Empty;

                if( CurrentInstance < _instance.Count &&
                    CurrentInstance >= 0 )
                {
                    dateTime = _instance[ CurrentInstance ].Date;
                }

                return dateTime;
            }
            // The setter does nothing, because the date always comes from the selected version.
            set
            {
            }
        }

        /// <summary>
        /// Initializes the BackupFile object
        /// </summary>
        public BackupFile( BackupDirectory parent )
        {
            IsExpandable = false;
            _instance = new List<BackupFileInstance>();
            _currentInstance = 0;

            Parent = parent;

            Indent = Parent != null ? Parent.Indent + 1 : 0;
        }
    }
}
