using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Media;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// A row of the retrieve list: a backed-up folder (BackupDirectory), a file (BackupFile) or
    /// one stored version of a file (BackupFileInstance). Rows form a tree through Parent; Indent
    /// is the depth, and changing IsExpanded tells the BackupSet to show or hide the children.
    /// </summary>
    public abstract class RetrieveItem : INotifyPropertyChanged, IDisposable
    {
        protected bool _isExpanded;
        private bool _isDeleted;
        private long _bytes;
        private string _date = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Tree

        public RetrieveItem Parent { get; set; }

        public string Name { get; set; }

        public int Indent { get; set; }

        public bool IsExpandable { get; set; }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        #endregion

        #region Shown in the list

        public abstract string DisplayName { get; }

        public abstract ImageSource Icon { get; }

        public abstract bool? IsChecked { get; set; }

        /// <summary>
        /// Whether the item is part of the retrieve: a checked item is.
        /// </summary>
        public virtual bool IsIncluded
        {
            get
            {
                return IsChecked == true;
            }
        }

        public virtual bool IsDirectory
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsCheckBox
        {
            get
            {
                return true;
            }
        }

        public virtual bool IsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// True when the file no longer exists at its original place.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return _isDeleted;
            }
            set
            {
                _isDeleted = value;
                OnPropertyChanged("IsDeleted");
            }
        }

        public virtual long Bytes
        {
            get
            {
                return _bytes;
            }
            set
            {
                _bytes = value;
                OnPropertyChanged("Bytes");
            }
        }

        public virtual string Date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = value;
                OnPropertyChanged("Date");
            }
        }

        #endregion

        #region Locations

        /// <summary>
        /// The volume the item was backed up from.
        /// </summary>
        public abstract string SourceVolume();

        /// <summary>
        /// Prepends the item's path in the backup store to sb.
        /// </summary>
        public abstract void GetOriginalSourceLocation(StringBuilder sb);

        /// <summary>
        /// Prepends the item's original path, under its original drive letter, to sb.
        /// </summary>
        public abstract void GetOriginalDriveLetterLocation(StringBuilder sb);

        /// <summary>
        /// The original path with the volume replaced by its drive letter.
        /// </summary>
        public abstract string PathReplaceRoot { get; }

        #endregion

        public abstract void Dispose();
    }
}
