/*
 * Holds the state of one backup entry for data binding: what is selected, the files and bytes
 * backed up, not backed up and retrieved, source and destination capacities, and display texts.
 * Most setters call the inherited OnPropertyChanged with the property's name, so bound views
 * refresh. Guarded setters raise it only when the value really changes, while unguarded ones raise
 * it on every assignment. The auto-properties, mostly label texts and the IsBackingUp and
 * IsTalling flags, raise nothing. Callers should set those before the view reads them.
 */
using QuateLix.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using QuateLix.Dialogs;
using QuateLix.Properties;
using WDDM;
using LormeVia;
using ValteFen;
using MIVIRIO;
using WDActivation;
using WDUtilities;
using WDNet;
using System.Security.Principal;

namespace QuateLix.Backup
{
    public class BackupInformation : NotificationInformation
    {
        /// <summary>
        /// IsActive uses this three-way state rather than a bool despite its name, and the backing
        /// field starts at NotActive.
        /// </summary>
        public enum ActiveStatus { NotActive, Category, FileFolder }
        /// <summary>
        /// Runs the base constructor first, then sets the automation identity that the base
        /// notification type exposes, so each instance carries the same id and name.
        /// </summary>
        public BackupInformation()
            : base()
        {
            NotificationAutomationId = 2999;
            NotificationAutomationName = "BackupNotification";
        }

        /// <summary>
        /// Numeric fields start at zero and the string fields at null, so a fresh instance shows
        /// empty counters until a scan or backup fills them.
        /// </summary>
        private ActiveStatus _isActive = ActiveStatus.NotActive;
        private bool _isUpgrading = false;
        private bool _isSelectedChanged = false;
        private long _bytesSelectedForBackup = 0;
        private long _filesSelectedForBackup = 0;
        private long _bytesNotBackedUp = 0;
        private long _filesNotBackedUp = 0;
        private long _bytesBackedUp = 0;
        private long _filesBackedUp = 0;
        private long _sourceFreeCapacity = 0;
        private long _destinationFreeCapacity = 0;
        private long _sourceTotalCapacity = 0;
        private long _destinationTotalCapacity = 0;
        private string _message;
        private string _backupModeText;
        private long _systemBytes = 0;
        private long _additionalBytes = 0;
        private long _retrievedBytes = 0;
        private long _retrievedFiles = 0;
        private bool _isSelected = false;
        private bool _isExpanded = false;
        private string _backupActionText;

        /// <summary>
        /// Unguarded setter: assigning the same value twice still raises two IsSelected
        /// notifications.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        /// <summary>
        /// Guarded setter: it raises a notification only on a real change, so setting true when it
        /// is already true does nothing.
        /// </summary>
        public bool IsUpgrading 
        {
            get { return _isUpgrading; }
            set
            {
                if ( value != _isUpgrading )
                {
                    _isUpgrading = value;
                    OnPropertyChanged("IsUpgrading");
                }
            }
        }

        /// <summary>
        /// Unguarded, like IsSelected, so every assignment notifies even when the status is
        /// unchanged.
        /// </summary>
        public ActiveStatus IsActive
        {
            get { return _isActive; }
            set { _isActive = value; OnPropertyChanged("IsActive"); }
        }
        /// <summary>
        /// Retrieved counters use the same equality guard as the other file and byte totals, which
        /// keeps repeated progress updates with unchanged numbers from re-rendering bindings.
        /// </summary>
        public long RetrievedBytes
        {
            get { return _retrievedBytes; }
            set
            {
                if (value != _retrievedBytes)
                {
                    _retrievedBytes = value;
                    OnPropertyChanged("RetrievedBytes");
                }
            }
        }
        public long RetrievedFiles
        {
            get { return _retrievedFiles; }
            set
            {
                if (value != _retrievedFiles)
                {
                    _retrievedFiles = value;
                    OnPropertyChanged("RetrievedFiles");
                }
            }
        }
        public long SystemBytes
        {
            get { return _systemBytes; }
            set
            {
                if (value != _systemBytes)
                {
                    _systemBytes = value;
                    OnPropertyChanged("SystemBytes");
                }
            }
        }
        public long AdditionalBytes
        {
            get { return _additionalBytes; }
            set
            {
                if (value != _additionalBytes)
                {
                    _additionalBytes = value;
                    OnPropertyChanged("AdditionalBytes");
                }
            }
        }

        /// <summary>
        /// Guarded flag; listeners see it change only when it flips, never on a repeat write of the
        /// same value.
        /// </summary>
        public bool IsSelectedChanged
        {
            get { return _isSelectedChanged; }
            set
            {
                if (value != _isSelectedChanged)
                {
                    _isSelectedChanged = value;
                    OnPropertyChanged("IsSelectedChanged");
                }
            }
        }
        /// <summary>
        /// Files and bytes are kept in separate pairs, so updating one count never refreshes
        /// bindings on its partner; callers set both.
        /// </summary>
        public long FilesSelectedForBackup
        {
            get { return _filesSelectedForBackup; }
            set
            {
                if (value != _filesSelectedForBackup)
                {
                    _filesSelectedForBackup = value;
                    OnPropertyChanged("FilesSelectedForBackup");
                }
            }
        }
        public long BytesSelectedForBackup
        {
            get { return _bytesSelectedForBackup; }
            set
            {
                if (value != _bytesSelectedForBackup)
                {
                    _bytesSelectedForBackup = value;
                    OnPropertyChanged("BytesSelectedForBackup");
                }
            }
        }
        public long FilesNotBackedUp
        {
            get { return _filesNotBackedUp; }
            set
            {
                if (value != _filesNotBackedUp)
                {
                    _filesNotBackedUp = value;
                    OnPropertyChanged("FilesNotBackedUp");
                }
            }
        }
        public long BytesNotBackedUp
        {
            get { return _bytesNotBackedUp; }
            set
            {
                if (value != _bytesNotBackedUp)
                {
                    _bytesNotBackedUp = value;
                    OnPropertyChanged("BytesNotBackedUp");
                }
            }
        }

        public long FilesBackedUp
        {
            get { return _filesBackedUp; }
            set
            {
                if (value != _filesBackedUp)
                {
                    _filesBackedUp = value;
                    OnPropertyChanged("FilesBackedUp");
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no notification, so a binding to it will not see later changes.
        /// </summary>
        public long BytesToBackUp { get; set; }

        public long BytesBackedUp {
            get { return _bytesBackedUp; }
            set
            {
                if ( value != _bytesBackedUp )
                {
                    _bytesBackedUp = value;
                    OnPropertyChanged("BytesBackedUp");
                }
            }
        }
        /// <summary>
        /// All four capacity setters are unguarded; writing SourceFreeCapacity = 500 twice raises
        /// two notifications.
        /// </summary>
        public long SourceTotalCapacity
        {
            get { return _sourceTotalCapacity; }
            set { _sourceTotalCapacity = value; OnPropertyChanged("SourceTotalCapacity"); }
        }
        public long SourceFreeCapacity
        {
            get { return _sourceFreeCapacity; }
            set { _sourceFreeCapacity = value; OnPropertyChanged("SourceFreeCapacity"); }
        }
        public long DestinationFreeCapacity
        {
            get { return _destinationFreeCapacity; }
            set { _destinationFreeCapacity = value; OnPropertyChanged("DestinationFreeCapacity"); }
        }
        public long DestinationTotalCapacity
        {
            get { return _destinationTotalCapacity; }
            set { _destinationTotalCapacity = value; OnPropertyChanged("DestinationTotalCapacity"); }
        }
        /// <summary>
        /// String != compares content, so assigning an equal but distinct string, or null over
        /// null, raises nothing.
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
             {
                if (value != _message)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }
        /// <summary>
        /// These label texts are auto-properties with no change notification; set them before the
        /// view binds.
        /// </summary>
        public string ViewFilesText { get; set; }
        public string FilesNotBackedUpText { get; set; }
        public string BytesNotBackedUpText { get; set; }
        public string ApplyChangesText { get; set; }
        public string RevertChangesText { get; set; }
        public string PauseBackupText { get; set; }
        public string ResumeBackupText { get; set; }
        public string ComputerNameText { get; set; }
        public string TextHeaderFolder { get; set; }
        public string TextHeaderFile { get; set; }
        public string TextHeaderSize { get; set; }
        public string TextHeaderType { get; set; }
        public string TextHeaderDate { get; set; }


        /// <summary>
        /// Guarded in the same way as Message.
        /// </summary>
        public string BackupModeText
        {
            get { return _backupModeText; }
            set
            {
                if (value != _backupModeText)
                {
                    _backupModeText = value;
                    OnPropertyChanged("BackupModeText");
                }
            }
        }

        /// <summary>
        /// Neither flag notifies, so views bound to them won't refresh when they change.
        /// </summary>
        public bool IsBackingUp { get; set; }
        public bool IsTalling { get; set; }

        /// <summary>
        /// Unguarded, so every write notifies, including writes of the current value.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }
        /// <summary>
        /// Unguarded, unlike the other text property BackupModeText, which ignores equal writes.
        /// </summary>
        public string BackupActionText
        {
            get { return _backupActionText; }
            set { _backupActionText = value; OnPropertyChanged("BackupActionText"); }
        }
    }
}
