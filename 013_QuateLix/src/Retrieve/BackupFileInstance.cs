using System;
using System.Text;
using System.Globalization;
using System.ComponentModel;
using LormeVia;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Represents a single stored version of a BackupFile
    /// </summary>
    public class BackupFileInstance: RetrieveItem
    {
        /// <summary>
        /// Starts as false; only the owning BackupFile and the user change it.
        /// </summary>
        protected bool? _isChecked;
        protected UInt64 _modified;

        #region RetrieveItem implementation
        /// <summary>
        /// Returns the source volume
        /// </summary>
        public override string SourceVolume()
        {
            return Parent.SourceVolume();
        }

        /// <summary>
        /// Disposes the resources
        /// </summary>
        public override void Dispose()
        {
            Parent = null;
        }

        /// <summary>
        /// Constructs the source location using the path
        /// </summary>
        /// <param name="sb">StringBuild where the path is pre-pended</param>
        /// <returns>true if more reconstruction should happen</returns>
        public override void GetOriginalSourceLocation( StringBuilder sb )
        {
            Parent.GetOriginalSourceLocation( sb );
        }

        /// <summary>
        /// Constructs the original source location using replacing
        /// the guid with the original drive letter.
        /// </summary>
        /// <param name="sb">StringBuild where the path is pre-pended</param>
        /// <returns>true if more reconstruction should happen</returns>
        public override void GetOriginalDriveLetterLocation( StringBuilder sb )
        {
            Parent.GetOriginalDriveLetterLocation( sb );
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
                return Parent.PathReplaceRoot;
            }
        }

        /// <summary>
        /// Gets/sets the bool indicating the retrieve item is a checkbox
        /// </summary>
        public override bool IsCheckBox
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets/sets the display name for this retrieve item
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Index is zero-based, so the first, newest version shows as number 1 in the
                // localized format.
                return string.Format(
                    LocaleMgr.Instance.LookupString( "RETRIEVE_FILE_VERSIONS" ),
                            Index + 1 );
            }
        }

        /// <summary>
        /// Gets/sets the icon for this retrieve item
        /// </summary>
        public override System.Windows.Media.ImageSource Icon
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets/sets the checked marked for the retrieve item
        /// </summary>
        public override bool? IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Notification and selection happen only on a change to true. Setting false leaves
                // the parent's CurrentInstance unchanged and raises nothing.
                if( _isChecked != value )
                {
                    _isChecked = value;

                    if( _isChecked.HasValue &&
                        _isChecked.Value )
                    {
                        BackupFile backupFile = Parent as BackupFile;

                        if( backupFile != null )
                        {
                            // This makes the parent uncheck its other versions, which reaches them
                            // through this setter with false.
                            backupFile.CurrentInstance = Index;
                        }

                        // this will cause updates to the main
                        // backup file with actual bytes/date
                        // so I want it going one way.
                        OnPropertyChanged( "IsChecked" );
                    }
                }
            }
        }

        /// <summary>
        /// Gets/sets the bool indicating whether the item is enabled
        /// </summary>
        public override bool IsEnabled
        {
            get
            {
                // Versions can be edited only when the owning file is definitely checked; a
                // partial state disables them.
                bool? isChecked = Parent.IsChecked;

                if( isChecked.HasValue )
                {
                    return isChecked.Value;
                }

                return false;
            }
        }
        #endregion

        /// <summary>
        /// Gets the index for the version display
        /// </summary>
        public Int16 Index
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets/sets the file attributes of this instance
        /// </summary>
        public int Attributes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the creation time of this instance as a file time
        /// </summary>
        public UInt64 Created
        {
            get;
            set;
        }

        /// <summary>
        /// Gets/sets the modification time of this instance as a file time
        /// and updates the displayed date
        /// </summary>
        public UInt64 Modified
        {
            get
            {
                return _modified;
            }
            set
            {
                // The raw file time is stored first, so it is kept even when formatting fails and
                // Date stays at its previous value.
                _modified = value;

                try
                {
                    DateTimeFormatInfo dateFormatProvider =
                        CultureInfo.CurrentCulture.DateTimeFormat;

                    // Modified and create are requested in UTC
                    // and need to be displayed in local time.
                    DateTime dateTime = DateTime.FromFileTime( (Int64)Modified );

                    // The "G" format gives the short date plus long time in the current culture.
                    Date = dateTime.ToLocalTime().ToString( "G", dateFormatProvider );
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Initializes the BackupFileInstance object
        /// </summary>
        public BackupFileInstance( BackupFile parent, Int16 index )
        {
            Index = index;
            _isChecked = false;
            IsExpandable = false;
            Parent = parent;
            // Sits one indent level below its file.
            Indent = Parent != null ? Parent.Indent + 1 : 0;
        }
    }
}
