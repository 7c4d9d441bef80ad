/*
 * View model for a three-step retrieve wizard: pick a backup volume, pick a destination, then pick
 * files. InitializeBackupVolumes fills BackupVolumes from the stores on the source, and choosing
 * one through BackupVolume or BackupSet records the current volume and enables Next. Assigning
 * CurrentFlow switches which panels and buttons show. On entering the destination step it builds
 * the BackupSet held in DataSet, sharing this object's Retrieve service. Change events from that
 * set are routed through the private OnPropertyChanged handler to keep totals, notifications and
 * the visible item list (folder or search results) up to date. BackupSet and Source must be set
 * before CurrentFlow becomes Flow_SelectDestination.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using WDBackupService;
using QuateLix.Controls;
using QuateLix.Utilities;
using WDNet;
using LormeVia;
using System.Windows.Threading;

namespace QuateLix.Retrieve
{
    public class RetrieveLogic : NotificationInformation
    {
        #region Properties

        /// <summary>
        /// Signature used to hand the collected volume list to OnBackupVolumesChanged through
        /// Dispatcher.Invoke.
        /// </summary>
        protected delegate void DelegateBackupVolumesChanged(ObservableCollection<BackupVolume> backups);

        /// <summary>
        /// Wizard steps; Flow_NotSet is the default of _currentFlow, but none of its panel settings
        /// take effect until CurrentFlow is actually assigned.
        /// </summary>
        public enum Flow
        {
            Flow_NotSet,
            Flow_SelectVolume,
            Flow_SelectDestination,
            Flow_SelectFiles
        } ;
        /// <summary>
        /// Unlike most properties here, this raises PropertyChanged on every set, even when the
        /// value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private long _systemBytes;
        /// <summary>
        /// This and the counters below follow one pattern: store the value and raise
        /// PropertyChanged only when it differs, so repeated equal assignments cause no binding
        /// refresh.
        /// </summary>
        public long SystemBytes
        {
            get
            {
                return _systemBytes;
            }
            set
            {
                if (value != _systemBytes)
                {
                    _systemBytes = value;
                    OnPropertyChanged("SystemBytes");
                }
            }
        }


        private long _selectedIndex;
        /// <summary>
        /// Long rather than int; CurrentFlow writes -1 to SelectedVolumeIndex to mean no row
        /// selected.
        /// </summary>
        public long SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value != _selectedIndex)
                {
                    _selectedIndex = value;
                    OnPropertyChanged("SelectedIndex");
                }
            }
        }

        private long _selectedVolumeIndex;
        public long SelectedVolumeIndex
        {
            get { return _selectedVolumeIndex; }
            set
            {
                if (value != _selectedVolumeIndex)
                {
                    _selectedVolumeIndex = value;
                    OnPropertyChanged("SelectedVolumeIndex");
                }
            }
        }

        private long _filesSelectedForRetrieve;
        /// <summary>
        /// Written only by UpdateTotals, from either the whole set or the checked items depending
        /// on IsPartialRetrieveChecked.
        /// </summary>
        public long FilesSelectedForRetrieve
        {
            get { return _filesSelectedForRetrieve; }
            set
            {
                if (value != _filesSelectedForRetrieve)
                {
                    _filesSelectedForRetrieve = value;
                    OnPropertyChanged("FilesSelectedForRetrieve");
                }
            }
        }

        private long _bytesSelectedForRetrieve;
        public long BytesSelectedForRetrieve
        {
            get { return _bytesSelectedForRetrieve; }
            set
            {
                if (value != _bytesSelectedForRetrieve)
                {
                    _bytesSelectedForRetrieve = value;
                    OnPropertyChanged("BytesSelectedForRetrieve");
                }
            }
        }


        private long _filesRetrieved;
        public long FilesRetrieved
        {
            get { return _filesRetrieved; }
            set
            {
                if (value != _filesRetrieved)
                {
                    _filesRetrieved = value;
                    OnPropertyChanged("FilesRetrieved");
                }
            }
        }

        private long _bytesRetrieved;
        public long BytesRetrieved
        {
            get { return _bytesRetrieved; }
            set
            {
                if (value != _bytesRetrieved)
                {
                    _bytesRetrieved = value;
                    OnPropertyChanged("BytesRetrieved");
                }
            }
        }

        private long _filesNotRetrieved;
        public long FilesNotRetrieved
        {
            get { return _filesNotRetrieved; }
            set
            {
                if (value != _filesNotRetrieved)
                {
                    _filesNotRetrieved = value;
                    OnPropertyChanged("FilesNotRetrieved");
                }
            }
        }

        private long _bytesNotRetrieved;
        public long BytesNotRetrieved
        {
            get { return _bytesNotRetrieved; }
            set
            {
                if (value != _bytesNotRetrieved)
                {
                    _bytesNotRetrieved = value;
                    OnPropertyChanged("BytesNotRetrieved");
                }
            }
        }

        /// <summary>
        /// Starts true, so file selection is allowed until something turns it off.
        /// </summary>
        private bool _isFileSelectionEnabled = true;
        public bool IsFileSelectionEnabled
        {
            get { return _isFileSelectionEnabled; }
            set
            {
                if (value != _isFileSelectionEnabled)
                {
                    _isFileSelectionEnabled = value;
                    OnPropertyChanged("IsFileSelectionEnabled");
                }
            }
        }

        private Visibility _selectDestinationVisibility;
        public Visibility SelectDestinationVisibility
        {
            get { return _selectDestinationVisibility; }
            set
            {
                if (value != _selectDestinationVisibility)
                {
                    _selectDestinationVisibility = value;
                    OnPropertyChanged("SelectDestinationVisibility");
                }
            }
        }

        private Visibility _selectionVisibility;
        public Visibility SelectionVisibility
        {
            get { return _selectionVisibility; }
            set
            {
                if (value != _selectionVisibility)
                {
                    _selectionVisibility = value;
                    OnPropertyChanged("SelectionVisibility");
                }
            }
        }

        private Visibility _selectVolumeVisibility;
        public Visibility SelectVolumeVisibility
        {
            get { return _selectVolumeVisibility; }
            set
            {
                if (value != _selectVolumeVisibility)
                {
                    _selectVolumeVisibility = value;
                    OnPropertyChanged("SelectVolumeVisibility");
                }
            }
        }

        private Visibility _buttonBackVisibility;
        public Visibility ButtonBackVisibility
        {
            get { return _buttonBackVisibility; }
            set
            {
                if (value != _buttonBackVisibility)
                {
                    _buttonBackVisibility = value;
                    OnPropertyChanged("ButtonBackVisibility");
                }
            }
        }

        private Visibility _buttonNextVisibility;
        public Visibility ButtonNextVisibility
        {
            get { return _buttonNextVisibility; }
            set
            {
                if (value != _buttonNextVisibility)
                {
                    _buttonNextVisibility = value;
                    OnPropertyChanged("ButtonNextVisibility");
                }
            }
        }

        private string _textNext;
        public string TextNext
        {
            get { return _textNext; }
            set
            {
                if (value != _textNext)
                {
                    _textNext = value;
                    OnPropertyChanged("TextNext");
                }
            }
        }

        private string _textBack;
        public string TextBack
        {
            get { return _textBack; }
            set
            {
                if (value != _textBack)
                {
                    _textBack = value;
                    OnPropertyChanged("TextBack");
                }
            }
        }

        private string _message;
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
        /// Besides notifying, pushes the choice into the live DataSet; the value is also passed to
        /// the BackupSet constructor, so it survives the set being rebuilt.
        /// </summary>
        private bool _isShowOlderFilesChecked;
        public bool IsShowOlderFilesChecked
        {
            get
            {
                return _isShowOlderFilesChecked;
            }

            set
            {
                if (value != _isShowOlderFilesChecked)
                {
                    _isShowOlderFilesChecked = value;
                    OnPropertyChanged("IsShowOlderFilesChecked");
                    if (DataSet != null)
                    {
                        DataSet.ShowVersions = _isShowOlderFilesChecked;
                    }
                }
            }
        }

        private bool _isShowDeletedFilesChecked;
        /// <summary>
        /// Same as the older-files option, but drives DataSet.ShowDeleted.
        /// </summary>
        public bool IsShowDeletedFilesChecked
        {
            get
            {
                return _isShowDeletedFilesChecked;
            }

            set
            {
                if (value != _isShowDeletedFilesChecked)
                {
                    _isShowDeletedFilesChecked = value;
                    OnPropertyChanged("IsShowDeletedFilesChecked");
                    if (DataSet != null)
                    {
                        DataSet.ShowDeleted = _isShowDeletedFilesChecked;
                    }
                }
            }
        }

        private bool _isRetrievingFiles;
        public bool IsRetrievingFiles
        {
            get
            {
                return _isRetrievingFiles;
            }
            set
            {
                if (value != _isRetrievingFiles)
                {
                    _isRetrievingFiles = value;
                    OnPropertyChanged("IsRetrievingFiles");
                }
            }
        }

        /// <summary>
        /// Starts true; CurrentBackupVolume's setter recomputes it from whether a volume is chosen.
        /// </summary>
        private bool _isFlowNextEnabled = true;
        public bool IsFlowNextEnabled
        {
            get
            {
                return _isFlowNextEnabled;
            }
            set
            {
                if (value != _isFlowNextEnabled)
                {
                    _isFlowNextEnabled = value;
                    OnPropertyChanged("IsFlowNextEnabled");
                }
            }
        }

        private bool _isFlowBackEnabled;
        public bool IsFlowBackEnabled
        {
            get
            {
                return _isFlowBackEnabled;
            }
            set
            {
                if (value != _isFlowBackEnabled)
                {
                    _isFlowBackEnabled = value;
                    OnPropertyChanged("IsFlowBackEnabled");
                }
            }
        }

        private bool _isPartialRetrieveChecked;
        /// <summary>
        /// Flipping this switches the totals between all files and only the checked ones, so
        /// UpdateTotals is rerun immediately.
        /// </summary>
        public bool IsPartialRetrieveChecked
        {
            get
            {
                return _isPartialRetrieveChecked;
            }
            set
            {
                if (value != _isPartialRetrieveChecked)
                {
                    _isPartialRetrieveChecked = value;
                    OnPropertyChanged("IsPartialRetrieveChecked");
                    UpdateTotals();
                }
            }
        }

        #region Filter



        /// <summary>
        /// Does nothing without a loaded DataSet; Dispatcher.CurrentDispatcher is the dispatcher of
        /// the calling thread, handed to the set along with the filter text.
        /// </summary>
        public void ApplyFilter()
        {
            if (_dataSet != null)
            {
                _dataSet.ApplyFilter(Filter, Dispatcher.CurrentDispatcher);
            }
        }

        /// <summary>
        /// Besides cancelling, restores the select-content notification that search results may
        /// have replaced.
        /// </summary>
        public void CancelFilter()
        {
            if (_dataSet != null)
            {
                _dataSet.CancelFilter();
                Notification = String.Format(LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_SELECTCONTENTTORETRIEVE"), DestinationLabel);
            }
        }

        private string _filter;
        /// <summary>
        /// Always raises PropertyChanged, even for an unchanged value; clearing the filter to null
        /// or empty switches the view back to folder items.
        /// </summary>
        public string Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                OnPropertyChanged("Filter"); 
                if (string.IsNullOrEmpty(_filter))
                {
                    IsListView = true;
                }
            }
        }
        #endregion

        /// <summary>
        /// Each case sets all five visibility properties so no panel from the previous step stays
        /// shown; steps are free to be set in any order.
        /// </summary>
        public Flow CurrentFlow
        {
            get { return _currentFlow; }
            set
            {
                _currentFlow = value;
                switch (_currentFlow)
                {
                    // CurrentBackupVolume is emptied first so the BackupSet setter's guard passes
                    // and null is swapped for an empty BackupVolume.
                    case Flow.Flow_NotSet:
                        CurrentBackupVolume = string.Empty;
                        BackupSet = null;
                        ButtonBackVisibility = Visibility.Hidden;
                        ButtonNextVisibility = Visibility.Hidden;
                        SelectDestinationVisibility = Visibility.Collapsed;
                        SelectVolumeVisibility = Visibility.Collapsed;
                        SelectionVisibility = Visibility.Collapsed;
                        break;
                    case Flow.Flow_SelectVolume:
                        // Going back to volume selection disposes the loaded set;
                        // CurrentBackupVolume null disables Next until a volume is chosen again.
                        DataSet = null;
                        CurrentBackupVolume = null;
                        SelectedVolumeIndex = -1;
                        ButtonBackVisibility = Visibility.Hidden;
                        ButtonNextVisibility = Visibility.Visible;
                        SelectDestinationVisibility = Visibility.Collapsed;
                        SelectVolumeVisibility = Visibility.Visible;
                        SelectionVisibility = Visibility.Collapsed;
                        TextNext = LocaleMgr.Instance.LookupString("RETRIEVE_BUTTON_SELECTDESTINATION");
                        Notification = LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_SELECTVOLUMETORETRIEVE");
                        HelpSource = "RETRIEVE_INFO_URL_FP_RTRV1A";
                        break;
                    case Flow.Flow_SelectDestination:
                        // Original-location restore is offered only when Source equals the chosen
                        // volume, ignoring case.
                        this.RestoreToOriginalLocationEnabled = String.Compare(Source,CurrentBackupVolume,true) == 0;
                        // The set is built only when none exists, so coming back from the files
                        // step keeps the already-loaded set; BackupSet is never null here because
                        // its setter substitutes an empty BackupVolume.
                        if (DataSet == null && !String.IsNullOrEmpty(BackupSet.StorePath))
                        {
                            // The destination session is set before the BackupSet is constructed.
                            Retrieve.SetDestinationSession(Source, App.ConfigPath);
                            DataSet = new BackupSet(
                                BackupSet.StorePath,
                                BackupSet.Volume,
                                BackupSet.DriveName,
                                (String.Compare(Source, CurrentBackupVolume, true) == 0) ? false : true,
                                IsShowOlderFilesChecked,
                                IsShowDeletedFilesChecked);
                            // The set shares this object's Retrieve service rather than creating
                            // its own.
                            DataSet.Retrieve = Retrieve;
                        }
                        ButtonBackVisibility = Visibility.Visible;
                        ButtonNextVisibility = Visibility.Visible;
                        SelectDestinationVisibility = Visibility.Visible;
                        SelectVolumeVisibility = Visibility.Collapsed;
                        SelectionVisibility = Visibility.Collapsed;
                        TextNext = LocaleMgr.Instance.LookupString("RETRIEVE_BUTTON_SELECTFILES");
                        TextBack = LocaleMgr.Instance.LookupString("RETRIEVE_BUTTON_CHANGERETRIEVEVOLUME");
                        Notification = LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_SELECTDESTINATION");
                        HelpSource = "RETRIEVE_INFO_URL_FP_RTRV3A";

                        // Raises change notices for these two names so any bindings on them
                        // re-read after the step change.
                        OnPropertyChanged("RetrieveLocation");
                        OnPropertyChanged("BrowseLocation");
                        break;
                    case Flow.Flow_SelectFiles:
                        ButtonBackVisibility = Visibility.Visible;
                        // Next is hidden on the last step; the destination label is inserted into
                        // the notification.
                        ButtonNextVisibility = Visibility.Hidden;
                        SelectDestinationVisibility = Visibility.Collapsed;
                        SelectVolumeVisibility = Visibility.Collapsed;
                        SelectionVisibility = Visibility.Visible;
                        HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4A";
                        TextBack = LocaleMgr.Instance.LookupString("RETRIEVE_BUTTON_RESELECTDESTINATION");
                        Notification = string.Format(LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_SELECTCONTENTTORETRIEVE"), DestinationLabel);
                        break;
                }
            }
        }

        private BackupSet _dataSet;
        /// <summary>
        /// Replacing the set clears CurrentView, unhooks and disposes the old set before the new
        /// one is taken; a new set is hooked up and shown as folder items via IsListView.
        /// </summary>
        public BackupSet DataSet
        {
            get
            {
                return _dataSet;
            }
            set
            {
                if (_dataSet != null)
                {
                    CurrentView = null;
                    _dataSet.PropertyChanged -= OnPropertyChanged;
                    _dataSet.Dispose();
                    _dataSet = null;
                }
                _dataSet = value;
                if (_dataSet != null)
                {
                    IsListView = true;
                    _dataSet.PropertyChanged += OnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Handles PropertyChanged from the current DataSet and translates it into this object's
        /// own notifications; names not listed are ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case ("IsExpanded"):
                    OnPropertyChanged("IsExpanded");
                    break;
                case ("IsChecked"):
                    // Item check changes are re-raised as CheckChanged and the selected totals
                    // recomputed.
                    OnPropertyChanged("CheckChanged");
                    UpdateTotals();
                    break;
                case ("UpdateTotals"):
                    UpdateTotals();
                    break;
                // While searching, a searching message is shown; when it ends, the found count
                // appears with group separators, 12345 showing as 12,345 in an English culture, or
                // a no-files message when the count is zero or less.
                case ("Searching"):
                    if (_dataSet != null)
                    {
                        if (_dataSet.Searching)
                        {
                            Notification = LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_SEARCHINGFORFILES");
                            HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4A";
                        }
                        else
                        {
                            HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4B";
                            Int64 result = _dataSet.SearchResult;
                            if (result > 0)
                            {
                                Notification = string.Format(LocaleMgr.Instance.LookupString("RETRIEVE_LABEL_FILESFOUND"), result.ToString("#,0"));
                            }
                            else
                            {
                                Notification = LocaleMgr.Instance.LookupString("RETRIEVE_NOTIFICATION_NOFILESFOUND");
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Replaced wholesale by OnBackupVolumesChanged rather than edited in place; the private
        /// setter is what raises the notification.
        /// </summary>
        public ObservableCollection<BackupVolume> BackupVolumes
        {
            get
            {
                return _backupVolumes;
            }
            private set
            {
                _backupVolumes = value;
                OnPropertyChanged("BackupVolumes");
            }
        }

        /// <summary>
        /// With no DataSet both totals fall to zero; otherwise they come from the checked items or
        /// from the whole set, per IsPartialRetrieveChecked.
        /// </summary>
        private void UpdateTotals()
        {
            Int64 bytes = 0;
            Int64 files = 0;
            if (DataSet != null)
            {
                if (IsPartialRetrieveChecked)
                {
                    DataSet.GetSelectedTotals(out files, out bytes);
                }
                else
                {
                    bytes = DataSet.TotalBytes;
                    files = DataSet.TotalFiles;

                }
            }

            FilesSelectedForRetrieve = files;
            BytesSelectedForRetrieve = bytes;
        }

        /// <summary>
        /// Points at either the set's FolderItems or SearchItems collection, chosen by IsListView,
        /// or null while a set is being replaced.
        /// </summary>
        public ObservableCollection<RetrieveItem> CurrentView
        {
            get
            {
                return _currentView;
            }
            private set
            {
                _currentView = value;
                OnPropertyChanged("CurrentView");
            }
        }

        private Flow _currentFlow;
        /// <summary>
        /// Starts as an empty BackupVolume, and the BackupSet setter keeps it non-null.
        /// </summary>
        private BackupVolume _backupSet = new BackupVolume();
        private string _textRetrieveAllFilesBlurb;
        private string _currentBackupVolume;
        private bool _restoreToOriginalLocation;
        private bool _restoreToOriginalLocationEnabled;
        private bool _isListView;


        /// <summary>
        /// Always raises PropertyChanged; with a DataSet loaded, it also swaps CurrentView, help
        /// topic and name column template between folder browsing and search results.
        /// </summary>
        public bool IsListView
        {
            get { return _isListView; }
            set
            {
                _isListView = value;
                OnPropertyChanged("IsListView");
                if (_dataSet != null)
                {
                    if (_isListView)
                    {
                        CurrentView = _dataSet.FolderItems;
                        HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4A";
                        // TryFindResource returns null when the key is missing, in which case the
                        // previous template is kept.
                        DataTemplate lvTemplate = (DataTemplate)Application.Current.TryFindResource("RetrieveListViewName");
                        if (null != lvTemplate)
                        {
                            ListViewNameTemplate = lvTemplate;
                        }
                    }
                    else
                    {
                        CurrentView = _dataSet.SearchItems;
                        HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4B";
                        DataTemplate lvTemplate = (DataTemplate)Application.Current.TryFindResource("RetrieveListViewNameSearch");
                        if (null != lvTemplate)
                        {
                            ListViewNameTemplate = lvTemplate;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disabling forces RestoreToOriginalLocation off, which in turn re-raises IsApplyEnabled.
        /// </summary>
        public bool RestoreToOriginalLocationEnabled
        {
            get
            {
                return true;
            }
            set 
            {
                _restoreToOriginalLocationEnabled = value;
                if (!_restoreToOriginalLocationEnabled)
                {
                    RestoreToOriginalLocation = false;
                }

                OnPropertyChanged("RestoreToOriginalLocationEnabled");
            
            }
        }

        /// <summary>
        /// Computed from the App's IsRetrieveLocationChanged flag and RestoreToOriginalLocation;
        /// the setter ignores its value and only raises PropertyChanged so bindings re-read the
        /// getter.
        /// </summary>
        public bool IsApplyEnabled
        {
            get
            {
                App app = Application.Current as App;
                return app.IsRetrieveLocationChanged && !RestoreToOriginalLocation;
            }

            set
            {
                OnPropertyChanged("IsApplyEnabled");
            }
        }

        /// <summary>
        /// Every set also notifies IsApplyEnabled, since that getter depends on this value.
        /// </summary>
        public bool RestoreToOriginalLocation
        {
            get
            {
                return _restoreToOriginalLocation;
            }
            set 
            {
                _restoreToOriginalLocation = value;
                OnPropertyChanged("RestoreToOriginalLocation");
                OnPropertyChanged("IsApplyEnabled");
            }
        }

        /// <summary>
        /// Write-only entry point for choosing a volume: the choice goes through BackupSet's guard,
        /// then the machine name is recorded.
        /// </summary>
        public BackupVolume BackupVolume
        {
            set
            {
                BackupSet = value;
                if (value != null)
                {
                    CurrentMachine = value.Machine;
                }
            }
        }

        /// <summary>
        /// Private setter also drives IsFlowNextEnabled, so Next is enabled only while a non-empty
        /// volume is chosen.
        /// </summary>
        public string CurrentBackupVolume
        {
            get
            {
                return _currentBackupVolume;
            }
            private set
            {
                _currentBackupVolume = value;
                IsFlowNextEnabled = !String.IsNullOrEmpty(CurrentBackupVolume);
            }
        }

        public string CurrentMachine
        {
            get;
            set;
        }
        /// <summary>
        /// Assignment is taken only when there is no current set or volume, or the new volume
        /// differs ignoring case; picking "Vol1" while "VOL1" is current, or passing null while a
        /// volume is current, changes nothing and keeps the loaded DataSet.
        /// </summary>
        public BackupVolume BackupSet
        {
            get
            {
                return _backupSet;
            }
            set
            {
                if ((_backupSet == null) || String.IsNullOrEmpty(CurrentBackupVolume) || (value != null && String.Compare(value.Volume, CurrentBackupVolume, true) != 0))
                {
                    _backupSet = value;

                    if (_backupSet == null)
                    {
                        // Null is replaced with an empty record so readers such as
                        // Flow_SelectDestination can dereference BackupSet without checks.
                        _backupSet = new BackupVolume();
                    }
                    CurrentBackupVolume = _backupSet.Volume;
                    TextRetrieveAllFilesBlurb = String.Format(LocaleMgr.Instance.LookupString("RETRIEVE_LABEL_RETRIEVEALLFILESBLURB"),String.Format("{0} ({1})",CurrentMachine,_backupSet.DriveName));
                    // A newly chosen volume drops any set built for the previous one; the next
                    // destination step rebuilds it.
                    DataSet = null;
                    OnPropertyChanged("BackupSet");
                }
            }
        }

        /// <summary>
        /// These Text* labels are plain auto-properties without change notification, so they must
        /// hold their text before bindings first read them; later changes will not refresh the UI.
        /// </summary>
        public string TextSearch
        {
            get;
            set;
        }

        public string TextBrowse
        {
            get;
            set;
        }

        public string TextApply
        {
            get;
            set;
        }

        public string TextRetrieveWhere
        {
            get;
            set;
        }

        public string TextOriginalPlace
        {
            get;
            set;
        }

        public string TextOriginalPlaceBlurb
        {
            get;
            set;
        }

        public string TextRetrieveContentPlace
        {
            get;
            set;
        }

        public string TextRetrieveContentPlaceBlurb
        {
            get;
            set;
        }

        public string TextRetrieveContentLocation
        {
            get;
            set;
        }

        public string TextRetrieveContentLocationBlurb
        {
            get;
            set;
        }

        public string TextDataToRetrieve
        {
            get;
            set;
        }

        public string TextDataRetrieved
        {
            get;
            set;
        }

        public string TextFiles
        {
            get;
            set;
        }

        public string TextSize
        {
            get;
            set;
        }

        public string TextFilesNotRetrieved
        {
            get;
            set;
        }



        /// <summary>
        /// Unlike the neighbouring labels this one notifies, because the BackupSet setter rewrites
        /// it whenever a volume is chosen.
        /// </summary>
        public string TextRetrieveAllFilesBlurb
        {
            get { return _textRetrieveAllFilesBlurb; }
            set
            {
                if (value != _textRetrieveAllFilesBlurb)
                {
                    _textRetrieveAllFilesBlurb = value;
                    OnPropertyChanged("TextRetrieveAllFilesBlurb");
                }
            }
        }
        public string TextShowOlderFiles
        {
            get;
            set;
        }


        public string TextShowDeletedFiles
        {
            get;
            set;

        }

        public string TextView
        {
            get;
            set;
        }

        public string TextViewFiles
        {
            get;
            set;
        }

        public string TextPhotos
        {
            get;
            set;
        }

        public string TextMusic
        {
            get;
            set;
        }

        public string TextMovies
        {
            get;
            set;
        }

        public string TextDocuments
        {
            get;
            set;
        }

        public string TextOther
        {
            get;
            set;
        }

        public string TextMail
        {
            get;
            set;
        }

        public string TextLocation
        {
            get;
            set;
        }

        public string TextStart
        {
            get;
            set;
        }

        public string TextStop
        {
            get;
            set;
        }

        public string TextHeaderName
        {
            get;
            set;
        }

        public string TextHeaderSize
        {
            get;
            set;
        }

        public string TextHeaderDate
        {
            get;
            set;
        }


        public string TextVolumeBlurb
        {
            get;
            set;
        }

        public string TextHeaderBlurb
        {
            get;
            set;
        }

        public string TextHeaderComputer
        {
            get;
            set;
        }

        public string TextHeaderVolume
        {
            get;
            set;
        }

        /// <summary>
        /// Created once in the constructor and shared with every BackupSet built in
        /// Flow_SelectDestination.
        /// </summary>
        public WDBackupService.Retrieve Retrieve {
            get;
            private set;
        }

        /// <summary>
        /// Compared case-insensitively with CurrentBackupVolume to decide original-location
        /// restore, and used to open the destination session.
        /// </summary>
        public string Source
        {
            get;
            set;
        }

        /// <summary>
        /// Passed as the first argument to SetSourceSession before stores are listed in
        /// InitializeBackupVolumes.
        /// </summary>
        public string DestinationRules
        {
            get;
            set;
        }

        public string Destination
        {
            get;
            set;
        }

        /// <summary>
        /// Inserted into the select-content notification on the files step and after CancelFilter.
        /// </summary>
        public string DestinationLabel
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Sets the automation identifiers used by the notification area and creates the shared
        /// retrieve service.
        /// </summary>
        public RetrieveLogic()
        {
            NotificationAutomationId = 3999;
            NotificationAutomationName = "RetrieveNotification";
            Retrieve = new WDBackupService.Retrieve();
        } 

        protected System.Windows.DataTemplate _listViewNameTemplate;
        /// <summary>
        /// Raised on every set; IsListView assigns it only when the named template resource is
        /// found.
        /// </summary>
        public System.Windows.DataTemplate ListViewNameTemplate {
            get
            {
                return _listViewNameTemplate;
            }         
            set
            {
                _listViewNameTemplate = value;
                OnPropertyChanged("ListViewNameTemplate");
            }
        } 

        protected void OnBackupVolumesChanged(ObservableCollection<BackupVolume> backups)
        {
            BackupVolumes = backups;
        }

        private ObservableCollection<BackupVolume> _backupVolumes = new ObservableCollection<BackupVolume>();
        private ObservableCollection<RetrieveItem> _currentView = new ObservableCollection<RetrieveItem>();
        private bool _isSelected;

        /// <summary>
        /// Each store found on the source becomes one BackupVolume; any exception is logged and
        /// whatever was collected so far, possibly nothing, is still published.
        /// </summary>
        public void InitializeBackupVolumes()
        {
            ObservableCollection<BackupVolume> backups = new ObservableCollection<BackupVolume>();
            try
            {
                // The source session must be opened before StoresOnSource is queried.
                Retrieve.SetSourceSession(DestinationRules,App.ConfigPath);
                BackupStores stores = Retrieve.StoresOnSource();
                UInt16 count = (UInt16)stores.Count;
                BackupVolume backupVolume;
                for (UInt16 index = 0; index < count; index++)
                {
                    BackupStore store = stores[index];
                    backupVolume = new BackupVolume();
                    backupVolume.Machine = store.Machine;
                    backupVolume.DriveName = store.DriveName;
                    backupVolume.StorePath = store.StorePath;
                    backupVolume.Volume = store.Volume;
                    backups.Add(backupVolume);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Retrieve.RetrieveLogic.InitializeBackupVolumes - " + ex.ToString());
            }
            // Dispatcher.CurrentDispatcher belongs to the calling thread, so the list is published
            // on that same thread through a synchronous Invoke.
            DelegateBackupVolumesChanged del = new DelegateBackupVolumesChanged(OnBackupVolumesChanged);
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Normal, del, backups);
        }
    }
    
}
