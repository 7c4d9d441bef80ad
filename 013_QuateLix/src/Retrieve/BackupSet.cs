/*
 * Builds a browsable view of a backup store for one source volume and keeps two flat row lists for
 * the UI. FolderItems holds the root directory plus the rows of expanded nodes, and SearchItems
 * holds filter matches sorted by RetrieveItemComparer. The constructor clears the static selection
 * dictionaries shared by every instance, adds the root and starts OnLoad on a background worker,
 * which walks the store breadth-first and fills in per-directory file and byte totals. ApplyFilter
 * cancels any running search and starts OnFilter, which walks the store again, builds files with
 * their version instances and posts matches to the UI thread through the dispatcher. Row
 * PropertyChanged events and the ShowVersions and ShowDeleted setters then insert or remove rows,
 * with SyncRoot guarding the shared state.
 */
namespace QuateLix.Retrieve
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using WDBackupService;
    using MIVIRIO;
    using QuateLix.Utilities;
    using System.Collections.Specialized;

    public class BackupSet : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Orders search rows by directory Path or file Name. Any other item type compares as the
        /// empty string, so it sorts ahead of every non-empty name.
        /// </summary>
        public class RetrieveItemComparer : IComparer<RetrieveItem>
        {
            public int Compare(RetrieveItem x, RetrieveItem y)
            {
                string a = string.Empty;
                string b = string.Empty;

                BackupDirectory dirA = x as BackupDirectory;
                if (dirA != null)
                {
                    a = dirA.Path;
                }
                else
                {
                    BackupFile fileA = x as BackupFile;
                    if (fileA != null)
                    {
                        a = fileA.Name;
                    }
                }

                BackupDirectory dirB = y as BackupDirectory;
                if (dirB != null)
                {
                    b = dirB.Path;
                }
                else
                {
                    BackupFile fileB = y as BackupFile;
                    if (fileB != null)
                    {
                        b = fileB.Name;
                    }
                }

                // Uses String.CompareTo, which is culture-sensitive rather than ordinal. Both
                // OnFilter and OnLoad set a directory's Path to its leaf name, so directories and
                // files are ordered by leaf name alike.
                return a.CompareTo(b);
            }
        }

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Public Delegate
        /// <summary>
        /// Dispatcher.BeginInvoke calls these delegate types, so rows found by the worker thread
        /// are added on the dispatcher's thread.
        /// </summary>
        public delegate void DelegateSearchResult(RetrieveItem item);

        public delegate void DelegateSearchExpand(RetrieveItem item);
        #endregion

        #region Protected Members
        /// <summary>
        /// Backing fields for ShowVersions and ShowDeleted; the constructor sets them directly, so
        /// no refresh runs during construction.
        /// </summary>
        protected bool _showVersions;
        protected bool _showDeleted;

        /// <summary>
        /// Cached delegate instances, created once in the constructor and passed to every
        /// BeginInvoke call in OnFilter.
        /// </summary>
        protected DelegateSearchResult _SearchResult;
        protected DelegateSearchExpand _SearchExpand;

        /// <summary>
        /// _worker runs OnLoad once per instance; _workerFilter is replaced on each ApplyFilter
        /// call and set to null by CancelFilter.
        /// </summary>
        private BackgroundWorker _worker;
        private BackgroundWorker _workerFilter;

        /// <summary>
        /// Shared by every BinarySearch in OnSearchResult, so SearchItems must stay sorted by this
        /// comparer for insert positions to be correct.
        /// </summary>
        private RetrieveItemComparer comparer = new RetrieveItemComparer();

        #endregion Protected Members

        #region Public Members
        public string StoreLocation
        { get; private set; }

        public string OriginalSourceVolume
        { get; private set; }

        public string OriginalSourceDriveLetter
        { get; private set; }

        /// <summary>
        /// Accumulated by OnLoad on the worker thread; each distinct file name counts once, using
        /// the size of its first version in IFileComparer order.
        /// </summary>
        public long TotalFiles
        { get; private set; }

        public long TotalBytes
        { get; private set; }

        public bool IsGuestRetrieve
        { get; private set; }
        
        /// <summary>
        /// Assigning this property always reruns RefreshVersionsCollection, even when the value
        /// does not change.
        /// </summary>
        public bool ShowVersions {
            get { return _showVersions; }
            set {
                _showVersions = value;
                RefreshVersionsCollection();
            }
        }

        /// <summary>
        /// Assigning this property always reruns RefreshDeletedCollection to hide or restore rows
        /// flagged IsDeleted.
        /// </summary>
        public bool ShowDeleted {
            get { return _showDeleted; }
            set {
                _showDeleted = value;
                RefreshDeletedCollection();
            }
        }

        /// <summary>
        /// Sorted list of search matches; each file's version instances sit directly after it
        /// whenever versions are shown.
        /// </summary>
        public SortableObservableCollection<RetrieveItem> SearchItems
        { get; private set; }

        public ObservableCollection<RetrieveItem> FolderItems
        { get; private set; }

        /// <summary>
        /// Files from the current search with more than one instance; RefreshVersionsCollection and
        /// the end of OnFilter read this list to add version rows.
        /// </summary>
        protected List<RetrieveItem> SearchExpand
        { get; private set; }

        /// <summary>
        /// Files from the current search flagged IsDeleted, kept even while hidden so
        /// RefreshDeletedCollection can restore them without searching again.
        /// </summary>
        protected List<RetrieveItem> SearchDeleted
        { get; private set; }

        /// <summary>
        /// Supplies the item listing (Items) and the existence check (DestinationFileExists) used
        /// by OnLoad and OnFilter, and is passed to ExpandDirectory.
        /// </summary>
        public WDBackupService.Retrieve Retrieve
        { get; set; }

        /// <summary>
        /// A single static lock, shared by all instances, that guards the static dictionaries,
        /// SearchItems and the search lists.
        /// </summary>
        public static object SyncRoot = new object();

        /// <summary>
        /// Static, so every BackupSet shares one selection state, and each new instance clears it
        /// in its constructor. The key is a path in source form, as GetSelectedTotals looks keys up
        /// after mapping store paths back to the source volume.
        /// </summary>
        public static Dictionary<string, BackupDirectory> IncludedFolders = new Dictionary<string, BackupDirectory>();
        public static Dictionary<string, BackupDirectory> ExcludedFolders = new Dictionary<string, BackupDirectory>();
        public static Dictionary<string,BackupFile>IncludedFiles = new Dictionary<string,BackupFile>();
        public static Dictionary<string, BackupFile> ExcludedFiles = new Dictionary<string, BackupFile>();

        /// <summary>
        /// OnPropertyChanged maintains this map: checking a non-first instance maps the file's
        /// SourceName to the file, and checking instance 0 removes the entry.
        /// </summary>
        public static Dictionary<string, BackupFile> FileToInstanceMap = new Dictionary<string, BackupFile>();

        /// <summary>
        /// Looks in FileToInstanceMap first, then IncludedFiles, and returns null if the path is in
        /// neither. Unlike the snapshot methods below, it takes no lock.
        /// </summary>
        public static BackupFile GetFile(string path)
        {
            if (!FileToInstanceMap.ContainsKey(path))
            {
                if (!IncludedFiles.ContainsKey(path))
                {
                    return null;
                }

                return IncludedFiles[path];
            }

            return FileToInstanceMap[path];
        }

        /// <summary>
        /// Copies the values under SyncRoot, so the caller gets an array that later dictionary
        /// changes do not affect.
        /// </summary>
        public static BackupDirectory[] GetIncludedFolders()
        {
            lock (SyncRoot)
            {
                BackupDirectory[] retval = new BackupDirectory[IncludedFolders.Count];
                IncludedFolders.Values.CopyTo(retval, 0);
                return retval;
            }
        }

        public static BackupDirectory[] GetExcludedFolders()
        {
            lock (SyncRoot)
            {
                BackupDirectory[] retval = new BackupDirectory[ExcludedFolders.Count];
                ExcludedFolders.Values.CopyTo(retval, 0);
                return retval;
            }
        }

        /// <summary>
        /// Returns the path keys instead of the BackupDirectory values.
        /// </summary>
        public static string[] GetIncludedFolders2()
        {
            lock (SyncRoot)
            {
                string[] retval = new string[IncludedFolders.Count];
                IncludedFolders.Keys.CopyTo(retval, 0);
                return retval;
            }
        }

        public static string[] GetExcludedFolders2()
        {
            lock (SyncRoot)
            {
                string[] retval = new string[ExcludedFolders.Count];
                ExcludedFolders.Keys.CopyTo(retval, 0);
                return retval;
            }
        }

        /// <summary>
        /// Returns a snapshot of the file path keys taken under SyncRoot.
        /// </summary>
        public static string[] GetIncludedFiles()
        {
            lock (SyncRoot)
            {
                string[] retval = new string[IncludedFiles.Count];
                IncludedFiles.Keys.CopyTo(retval, 0);
                return retval;
            }
        }

        public static string[] GetExcludedFiles()
        {
            lock (SyncRoot)
            {
                string[] retval = new string[ExcludedFiles.Count];
                ExcludedFiles.Keys.CopyTo(retval, 0);
                return retval;
            }
        }
        
        /// <summary>
        /// The order matters here: shared state is reset first, the CollectionChanged handlers are
        /// attached before the root row is added, and only then does the background load start.
        /// </summary>
        public BackupSet(string store, string volume, string driveletter, bool isGuestRetrieve, bool showVersions, bool showDeleted)
		{
            _showVersions = showVersions;
            _showDeleted = showDeleted;

            _SearchResult = new DelegateSearchResult(OnSearchResult);

            _SearchExpand = new DelegateSearchExpand(OnSearchExpand);

            // Clearing these static maps drops any selection made through an earlier BackupSet,
            // because all instances share them.
            IncludedFolders.Clear();
            ExcludedFolders.Clear();
            IncludedFiles.Clear();
            ExcludedFiles.Clear();

            FileToInstanceMap.Clear();

            StoreLocation = store;
            OriginalSourceVolume = volume;
            OriginalSourceDriveLetter = driveletter;

            TotalFiles = 0;
            TotalBytes = 0;

            IsGuestRetrieve = isGuestRetrieve;

            FolderItems = new ObservableCollection<RetrieveItem>();
            SearchItems = new SortableObservableCollection<RetrieveItem>();

            // Attaching these handlers before any row is added ensures the root row's
            // PropertyChanged is subscribed by OnItemsCollectionChanged.
            FolderItems.CollectionChanged += new NotifyCollectionChangedEventHandler(OnItemsCollectionChanged);
            SearchItems.CollectionChanged += new NotifyCollectionChangedEventHandler(OnItemsCollectionChanged);
            
            SearchExpand = new List<RetrieveItem>();
            SearchDeleted = new List<RetrieveItem>();

            // The root has no parent and stands for the whole volume: StorePath points at the
            // store and Path is the original source volume.
            BackupDirectory root = new BackupDirectory(null);
            root.StorePath = StoreLocation;
            root.Path = OriginalSourceVolume;
            root.Name = OriginalSourceDriveLetter;

            FolderItems.Add(root);

            // The worker starts immediately, and OnLoad reads the Retrieve property from the
            // worker thread.
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += new DoWorkEventHandler(OnLoad);
            _worker.RunWorkerAsync();
		}

        #endregion

        #region Private Functions

        /// <summary>
        /// Runs on the dispatcher thread. It does nothing while a search is running or versions are
        /// hidden, which is why OnFilter clears Searching before it posts these calls.
        /// </summary>
        protected void OnSearchExpand(RetrieveItem item)
        {
            if (!Searching && ShowVersions)
            {
                BackupFile file = item as BackupFile;
                if (null != file)
                {
                    lock (BackupSet.SyncRoot)
                    {
                        // Searches for the file's own row; if the file is not in SearchItems (for
                        // example, a hidden deleted file), no versions are inserted.
                        int index = SearchItems.IndexOf(item);

                        if (-1 != index)
                        {
                            // Each version goes directly after the previous one. For example, a
                            // file at row 4 with 3 instances gets them at rows 5, 6 and 7.
                            foreach (RetrieveItem instance in file.Instances)
                            {
                                SearchItems.Insert(index + 1, instance);
                                ++index;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Inserts one match into SearchItems at its sorted position. Any exception is logged and
        /// swallowed so the dispatcher loop keeps running.
        /// </summary>
        protected void OnSearchResult(RetrieveItem item)
        {
            try
            {
                lock (BackupSet.SyncRoot)
                {
                    // A negative result is the bitwise complement of the insertion point. For
                    // example, with rows [a, c] and item b the search returns -2, and ~(-2) = 1
                    // inserts b between a and c.
                    int index = SearchItems.BinarySearch(item, comparer);

                    if (index < 0)
                    {
                        SearchItems.Insert(~index, item);
                    }
                    else
                    {
                        // When an equal key already exists, the new item goes in front of the
                        // match, so duplicate names are kept rather than replaced.
                        SearchItems.Insert(index, item);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.Instance.LogEvent("Retrieve.BackupSet.OnSearchResult - " + e.ToString());
            }
        }

        /// <summary>
        /// Counts matches on the worker thread, one per matching version item and per matching
        /// folder; CancelFilter resets it to 0.
        /// </summary>
        public long SearchResult
        { get; private set; }

        /// <summary>
        /// CancelFilter runs first and blocks until the previous search stops, then clears all
        /// results, so matches from two searches never mix.
        /// </summary>
        public void ApplyFilter(string filter, Dispatcher dispatcher)
        {
            CancelFilter();

            SearchFilter f = new SearchFilter();
            f.Dispatcher = dispatcher;
            f.Filter = filter;

            _workerFilter = new BackgroundWorker();
            _workerFilter.WorkerSupportsCancellation = true;
            _workerFilter.DoWork += new DoWorkEventHandler(OnFilter);
            _workerFilter.RunWorkerAsync(f);
        }

        protected bool _searching;
        /// <summary>
        /// Each assignment raises PropertyChanged; OnFilter sets it from the worker thread, so
        /// handlers run on that thread.
        /// </summary>
        public bool Searching
        {
            get { return _searching; }
            private set
            {
                _searching = value;
                OnPropertyChanged("Searching");
            }
        }

        /// <summary>
        /// Requests cancellation and polls Searching every 10 ms until OnFilter reaches the end of
        /// its traversal. If Searching is still false because the worker has not started, the wait
        /// ends at once.
        /// </summary>
        public void CancelFilter()
        {
            if (null != _workerFilter)
            {
                _workerFilter.CancelAsync();
                // OnFilter clears Searching before it posts the SearchExpand calls, so those calls
                // can still arrive on the dispatcher after this method returns.
                while (this.Searching)
                {
                    Thread.Sleep(10);
                }
                _workerFilter = null;
            }

            lock (SyncRoot)
            {
                // Removing rows one at a time raises a Remove event for each, which lets
                // OnItemsCollectionChanged detach its handler. Clear raises Reset with no
                // OldItems, so it would leave the handlers attached.
                while (SearchItems.Count > 0)
                {
                    SearchItems.RemoveAt(0);
                }

                SearchItems.Clear();
                
                SearchExpand.Clear();
                SearchDeleted.Clear();

                SearchResult = 0;
            }
        }

        /// <summary>
        /// Requests cancellation of the load worker without waiting for it, stops any search,
        /// disposes the root row, removes every row one at a time, and then forces a full garbage
        /// collection.
        /// </summary>
        public void Dispose()
        {
            _worker.CancelAsync();

            this.CancelFilter();
            
            if (FolderItems.Count > 0)
            {
                // Only the root row is disposed directly; the other rows are children of the root.
                FolderItems[0].Dispose();
            }

            while (FolderItems.Count > 0)
            {
                FolderItems.RemoveAt(0);
            }

            FolderItems.Clear();

            while (SearchItems.Count > 0)
            {
                SearchItems.RemoveAt(0);
            }

            SearchItems.Clear();

            SearchExpand.Clear();
            SearchDeleted.Clear();

            GC.Collect(2, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Carries the dispatcher and filter text into the worker as DoWorkEventArgs.Argument.
        /// </summary>
        internal class SearchFilter
        {
            public Dispatcher Dispatcher
            {
                get;
                set;
            }

            public string Filter
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Breadth-first search of the store from the root. For each directory it groups files by
        /// name with the hex suffix removed, sorts each group's items as versions, wraps them in
        /// BackupFileInstance objects, links the files and folders into the tree, and posts matches
        /// to the dispatcher thread.
        /// </summary>
        protected void OnFilter(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker w = sender as BackgroundWorker;
            SearchFilter f = e.Argument as SearchFilter;
            
            Searching = true;

            // Volume-form prefixes of the profile folders. They limit traversal below the
            // documents-and-settings prefix to the current user and public folders unless the
            // retrieve is a guest retrieve.
            string documents_and_settings_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.DocumentsAndSettings());
            string user_directory_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.CurrentUser());
            string public_folder_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.PublicFolder());

            // With no dispatcher, an empty filter or no root, the traversal is skipped, but
            // Searching is still reset below.
            if (null != f && null != f.Dispatcher && !String.IsNullOrEmpty(f.Filter) && FolderItems.Count > 0)
            {
                // Our queue represents our file search path
                try
                {
                    Queue<BackupDirectory> queue = new Queue<BackupDirectory>();

                    queue.Enqueue(FolderItems[0] as BackupDirectory);

                    BackupDirectory.IFileComparer ifileComparer = new BackupDirectory.IFileComparer();

                    // A single directory is comparable to a node with children nodes
                    while (queue.Count > 0)
                    {
                        // Cancellation is checked once per directory and again for each item, so a
                        // cancelled search stops partway through a listing.
                        if (w.CancellationPending)
                        {
                            break;
                        }

                        // This will wait if our AppEvent object is set
                        WinApi.WaitForSingleObject(
                            App.hNotSuspendedEvent,
                            WinApi.INFINITE
                            );

                        BackupDirectory node = queue.Dequeue();

                        // Holds the entire contents of the current directory node
                        // in preparation of parsing files and folders
                        IItems items = Retrieve.Items(node.StorePath);

                        // Case-insensitive keys, so "Notes.txt" and "notes.TXT" are grouped as
                        // versions of one file.
                        Dictionary<string, BackupFile> files = new Dictionary<string, BackupFile>(StringComparer.InvariantCultureIgnoreCase);
                        Dictionary<string, List<IItem>> file_instances = new Dictionary<string, List<IItem>>(StringComparer.InvariantCultureIgnoreCase);

                        List<IItem> directories = new List<IItem>();

                        // Parse through the directories and files held by this directory node
                        // In parsing each file, we build a directory level search tree
                        while (items.MoveNext())
                        {
                            if (w.CancellationPending)
                            {
                                break;
                            }

                            IItem item = items.Current;

                            // Entries with attribute bit 0x10 are held back and handled after
                            // every file of this node has been grouped.
                            if (0 != (item.Attributes & 0x10))
                            {
                                // Store our directories for later
                                directories.Add(item);
                            }
                            else
                            {
                                // Drops names ending in ".tmp" in any case and the fixed metadata
                                // file name, compared ignoring case.
                                if (item.Name.EndsWith(".tmp", StringComparison.InvariantCultureIgnoreCase) ||
                                    0 == String.Compare(".com.wdc.metadata.xml", item.Name, true))
                                {
                                    // Skip files we don't want to see
                                    continue;
                                }

                                string fileNameWithoutGUID = item.Name;

                                // Removes an "@" followed by 32 hex digits. For example, "notes@"
                                // + 32 hex digits + ".txt" becomes "notes.txt", so every version
                                // maps to the same key.
                                Match m2 = new Regex("@[0-9a-fA-F]{32}").Match(fileNameWithoutGUID);
                                if (m2.Success)
                                {
                                    fileNameWithoutGUID = fileNameWithoutGUID.Replace(m2.Value, string.Empty);
                                }

                                // Matches the filter as a case-insensitive substring of the
                                // stripped name. Each matching version item adds one to
                                // SearchResult, so a file with 3 matching versions adds 3.
                                if (-1 != fileNameWithoutGUID.IndexOf(f.Filter, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    SearchResult++;
                                
                                    BackupFile file = null;
								
                                    //These are the 'parent' instance files...
                                    if( !files.ContainsKey(fileNameWithoutGUID) )
                                    {
                                        // The first version seen creates the BackupFile. The
                                        // deleted flag is computed once per file by checking
                                        // whether the source path still exists.
                                        file = new BackupFile(node);

                                        file.Name = fileNameWithoutGUID;

                                        // This is the logic used to determine if the file has
                                        // been deleted. We can't store this state in the file
                                        // backup store, because we wouldn't know about the files
                                        // that have been deleted after the backup was made.
                                        file.IsDeleted = !Retrieve.DestinationFileExists(System.IO.Path.Combine(
                                            file.SourcePath,
                                            file.Name));

                                        // Builds the store path by replacing the volume part of
                                        // the node's source path with StoreLocation. For example,
                                        // store "S\", volume "V\", source "V\Docs\" and name
                                        // "a.txt" give "S\Docs\a.txt".
                                        file.StorePath = String.Format(
                                            "{0}{1}",
                                            StoreLocation + node.SourcePath.Replace(OriginalSourceVolume, String.Empty),
                                            fileNameWithoutGUID
                                            );
									
                                        // Without sneaking a peek at the local map file, there is no way
                                        // to determine the file's revision
									
                                        files.Add(fileNameWithoutGUID, file);
                                        file_instances.Add(fileNameWithoutGUID, new List<IItem>());
                                    }

                                    // A non-negative result means IFileComparer considers the item
                                    // equal to a version already in the list, so that item is not
                                    // added again.
                                    List<IItem> instances = file_instances[fileNameWithoutGUID];
								
                                    // Sort our instances, serious performance gain on extremely large backup stores
                                    int index = instances.BinarySearch(item, ifileComparer);
                                    if (index < 0)
                                    {
                                        instances.Insert(~index, item);
                                    }
                                }
                            }
                        }

                        // Create file instances and set flags
                        // Strip out the date timestamp from our save file name
                        // Will use the timestamp for comparison
                        foreach (BackupFile file in files.Values)
                        {
                            // Both dictionaries get their keys together, so every file finds its
                            // version list here.
                            if (file_instances.ContainsKey(file.Name))
                            {
                                List<IItem> instances = file_instances[file.Name];

                                Int16 icount = (Int16)instances.Count;

                                // The loop position becomes the instance Index; instance 0 is the
                                // first in IFileComparer order, and OnPropertyChanged treats it as
                                // the file's own version.
                                for (Int16 i = 0; i < icount; i++)
                                {
                                    var item = instances[i];

                                    var instance = new BackupFileInstance(file, i);

                                    if (0 == i)
                                    {
                                        // This should be set when instances are expanded
                                        // and we're filling in the file versions
                                        instance.IsChecked = true;
                                    }

                                    // Each instance keeps the full store name of its own version,
                                    // suffix included, while the file keeps the stripped name.
                                    instance.Name = System.IO.Path.Combine(node.StorePath, item.Name);
                                    instance.Bytes = (Int64)item.bytes;
                                    instance.Attributes = (Int32)item.Attributes;
                                    instance.Created = item.Created;
                                    instance.Modified = item.Modified;

                                    file.InsertInstance(instance);
                                }

                                // Only multi-version files are queued, because OnSearchExpand and
                                // the version refresh logic only act on files with more than one
                                // instance.
                                if (instances.Count > 1)
                                {
                                    lock (SyncRoot)
                                    {
                                        SearchExpand.Add(file);
                                    }
                                }

                                // Deleted files are recorded even when not shown, so that turning
                                // ShowDeleted on later can add them without searching again.
                                if (file.IsDeleted)
                                {
                                    lock (SyncRoot)
                                    {
                                        SearchDeleted.Add(file);
                                    }
                                }

                                // Insert in SORTED order
                                node.InsertFile(file);

                                // Find results on the parent node - files
                                if (!file.IsDeleted || ShowDeleted)
                                {
                                    // BeginInvoke queues the insert on the UI thread; this worker
                                    // does not touch SearchItems itself.
                                    f.Dispatcher.BeginInvoke(
                                        DispatcherPriority.Normal,
                                        _SearchResult,
                                        file);
                                }
                            }
                        }

                        // Add folders for reparse
                        foreach (IItem item in directories)
                        {
                            // Below the documents-and-settings prefix, a child folder is skipped
                            // unless its source path starts with the current-user or public-folder
                            // prefix, or the retrieve is a guest retrieve.
                            string parentSource = node.SourcePath;

                            // Don't browse into these - user profiles or otherwise - on other than
                            // system volumes
                            if (parentSource.StartsWith(
                                documents_and_settings_volume,
                                StringComparison.InvariantCultureIgnoreCase))
                            {
                                string itemSource = String.Format("{0}{1}",
                                    parentSource,
                                    item.Name);

                                if (!itemSource.StartsWith(
                                    user_directory_volume,
                                    StringComparison.InvariantCultureIgnoreCase) &&
                                    !itemSource.StartsWith(
                                    public_folder_volume,
                                    StringComparison.InvariantCultureIgnoreCase) &&
                                    !IsGuestRetrieve)
                                {
                                    continue;
                                }
                            }

                            // Store entries become directory nodes: StorePath is the full store
                            // path, while Path and Name are the leaf name that
                            // RetrieveItemComparer sorts on.
                            BackupDirectory directory = new BackupDirectory(node);

                            directory.StorePath = item.FullName;

                            directory.Path = directory.Name = item.Name;

                            node.InsertFolder(directory);

                            // Every folder that is not skipped is traversed, whether or not its
                            // own name matches the filter.
                            queue.Enqueue(directory);

                            // Folders are matched by name and posted the same way as files, but
                            // never enter SearchExpand or SearchDeleted.
                            if (-1 != directory.Name.IndexOf(f.Filter, StringComparison.InvariantCultureIgnoreCase))
                            {
                                SearchResult++;

                                f.Dispatcher.BeginInvoke(
                                    DispatcherPriority.Normal,
                                    _SearchResult,
                                    directory);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.LogEvent("Retrieve.BackupSet.OnFilter - " + ex.ToString());
                }
            }

            // Cleared before the expansion posts because OnSearchExpand does nothing while
            // Searching is true. Posts at the same priority run in order, so each file's row is
            // inserted before its versions.
            Searching = false;

            foreach (RetrieveItem item in SearchExpand)
            {
                if (w.CancellationPending)
                {
                    break;
                }

                f.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    _SearchExpand,
                    item);
            }
        }
        
        /// <summary>
        /// Walks the whole store breadth-first once, with no filter, to compute totals. Each node's
        /// subfolders are linked into the tree and its file and byte totals are set, and after
        /// every directory it raises "UpdateTotals" from the worker thread.
        /// </summary>
        protected void OnLoad(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker w = sender as BackgroundWorker;

            string documents_and_settings_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.DocumentsAndSettings());
            string user_directory_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.CurrentUser());
            string public_folder_volume = VolumeInfo.PathAsVolume(SpecialFolderPath.PublicFolder());

            // Our queue represents our file search path
            try
            {
                Queue<BackupDirectory> queue = new Queue<BackupDirectory>();

                queue.Enqueue(FolderItems[0] as BackupDirectory);

                // A single directory is comparable to a node with children nodes
                while (queue.Count > 0)
                {
                    if (w.CancellationPending)
                    {
                        // Marks the worker result as cancelled so that the RunWorkerCompleted
                        // result reports cancellation.
                        e.Cancel = true;

                        break;
                    }

                    // A new comparer is created for each directory; it only orders version items
                    // within one name group.
                    BackupDirectory.IFileComparer ifileComparer = new BackupDirectory.IFileComparer();

                    // This will wait if our AppEvent object is set
                    WinApi.WaitForSingleObject(
                        App.hNotSuspendedEvent,
                        WinApi.INFINITE
                        );

                    BackupDirectory node = queue.Dequeue();

                    // Unlike OnFilter, files are grouped here only for counting; no BackupFile is
                    // added to the node.
                    IItems items = Retrieve.Items(node.StorePath);

                    // Holds the entire contents of the current directory node
                    // in preparation of parsing files and folders
                    Dictionary<string, BackupFile> files = new Dictionary<string, BackupFile>(StringComparer.InvariantCultureIgnoreCase);
                    Dictionary<string, List<IItem>> file_instances = new Dictionary<string, List<IItem>>(StringComparer.InvariantCultureIgnoreCase);

                    List<IItem> directories = new List<IItem>();

                    // Parse through the directories and files held by this directory node
                    // In parsing each file, we build a directory level search tree
                    while (items.MoveNext())
                    {
                        IItem item = items.Current;

                        if (0 != (item.Attributes & 0x10))
                        {
                            // Store our directories for later
                            directories.Add(item);
                        }
                        else
                        {
                            if (item.Name.EndsWith(".tmp", StringComparison.InvariantCultureIgnoreCase) ||
                                0 == String.Compare(".com.wdc.metadata.xml", item.Name, true))
                            {
                                // Skip files we don't want to see
                                continue;
                            }

                            string fileNameWithoutGUID = item.Name;

                            Match m2 = new Regex("@[0-9a-fA-F]{32}").Match(fileNameWithoutGUID);
                            if (m2.Success)
                            {
                                fileNameWithoutGUID = fileNameWithoutGUID.Replace(m2.Value, string.Empty);
                            }

                            BackupFile file = null;
								
                            // These are the 'parent' instance files...
                            if( !files.ContainsKey(fileNameWithoutGUID) )
                            {
                                file = new BackupFile(node);

                                file.Name = fileNameWithoutGUID;

                                // This is the logic used to determine if the file has
                                // been deleted. We can't store this state in the file
                                // backup store, because we wouldn't know about the files
                                // that have been deleted after the backup was made.
                                file.IsDeleted = !Retrieve.DestinationFileExists(System.IO.Path.Combine(
                                    file.SourcePath,
                                    file.Name));

                                file.StorePath = String.Format(
                                    "{0}{1}",
                                    StoreLocation + node.SourcePath.Replace(OriginalSourceVolume, String.Empty),
                                    fileNameWithoutGUID
                                    );
                             
                                // Without sneaking a peek at the local map file, there is no way
                                // to determine the file's revision
                                files.Add(fileNameWithoutGUID, file);
                                file_instances.Add(fileNameWithoutGUID, new List<IItem>());
                            }

                            List<IItem> instances = file_instances[fileNameWithoutGUID];
							
                            // Sort our instances, serious performace gain on extremely large backup stores
                            int index = instances.BinarySearch(item, ifileComparer);
                            if (index < 0)
                            {
                                instances.Insert(~index, item);
                            }
                        }
                    }

                    // Strip out the date timestamp from our save file name
                    // Will use the timestamp for comparison
                    long files_per_dir = 0, bytes_per_dir = 0;

                    // Each name group counts once with its first version's size. For example,
                    // versions of 100 and 120 bytes, with 100 first, add 1 file and 100 bytes.
                    foreach (BackupFile file in files.Values)
                    {
                        if (file_instances.ContainsKey(file.Name))
                        {
                            List<IItem> instances = file_instances[file.Name];

                            if (instances.Count > 0)
                            {
                                IItem item = instances[0];

                                TotalFiles++;
                                files_per_dir++;
                                
                                long bytes = (long)item.bytes;
                                
                                TotalBytes += bytes;
                                bytes_per_dir += bytes;
                            }
                        }
                    }

                    // Node totals are written under SyncRoot because GetSelectedTotals reads them
                    // under the same lock.
                    lock (SyncRoot)
                    {
                        node.TotalBytes = bytes_per_dir;
                        node.TotalFiles = files_per_dir;
                    }

                    foreach (IItem item in directories)
                    {
                        // Here cancellation and the suspend wait are also checked for each
                        // subdirectory, not only once per directory.
                        if (w.CancellationPending)
                        {
                            e.Cancel = true;

                            break;
                        }

                        // This will wait if our AppEvent object is set
                        WinApi.WaitForSingleObject(
                            App.hNotSuspendedEvent,
                            WinApi.INFINITE
                            );

                        string parentSource = node.SourcePath;

                        // Don't browse into these - user profiles or otherwise - on other than
                        // system volumes
                        if (parentSource.StartsWith(
                            documents_and_settings_volume,
                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            string itemSource = String.Format("{0}{1}",
                                parentSource,
                                item.Name);

                            if (!itemSource.StartsWith(
                                user_directory_volume,
                                StringComparison.InvariantCultureIgnoreCase) &&
                                !itemSource.StartsWith(
                                public_folder_volume,
                                StringComparison.InvariantCultureIgnoreCase) &&
                                !IsGuestRetrieve)
                            {
                                continue;
                            }
                        }

                        BackupDirectory directory = new BackupDirectory(node);

                        directory.StorePath = item.FullName;

                        directory.Path = directory.Name = item.Name;

                        node.InsertFolder(directory);

                        queue.Enqueue(directory);
                    }

                    // Raised once per directory so listeners can redraw the running TotalFiles and
                    // TotalBytes.
                    OnPropertyChanged("UpdateTotals");
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Retrieve.BackupSet.OnLoad - " + ex.ToString());
            }
        }

        /// <summary>
        /// Keeps a subscription on every row currently in either list, so their IsExpanded and
        /// IsChecked changes reach OnPropertyChanged below.
        /// </summary>
        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if( null != e.NewItems )
            {
                foreach (RetrieveItem item in e.NewItems)
                {
                    item.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChanged);
                }
            }
            if (null != e.OldItems)
            {
                foreach (RetrieveItem item in e.OldItems)
                {
                    // A newly created delegate still removes the earlier handler, because delegate
                    // equality compares the target and the method.
                    item.PropertyChanged -= new PropertyChangedEventHandler(OnPropertyChanged);
                }
            }
        }

        /// <summary>
        /// Inserts an item's visible children after row index and returns the index of the last row
        /// inserted, so callers and recursive calls continue from there. For example, a directory
        /// at row 3 holding a collapsed folder F and a file with 2 versions gives F at 4, the file
        /// at 5 and its versions at 6 and 7, and returns 7.
        /// </summary>
        private int Expand(RetrieveItem item, int index)
        {
            {
                // Expand version instances
                BackupFile file = item as BackupFile;

                // Versions are only shown as rows when a file has more than one instance.
                if (null != file && ShowVersions && file.Instances.Count > 1)
                {
                    foreach (RetrieveItem instance in file.Instances)
                    {
                        FolderItems.Insert(++index, instance);
                    }
                }
            }

            // Expand this directory
            {
                BackupDirectory directory = item as BackupDirectory;

                if (null != directory)
                {
                    // Loads the directory's children before its Folders and Files are read.
                    directory.ExpandDirectory(Retrieve, StoreLocation, OriginalSourceVolume, IsGuestRetrieve);

                    // expand all folders first
                    foreach (RetrieveItem fsi in directory.Folders)
                    {
                        FolderItems.Insert(++index, fsi);

                        // recurse for expanded nodes
                        if (fsi.IsExpanded)
                        {
                            index = Expand(fsi, index);
                        }
                    }

                    // now expand all files
                    foreach (RetrieveItem instance in directory.Files)
                    {
                        // Deleted files are skipped unless ShowDeleted is on, matching what
                        // RefreshDeletedCollection maintains.
                        if (ShowDeleted || !instance.IsDeleted)
                        {
                            FolderItems.Insert(++index, instance);

                            BackupFile file = instance as BackupFile;

                            if (null != file && ShowVersions && file.Instances.Count > 1)
                            {
                                index = Expand(instance, index);
                            }
                        }
                    }
                }

                return index;
            }
        }

        /// <summary>
        /// Removes an item's descendant rows by value rather than by position, recursing into
        /// expanded subfolders and multi-version files, then tells the directory to collapse.
        /// </summary>
        private void Collapse(RetrieveItem item)
        {
            // Version handling
            BackupFile file = item as BackupFile;

            // Remove directory items - no recursion since they can't have entries in
            // the IncludedFolder/ExcludedFolder collections - only subfolders
            if (null != file && file.Instances.Count > 1)
            {
                foreach (RetrieveItem instance in file.Instances)
                {
                    FolderItems.Remove(instance);
                }
            }

            // Directory handling
            BackupDirectory directory = item as BackupDirectory;

            if (null != directory)
            {
                foreach (RetrieveItem folder in directory.Folders)
                {
                    if (folder.IsExpanded)
                    {
                        Collapse(folder);
                    }

                    FolderItems.Remove(folder);
                }

                foreach (RetrieveItem instance in directory.Files)
                {
                    file = instance as BackupFile;

                    if (null != file && ShowVersions && file.Instances.Count > 1)
                    {
                        Collapse(instance);
                    }

                    FolderItems.Remove(instance);
                }

                directory.CollapseDirectory();
            }
        }

        /// <summary>
        /// Handles property changes raised by rows. IsExpanded inserts or removes child rows,
        /// IsChecked updates FileToInstanceMap, and both are re-raised from this BackupSet.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RetrieveItem item = sender as RetrieveItem;
            int index;
            BackupFileInstance instance;
            BackupFile file;

            switch( e.PropertyName )
            {
                case "IsExpanded":
                if( null != item )
                {
                    // If the item is not a row, IndexOf gives -1 and Expand inserts the children
                    // from row 0.
                    index = FolderItems.IndexOf(item);
                    
                    if( item.IsExpanded )
                    {
                        Expand(item, index);
                    }
                    else
                    {
                        Collapse(item);
                    }
                }

                // Re-raised with this BackupSet as the sender and no reference to the item.
                OnPropertyChanged("IsExpanded");
                break;
                
                case "IsChecked":
                   // Only instance rows affect the map; checking a file or folder row just
                   // re-raises the event.
                   instance = sender as BackupFileInstance;
                   if( null != instance )
                   {
                       file = instance.Parent as BackupFile;

                       if (null != file)
                       {
                           // Record first instance - parent display logic
                           // Parent is the latest version
                           if (0 == instance.Index)
                           {

                               // Checking the first version removes the override, so GetFile falls
                               // back to IncludedFiles for this file.
                               FileToInstanceMap.Remove(file.SourceName);
                           }
                           else
                           {
                               FileToInstanceMap[file.SourceName] = file;
                           }
                       }
                   }

                   OnPropertyChanged("IsChecked");
                break;

                default:
                break;
            }
        }

        /// <summary>
        /// First updates SearchItems for multi-version files from the last search, then FolderItems
        /// for every visible file row with more than one instance. Versions are removed, or
        /// inserted after each file, to match ShowVersions.
        /// </summary>
        public void RefreshVersionsCollection()
        {
            // Remove or insert version file instances
            lock (SyncRoot)
            foreach (RetrieveItem item in SearchExpand)
            {
                BackupFile file = item as BackupFile;

                if (null != file)
                {
                    if (!ShowVersions)
                    {
                        foreach (RetrieveItem version in file.Instances)
                        {
                            SearchItems.Remove(version);
                        }

                        continue;
                    }

                    // OnSearchExpand inserts the versions only if the file is currently a row and
                    // no search is running.
                    OnSearchExpand(item);
                }
            }

            {
                List<BackupFile> files = new List<BackupFile>();

                foreach (RetrieveItem item in FolderItems)
                {
                    BackupFile file = item as BackupFile;

                    if (null != file && file.Instances.Count > 1)
                    {
                        files.Add(file);
                    }
                }

                // Remove version file instances
                if (!ShowVersions)
                {
                    foreach (BackupFile file in files)
                    {
                        foreach (RetrieveItem version in file.Instances)
                        {
                            FolderItems.Remove(version);
                        }
                    }
                }
                else
                {
                    // Add version file instances
                    foreach (BackupFile file in files)
                    {
                        // Each file's versions go directly after its row, in Instances order.
                        int index = FolderItems.IndexOf(file);

                        foreach (RetrieveItem version in file.Instances)
                        {
                            FolderItems.Insert(++index, version);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Brings deleted files in line with ShowDeleted, first in SearchItems using SearchDeleted,
        /// then in the rows of every expanded directory in FolderItems.
        /// </summary>
        public void RefreshDeletedCollection()
        {
            // Remove or insert file instances that are flagged as deleted
            lock (SyncRoot)
            foreach (RetrieveItem item in SearchDeleted)
            {
                BackupFile file = item as BackupFile;

                if (null != file)
                {
                    if (!ShowDeleted)
                    {
                        // Remove deleted instances
                        foreach (RetrieveItem version in file.Instances)
                        {
                            SearchItems.Remove(version);
                        }

                        // Remove our file
                        lock (BackupSet.SyncRoot)
                        {
                            SearchItems.Remove(file);
                        }

                        continue;
                    }

                    // The file is reinserted at its sorted position, and its versions are added
                    // only if versions are shown.
                    OnSearchResult(item);

                    if (ShowVersions && file.Instances.Count > 1)
                    {
                        OnSearchExpand(item);
                    }
                }
            }

            {
                // Only parse expanded nodes
                List<BackupDirectory> branches = new List<BackupDirectory>();

                foreach (RetrieveItem item in FolderItems)
                {
                    BackupDirectory directory = item as BackupDirectory;

                    if (null != directory && directory.IsExpanded)
                    {
                        branches.Add(directory);
                    }
                }

                // Remove deleted file instances
                if (!ShowDeleted)
                {
                    foreach (BackupDirectory directory in branches)
                    {
                        foreach (RetrieveItem file in directory.Files)
                        {
                            if (file.IsDeleted)
                            {
                                BackupFile bfile = file as BackupFile;

                                if (null != bfile && ShowVersions && bfile.Instances.Count > 1)
                                {
                                    // Version rows are collapsed first so that none are left
                                    // behind without their file.
                                    Collapse(file);
                                }

                                FolderItems.Remove(file);
                            }
                        }
                    }
                }
                else
                {
                    // Add deleted file instances
                    foreach (BackupDirectory directory in branches)
                    {
                        // Each deleted file is placed after the row of the file before it in
                        // directory.Files, so the rows keep the directory's file order.
                        RetrieveItem previous = null;
                        
                        foreach (RetrieveItem file in directory.Files)
                        {
                            if (file.IsDeleted)
                            {
                                int index = -1;

                                if (null == previous)
                                {
                                    // The first file goes after the directory's immediate folder
                                    // rows. For example, a directory at row 2 with 3 folders gives
                                    // index 5, and the insert goes to row 6.
                                    index = FolderItems.IndexOf(directory);

                                    index += directory.Folders.Count;
                                }
                                else
                                {
                                    index = FolderItems.IndexOf(previous);
                                }

                                FolderItems.Insert(++index, file);

                                BackupFile bfile = file as BackupFile;

                                if (null != bfile && ShowVersions && bfile.Instances.Count > 1)
                                {
                                    // The versions start right after the file. For example, a file
                                    // inserted at row 6 gets its versions at rows 7 and 8.
                                    ++index;

                                    foreach (RetrieveItem instance in bfile.Instances)
                                    {
                                        FolderItems.Insert(index++, instance);
                                    }
                                }
                            }

                            previous = file;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the selection. It walks each included folder breadth-first using the node totals
        /// from OnLoad, then corrects for files included or excluded one by one. For example, an
        /// included folder with 10 files and 1000 bytes, plus an excluded file whose first version
        /// is 200 bytes, gives 9 files and 800 bytes.
        /// </summary>
        public void GetSelectedTotals(out long Files, out long Bytes)
        {
            Files = Bytes = 0;

            lock (SyncRoot)
            {
                foreach (KeyValuePair<string, BackupDirectory> dir in IncludedFolders)
                {
                    // BFS the branch for items that are checked in this folder
                    Queue<BackupDirectory> queue = new Queue<BackupDirectory>();

                    queue.Enqueue(dir.Value);

                    while (queue.Count > 0)
                    {
                        // Client code guarantees that if we're here, we at least have one
                        // or more entries in our current directory that are checked
                        BackupDirectory current = queue.Dequeue();

                        // parent directories are not selectable because they contain summary
                        // information for all of the files and subfolders

                        Files += current.TotalFiles;
                        Bytes += current.TotalBytes;

                        foreach (BackupDirectory subdir in current.Folders)
                        {
                            // Maps the store path back to source-volume form, because the
                            // dictionaries are keyed by source paths.
                            string source = subdir.StorePath.Replace(StoreLocation, OriginalSourceVolume);

                            // if this directory or one of its parent folders was selected, carry on, because
                            // we add the header for the subfolder paths - so that we can remove it later on
                            if (!IncludedFolders.ContainsKey(source) &&
                                !ExcludedFolders.ContainsKey(source))
                            {
                                queue.Enqueue(subdir);
                            }
                        }
                    }
                }

                foreach (KeyValuePair<string,BackupFile>kv in IncludedFiles)
                {
                    // If the parent is included, its folder total already counted the first
                    // version, so that count is taken back out before the file's own Bytes are
                    // added.
                    if (kv.Value.Parent.IsIncluded)
                    {
                        Files--;
                        Bytes -= kv.Value.Instances[0].Bytes;
                    }

                    Files++;
                    Bytes += kv.Value.Bytes;
                }

                foreach (KeyValuePair<string, BackupFile> kv in ExcludedFiles)
                {
                    // An excluded file in an included folder removes the first version that the
                    // folder total counted.
                    if (kv.Value.Parent.IsIncluded)
                    {
                        Files--;
                        Bytes -= kv.Value.Instances[0].Bytes;
                    }
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raises PropertyChanged on the calling thread; OnLoad and OnFilter call it from worker
        /// threads.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
