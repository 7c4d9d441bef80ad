/*
 * Drives the backup page. It loads the backup rules for the selected source partition and
 * destination drive, shows capacity gauges and per-category selections, and lets the user switch
 * between category and file/folder modes, enable or disable backup, apply or revert selection
 * edits and manage the schedule. ResetInformation is the central refresh: it rebuilds source and
 * destination state from the App selections, starts the statistics worker once, and reloads which
 * categories are selected and active. Long operations (apply changes, start backup, error list)
 * run as lambdas on thread-pool tasks that disable the main window through the dispatcher and call
 * back into this instance. A background loop refreshes progress and notification text every two
 * seconds, and GaugeStatistics events report tallying and backup status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading.Tasks;
using QuateLix.Backup.FileFolder;
using QuateLix.Controls;
using QuateLix.Converters;
using QuateLix.Statistics;
using QuateLix.Utilities;
using WDUtilities;
using QuateLix.Extensions;
using System.Globalization;
using WDDM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Security.AccessControl;
using System.Windows.Input;
using System.Security.Principal;

namespace QuateLix.Backup
{
	/// <summary>
	/// Interaction logic for Content.xaml
	/// </summary>
	public partial class Content : ScrollableArea, INotifyPropertyChanged
	{
		/// <summary>
		/// Category ID to selected flag, as read from or written to the rules engine. It is
		/// reassigned from Rules.GetSelectedCategories in ResetInformation, and apply and revert
		/// skip category work whenever it is null.
		/// </summary>
		Dictionary<string, bool> _selectedCategories = new Dictionary<string, bool>();
		/// <summary>
		/// Holds only the six content categories, so anything bound to BackupCategories sees those
		/// six and never the FileFolder category.
		/// </summary>
		ObservableCollection<BackupCategory> backupCategories = new ObservableCollection<BackupCategory>();
		/// <summary>
		/// Holds every category, FileFolder included, keyed by ID case-insensitively. The loops
		/// that commit, roll back or activate selections walk this map, so FileFolder takes part in
		/// them too.
		/// </summary>
		Dictionary<string, BackupCategory> mapIDtoCategory = new Dictionary<string, BackupCategory>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Kept as a lambda field with the Content passed in as c, because an instance field
		/// initializer cannot refer to this. OnApplyChanges runs it on a thread-pool task.
		/// </summary>
		Action<System.Windows.Threading.Dispatcher, RulesEngineProxy, Window, string, string, bool, Content> actionApplyChanges = (dispatcher, rules, mainWindow, source, destination, scheduled, c) =>
		{
			try
			{
				// Invoke is synchronous, so the window is disabled and shows the wait cursor
				// before any rules work starts.
				dispatcher.Invoke((Action<Window>)delegate(Window x)
				{
					x.Cursor = System.Windows.Input.Cursors.Wait;
					((UIElement)x.Content).IsEnabled = false;
				}
				, mainWindow);

				if (c.IsFileFolder)
				{
					// The cache is applied only when it holds pending edits; with an empty cache
					// the edit flag and the tree are left as they are.
					if ( ! rules.IsFileFolderCacheEmpty() )										// XD-620: As of Nov 16, 2012, Rules.ApplyCategoryCache was not returning any data if the SR's cache file was empty.  I did not investigate why.
					{
						rules.ApplyFileFolderCache(Environment.UserName, scheduled);

						// Refresh is queued at Background priority so the file/folder tree reloads
						// after current UI work, without blocking this worker thread.
						dispatcher.BeginInvoke(DispatcherPriority.Background, (Action<Content>)((x) =>
						{
							x.PART_FileFolder.Refresh();
						}), c);

						// Clears the pending-edit flag now that the cache has been written.
						c.Information.IsSelectedChanged = false;
					}
				}
				else
				{
					if (c._selectedCategories != null)
					{
						// Each category's current selection is committed and copied into the
						// dictionary sent to the rules engine. For example, Music toggled on gives
						// _selectedCategories[Music ID] = true before SetCategoryRules runs.
						foreach (var item in c.mapIDtoCategory)
						{
							item.Value.CommitSelected();
							c._selectedCategories[item.Key] = item.Value.IsSelected;
						}
						rules.SetCategoryRules(Environment.UserName, source, destination, c._selectedCategories, scheduled);
					}
				}

				// Reloads the page on the UI thread from the rules just written.
				dispatcher.Invoke((Action<Content>)((x) =>
				{
					x.ResetInformation();
				}), c);
			}
			catch (Exception e)
			{
				// Failures reach only the console; the finally block still re-enables the window.
				Console.WriteLine(e.Message);
			}
			finally
			{
				// Runs on success and on failure, so an exception in the rules calls does not
				// leave the window disabled.
				dispatcher.Invoke((Action<Window>)delegate(Window x)
				{
					x.Cursor = null;
					((UIElement)x.Content).IsEnabled = true;
				}
				, mainWindow);
			}
		};

		/// <summary>
		/// Same pattern as actionApplyChanges: all state arrives as parameters, and EnableBackup
		/// runs the lambda on a task. applyChanges decides whether pending selections are saved
		/// first; categoryBackup picks the mode passed to EnableBackup.
		/// </summary>
		Action<Dispatcher, RulesEngineProxy, Window, bool, bool, bool, string, string, BackupCategory, Content> actionStartBackup = (dispatcher, rules, mainWindow, applyChanges, categoryBackup, scheduled, source, destination, fileFolder, c) =>
		{
			try
			{
				dispatcher.Invoke((Action<Window>)delegate(Window x)
				{
					x.Cursor = System.Windows.Input.Cursors.Wait;
					((UIElement)x.Content).IsEnabled = false;
				}
				, mainWindow);

				// Same steps as actionApplyChanges, so edits made before enabling are saved before
				// backup is switched on.
				if (applyChanges)
				{
					if (c.IsFileFolder)
					{
						if ( ! rules.IsFileFolderCacheEmpty() )							// XD-620: As of Nov 16, 2012, Rules.ApplyCategoryCache was not returning any data if the SR's cache file was empty.  I did not investigate why.
						{
							rules.ApplyFileFolderCache(Environment.UserName, scheduled);

							dispatcher.BeginInvoke(DispatcherPriority.Background, (Action<Content>)((x) =>
							{
								x.PART_FileFolder.Refresh();
							}), c);

							c.Information.IsSelectedChanged = false;
						}
					}
					else
					{
						if (c._selectedCategories != null)
						{
							foreach (var item in c.mapIDtoCategory)
							{
								item.Value.CommitSelected();
								c._selectedCategories[item.Key] = item.Value.IsSelected;
							}
							rules.SetCategoryRules(Environment.UserName, source, destination, c._selectedCategories, scheduled);
						}
					}
				}

				dispatcher.Invoke((Action<Window>)delegate(Window x)
				{
					x.Cursor = System.Windows.Input.Cursors.Wait;
					((UIElement)x.Content).IsEnabled = false;
				}
				, mainWindow);

				// Active state follows each category's selection, except that the FileFolder
				// category is forced active.
				foreach (var item in c.mapIDtoCategory)
				{
					item.Value.IsActive = item.Value.IsSelected;

					// XD-618: FileFolder really is weird.  We only ever let the user toggle between folder/files and category modes
					// so our other 6 categories can never be turned off.  We should also never allow the user to turn off the file and
					// folder category because it's the inverse of the other 6.
					if (String.Compare(fileFolder.CategoryID, item.Key, true) == 0)
					{
						item.Value.IsActive = true;
					}
				}

				// The true argument switches backup on for this source and destination pair, with
				// the requested mode and scheduled flag.
				rules.EnableBackup(Environment.UserName, source, destination, true, categoryBackup, scheduled);

				// SetIsActive runs before ResetInformation so the reload sees the new status when
				// it computes each category's IsActive.
				c.SetIsActive();

				dispatcher.Invoke((Action<Content>)((x) =>
				{
					x.ResetInformation();
				}), c);

				// Only when the rules engine now reports an active status does the page re-read
				// the stored mode preference, write it back, update the schedule button and
				// re-query commands.
				if (c.Information.IsActive != BackupInformation.ActiveStatus.NotActive)
				{
					c.IsFileFolder = ! GaugeStatistics.GetPreferenceIsCategoryBackup(c.Source, c.Destination.MountPointRules);

					GaugeStatistics.SetPreferenceIsCategoryBackup(c.Source, c.Destination.MountPointRules, ! c.IsFileFolder);

					dispatcher.Invoke((Action<Content>)((x) =>
					{
						if (x.Schedule != null && !x.IsOnBoarding)
						{
							x.PART_Button_Schedule.Visibility = (x.Schedule.Scheduled ? Visibility.Visible : Visibility.Collapsed);
						}
						x.Information.BackupActionText = x.BackupActionText;

						// Queued from inside the UI callback so command CanExecute states are
						// re-evaluated after these changes.
						dispatcher.BeginInvoke(DispatcherPriority.Normal, (TimerDispatcherDelegate)c.TimerWorkItem);

						// During onboarding, a successful enable moves on by running the Next
						// command, if it can execute for this control.
						if (x.IsOnBoarding)
						{
							RoutedCommand nextCommand = CommandLibrary.Next;
							if (nextCommand != null && nextCommand.CanExecute(null, x))
							{
								nextCommand.Execute(null, x);
							}
						}
					}), c);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				dispatcher.Invoke((Action<Window>)delegate(Window x)
				{
					x.Cursor = null;
					((UIElement)x.Content).IsEnabled = true;
				}
				, mainWindow);
			}
		};

		/// <summary>
		/// Builds the error list off the UI thread, then shows it modally through the dispatcher.
		/// The window is re-enabled there because OnRequestNavigate disabled it before starting
		/// this task.
		/// </summary>
		Action<Dispatcher, string, string, bool> ShowErrors = (dispatcher, source, destination, IsBackupEnabled) =>
		{
			try
			{
				BackupErrorsList errors = new BackupErrorsList(source, destination);
				dispatcher.Invoke((Action<BackupErrorsList>)((x) =>
				{
					Application.Current.MainWindow.Cursor = null;
					((UIElement)Application.Current.MainWindow.Content).IsEnabled = true;

					ErrorsDlg dlg = new ErrorsDlg();
					dlg.PART_BackupNow.IsEnabled = IsBackupEnabled;
					dlg.Errors = errors;
					dlg.Owner = Application.Current.MainWindow;
					dlg.ApplyTemplate();
					// Accepting the dialog starts an immediate backup for the same pair; the
					// dialog's backup button is enabled only when backup is enabled.
					if (dlg.ShowDialog().Value)
					{
						WDBackupService.WDBackupManager wdbm = new WDBackupService.WDBackupManager();
						wdbm.BackupNow(source, destination);
					}
				}), errors);
			}
			catch (Exception err)
			{
				// If building the list or showing the dialog fails, the error is logged and the
				// window is still re-enabled so it does not stay locked.
				ApplicationLog.Instance.LogEvent("Backup.Content.ShowErrors - " + err.ToString());
				dispatcher.Invoke((Action)(() =>
				{
					Application.Current.MainWindow.Cursor = null;
					((UIElement)Application.Current.MainWindow.Content).IsEnabled = true;
				}));
			}
		};

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		/// <summary>
		/// Rules proxy for this page. Several paths (the statistics loop, SetIsActive, the info
		/// handlers) create their own RulesEngineProxy instead.
		/// </summary>
		public RulesEngineProxy Rules { get; private set; }

		protected void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public ObservableCollection<BackupCategory> BackupCategories
		{
			get { return backupCategories; }
			private set { backupCategories = value; }
		}

		private Schedule _schedule;
		public Schedule Schedule
		{
			get { return _schedule; }
			// Replacing the schedule refreshes the enable/disable button text. Reading that text
			// also raises the ScheduledStatusVisibility change.
			set 
			{ 
				_schedule = value;
				Information.BackupActionText = BackupActionText;
			}
		}

		/// <summary>
		/// Shared handler for PropertyChanged from Information, the file/folder control and the App
		/// object. Events raised on another thread are re-posted to the dispatcher with BeginInvoke
		/// and handled there.
		/// </summary>
		protected void OnInformationPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (!this.Dispatcher.CheckAccess())
				{
					this.Dispatcher.BeginInvoke(new PropertyChangedEventHandler(OnInformationPropertyChanged), sender, e);
					return;
				}

				switch (e.PropertyName)
				{
					// When the page becomes selected, everything is reloaded from the rules.
					case "IsSelected":
						if (Information.IsSelected)
						{
							ResetInformation();
						}
						break;

					// A rules change in the file/folder control marks the page as having unsaved
					// edits.
					case "BackupRules":
						Information.IsSelectedChanged = true;
						break;

					// An activation change refreshes the badge-related properties on both drives;
					// errors here are ignored.
					case "IsActivated":
						try
						{
							if (PART_Source.Drive != null)
							{
								PART_Source.Drive.OnPropertyChanged("IsProFeature");
								PART_Source.Drive.OnPropertyChanged("ProFeatureBadge");
								PART_Source.Drive.OnPropertyChanged("ProFeatureBadgeToolTip");
							}
							if (PART_Destination.Drive != null)
							{
								PART_Destination.Drive.OnPropertyChanged("IsProFeature");
								PART_Destination.Drive.OnPropertyChanged("ProFeatureBadge");
								PART_Destination.Drive.OnPropertyChanged("ProFeatureBadgeToolTip");
							}
						}
						catch
						{
						}
						break;
				}
			}
			catch(Exception err)
			{
				Console.WriteLine(err.Message);
			}
		}

		private BackupInformation _information;
		public BackupInformation Information
		{
			get { return _information; }
			// Moves the change subscription from the old object to the new one. Assigning null
			// would throw at the += line.
			set
			{
				if (_information != null)
					_information.PropertyChanged -= new PropertyChangedEventHandler(OnInformationPropertyChanged);

				_information = value;
				_information.PropertyChanged += new PropertyChangedEventHandler(OnInformationPropertyChanged);
			}
		}

		public bool IsOnBoarding { get; set; }

		private bool _isFileFolder = false;
		public bool IsFileFolder
		{
			get { return _isFileFolder; }
			// Raises the IsFileFolder change on every set, even when the value is unchanged. The
			// layout itself is switched by SetCategoryOrFileFolderDisplay.
			set
			{
				_isFileFolder = value;
				OnPropertyChanged("IsFileFolder");
			}
		}

		public BackupCategory Documents { get; private set; }
		public BackupCategory Mail { get; private set; }
		public BackupCategory Movies { get; private set; }
		public BackupCategory Music { get; private set; }
		public BackupCategory Other { get; private set; }
		public BackupCategory Pictures { get; private set; }
		/// <summary>
		/// Not in BackupCategories and not wired to OnSelectedChanged, but present in
		/// mapIDtoCategory, where it is always set active.
		/// </summary>
		public BackupCategory FileFolder { get; private set; }

		private DiskGaugeStack _sourceStack;
		private DiskGaugeStack _destinationStack;
		/// <summary>
		/// Created once by ResetInformation; its loop ends only when App.hExitEvent is signaled.
		/// </summary>
		private BackgroundWorker statisticsWorker;

		/// <summary>
		/// Order matters here: the categories and the two mode texts are set up before Information,
		/// and Information before SetCategoryOrFileFolderDisplay, which reads all of them.
		/// </summary>
		public Content()
		{
			InitializeComponent();

			Rules = new RulesEngineProxy();
			
			this.PART_FileFolder.PropertyChanged += new PropertyChangedEventHandler(OnInformationPropertyChanged);

			// These static events drive the tally and backup-status notifications handled below.
			GaugeStatistics.OnTallyStarted += new EventHandler<EventArgs>(OnTallyStarted);
			GaugeStatistics.OnTallyCompleted += new EventHandler<EventArgs>(OnTallyCompleted);
			GaugeStatistics.BackupStatus += new GaugeStatistics.BackupStatusHandler(OnBackupStatus);

			Documents = new BackupCategory();
			Documents.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_DOCUMENTS");
			Documents.CategoryID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
			Documents.AutomationId = 2100;
			Documents.AutomationName = "Documents";

			Mail = new BackupCategory();
			Mail.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MAIL");
			Mail.CategoryID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
			Mail.AutomationId = 2101;
			Mail.AutomationName = "Mail";

			Movies = new BackupCategory();
			Movies.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MOVIES");
			Movies.CategoryID = "631e23d7-b381-44d5-8201-4204fe508cf3";
			Movies.AutomationId = 2102;
			Movies.AutomationName = "Movies";

			Music = new BackupCategory();
			Music.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_MUSIC");
			Music.CategoryID = "891fd160-92b3-4c13-bcdb-6688053906ff";
			Music.AutomationId = 2103;
			Music.AutomationName = "Music";

			Other = new BackupCategory();
			Other.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_OTHER");
			Other.CategoryID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
			Other.AutomationId = 2104;
			Other.AutomationName = "Other";

			Pictures = new BackupCategory();
			Pictures.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_PICTURES");
			Pictures.CategoryID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
			Pictures.AutomationId = 2105;
			Pictures.AutomationName = "Pictures";

			FileFolder = new BackupCategory();
			FileFolder.Description = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_FILES_CATEGORY");
			FileFolder.CategoryID = "10368936-d088-40ae-95e0-34118c846e87";
			FileFolder.AutomationId = 2106;
			FileFolder.AutomationName = "FileFolder";

			backupCategories.Add(Documents);
			backupCategories.Add(Mail);
			backupCategories.Add(Movies);
			backupCategories.Add(Music);
			backupCategories.Add(Other);
			backupCategories.Add(Pictures);

			// FileFolder enters the map but not the list, so loops over the map also touch it.
			mapIDtoCategory.Add(Documents.CategoryID, Documents);
			mapIDtoCategory.Add(Mail.CategoryID, Mail);
			mapIDtoCategory.Add(Movies.CategoryID, Movies);
			mapIDtoCategory.Add(Music.CategoryID, Music);
			mapIDtoCategory.Add(Other.CategoryID, Other);
			mapIDtoCategory.Add(Pictures.CategoryID, Pictures);
			mapIDtoCategory.Add(FileFolder.CategoryID, FileFolder);

			// Only the six content categories feed the unsaved-selection flag.
			Documents.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);
			Mail.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);
			Movies.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);
			Music.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);
			Other.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);
			Pictures.PropertyChanged += new PropertyChangedEventHandler(OnSelectedChanged);

			_fileFolderBackupText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_FILEFOLDER_TOGGLEBTNTXT");
			_categoryBackupText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_CATEGORY_TOGGLEBTNTXT");

			// Information starts with every notice and progress element hidden; ResetInformation
			// and the status handlers show them later.
			Information = new BackupInformation();
			Information.NotificationForground = NotificationInformation.TextBrush;
			Information.SuccessVisibility = Visibility.Collapsed;
			Information.WarningVisibility = Visibility.Collapsed;
			Information.ProgressBarVisibility = Visibility.Collapsed;
			Information.BarberPoleVisibility = Visibility.Collapsed;
			Information.ViewFilesText = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_HYPERLINK_VIEWFILES");
			Information.FilesNotBackedUpText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_LABEL_FILESNOTBACKEDUP");
			Information.BytesNotBackedUpText = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_LABEL_SIZE");
			Information.ApplyChangesText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_APPLYCHANGES");
			Information.RevertChangesText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_REVERT");
			Information.PauseBackupText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_STOPBACKUP");
			Information.ResumeBackupText = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_STARTBACKUP");
            Information.ComputerNameText = ComputerMgr.ComputerName;
			Information.HelpSource = "BACKUP_INFO_URL_FP_BCKP2A";

			Information.TextHeaderFolder = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_TABLECOLUMN_FOLDER");
			Information.TextHeaderFile = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_TABLECOLUMN_FILE");
			Information.TextHeaderSize = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_TABLECOLUMN_SIZE");
			Information.TextHeaderType = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_TABLECOLUMN_TYPE");
			Information.TextHeaderDate = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_TABLECOLUMN_DATE");

			// Needs IsFileFolder, the two mode texts and Information, all set above.
			SetCategoryOrFileFolderDisplay();

			App app = Application.Current as App;
			// App property changes reuse the same handler, which reacts to IsActivated and ignores
			// names it does not handle.
			app.PropertyChanged += new PropertyChangedEventHandler(OnInformationPropertyChanged);
		}

		/// <summary>
		/// On any selection or commit change, recomputes the unsaved-selection flag as the OR of
		/// the six categories' own flags. For example, one edited Mail category is enough to make
		/// it true.
		/// </summary>
		void OnSelectedChanged(object sender, PropertyChangedEventArgs e)
		{
			BackupCategory bc = sender as BackupCategory;

			if (bc != null)
			{
				switch (e.PropertyName)
				{
					case "IsSelected":
					case "IsSelectedCommitted":
						Information.IsSelectedChanged = Documents.IsSelectedChanged || Mail.IsSelectedChanged || Movies.IsSelectedChanged || Music.IsSelectedChanged || Other.IsSelectedChanged || Pictures.IsSelectedChanged;
						break;

					default:
						break;
				}
			}
		}
		
		private delegate void TimerDispatcherDelegate();
		/// <summary>
		/// Forces WPF to re-evaluate command CanExecute handlers so command-bound buttons pick up
		/// state changed elsewhere. Several places queue it through the dispatcher.
		/// </summary>
		private void TimerWorkItem()
		{
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Re-runs the refresh for the partition the user picked. ResetInformation detaches this
		/// handler while it sets partitions itself.
		/// </summary>
		void OnSystemPartitionSelectionChanged(object sender, EventArgs e)
		{
			ResetInformation(PART_Source.SelectedPartition);
		}
				
		/// <summary>
		/// Set by SetIsActiveInfo and cleared by SetIsInactiveInfo. The statistics loop uses it to
		/// choose between progress and idle messages.
		/// </summary>
		bool IsBackupActive { get; set; }

		/// <summary>
		/// Central refresh. setTo, when given, asks to switch the source to that partition. Any
		/// exception is logged and ends the refresh, so later steps may be skipped.
		/// </summary>
		private void ResetInformation(WDDM.PartitionInfo setTo = null)
		{
			try
			{
				Rules.LoadRules();

				App app = Application.Current as App;

				// Without a destination nothing else can be shown, so the schedule button is
				// hidden and the rest is skipped.
				if (app.SelectedDestDrive == null)
				{
					PART_Button_Schedule.Visibility = Visibility.Hidden;
					return;
				}

				bool LoadRulesBackupTimeRule = false;

				// A requested partition from a drive of a different type than the App's current
				// source is dropped, and the App's own partition is used instead.
				if ( (PART_Source.Drive != null) && ( ! PART_Source.Drive.DriveType.Equals(App.SelectedSourceDrive.DriveType) ) )
					setTo = null;

				// Source state is rebuilt only when no partition is selected yet or the selected
				// one differs from the App's; an equal URI skips the rebuild.
				if ( (PART_Source.SelectedPartition == null) ||
				     (String.Compare(PART_Source.SelectedPartition.URI, app.SelectedSourcePartition) != 0) )
				{
					// Detached while this code sets SelectedPartition itself, so those changes do
					// not re-enter ResetInformation through OnSystemPartitionSelectionChanged. The
					// finally block re-attaches it.
					PART_Source.SelectionChanged -= new EventHandler(OnSystemPartitionSelectionChanged);

					try
					{
						if ( (setTo != null) &&
							 (String.Compare(app.SelectedSourcePartition, setTo.URI) != 0) )
							app.SelectedSourcePartition = setTo.URI;

						// Source becomes the requested partition's URI if one remains, otherwise
						// the App's selection.
						Source = (setTo == null) ? app.SelectedSourcePartition : setTo.URI;
	
						// Cloud-type source devices are cloned with their selected partition.
						// Other sources are rebuilt as a local device with one partition built
						// from the mount point label and rules path.
						if ( (App.SelectedSourceDrive is CloudSourceDevice) ||
							 (App.SelectedSourceDrive is BaiduSourceDevice) )
						{
							// If the partition changed, we need to bind new events for the new selection.
							PART_Source.Drive = App.SelectedSourceDrive.CloneWithSelectedPartition();
						}
						else
						{
							// If the partition changed, we need to bind new events for the new selection.
							PART_Source.Drive = new LocalSourceDevice(App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber);
							PART_Source.AddPartition(App.SelectedSourceDrive.MountPointLabel, App.SelectedSourceDrive.MountPointRules);
						}
									
						// XD-556: Always select the first partition of the source device
						PART_Source.SelectedPartition = PART_Source.Drive.Partitions[0];

						//		
						// sync up the user selection with Device 
						//
						if (IsOnBoarding)
						{
							// During onboarding the device's partition list is cut down to the
							// chosen partition alone. Partitions is then raised so the view
							// redraws.
							PartitionInfo pi = PART_Source.SelectedPartition;
							if (pi != null)
							{
								PART_Source.Drive.Partitions.Clear();
								PART_Source.Drive.Partitions.Add(pi);
							
								PART_Source.Drive.OnPropertyChanged("Partitions");

								PART_Source.SelectedPartition = pi;
							}
						}
			 
						// After a source rebuild, the rules-dependent setup below runs only if the
						// destination has a Win32 mount point.
						LoadRulesBackupTimeRule = ((app.SelectedDestDrive != null) && !String.IsNullOrEmpty(app.SelectedDestDrive.MountPointWin32)) ;
					}
					finally
					{
						PART_Source.SelectionChanged += new EventHandler(OnSystemPartitionSelectionChanged);
					}
				}

				// The destination's rules path is compared with the destination control's selected
				// URI. A mismatch, including a first run with nothing selected, rebuilds the
				// destination and forces the rules-dependent setup.
				string dest = (app.SelectedDestDrive != null) ? app.SelectedDestDrive.MountPointRules : String.Empty;
				string selDest = (PART_Destination.SelectedPartition != null) ? PART_Destination.SelectedPartition.URI : String.Empty;

				if ( ! dest.Equals(selDest) )
				{
					LoadRulesBackupTimeRule = true;

					PART_Destination.Drive = app.SelectedDestDrive.CloneWithSelectedPartition();
					PART_Destination.SelectedPartition = PART_Destination.Drive.Partitions[0];

					Destination = app.SelectedDestDrive;
				}

				// Wires the file/folder control to the current rules and pair, starts the
				// statistics worker on first use, and reloads the active status and the stored
				// mode preference.
				if (LoadRulesBackupTimeRule)
				{
					PART_FileFolder.Rules = Rules;
					PART_FileFolder.Destination = PART_Destination.SelectedPartition.URI;
					PART_FileFolder.Source = Source;

					if (this.statisticsWorker == null)
					{
						this.statisticsWorker = new BackgroundWorker();
						this.statisticsWorker.DoWork += new DoWorkEventHandler(OnStatistics);
						this.statisticsWorker.RunWorkerAsync(this.Information);
					}

					SetIsActive();

					IsFileFolder = ! GaugeStatistics.GetPreferenceIsCategoryBackup(Source, Destination.MountPointRules);
					SetCategoryOrFileFolderDisplay();

				}
			
				if (!IsOnBoarding)
				{
					// A fresh Schedule is built on every refresh outside onboarding. During
					// onboarding, Schedule keeps its old value, which may be null.
					this.Schedule = new Schedule(app.SelectedDestDrive, PART_Source.Drive, Source, !IsFileFolder);
				}
				
				if (this.Schedule != null)
				{
					if (!IsOnBoarding)
					{
						PART_Button_Schedule.Visibility = (this.Schedule.Scheduled ? Visibility.Visible : Visibility.Hidden);
					}
				}

				//need guarantee the ScheduleStatus refreshed along with the Schedule change
				OnPropertyChanged("ScheduledStatusVisibility");
				// Reading BackupActionText queries the rules engine and raises
				// ScheduledStatusVisibility.
				Information.BackupActionText = BackupActionText;

				//
				// Set up Categories
				//
				long SrcTotalCapacity = PART_Source.Drive.TotalCapacity;
				long SrcFreeCapacity = PART_Source.Drive.FreeCapacity;

				Information.SourceFreeCapacity = SrcFreeCapacity;
				Information.SourceTotalCapacity = SrcTotalCapacity;

				Information.DestinationFreeCapacity = Destination.FreeCapacity;
				Information.DestinationTotalCapacity = Destination.TotalCapacity;

				// Binds the source gauge to tally counters with no error fields, and the
				// destination gauge to backup and error counters; both calls receive the current
				// mode.
				GaugeStatistics.SetBindings(this.Dispatcher, PART_Source.Drive, Destination, PART_Source, false, false,
												PART_FilesTally,
												PART_BytesTally,
												null,
												null,
												new Nullable<bool>(IsFileFolder));

				GaugeStatistics.SetBindings(this.Dispatcher, PART_Source.Drive, Destination, PART_Destination, true, false,
												PART_FilesBackup,
												PART_BytesBackup,
												PART_FilesError,
												PART_BytesError,
												new Nullable<bool>(IsFileFolder));

				Information.FreeTrialInfoVisibility = IsOnBoarding ? Visibility.Collapsed : Visibility.Visible;
				Information.SuccessVisibility = Visibility.Collapsed;
				Information.WarningVisibility = Visibility.Collapsed;
				Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP2A" : "BACKUP_INFO_URL_FP_BCKP2A";

				// The statistics loop also calls this whenever its event is signaled.
				Rules.SetRetrieveContentsFolder();

				//
				// Set up this selections categories
				//
				_selectedCategories = Rules.GetSelectedCategories(Environment.UserName, Source, Destination.MountPointRules);
				foreach (var item in mapIDtoCategory)
				{
					bool Sel = false;

					if ( (_selectedCategories != null) &&
						 (_selectedCategories.ContainsKey(item.Key)) )
					{
						Sel = _selectedCategories[item.Key];
					}

					item.Value.IsSelected = Sel;
					item.Value.CommitSelected();

					item.Value.IsActive = ( (Information.IsActive != BackupInformation.ActiveStatus.NotActive ) && item.Value.IsSelected);

					// XD-618: FileFolder really is weird.  We only ever let the user toggle between folder/files and category modes
					// so our other 6 categories can never be turned off.  We should also never allow the user to turn off the file and
					// folder category because it's the inverse of the other 6.
					if (String.Compare(FileFolder.CategoryID, item.Key, true) == 0)
					{
						item.Value.IsActive = true;
					}
				}

				// Re-queries commands once the refresh is done.
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, (TimerDispatcherDelegate)TimerWorkItem);
			}
			catch (Exception e)
			{
				ApplicationLog.Instance.LogEvent("Backup.Content.ResetInformation - " + e.ToString());
			}
		}

		/// <summary>
		/// Maps each selected category to its flag by ID; nothing selected gives None. FileFolder's
		/// ID has no case, so it never adds a flag. The switch compares case-sensitively against
		/// the IDs set in the constructor, unlike mapIDtoCategory.
		/// </summary>
		protected WDBackupService.CategoryFlags GetSelectedCategories()
		{
			WDBackupService.CategoryFlags cats = WDBackupService.CategoryFlags.None;

			foreach (var item in mapIDtoCategory)
			{
				if (item.Value.IsSelected)
				{
					switch (item.Value.CategoryID)
					{
						case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b":
							cats |= WDBackupService.CategoryFlags.Documents;
							break;
						
						case "64922e64-4c9a-45bc-bc84-b889fc50553c":
							cats |= WDBackupService.CategoryFlags.Mail;
							break;
						
						case "631e23d7-b381-44d5-8201-4204fe508cf3":
							cats |= WDBackupService.CategoryFlags.Movies;
							break;

						case "891fd160-92b3-4c13-bcdb-6688053906ff":
							cats |= WDBackupService.CategoryFlags.Music;
							break;

						case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6":
							cats |= WDBackupService.CategoryFlags.Other;
							break;

						case "5de283e7-7e31-4c19-800a-0edf9cee3664":
							cats |= WDBackupService.CategoryFlags.Pictures;
							break;
					}
				}
			}

			return cats;
		}

		/// <summary>
		/// Skipped until Source is known. Used capacity is total minus free, clamped at zero. For
		/// example, 500 GB total and 120 GB free store 380 GB; free above total stores 0.
		/// </summary>
		protected void GetSourceSideTotals()
		{
			//
			// Update the source since we may have deleted files
			//
			if ( ! String.IsNullOrEmpty(Source) )
			{
				long SrcTotalCapacity = PART_Source.Drive.TotalCapacity;
				long SrcFreeCapacity = PART_Source.Drive.FreeCapacity;

				Information.SourceFreeCapacity = SrcFreeCapacity;
				Information.SourceTotalCapacity = SrcTotalCapacity;

				GaugeStatistics.SetSourceUsedCapacity(Source, Math.Max(SrcTotalCapacity - SrcFreeCapacity, 0L));
			}
		}

		/// <summary>
		/// Same as the source side, keyed by the destination's rules path, and skipped while
		/// Destination is null.
		/// </summary>
		protected void GetDestinationSideTotals()
		{
			//
			// Update the destination since we may have deleted files
			//
			if (Destination != null)
			{
				long TotalCapacity = Destination.TotalCapacity;
				long FreeCapacity = Destination.FreeCapacity;

				Information.DestinationFreeCapacity = FreeCapacity;
				Information.DestinationTotalCapacity = TotalCapacity;

				GaugeStatistics.SetDestinationUsedCapacity(Destination.MountPointRules, Math.Max(TotalCapacity - FreeCapacity, 0L));
			}
		}

		/// <summary>
		/// With the Win32 CreateEvent argument order, this is a manual-reset event that starts
		/// unsignaled. It stays signaled until the statistics loop resets it.
		/// </summary>
		protected IntPtr hSetRetireveContentFolderEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, string.Empty);

		/// <summary>
		/// Background loop of statisticsWorker. Each pass waits up to 2000 ms on the exit event and
		/// the content-folder event. When both are signaled the lower index is reported, so exit
		/// takes priority. A timeout is the regular two-second refresh tick.
		/// </summary>
		private void OnStatistics(object sender, DoWorkEventArgs e)
		{
			RulesEngineProxy rules = null;
			BackupInformation infobackup = e.Argument as BackupInformation;
			
			// Signaled at start so the first wait returns at once and the content folder is set
			// before the first refresh.
			WinApi.SetEvent(this.hSetRetireveContentFolderEvent);
			
			IntPtr [] arHandles = new IntPtr [] { App.hExitEvent, this.hSetRetireveContentFolderEvent };
			
			while (true)
			{
				try
				{
					rules = new RulesEngineProxy();

					switch (WinApi.WaitForMultipleObjects((uint)(arHandles.Length), arHandles, false, 2000))
					{
						case WinApi.WAIT_OBJECT_0:
							return;

						case WinApi.WAIT_OBJECT_0 + 1:
							try
							{
								// If SetRetrieveContentsFolder throws, ResetEvent is skipped and
								// the event stays signaled, so the next wait retries at once.
								rules.SetRetrieveContentsFolder();
								WinApi.ResetEvent(this.hSetRetireveContentFolderEvent);
							}
							catch { }
							break;

						case WinApi.WAIT_TIMEOUT:
							// A zero timeout only polls. The refresh runs when the app is not
							// suspended; otherwise this tick is skipped.
							if (WinApi.WaitForSingleObject(App.hNotSuspendedEvent, 0) == WinApi.WAIT_OBJECT_0)
							{
								// Work is done only while the page is selected or onboarding.
								if (Information.IsSelected || IsOnBoarding)
								{
									//
									// We could be running on startup but not displayed due to QuickStart
									//
									if (String.IsNullOrEmpty(Source) || (Destination == null))
									{
										infobackup.IsUpgrading = false;
									}

									GetSourceSideTotals();
									GetDestinationSideTotals();

									if (IsBackupActive)
									{
										// XD-2954 - stop updating values for attached source
										if (!WdDeviceExtension.CanTally(PART_Source.Drive) || IsFileFolder)
										{
											// When the source cannot be tallied or file/folder
											// mode is on, progress uses destination-wide totals
											// with a null source; otherwise it uses totals for
											// this exact pair.
											Information.ProgressBarMaximum = GaugeStatistics.GetBytesTally(null, Destination.MountPointRules);
											Information.ProgressBarValue = GaugeStatistics.GetBytesBackup(null, Destination.MountPointRules);
										}
										else
										{
											Information.ProgressBarMaximum = GaugeStatistics.GetBytesTally(Source, Destination.MountPointRules);
											Information.ProgressBarValue = GaugeStatistics.GetBytesBackup(Source, Destination.MountPointRules);
										}
										
										// Those same cases show a plain copying text with no
										// sizes. Tallyable category backups show backed-up and
										// total bytes, each formatted with two decimals.
										if (IsFileFolder || !WdDeviceExtension.CanTally(PART_Source.Drive))
										{
											Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_COPYING");
										}
										else
										{
											Information.SuccessVisibility = Visibility.Collapsed;
											Information.ProgressBarVisibility = Visibility.Visible;
											Information.BarberPoleVisibility = Visibility.Visible;
											Information.Notification = String.Format(LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_COPIED"),
																							Converters.SizeConverter.TotalString(Information.ProgressBarValue, "#0.00"),
																							Converters.SizeConverter.TotalString(Information.ProgressBarMaximum, "#0.00"));
										}
									}
									else
									{
										// While backup is not active, each tick refreshes the idle
										// view.
										SetIsInactiveInfo();
									}
								}
							}
							break;
					}
				}
				catch (Exception err)
				{
					// Errors are logged, and the loop goes on to the next wait.
					ApplicationLog.Instance.LogEvent("Backup.Content.OnStatistics - " + err.ToString());
				}
			}
		}

		public bool IsBackingUp { get; private set; }
		/// <summary>
		/// Set by OnTallyStarted and cleared by OnTallyCompleted. A running tally overrides idle
		/// notifications.
		/// </summary>
		public bool IsTalling { get; private set; }

		/// <summary>
		/// While nothing is being copied, the start of a tally shows the finding-files text and the
		/// barber pole. During a backup only the flag changes.
		/// </summary>
		private void OnTallyStarted(object sender, EventArgs args)
		{
			IsTalling = true;

			if (!IsBackingUp)
			{
				Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP1A" : "BACKUP_INFO_URL_FP_BCKP1A";
				Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("HOME_NOTIFICATION_FINDINGFILES");
				Information.ProgressBarVisibility = Visibility.Visible;
				Information.BarberPoleVisibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// The end of a tally clears the flag and, when not backing up, hides progress and shows
		/// the mode hint.
		/// </summary>
		private void OnTallyCompleted(object sender, EventArgs args)
		{
			IsTalling = false;
			Information.HelpSource = "BACKUP_INFO_URL_FP_BCKP2A";

			if (!IsBackingUp)
			{
				Information.ProgressBarVisibility = Visibility.Collapsed;
				Information.BarberPoleVisibility = Visibility.Collapsed;
				Information.Notification = LormeVia.LocaleMgr.Instance.LookupString(IsFileFolder ? "BACKUP_NOTIFICATION_FILEFOLDER_MODE" : "BACKUP_NOTIFICATION_CATEGORY_MODE");
			}
		}

		/// <summary>
		/// Chooses the idle notification. Nothing backed up yet means ready. Otherwise the success
		/// mark shows only with zero errors, and a scheduled backup with files still pending also
		/// reads ready. For example, scheduled with 100 selected, 80 backed up and 0 errors shows
		/// the success mark with text ready; unscheduled with 3 errors reads partial backup.
		/// </summary>
		private void SetBackupInfoMessage()
		{
			if (Information.FilesBackedUp <= 0)
			{
				Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_NOTIFICATION_READYTOBACKUP");
			}
			else
			{
				Information.SuccessVisibility = (Information.FilesNotBackedUp == 0) ? Visibility.Visible : Visibility.Collapsed;

				bool scheduled = (Schedule != null) && Schedule.Scheduled;
				if (scheduled &&
					(Information.FilesSelectedForBackup > Information.FilesBackedUp))
				{
					Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_NOTIFICATION_READYTOBACKUP");
				}
				else
				{
					Information.Notification = LormeVia.LocaleMgr.Instance.LookupString((Information.FilesNotBackedUp == 0) ? "BACKUP_NOTIFICATION_BACKUPSUCCESS" : "BACKUP_NOTIFICATION_PARTIALBACKUP");
				}
			}
		}

		/// <summary>
		/// Reads the five counters for this source and destination pair; Destination must already
		/// be set.
		/// </summary>
		private void GetStats()
		{
			Information.FilesNotBackedUp = GaugeStatistics.GetFilesError(Source, Destination.MountPointRules);
			Information.FilesSelectedForBackup = GaugeStatistics.GetFilesTally(Source, Destination.MountPointRules);
			Information.FilesBackedUp = GaugeStatistics.GetFilesBackup(Source, Destination.MountPointRules);
			Information.ProgressBarMaximum = GaugeStatistics.GetBytesTally(Source, Destination.MountPointRules);
			Information.ProgressBarValue = GaugeStatistics.GetBytesBackup(Source, Destination.MountPointRules);
		}

		/// <summary>
		/// Handles an active-status report. Backing up is assumed in file/folder mode and for
		/// untallyable sources, and otherwise when fewer files are backed up than selected. For
		/// example, 100 selected and 100 backed up in category mode is idle, with success shown if
		/// no files failed.
		/// </summary>
		private void SetIsActiveInfo()
		{
			IsBackupActive = true;
			Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP3A" : "BACKUP_INFO_URL_FP_BCKP3A";
			GetStats();

			RulesEngineProxy rules = new RulesEngineProxy();
			// Nothing in this block runs unless backup is enabled for the current mode;
			// SetIsActive still runs after it.
			if (rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder))
			{
				IsBackingUp = (IsFileFolder || (! WdDeviceExtension.CanTally(PART_Source.Drive)) || Information.FilesSelectedForBackup > Information.FilesBackedUp);
				if (IsBackingUp)
				{
					Information.SuccessVisibility = Visibility.Collapsed;
					Information.ProgressBarVisibility = Visibility.Visible;
					Information.BarberPoleVisibility = Visibility.Visible;

					if ( IsFileFolder || (! WdDeviceExtension.CanTally(PART_Source.Drive)) )
					{
							Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_COPYING");
					}
					else
					{
						Information.Notification = String.Format(LormeVia.LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_COPIED"),
																	Converters.SizeConverter.TotalString(Information.ProgressBarValue, "#0.00"),
																	Converters.SizeConverter.TotalString(Information.ProgressBarMaximum, "#0.00"));
					}
				}
				else
				{
					Information.SuccessVisibility = (Information.FilesSelectedForBackup == Information.FilesBackedUp && Information.FilesNotBackedUp == 0) ? Visibility.Visible : Visibility.Collapsed;
					Information.ProgressBarVisibility = Visibility.Collapsed;
					Information.BarberPoleVisibility = Visibility.Collapsed;

					SetBackupInfoMessage();
					
                    // A running tally overrides the idle message just set.
                    if (IsTalling)
                    {
                        Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP1A" : "BACKUP_INFO_URL_FP_BCKP1A";
                        Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("HOME_NOTIFICATION_FINDINGFILES");
                        Information.ProgressBarVisibility = Visibility.Visible;
                        Information.BarberPoleVisibility = Visibility.Visible;
                    }
				}
			}

			SetIsActive();
		}

		/// <summary>
		/// Handles an inactive-status report: progress is pinned at 100 of 100 and hidden. If the
		/// rules still have backup enabled, the normal idle message is used; otherwise the text
		/// reads stopped when files were ever backed up, or shows the mode hint.
		/// </summary>
		private void SetIsInactiveInfo()
		{
			GetStats();

			Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP4A" : "BACKUP_INFO_URL_FP_BCKP4A";

			IsBackingUp = false;
			Information.ProgressBarMaximum = 100;
			Information.ProgressBarValue = 100;

			Information.ProgressBarVisibility = Visibility.Collapsed;
			Information.BarberPoleVisibility = Visibility.Collapsed;

			RulesEngineProxy rules = new RulesEngineProxy();
			if (rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder))
			{
				SetBackupInfoMessage();
			}
			else
			{
				if (Information.FilesBackedUp > 0)
				{
					Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("BACKUP_NOTIFICATION_BACKUPSTOPPED");
				}
				else
				{
					Information.Notification = LormeVia.LocaleMgr.Instance.LookupString(IsFileFolder ? "BACKUP_NOTIFICATION_FILEFOLDER_MODE" : "BACKUP_NOTIFICATION_CATEGORY_MODE");

					if (IsTalling)
					{
						Information.HelpSource = IsOnBoarding ? "BACKUP_INFO_URL_BCKP1A" : "BACKUP_INFO_URL_FP_BCKP1A";
						Information.Notification = LormeVia.LocaleMgr.Instance.LookupString("HOME_NOTIFICATION_FINDINGFILES");
						Information.ProgressBarVisibility = Visibility.Visible;
						Information.BarberPoleVisibility = Visibility.Visible;
					}
				}
			}

			// Cleared near the end so the statistics loop shows the idle view from now on.
			IsBackupActive = false;
			SetIsActive();
		}

		/// <summary>
		/// Reports for other destinations are ignored; the rules-path comparison is
		/// case-insensitive. Failures are logged.
		/// </summary>
		private void OnBackupStatus(string destination, bool isActive)
		{
			try
			{
				if ( (this.Destination != null) && (String.Compare(Destination.MountPointRules, destination, true) == 0) )
				{
					if (isActive)
					{
						SetIsActiveInfo();
					}
					else
					{
						SetIsInactiveInfo();
					}
				}
			}
			catch (Exception e)
			{
				ApplicationLog.Instance.LogEvent("Backup.Content.OnBackupStatus - " + e.ToString());
			}
		}

		/// <summary>
		/// Set only by ResetInformation and empty until the first refresh, which is why many
		/// methods check it first.
		/// </summary>
		public string Source
		{
			get;
			private set;
		}

		public WdDrive Destination
		{
			get;
			private set;
		}
		
		/// <summary>
		/// At run time only, builds the gauges once and then loads state. Onboarding hides the
		/// action and schedule buttons before that load.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				PART_Expander.Header = LormeVia.LocaleMgr.Instance.LookupString("GENERIC_DISCLOSURETRIANGLE_ADVANCEDVIEW");

				InitializeSource();
				InitializeDestination();

				if (IsOnBoarding)
				{
					PART_BackupAction.Visibility = Visibility.Collapsed;
					PART_Button_Schedule.Visibility = Visibility.Collapsed;
				}

				ResetInformation();
			}
		}

		/// <summary>
		/// Disables the window and reads the enable state on the UI thread, then loads and shows
		/// the error list from a task. ShowErrors re-enables the window.
		/// </summary>
		private void OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;
			((UIElement)Application.Current.MainWindow.Content).IsEnabled = false;

			bool IsBackupEnabled = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, ! IsFileFolder);

			Task.Factory.StartNew(() =>
			{
				ShowErrors(this.Dispatcher, Source, Destination.MountPointRules, IsBackupEnabled);
			});
		}

		/// <summary>
		/// Runs once, guarded by _sourceStack. Binds the gauge capacities to Information and adds a
		/// system entry, one entry per category and a file/folder entry.
		/// </summary>
		private void InitializeSource()
		{
			if (_sourceStack == null)
			{
				_sourceStack = FindName("PART_Source") as DiskGaugeStack;
				_sourceStack.ApplyTemplate();

				// Initial drive built from the App's source drive type and serial;
				// ResetInformation replaces it later.
				_sourceStack.Drive = new WdDrive(App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber, false, String.Empty, false);
				_sourceStack.GroupName = "System";

				Binding bFreeCapacity = new Binding("SourceFreeCapacity");
				bFreeCapacity.Source = Information;
				_sourceStack.Gauge.SetBinding(DiskGauge.FreeCapacityProperty, bFreeCapacity);

				Binding bTotalCapacity = new Binding("SourceTotalCapacity");
				bTotalCapacity.Source = Information;
				_sourceStack.Gauge.SetBinding(DiskGauge.TotalCapacityProperty, bTotalCapacity);

				BooleanXorConverter boolXor = new BooleanXorConverter();

				DiskGaugeContent contentBackupCategory = new DiskGaugeContent();
				contentBackupCategory.CategoryID = "0CDC103E-20E6-4708-A44C-240DF68A0C71";
				contentBackupCategory.Category = "BACKUP_CATEGORY_SYSTEM";
				contentBackupCategory.Margin = new Thickness(0, 0, 0, 2);
				contentBackupCategory.BorderThickness = new Thickness(1);

				DiskGaugeContent contentCategoryPictures = new DiskGaugeContent();
				contentCategoryPictures.CategoryID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
				contentCategoryPictures.Category = "BACKUP_CATEGORY_PICTURES";
				contentCategoryPictures.Margin = new Thickness(0);
				contentCategoryPictures.Style = (Style)FindResource("SourceContent");

				// A one-way binding from each source gauge content's UsedCapacity onto the
				// category's TotalBytes, so each category reports its size on the source.
				Binding bPictures = new Binding("UsedCapacity");
				bPictures.Mode = BindingMode.OneWay;
				bPictures.Source = contentCategoryPictures;
				Pictures.SetBinding(ContentCategory.TotalBytesProperty, bPictures);

				DiskGaugeContent contentCategoryOther = new DiskGaugeContent();
				contentCategoryOther.CategoryID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
				contentCategoryOther.Category = "BACKUP_CATEGORY_OTHER";
				contentCategoryOther.Margin = new Thickness(0);
				contentCategoryOther.Style = (Style)FindResource("SourceContent");

				Binding bOther = new Binding("UsedCapacity");
				bOther.Mode = BindingMode.OneWay;
				bOther.Source = contentCategoryOther;
				Other.SetBinding(ContentCategory.TotalBytesProperty, bOther);

				DiskGaugeContent contentCategoryMusic = new DiskGaugeContent();
				contentCategoryMusic.CategoryID = "891fd160-92b3-4c13-bcdb-6688053906ff";
				contentCategoryMusic.Category = "BACKUP_CATEGORY_MUSIC";
				contentCategoryMusic.Margin = new Thickness(0);
				contentCategoryMusic.Style = (Style)FindResource("SourceContent");

				Binding bMusic = new Binding("UsedCapacity");
				bMusic.Mode = BindingMode.OneWay;
				bMusic.Source = contentCategoryMusic;
				Music.SetBinding(ContentCategory.TotalBytesProperty, bMusic);

				DiskGaugeContent contentCategoryMovies = new DiskGaugeContent();
				contentCategoryMovies.CategoryID = "631e23d7-b381-44d5-8201-4204fe508cf3";
				contentCategoryMovies.Category = "BACKUP_CATEGORY_MOVIES";
				contentCategoryMovies.Margin = new Thickness(0);
				contentCategoryMovies.Style = (Style)FindResource("SourceContent");

				Binding bMovies = new Binding("UsedCapacity");
				bMovies.Mode = BindingMode.OneWay;
				bMovies.Source = contentCategoryMovies;
				Movies.SetBinding(ContentCategory.TotalBytesProperty, bMovies);

				DiskGaugeContent contentCategoryMail = new DiskGaugeContent();
				contentCategoryMail.CategoryID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
				contentCategoryMail.Category = "BACKUP_CATEGORY_MAIL";
				contentCategoryMail.Margin = new Thickness(0);
				contentCategoryMail.Style = (Style)FindResource("SourceContent");

				Binding bMail = new Binding("UsedCapacity");
				bMail.Mode = BindingMode.OneWay;
				bMail.Source = contentCategoryMail;
				Mail.SetBinding(ContentCategory.TotalBytesProperty, bMail);

				DiskGaugeContent contentCategoryDocuments = new DiskGaugeContent();
				contentCategoryDocuments.CategoryID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
				contentCategoryDocuments.Category = "BACKUP_CATEGORY_DOCUMENTS";
				contentCategoryDocuments.Margin = new Thickness(0);
				contentCategoryDocuments.Style = (Style)FindResource("SourceContent");

				Binding bDocuments = new Binding("UsedCapacity");
				bDocuments.Mode = BindingMode.OneWay;
				bDocuments.Source = contentCategoryDocuments;
				Documents.SetBinding(ContentCategory.TotalBytesProperty, bDocuments);

				DiskGaugeContent contentFileFolder = new DiskGaugeContent();
				contentFileFolder.CategoryID = "10368936-d088-40ae-95e0-34118c846e87";
				contentFileFolder.Category = "BACKUP_FILES_CATEGORY";
				contentFileFolder.Margin = new Thickness(0);
				contentFileFolder.Style = (Style)FindResource("SourceContent");

				// The system entry is added without the second argument. The file/folder entry has
				// no category bound to it.
				_sourceStack.Gauge.AddContent(contentBackupCategory);
				_sourceStack.Gauge.AddContent(contentCategoryDocuments, true);
				_sourceStack.Gauge.AddContent(contentCategoryMail, true);
				_sourceStack.Gauge.AddContent(contentCategoryMovies, true);
				_sourceStack.Gauge.AddContent(contentCategoryMusic, true);
				_sourceStack.Gauge.AddContent(contentCategoryOther, true);
				_sourceStack.Gauge.AddContent(contentCategoryPictures, true);
				_sourceStack.Gauge.AddContent(contentFileFolder, true);
				// The gauge is hidden in file/folder mode; SetCategoryOrFileFolderDisplay keeps it
				// in step afterwards.
				_sourceStack.Gauge.Visibility = IsFileFolder ? Visibility.Hidden : Visibility.Visible;
			}
		}

		/// <summary>
		/// Runs once, guarded by _destinationStack. Destination contents get no category bindings,
		/// and the other-backups and versions entries are added after the category entries without
		/// the second argument.
		/// </summary>
		private void InitializeDestination()
		{
			if (_destinationStack == null)
			{
				_destinationStack = PART_Destination;
				_destinationStack.ApplyTemplate();

				DestinationContentVisibilityConverter visibilityConverter = new DestinationContentVisibilityConverter();

				_destinationStack.GroupName = "EcoSystem";

				Binding bFreeCapacity = new Binding("DestinationFreeCapacity");
				bFreeCapacity.Source = Information;
				_destinationStack.Gauge.SetBinding(DiskGauge.FreeCapacityProperty, bFreeCapacity);

				Binding bTotalCapacity = new Binding("DestinationTotalCapacity");
				bTotalCapacity.Source = Information;
				_destinationStack.Gauge.SetBinding(DiskGauge.TotalCapacityProperty, bTotalCapacity);

				DiskGaugeContent contentCategoryVersions = new DiskGaugeContent();
				contentCategoryVersions.CategoryID = "3231EBCA-AF6D-49DB-A66E-8A065EB7AAD2";
				contentCategoryVersions.Category = "BACKUP_CATEGORY_VERSIONS";
				contentCategoryVersions.Margin = new Thickness(0, 2, 0, 0);

				DiskGaugeContent contentCategoryPictures = new DiskGaugeContent();
				contentCategoryPictures.CategoryID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
				contentCategoryPictures.Category = "BACKUP_CATEGORY_PICTURES";
				contentCategoryPictures.Margin = new Thickness(0);
				contentCategoryPictures.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryOther = new DiskGaugeContent();
				contentCategoryOther.CategoryID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
				contentCategoryOther.Category = "BACKUP_CATEGORY_OTHER";
				contentCategoryOther.Margin = new Thickness(0);
				contentCategoryOther.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryMusic = new DiskGaugeContent();
				contentCategoryMusic.CategoryID = "891fd160-92b3-4c13-bcdb-6688053906ff";
				contentCategoryMusic.Category = "BACKUP_CATEGORY_MUSIC";
				contentCategoryMusic.Margin = new Thickness(0);
				contentCategoryMusic.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryMovies = new DiskGaugeContent();
				contentCategoryMovies.CategoryID = "631e23d7-b381-44d5-8201-4204fe508cf3";
				contentCategoryMovies.Category = "BACKUP_CATEGORY_MOVIES";
				contentCategoryMovies.Margin = new Thickness(0);
				contentCategoryMovies.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryMail = new DiskGaugeContent();
				contentCategoryMail.CategoryID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
				contentCategoryMail.Category = "BACKUP_CATEGORY_MAIL";
				contentCategoryMail.Margin = new Thickness(0);
				contentCategoryMail.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryDocuments = new DiskGaugeContent();
				contentCategoryDocuments.CategoryID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
				contentCategoryDocuments.Category = "BACKUP_CATEGORY_DOCUMENTS";
				contentCategoryDocuments.Margin = new Thickness(0);
				contentCategoryDocuments.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentFileFolder = new DiskGaugeContent();
				contentFileFolder.CategoryID = "10368936-d088-40ae-95e0-34118c846e87";
				contentFileFolder.Category = "BACKUP_FILES_CATEGORY";
				contentFileFolder.Margin = new Thickness(0);
				contentFileFolder.Style = (Style)FindResource("DestinationContent");

				DiskGaugeContent contentCategoryOtherBackups = new DiskGaugeContent();
				contentCategoryOtherBackups.CategoryID = "EC86D9F4-5A10-493F-B6B0-B7128E46A5CC";
				contentCategoryOtherBackups.Category = "BACKUP_CATEGORY_OTHER_BACKUPS";
				contentCategoryOtherBackups.Margin = new Thickness(0, 2, 0, 0);
				contentCategoryOtherBackups.Style = (Style)FindResource("OtherBackupContent");

				_destinationStack.Gauge.AddContent(contentCategoryDocuments, true);
				_destinationStack.Gauge.AddContent(contentCategoryMail, true);
				_destinationStack.Gauge.AddContent(contentCategoryMovies, true);
				_destinationStack.Gauge.AddContent(contentCategoryMusic, true);
				_destinationStack.Gauge.AddContent(contentCategoryOther, true);
				_destinationStack.Gauge.AddContent(contentCategoryPictures, true);
				_destinationStack.Gauge.AddContent(contentFileFolder, true);
				_destinationStack.Gauge.AddContent(contentCategoryOtherBackups);
				_destinationStack.Gauge.AddContent(contentCategoryVersions);
			}
		}

		/// <summary>
		/// Ignored until source and destination are known. It reads Schedule, which
		/// ResetInformation builds outside onboarding. The work runs in actionApplyChanges on a
		/// task.
		/// </summary>
		private void OnApplyChanges(object sender, RoutedEventArgs e)
		{
			if (!String.IsNullOrEmpty(Source) && (Destination != null))
			{
				Window mainWindow = Application.Current.MainWindow;

				Task.Factory.StartNew(() =>
				{
					actionApplyChanges(this.Dispatcher, Rules, mainWindow, Source, Destination.MountPointRules, this.Schedule.Scheduled, this);
				}, TaskCreationOptions.PreferFairness);
			}
		}

		/// <summary>
		/// Runs on the UI thread. File/folder mode drops the pending cache; category mode rolls
		/// each category back and mirrors the result into _selectedCategories.
		/// </summary>
		private void OnRevertChanges(object sender, RoutedEventArgs e)
		{
			if (IsFileFolder)
			{
				Rules.ClearFileFolderCache();
				Information.IsSelectedChanged = false;
				PART_FileFolder.Refresh();
			}
			else
			{
				if (_selectedCategories != null)
				{
					foreach (var item in mapIDtoCategory)
					{
						item.Value.RollbackSelected();
						_selectedCategories[item.Key] = item.Value.IsSelected;
					}
				}
			}
		}

		/// <summary>
		/// Both toggles are unavailable while an upgrade is in progress.
		/// </summary>
		public void ToggleBackupKindCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !Information.IsUpgrading;
		}

		public void ToggleBackupModeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = !Information.IsUpgrading;
		}

		/// <summary>
		/// Switches the layout between modes. The mode button shows the other mode's text; for
		/// example, file/folder mode shows the category text. Hidden keeps the space reserved,
		/// while Collapsed releases it.
		/// </summary>
		private void SetCategoryOrFileFolderDisplay()
		{
			Information.BackupModeText = IsFileFolder ? _categoryBackupText : _fileFolderBackupText;

			Grid grid = FindName("PART_LeftDataColumn") as Grid;
			grid.Visibility = IsFileFolder ? Visibility.Hidden : Visibility.Visible;
			PART_Expander.Visibility = IsFileFolder ? Visibility.Hidden : Visibility.Visible;

			PART_DockFileFolder.Visibility = IsFileFolder ? Visibility.Visible : Visibility.Collapsed;

			if (_sourceStack != null)
			{
				_sourceStack.Gauge.Visibility = IsFileFolder ? Visibility.Hidden : Visibility.Visible;
			}

			Button btn = FindName("PART_ApplyChanges_FileFolder") as Button;
			btn.Visibility = IsFileFolder ? Visibility.Visible : Visibility.Hidden;

			btn = FindName("PART_RevertChanges_FileFolder") as Button;
			btn.Visibility = IsFileFolder ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Asks for confirmation unless that is turned off, and only an explicit false cancels. It
		/// then flips the mode, saves it in settings and as the per-pair preference, redraws,
		/// refreshes with the current partition, and rebuilds the schedule when backup is enabled
		/// for the new mode.
		/// </summary>
		public void ToggleBackupModeExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			bool Switch = true;

			if ( ! Properties.Settings.Default.DontShowSwitchingBackupPlanDialog )
			{
				SwitchingBackupPlanDlg dlg = new SwitchingBackupPlanDlg();
				dlg.Owner = Application.Current.MainWindow;
				dlg.ApplyTemplate();
				if (dlg.ShowDialog() == false)
				{
					Switch = false;
				}
			}

			if (Switch)
			{
				IsFileFolder = !IsFileFolder;

				Properties.Settings.Default.FileFolderMode = IsFileFolder;
				Properties.Settings.Default.Save();

				GaugeStatistics.SetPreferenceIsCategoryBackup(Source, Destination.MountPointRules, !IsFileFolder);

				SetCategoryOrFileFolderDisplay();

				InvalidateVisual();
				ResetInformation(PART_Source.SelectedPartition);
				
				App app = Application.Current as App;
				if (app.SelectedDestDrive != null)
				{
					bool bIsActive = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder);
					if (bIsActive)
					{
						this.Schedule = new Schedule(app.SelectedDestDrive, PART_Source.Drive, Source, !IsFileFolder);
					}  
				}

				Information.BackupActionText = BackupActionText;
			}
		}

		/// <summary>
		/// Asks the rules engine about both modes. NotActive is the default, and when both are
		/// enabled the first query decides. Fresh action text is pushed afterwards.
		/// </summary>
		public void SetIsActive()
		{
			RulesEngineProxy rules = new RulesEngineProxy();
			bool FileFolderBackup = rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, true);
			bool CategoryBackup = rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, false);

			Information.IsActive = BackupInformation.ActiveStatus.NotActive;

			if (FileFolderBackup)
			{
				Information.IsActive = BackupInformation.ActiveStatus.Category;
			}
			else if (CategoryBackup)
			{
				Information.IsActive = BackupInformation.ActiveStatus.FileFolder;
			}

			OnPropertyChanged("BackupActionText");
			Information.BackupActionText = BackupActionText;

		}

		/// <summary>
		/// Raised by name through OnPropertyChanged; outside onboarding it needs a non-null
		/// Schedule.
		/// </summary>
		private Visibility ScheduledStatusVisibility
		{
			get
			{
				if (!IsOnBoarding)
				{
					if (!Schedule.Scheduled)
					{
						return Visibility.Collapsed;
					}
					else
					{
						return Visibility.Visible;
					}
				}
				else
				{
					return Visibility.Collapsed;
				}
			}
		}

		private string _fileFolderBackupText;
		private string _categoryBackupText;

		/// <summary>
		/// Returns the enable or disable label for the current mode, or empty when the pair is
		/// unknown. Each read queries the rules engine and raises ScheduledStatusVisibility.
		/// </summary>
		private string BackupActionText
		{
			get
			{
				if (!String.IsNullOrEmpty(Source) && (Destination != null) && !String.IsNullOrEmpty(Destination.MountPointRules))
				{
					bool isActive = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder);

					OnPropertyChanged("ScheduledStatusVisibility");

					if (isActive == false)
					{
						return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_ENABLEBACKUP");
					}
					else
					{
						return LormeVia.LocaleMgr.Instance.LookupString("BACKUP_BUTTON_DISABLEBACKUP");
					}
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// Acts only when the new schedule differs from the current one. It stores a copy and, if
		/// backup is enabled, re-enables it with the new scheduled flag, registers the schedule
		/// with the service and updates the schedule button. Errors are shown to the user.
		/// </summary>
		internal void BackupKindChanged(Schedule newSchedule)
		{
			try
			{

				if (!newSchedule.Equals(this.Schedule))
				{
					this.Schedule = new Schedule(newSchedule);

					if (!String.IsNullOrEmpty(Source) && (Destination != null) && !String.IsNullOrEmpty(Destination.MountPointRules))
					{
						bool isActive = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder);

						if (isActive)
						{
							Rules.EnableBackup(Environment.UserName, Source, Destination.MountPointRules, isActive, !IsFileFolder, this.Schedule.Scheduled);
							SetSchedule();

							//need to handle the case when schedule status has changed but backup is active
							if (!IsOnBoarding)
							{
								if (this.Schedule != null)
								{
									PART_Button_Schedule.Visibility = (this.Schedule.Scheduled ? Visibility.Visible : Visibility.Collapsed);
								}
							}
						}

						Information.BackupActionText = BackupActionText;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());

				WindowHelper.ShowException(ex);
			}
		}

		internal void ToggleBackupKindExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{

			if (!String.IsNullOrEmpty(Source) && (Destination != null) && !String.IsNullOrEmpty(Destination.MountPointRules))
			{
				BackupKindDlg dlg = new BackupKindDlg();
				dlg.Owner = Application.Current.MainWindow;
				// The dialog edits a copy, so cancelling leaves Schedule untouched.
				dlg.Schedule = new Schedule(this.Schedule);

				if (dlg.ShowDialog().Value)
				{
					BackupKindChanged(dlg.Schedule);
				}
				
			}
		}

		/// <summary>
		/// Unless turned off, a confirmation dialog runs first, and no result counts as No, which
		/// keeps backup on. Then notices are hidden, every category is deactivated, backup is
		/// turned off unscheduled, status is refreshed and the schedule button is hidden.
		/// </summary>
		internal void DisableBackup(RulesEngineProxy rules)
		{
			if (!Properties.Settings.Default.DontShowStopBackupDialog)
			{
				var dlg = new StopBackupDlg();
				dlg.Owner = Application.Current.MainWindow;
				dlg.ApplyTemplate();
				// If NO return (leaving backup enabled), if YES pass through...
				if ((dlg.ShowDialog() ?? false) == false)
				{
					return;
				}
			}

			Information.WarningVisibility = Visibility.Collapsed;
			Information.SuccessVisibility = Visibility.Collapsed;

			foreach (var item in mapIDtoCategory)
			{
				item.Value.IsActive = false;
			}

			rules.EnableBackup(Environment.UserName, Source, Destination.MountPointRules, false, !IsFileFolder, false);

			SetIsActive();
			
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, (TimerDispatcherDelegate)TimerWorkItem);
			PART_Button_Schedule.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Pending changes are saved first when the apply button is enabled, or in category mode
		/// when no category rules exist yet. The main window is read here on the UI thread and
		/// passed into actionStartBackup, which runs on a task.
		/// </summary>
		internal void EnableBackup(RulesEngineProxy rules, bool scheduled)
		{
			bool applyChanges = (PART_ApplyChanges.IsEnabled ||
			                     (!IsFileFolder && !rules.HasCategoryBackupRules(Environment.UserName, Source, Destination.MountPointRules)));
			Window mainWindow = Application.Current.MainWindow;

			Task.Factory.StartNew(() =>
			{
				actionStartBackup(this.Dispatcher, rules, mainWindow, applyChanges, !IsFileFolder, scheduled, Source, Destination.MountPointRules, this.FileFolder, this);
			}, TaskCreationOptions.PreferFairness);
		}

		/// <summary>
		/// Toggles backup for the current mode. Before enabling, the service schedule is deleted or
		/// registered to match Schedule.
		/// </summary>
		internal void BackupActionExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			try
			{
				if (!String.IsNullOrEmpty(Source) && (Destination != null) && !String.IsNullOrEmpty(Destination.MountPointRules))
				{
					bool bIsScheduled = this.Schedule != null && this.Schedule.Scheduled;

					bool isActive = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder);

					if (isActive)
					{
						DisableBackup(Rules);
					}
					else
					{
						// The last argument names the other mode here, so this asks whether that
						// mode's backup is on; an explicit No in the dialog cancels.
						if (Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, IsFileFolder))
						{
							var dlg = new ChangingPeferredBackupPlanDlg();
							dlg.Owner = Application.Current.MainWindow;
							dlg.ApplyTemplate();
							var resultOwn = dlg.ShowDialog();
							if (resultOwn.HasValue && resultOwn.Value == false)
							{
								return;
							}
						}

						if (!bIsScheduled)
						{
							DeleteSchedule();
						}
						else
						{
							SetSchedule();
						}

						EnableBackup(Rules, bIsScheduled);
					}

					Information.BackupActionText = BackupActionText;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());

				WindowHelper.ShowException(ex);
			}
		}

		/// <summary>
		/// Fills the schedule status window with next, last and missed run times, with the backup
		/// button gated by the enable state. Any failure while reading times leaves those fields
		/// empty. OK starts an immediate backup.
		/// </summary>
		internal void OnScheduledStatus(object sender, System.Windows.RoutedEventArgs e)
		{
			bool bIsActive = Rules.IsBackupEnabled(Environment.UserName, Source, Destination.MountPointRules, !IsFileFolder);

			Window scheduleStatus = new ScheduleStatus();

			ScheduleStatus ss = scheduleStatus as ScheduleStatus;
			ss.PART_BackupNow.IsEnabled = bIsActive;
			scheduleStatus.Owner = Application.Current.MainWindow;
			try
			{
				WDBackupService.WDBackupManager wdbm = new WDBackupService.WDBackupManager();

				ss.PART_NextBackup.Text = string.Empty;
                ss.PART_LastBackup.Text = string.Empty;
				ss.PART_MissedBackup.Text = string.Empty;

				try
				{
					WDBackupService._SYSTEMTIME nextRunTime;											
					wdbm.GetNextRunTime(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules, out nextRunTime);
					// Seconds are dropped, and the text uses the full date/time pattern of the
					// app's culture.
					DateTime nextTime = new DateTime((Int32)nextRunTime.wYear, (Int32)nextRunTime.wMonth, (Int32)nextRunTime.wDay, (Int32)nextRunTime.wHour, (Int32)nextRunTime.wMinute, 0);
					CultureInfo culture = new CultureInfo(LormeVia.LocaleMgr.Instance.CultureName, false);
					DateTimeFormatInfo dfi = culture.DateTimeFormat;
					ss.PART_NextBackup.Text = nextTime.ToString("F", dfi);

					WDBackupService._SYSTEMTIME lastRunTime;
					wdbm.GetMostRecentBackupTime(this.Source, this.Destination.MountPointRules, out lastRunTime);

					// Last-run text is shown only for a year above 1700 that is not
					// DateTime.MinValue's year.
					if (lastRunTime.wYear > 1700)
					{
						DateTime lastTime ;
						if (DateTime.MinValue.Year != (Int32)lastRunTime.wYear)
						{
							lastTime = new DateTime((Int32)lastRunTime.wYear, (Int32)lastRunTime.wMonth, (Int32)lastRunTime.wDay, (Int32)lastRunTime.wHour, (Int32)lastRunTime.wMinute, 0);
							ss.PART_LastBackup.Text = lastTime.ToString("F", dfi);

							if (Schedule != null)
							{
								if ((Schedule as Schedule).IsHourly)
								{
									ss.PART_MissedBackup.Text = CalculateMissedHourly(nextTime, lastTime, dfi);
								}
								else if ((Schedule as Schedule).IsWeekly)
								{
									ss.PART_MissedBackup.Text = CalculateMissedWeekly(lastTime, dfi,
										(Schedule as Schedule).Days, (Schedule as Schedule).Hour, (Schedule as Schedule).Minute);
								}
								else if ((Schedule as Schedule).IsMonthly)
								{
									ss.PART_MissedBackup.Text = CalculateMissedMonthly(lastTime, dfi,
										(Schedule as Schedule).Weeks,
										(Schedule as Schedule).DOW,
										(Schedule as Schedule).Hour, (Schedule as Schedule).Minute);
								}
							}
						}
					}
				}
				catch
				{

				}

				if (scheduleStatus.ShowDialog().Value)
				{
					wdbm.BackupNow(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				WindowHelper.ShowException(ex);
			}
		}

		/// <summary>
		/// The missed time is the top of the hour before the next run. For example, next at 15:20
		/// gives 14:00; a last backup before 14:00 shows 14:00, otherwise the text is empty.
		/// </summary>
		private string CalculateMissedHourly(DateTime next, DateTime last, DateTimeFormatInfo dfi)
		{
			string missed = String.Empty;

			next -= new TimeSpan(0, 1, next.Minute, next.Second, next.Millisecond);
			TimeSpan diff = next - last;

			if (diff.TotalHours > 0)
			{
				missed = next.ToString("F", dfi);

			}
			return missed;
		}

		/// <summary>
		/// Each selected weekday yields a candidate: yesterday moved back to the start of its week
		/// (Sunday 00:00), plus that weekday's offset and the scheduled time. For example,
		/// yesterday Thursday 14:30 with Wednesday at 09:00 selected gives Sunday 00:00 + 3 days 9
		/// h = Wednesday 09:00, missed if the last backup is over a minute earlier. Days are
		/// checked from Saturday down to Sunday and each check resets missed, so the earliest
		/// selected weekday decides.
		/// </summary>
		private string CalculateMissedWeekly(DateTime last, DateTimeFormatInfo dfi, UInt16 Days, Int32 Hour, Int32 Minute)
		{
			string missed = String.Empty;

			//get the correct "last" 
			if ((((UInt16)PartitionInfo.Weekday.Saturday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(6, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Friday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(5, Hour, Minute, 0);
				TimeSpan diff = next - last;
				// Friday through Tuesday, and Sunday, also require that the candidate's day of
				// month is not after yesterday's.
				if (diff.TotalMinutes > 1 && next.Day <= now0.Day)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Thursday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(4, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1 && next.Day <= now0.Day)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Wednesday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(3, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1 && next.Day <= now0.Day)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Tuesday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(2, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1 && next.Day <= now0.Day)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Monday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(1, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1)
				{
					missed = next.ToString("F", dfi);
				}
			}
			if ((((UInt16)PartitionInfo.Weekday.Sunday) & Days) != 0)
			{
				missed = String.Empty;
				DateTime now0 = DateTime.Now - new TimeSpan(1, 0, 0, 0);
				DateTime next = now0 - new TimeSpan((int)now0.DayOfWeek, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(0, Hour, Minute, 0);
				TimeSpan diff = next - last;
				if (diff.TotalMinutes > 1 && next.Day <= now0.Day)
				{
					missed = next.ToString("F", dfi);
				}
			}
			return missed;
		}

		/// <summary>
		/// Later bit checks override earlier ones, so with several bits set the last week and the
		/// latest weekday win. The base date is one month-length back; for example, on 10 March,
		/// with 31 days in March, it is 8 February. DayOfMonth picks the week and weekday, the
		/// base's time of day is subtracted and the scheduled time added, and the result counts as
		/// missed when the last backup is over a minute earlier.
		/// </summary>
		private string CalculateMissedMonthly(DateTime last, DateTimeFormatInfo dfi, UInt16 WOM, UInt16 DOW, Int32 Hour, Int32 Minute)
		{
			string missed = String.Empty;

			//get the correct "last" 
			DayOfWeek dayOfWeek = DayOfWeek.Sunday;
			WeekOfMonth weekOfMonth = WeekOfMonth.First;

			if ((((UInt16)PartitionInfo.WeekOfMonth.First) & WOM) != 0)
				weekOfMonth = WeekOfMonth.First;
			if ((((UInt16)PartitionInfo.WeekOfMonth.Second) & WOM) != 0)
				weekOfMonth = WeekOfMonth.Second;
			if ((((UInt16)PartitionInfo.WeekOfMonth.Third) & WOM) != 0)
				weekOfMonth = WeekOfMonth.Third;
			if ((((UInt16)PartitionInfo.WeekOfMonth.Fourth) & WOM) != 0)
				weekOfMonth = WeekOfMonth.Forth;
			if ((((UInt16)PartitionInfo.WeekOfMonth.Last) & WOM) != 0)
				weekOfMonth = WeekOfMonth.Last;

			if ((((UInt16)PartitionInfo.Weekday.Sunday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Sunday;
			if ((((UInt16)PartitionInfo.Weekday.Monday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Monday;
			if ((((UInt16)PartitionInfo.Weekday.Tuesday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Tuesday;
			if ((((UInt16)PartitionInfo.Weekday.Wednesday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Wednesday;
			if ((((UInt16)PartitionInfo.Weekday.Thursday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Thursday;
			if ((((UInt16)PartitionInfo.Weekday.Friday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Friday;
			if ((((UInt16)PartitionInfo.Weekday.Saturday) & DOW) != 0)
				dayOfWeek = DayOfWeek.Saturday;

			DateTime now0 = DateTime.Now - new TimeSpan(System.DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month), 0, 0, 0);
			DateTime next = now0.DayOfMonth(weekOfMonth, dayOfWeek) - new TimeSpan(0, now0.Hour, now0.Minute, now0.Second, now0.Millisecond) + new TimeSpan(0, Hour, Minute, 0);
			TimeSpan diff = next - last;
			if (diff.TotalMinutes > 1)
			{
				missed = next.ToString("F", dfi);
			}
			return missed;
		}

		/// <summary>
		/// Registers the service schedule that matches Schedule's kind. The first true kind wins,
		/// and nothing is registered if none is set. Hourly passes no time; daily passes a fixed 1
		/// as its last argument.
		/// </summary>
		internal void SetSchedule()
		{
			WDBackupService.IWDBackupManager2 wdbm = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;

			if (this.Schedule.IsHourly)
			{
				wdbm.ScheduleHourly(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules);
			}
			else if (this.Schedule.IsDaily)
			{
				wdbm.ScheduleDaily(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules, (Int32)this.Schedule.Hour, (Int32)this.Schedule.Minute, (uint)1);
			}
			else if (this.Schedule.IsWeekly)
			{
				wdbm.ScheduleWeekly(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules, (Int32)this.Schedule.Hour, (Int32)this.Schedule.Minute, (UInt16)this.Schedule.Days);
			}
			else if (this.Schedule.IsMonthly)
			{
				wdbm.ScheduleMonthly(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules, (Int32)this.Schedule.Hour, (Int32)this.Schedule.Minute, (UInt16)this.Schedule.DOW, (UInt16)this.Schedule.Weeks);
			}
		}

		/// <summary>
		/// Removes the service schedule for this pair; failures reach only the console.
		/// </summary>
		internal void DeleteSchedule()
		{
			try
			{
				WDBackupService.IWDBackupManager2 wdbm = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;
				wdbm.DeleteSchedule(this.PART_Source.Drive.MountPointRules, this.Destination.MountPointRules);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
		}
	}
}
