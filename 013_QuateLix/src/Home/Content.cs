/*
 * Runs the home page: one source gauge stack (PART_System) shows the category segments of the
 * chosen source partition, and an ecosystem list shows the destination stacks held in
 * App.EcoSystem. Work started in OnInitialized polls for attached and network drives and, until
 * App.hExitEvent is signalled, for the Dropbox and Baidu accounts. Each fresh device list goes to
 * App.DoDeviceChanged, which attaches OnDestinationChecked, OnDestinationUnchecked and
 * OnEcoSystemStackLoaded to the stacks. Selections land in the HomeNotificationInformation object,
 * whose PropertyChanged drives OnInformationPropertyChanged to rebind the gauge statistics. A
 * statistics worker refreshes used capacity about once a second while the page is selected. Routed
 * commands from the drive menus act on the DiskGaugeStack passed as the command parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Threading;
using System.Windows.Input;

using WDDM;
using WDDriveManager;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Statistics;
using LormeVia;
using WDUtilities;
using WDNet;
using QuateLix.Utilities;
using QuateLix.Converters;
using QuateLix.Dialogs;
using QuateLix.Properties;
using nas3g;

namespace QuateLix.Home
{
    /// <summary>
    /// Interaction logic for Content.xaml
    /// </summary>
    public partial class Content : ScrollableArea, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged, mainly for TotalCapacity and FreeCapacity after the
        /// source partition changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Drives from the last attached-drive scan, passed to App.DoDeviceChanged as the working
        /// set. AsyncDASDeviceChanged also locks this list with a zero timeout, so a second scan
        /// that starts while one is running is dropped.
        /// </summary>
        private List<WdDrive> _workingSetDAS;
        /// <summary>
        /// Points to the static AsyncDASDeviceChanged so the task in OnDASDeviceChanged can call it
        /// with this dispatcher, drive manager and content.
        /// </summary>
        private Action<Dispatcher, DriveManager, Content> asyncDASDeviceChanged;
        /// <summary>
        /// Taken with a zero timeout by OnDASDeviceChanged and OnNASDeviceChanged. It is held only
        /// while the task is queued, not while the scan runs; the working-set locks are what keep
        /// two scans of one kind apart.
        /// </summary>
        private object syncDevices;
        private Action<Dispatcher, DriveManager, Content> asyncNASDeviceChanged;
        /// <summary>
        /// Network-drive counterpart of _workingSetDAS, locked the same way by
        /// AsyncNASDeviceChanged.
        /// </summary>
        private List<WdDrive> _workingSetNAS;
        /// <summary>
        /// Fires once a minute on the UI thread and queues a new network-drive scan through OnTick.
        /// </summary>
        private DispatcherTimer _checkNASSharesTimer;
        /// <summary>
        /// Both account loops run on pool tasks started in OnInitialized. The Baidu loop is started
        /// only under a Chinese culture.
        /// </summary>
        private Action<Dispatcher, DriveManager, Content> asyncDropboxDeviceChanged;
        private Action<Dispatcher, DriveManager, Content> asyncBaiduDeviceChanged;
        /// <summary>
        /// Backing field of Information. The setter moves the OnInformationPropertyChanged
        /// subscription from the old object to the new one.
        /// </summary>
        private HomeNotificationInformation _information;
        /// <summary>
        /// Points to AsyncSetUsedCapacity, which can block for several seconds, so
        /// OnDestinationPartitionSelectionChanged runs it on a task.
        /// </summary>
        private Action<DiskGaugeStack> asyncSetUsedCapacity;
        /// <summary>
        /// Created once in OnInitialized; its loop runs until App.hExitEvent is signalled.
        /// </summary>
        private BackgroundWorker statisticsWorker;
        /// <summary>
        /// Runs OnEcoSystemRefresh: the first drive scans, then the auto-select and device-change
        /// poll loop.
        /// </summary>
        private BackgroundWorker ecoSystemWorker;

        public Content()
        {
            // The device workers, the lock they share and the safe remove handler are in place
            // before the XAML loads, because OnInitialized starts the workers.
            this.syncDevices = new object();
            this._workingSetDAS = new List<WdDrive>();
            this._workingSetNAS = new List<WdDrive>();
            this.asyncDASDeviceChanged = AsyncDASDeviceChanged;
            this.asyncNASDeviceChanged = AsyncNASDeviceChanged;
            this.asyncDropboxDeviceChanged = AsyncDropboxDeviceChanged;
            this.asyncBaiduDeviceChanged = AsyncBaiduDeviceChanged;
            this.asyncSetUsedCapacity = AsyncSetUsedCapacity;
            this.SafeRemove = this.OnSafeRemoveDrive;

            InitializeComponent();

            // The ecosystem list shows whatever stacks App.EcoSystem holds. OnStatistics and
            // OnInformationPropertyChanged walk the same collection.
            this.PART_Ecosystem.ItemsSource = App.EcoSystem;

            // The drive menus (DASDevice, NASDevice, LocalSourceDevice, DropboxDevice) route their
            // commands to the stack they were opened on, which sits inside this content.
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Explorer, this.OnExplorer, this.CanExecuteExplorer));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Properties, this.OnProperties, this.CanExecuteProperties));
            // SafeRemove and Dashboard have no CanExecute handler, so their menu items stay
            // enabled whenever the command reaches this content.
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.SafeRemove, this.OnSafeRemove));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Dashboard, this.OnDashboard));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.MapDriveLetter, this.OnMapDriveLetter, this.CanExecuteMapDriveLetter));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.CreateShortcut, this.OnCreateShortcut, this.CanExecuteCreateShortcut));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Alerts, this.OnAlerts, this.CanExecuteAlerts));
        }

        protected void OnPropertyChanged(string name)
        {
            // Copies the handler to a local first, so an unsubscribe on another thread between the
            // null check and the call cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Orders drives by drive letter, compared as text and ignoring case. For example, 'd' and
        /// 'D' compare equal and 'E' sorts after 'D'. A null drive throws.
        /// </summary>
        public class WdDriveComparer : IComparer<WdDrive>
        {
            public int Compare(WdDrive a, WdDrive b)
            {
                return string.Compare(a.DriveLetter.ToString(), b.DriveLetter.ToString(), true);
            }
        }

        /// <summary>
        /// Shows the finding-files text and both progress indicators; OnTallyCompleted hides them
        /// and restores the home topic text. Both throw if Information has not been set yet.
        /// </summary>
        private void OnTallyStarted(object sender, EventArgs args)
        {
            Information.Notification = LocaleMgr.Instance.LookupString("HOME_NOTIFICATION_FINDINGFILES");
            Information.ProgressBarVisibility = Visibility.Visible;
            Information.BarberPoleVisibility = Visibility.Visible;
        }

        private void OnTallyCompleted(object sender, EventArgs args)
        {
            Information.ProgressBarVisibility = Visibility.Collapsed;
            Information.BarberPoleVisibility = Visibility.Collapsed;
            Information.Notification = LocaleMgr.Instance.LookupString("HOME_INFO_TOPIC_FP_HOME");
        }

        /// <summary>
        /// Picks the source partition. It restores the URI stored per machine name in
        /// GaugeStatistics, falls back to the first partition, and raises Partitions even when the
        /// drive has none. PartitionsSet stays false while SelectedPartition is assigned, and
        /// OnSystemPartitionSelectionChanged stores a URI only when PartitionsSet is true, so
        /// restoring a selection never rewrites the stored value.
        /// </summary>
        private void SetLastSelectedSystemPartition()
        {
            if (this.PART_System.Drive.Partitions.Count > 0)
            {
                this.PART_System.PartitionsSet = false;

                // should we try to remember the last selected partition?
                // win8 library and SD drives we do not
                string marked = string.Empty;

                // Library and SD drives always open on their first partition and neither read nor
                // write the remembered URI.
                bool fixedSelection = this.PART_System.Drive.DriveType == DriveRadioButtonTypes.LibraryDevice ||
                                      this.PART_System.Drive.DriveType == DriveRadioButtonTypes.SDDevice;
                if (!fixedSelection)
                {
                    marked = GaugeStatistics.GetLastSelected(Environment.MachineName);
                }
                // Example: nothing stored yet, so the first partition's URI is used and, for other
                // drive types, saved at once; the next start then finds it.
                if (string.IsNullOrEmpty(marked))
                {
                    // no prior value, set to the first partition
                    marked = this.PART_System.Drive.Partitions[0].URI;
                    if (!fixedSelection)
                    {
                        GaugeStatistics.SetLastSelected(Environment.MachineName, marked);
                    }
                }

                foreach (PartitionInfo part in this.PART_System.Drive.Partitions)
                {
                    // Uses exact, case-sensitive string equality, so a stored URI that differs
                    // only in case does not match.
                    if (part.URI.Equals(marked))
                    {
                        this.PART_System.SelectedPartition = part;
                        this.PART_System.PartitionsSet = true;
                        break;
                    }
                }

                // Reached when the stored URI matches no current partition, for example after a
                // partition is removed. The first partition is selected, but the stored value is
                // left as it was.
                if (!this.PART_System.PartitionsSet)
                {
                    this.PART_System.SelectedPartition = this.PART_System.Drive.Partitions[0];
                    this.PART_System.PartitionsSet = true;
                }
            }
            this.PART_System.Drive.OnPropertyChanged("Partitions");
        }
        /// <summary>
        /// Handles a ViewCloud change on the source stack. A value of 0 switches back to
        /// App.HardDrive through OnSourceDeviceAuthenticated. Any other value wraps App.CloudDrive
        /// in a temporary stack and runs the activation check, which calls
        /// OnSourceDeviceAuthenticated when it completes.
        /// </summary>
        private void OnViewCloudChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool removeCloud = false;

            if (e.Property.Name.Equals("ViewCloudProperty"))
            {
                try
                {
                    // Unhooked so that partition changes during the drive swap do not run
                    // OnSelectionChanged. The finally block re-attaches it even if the swap
                    // throws.
                    this.PART_System.SelectionChanged -= this.OnSelectionChanged;

                    int index = Convert.ToInt32(e.NewValue);
                    if (index == 0)
                    {
                        OnSourceDeviceAuthenticated(App.HardDrive);
                    }
                    else
                    {
                        DiskGaugeStack stack = new DiskGaugeStack();
                        stack.Drive = App.CloudDrive;
                        // Throws if the cloud drive has no partitions. The finally block still
                        // restores the handler and resets ViewCloud to 0.
                        stack.SelectedPartition = stack.Drive.Partitions[0];
                        // windows 8 hyb or other cloud or eject or SD is not allowed to view source scan
                        removeCloud = App.CheckActivationAuthentication(stack.Drive, OnSourceDeviceAuthenticated);
                    }
                    // Rebuilt because PART_System.Drive may now be a different drive, with its own
                    // menu.
                    this.PART_System.ContextMenu = this.PART_System.Drive.ContextMenu(this.PART_System);
                }
                finally
                {
                    this.PART_System.SelectionChanged += this.OnSelectionChanged;
                    // ViewCloud falls back to 0 unless the activation check returned true. This
                    // covers the index 0 path and a cloud check that returned false.
                    if (!removeCloud)
                    {
                        this.PART_System.ViewCloud = 0;
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        private DriveManager DriveManager
        {
            get
            {
                // Uses an as-cast, so when the running application is not App this throws instead
                // of returning null.
                return (App.Current as App).DriveManager;
            }
        }

        /// <summary>
        /// Queues a pool task that runs AsyncDASDeviceChanged. It is called from the ecosystem
        /// worker thread both at start and whenever App.DASDevicesChanged is signalled. If another
        /// thread holds syncDevices at that instant, TryEnter with a zero timeout fails and the
        /// request is dropped instead of waiting.
        /// </summary>
        private void OnDASDeviceChanged()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(this.syncDevices, 0, ref lockTaken);
                if (lockTaken)
                {
                    Task.Factory.StartNew(() =>
                    {
                        this.asyncDASDeviceChanged(this.Dispatcher, this.DriveManager, this);

                    });
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.syncDevices);
                }
            }
        }

        /// <summary>
        /// Same pattern for network drives. It is reached from the minute timer on the UI thread
        /// and from OnEcoSystemRefresh on the worker thread.
        /// </summary>
        private void OnNASDeviceChanged()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(this.syncDevices, 0, ref lockTaken);
                if (lockTaken)
                {
                    Task.Factory.StartNew(() =>
                    {
                        this.asyncNASDeviceChanged(this.Dispatcher, this.DriveManager, this);
                    });
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.syncDevices);
                }
            }
        }

        /// <summary>
        /// Passes false and this content's checked, unchecked and loaded handlers to
        /// App.DoDeviceChanged, and returns its new working set. The DAS and NAS callers ignore the
        /// returned list and keep passing their field. The Dropbox and Baidu loops carry the
        /// returned list into their next round.
        /// </summary>
        private List<WdDrive> DoDeviceChanged(Dispatcher dispatcher, List<WdDrive> currentSet, List<WdDrive> workingSet, Content content)
        {
            return App.DoDeviceChanged(dispatcher, false
                , currentSet, workingSet
                , content.OnDestinationChecked
                , content.OnDestinationUnchecked
                , content.OnEcoSystemStackLoaded
                );
        }

        /// <summary>
        /// Runs on the UI thread each minute; the scan itself goes to a pool task.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            OnNASDeviceChanged();
        }

        protected override void OnInitialized(EventArgs e)
        {
            // In design mode the method returns here, so no workers, timer, gauge segments or
            // bindings are created.
            base.OnInitialized(e);

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            else
            {
                // Started before the gauge is built. Its first act is to request the DAS and NAS
                // scans.
                this.ecoSystemWorker = new BackgroundWorker();
                this.ecoSystemWorker.DoWork += this.OnEcoSystemRefresh;
                this.ecoSystemWorker.RunWorkerAsync();

                this._checkNASSharesTimer = new DispatcherTimer();
                this._checkNASSharesTimer.Tick += OnTick;
                // Hours, minutes, seconds: one minute between network rescans.
                this._checkNASSharesTimer.Interval = new TimeSpan(0, 1, 00);
                this._checkNASSharesTimer.Start();
            }

            // required so this does not conflict with ecosystem
            this.SystemGuid = string.Format("_{0}", Guid.NewGuid().ToString("N"));
            // The "_" prefix keeps the element name a valid identifier, since a GUID in "N" format
            // is 32 hex digits and may start with a digit.
            this.PART_System.Name = this.SystemGuid;
            // Keeps the source stack's radio group apart from the destination stacks, which
            // OnEcoSystemStackLoaded puts in "EcoSystem".
            this.PART_System.GroupName = "System";

            // The source stack's Visibility follows the main window's IsDriveSettingsOnly, passed
            // through XorBooleanToVisibilityCollapsedConverter.
            Binding binding = new Binding();
            binding.Source = Application.Current.MainWindow;
            binding.Path = new PropertyPath("IsDriveSettingsOnly");
            binding.Converter = new XorBooleanToVisibilityCollapsedConverter();
            this.PART_System.SetBinding(DiskGaugeStack.VisibilityProperty, binding);

            //-- eco system
            this.SystemBlock = new DiskGaugeContent();
            // Kept as a property. Unlike the file categories below, it gets no SourceContent
            // style, but it does get a bottom margin and a border.
            this.SystemBlock.CategoryID = "0CDC103E-20E6-4708-A44C-240DF68A0C71";
            this.SystemBlock.Category = "BACKUP_CATEGORY_SYSTEM";
            this.SystemBlock.Margin = new Thickness(0, 0, 0, 2);
            this.SystemBlock.BorderThickness = new Thickness(1);

            // Each segment is named by a fixed CategoryID string and a locale key.
            // OnEcoSystemStackLoaded reuses the same IDs on the destination stacks, so a category
            // has the same ID on both sides.
            DiskGaugeContent pictures = new DiskGaugeContent();
            pictures.CategoryID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
            pictures.Category = "BACKUP_CATEGORY_PICTURES";
            pictures.Margin = new Thickness(0);
            pictures.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent other = new DiskGaugeContent();
            other.CategoryID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
            other.Category = "BACKUP_CATEGORY_OTHER";
            other.Margin = new Thickness(0);
            other.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent music = new DiskGaugeContent();
            music.CategoryID = "891fd160-92b3-4c13-bcdb-6688053906ff";
            music.Category = "BACKUP_CATEGORY_MUSIC";
            music.Margin = new Thickness(0);
            music.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent video = new DiskGaugeContent();
            video.CategoryID = "631e23d7-b381-44d5-8201-4204fe508cf3";
            video.Category = "BACKUP_CATEGORY_MOVIES";
            video.Margin = new Thickness(0);
            video.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent mail = new DiskGaugeContent();
            mail.CategoryID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
            mail.Category = "BACKUP_CATEGORY_MAIL";
            mail.Margin = new Thickness(0);
            mail.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent documents = new DiskGaugeContent();
            documents.CategoryID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
            documents.Category = "BACKUP_CATEGORY_DOCUMENTS";
            documents.Margin = new Thickness(0);
            documents.Style = FindResource("SourceContent") as Style;

            DiskGaugeContent files = new DiskGaugeContent();
            files.CategoryID = "10368936-d088-40ae-95e0-34118c846e87";
            files.Category = "BACKUP_FILES_CATEGORY";
            files.Margin = new Thickness(0);
            files.Style = FindResource("SourceContent") as Style;

            // The order of AddContent sets the order of the segments. SystemBlock is added first
            // without the true argument; the seven category segments are added with it.
            this.PART_System.Gauge.AddContent(this.SystemBlock);
            this.PART_System.Gauge.AddContent(documents, true);
            this.PART_System.Gauge.AddContent(mail, true);
            this.PART_System.Gauge.AddContent(video, true);
            this.PART_System.Gauge.AddContent(music, true);
            this.PART_System.Gauge.AddContent(other, true);
            this.PART_System.Gauge.AddContent(pictures, true);
            this.PART_System.Gauge.AddContent(files, true);

            // Attached before the drive is set, so the restored selection reaches
            // Information.Source if Information already exists. Otherwise the Information setter
            // copies it later. OnSelectionChanged is attached only after the first selection is
            // made.
            this.PART_System.SelectionChanged += OnSystemPartitionSelectionChanged;
            this.PART_System.Drive = App.HardDrive;
            this.SetLastSelectedSystemPartition();
            App.BindCategories(this.PART_System);
            // The menu is built from the drive's own ContextMenu method with this stack as the
            // target, so commands carry the stack as their parameter.
            this.PART_System.ContextMenu = this.PART_System.Drive.ContextMenu(this.PART_System);
            this.PART_System.SelectionChanged += OnSelectionChanged;

            // non-ui worker threads
            if (this.statisticsWorker == null)
            {
                // OnStatistics ignores the argument and reads this.Information on every pass, so a
                // later Information assignment is picked up.
                this.statisticsWorker = new BackgroundWorker();
                this.statisticsWorker.DoWork += this.OnStatistics;
                this.statisticsWorker.RunWorkerAsync(this.Information);
            }

            // Dropbox - fire and forget
            Task.Factory.StartNew(() =>
            {
                // Runs until App.hExitEvent is signalled, so it keeps a pool thread for the life
                // of the program.
                this.asyncDropboxDeviceChanged(this.Dispatcher, this.DriveManager, this);

            });

            // Baidu - fire and forget
            if (LocaleMgr.IsChinese(CultureInfo.CurrentCulture))
            {
                // Started only when LocaleMgr reports the current culture as Chinese.
                Task.Factory.StartNew(() =>
                {
                    this.asyncBaiduDeviceChanged(this.Dispatcher, this.DriveManager, this);

                });
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // A non-DiskGaugeStack sender, or a stack without a drive, throws here.
            DiskGaugeStack stack = sender as DiskGaugeStack;
            // get return to work panel after canceling a create/restore and selected partiton gets closed.
            if (stack.SelectedPartition == null && stack.Drive.Partitions.Count > 0)
            {
                // Only refills an empty selection while the drive still has partitions; an empty
                // drive keeps a null selection.
                stack.SelectedPartition = stack.Drive.Partitions[0] as PartitionInfo;
            }
        }

        /// <summary>
        /// Static so OnInformationPropertyChanged can queue it through EmptyArgumentsDelegate.
        /// IsChecked binds two-way by default, so ticking "don't show" writes
        /// DontShowSameSourceTargetWarning, which the caller checks before queuing the dialog
        /// again.
        /// </summary>
        public static void OnShowSameSourceTargetWarning()
        {
            WarningDlg dlg = new WarningDlg();
            dlg.Owner = Application.Current.MainWindow;
            dlg.PART_Help.Tag = "";
            dlg.PART_Help.Visibility = Visibility.Collapsed;
            Binding binding = new Binding();
            binding.Source = Properties.Settings.Default;
            binding.Path = new PropertyPath("DontShowSameSourceTargetWarning");
            dlg.PART_DontShow.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, binding);
            dlg.PART_Title.Text = LocaleMgr.Instance.LookupString("SAME_SOURCE_DESTINATION");
            dlg.PART_Info.Text = LocaleMgr.Instance.LookupString("SAME_SOURCE_DESTINATION_info");
            dlg.ShowDialog();
        }

        protected void OnDropboxDrivePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property changes can arrive from the account loop's thread. They are re-queued onto
            // this dispatcher and handled there.
            if (this.Dispatcher.CheckAccess())
            {
                switch (e.PropertyName)
                {
                    case "Session":
                        // Continues only if App.DropboxAccountChange is signalled at that moment.
                        // The finally block always sets App.DropboxAccountChanged once
                        // re-authentication has been tried, even if it throws.
                        if (App.DropboxAccountChange.WaitOne(0))
                        {
                            try
                            {
                                WdDrive drive = sender as WdDrive;
                                // Passes this content as the third argument. The Baidu handler
                                // passes null there instead.
                                drive.DeviceAuthenticate(Application.Current.MainWindow.Dispatcher, Application.Current.MainWindow, this, OnDestDeviceAuthenticated);
                            }
                            finally
                            {
                                App.DropboxAccountChanged.Set();
                            }
                        }
                        break;
                    case "Partitions":
                        // Partitions changes are recognised but do nothing here.
                        break;
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(new PropertyChangedEventHandler(OnDropboxDrivePropertyChanged), sender, e);
            }
        }

        /// <summary>
        /// Baidu version of OnDropboxDrivePropertyChanged. It uses App.BaiduAccountChange and
        /// App.BaiduAccountChanged and calls DeviceAuthenticate without this content.
        /// </summary>
        protected void OnBaiduDrivePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                switch (e.PropertyName)
                {
                    case "Session":
                        if (App.BaiduAccountChange.WaitOne(0))
                        {
                            try
                            {
                                WdDrive drive = sender as WdDrive;
                                drive.DeviceAuthenticate(Application.Current.MainWindow.Dispatcher, Application.Current.MainWindow, null, OnDestDeviceAuthenticated);
                            }
                            finally
                            {
                                App.BaiduAccountChanged.Set();
                            }
                        }
                        break;
                    case "Partitions":
                        break;
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(new PropertyChangedEventHandler(OnBaiduDrivePropertyChanged), sender, e);
            }
        }

        public HomeNotificationInformation Information
        {
            get
            {
                return _information;
            }
            set
            {
                // Unsubscribes from the previous object so it stops driving
                // OnInformationPropertyChanged. Assigning null throws on the next line, after the
                // field has been cleared.
                if (_information != null)
                {
                    _information.PropertyChanged -= OnInformationPropertyChanged;
                }
                _information = value;
                _information.PropertyChanged += OnInformationPropertyChanged;

                // force source update
                PartitionInfo partition = this.PART_System.SelectedPartition;
                if (partition != null && this.Information != null)
                {
                    // Covers a source selection made before Information existed. It also raises
                    // both capacity properties so their bindings refresh.
                    this.Information.Source = partition.URI;
                    this.OnPropertyChanged("TotalCapacity");
                    this.OnPropertyChanged("FreeCapacity");
                }
            }
        }

        public long TotalCapacity
        {
            get 
            {
                // Reads App.SelectedSourceDrive, not PART_System.Drive.
                // OnSourceDeviceAuthenticated keeps the two the same, and with no source drive
                // both capacities read 0.
                if (App.SelectedSourceDrive != null)
                {
                    return App.SelectedSourceDrive.TotalCapacity;
                }
                else
                {
                    return 0;
                }
            }
        }

        public long FreeCapacity
        {
            get
            {
                if (App.SelectedSourceDrive != null)
                {
                    return App.SelectedSourceDrive.FreeCapacity;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Compared with Information.SelectedDrive in OnInformationPropertyChanged.
        /// OnDestinationUnchecked clears it when that drive is unchecked.
        /// </summary>
        public DiskGaugeStack DestinationStack
        {
            get;
            private set;
        }

        /// <summary>
        /// The unique element name given to PART_System in OnInitialized.
        /// </summary>
        public string SystemGuid
        {
            get;
            private set;
        }
        public DiskGaugeContent SystemBlock
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads app.AppSettings, while the source stack's Visibility is bound to the main window's
        /// IsDriveSettingsOnly. It is false when the running application is not App.
        /// </summary>
        private bool IsSettingsOnly
        {
            get
            {
                App app = Application.Current as App;
                return app != null && app.AppSettings.IsDriveSettingsOnly;
            }
        }

        /// <summary>
        /// CommandTarget is bound to the menu's PlacementTarget, so the command routes up from the
        /// control the menu opened on. CommandParameter is the given target. The command handlers
        /// here act only when that parameter is a DiskGaugeStack.
        /// </summary>
        protected void AddContextMenuItem(Control target, System.Windows.Controls.ContextMenu menu, ICommand command, string key)
        {
            MenuItem item = new MenuItem();

            Binding binding = new Binding();
            binding.Source = menu;
            binding.Path = new PropertyPath("PlacementTarget");

            TextBlock block = new TextBlock();
            Run run = new Run(LocaleMgr.Instance.LookupString(key));
            run.FontSize = 10;
            block.Inlines.Add(run);

            item.CommandParameter = target;
            item.SetBinding(MenuItem.CommandTargetProperty, binding);
            item.Header = block;
            item.Command = command;

            menu.Items.Add(item);
        }

        private bool CertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                                                    System.Security.Cryptography.X509Certificates.X509Chain chainSsl,
                                                    System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when the TLS check reported no policy errors at
            // all.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a plain HTTP GET to the drive's owner_configuration endpoint and reads
        /// /owner_configuration/empty_passwd. It returns the opposite of that value: "true" gives
        /// false, and "false" gives true. A missing node throws NullReferenceException and other
        /// text throws FormatException; OnShutDown catches both.
        /// </summary>
        private bool HasPassword(WdDrive drive)
        {
            bool hasPasword = false;
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallback;

                string rawUri = string.Format("http://{0}/api/1.0/rest/owner_configuration", drive.IPAddress);
                HttpWebRequest request = WebRequest.Create(rawUri) as HttpWebRequest;
                request.Method = "GET";

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, the loader does not fetch external resources named in
                        // the reply.
                        doc.XmlResolver = null;
                        doc.Load(stream);

                        XmlNode node = doc.SelectSingleNode("/owner_configuration/empty_passwd");
                        hasPasword = !Convert.ToBoolean(node.InnerText);
                    }
                }
            }
            finally
            {
                // Detaches the handler whether or not the request succeeded.
                ServicePointManager.ServerCertificateValidationCallback -= CertificateValidationCallback;
            }
            return hasPasword;
        }

        private void DoNASShutdown(WdDrive drive, string password)
        {
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallback;

                // The password goes into the pw query value as Base64 of its bytes in the system
                // default code page; for example, "abc" becomes "YWJj", and an empty password
                // gives an empty pw. The PUT sends the body "state=halt", and a failed request
                // throws WebException to OnShutDown.
                string rawUri = string.Format("https://{0}/api/1.0/rest/shutdown?owner=admin&pw={1}", drive.IPAddress, Convert.ToBase64String(Encoding.Default.GetBytes(password)));
                WebClient client = new WebClient();
                client.UploadString(rawUri, "PUT", "state=halt");
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CertificateValidationCallback;
            }
        }


        /// <summary>
        /// Called when a property of the notification information has changed.
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="sender">The object that trigger the event</param>
        /// <param name="e">The event argument</param>
        protected void OnInformationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            App app = Application.Current as App;

            switch (e.PropertyName)
            {
                case "SelectedSourcePartition":
                    {
                        // Queued at Background priority. It rebinds the statistics of every
                        // ecosystem stack that has a selection to the current source drive. Then,
                        // if PART_System shows a different partition, it moves PART_System to the
                        // one whose URI equals app.SelectedSourcePartition; with no match the
                        // selection stays as it was.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<Dispatcher>((x) =>
                        {
                            foreach (var stack in App.EcoSystem)
                            {
                                if (stack.SelectedPartition != null)
                                {
                                    GaugeStatistics.SetBindings(this.Dispatcher, App.SelectedSourceDrive, stack.Drive, stack, true, true);
                                }
                            }
                            // A source stack with no selection is not synced here;
                            // OnSelectionChanged refills it.
                            if (this.PART_System.SelectedPartition != null && string.Compare(this.PART_System.SelectedPartition.URI, app.SelectedSourcePartition) != 0)
                            {
                                foreach (var p in this.PART_System.Drive.Partitions)
                                {
                                    if (p.URI.Equals(app.SelectedSourcePartition))
                                    {
                                        this.PART_System.SelectedPartition = p;
                                        break;
                                    }
                                }
                            }
                        }), this.Dispatcher);
                    }
                    break;
                case "SelectedDrive":
                case "IsSelected":
                case "Source":
                    {
                        // Warns when the destination's MountPointRules equals the source URI,
                        // ignoring case, unless the user turned the warning off. The dialog is
                        // queued at Background so it opens after this handler returns.
                        if (Information.SelectedDrive != null
                            && string.Compare(Information.Source, Information.SelectedDrive.MountPointRules, true) == 0
                            && !Properties.Settings.Default.DontShowSameSourceTargetWarning)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new EmptyArgumentsDelegate(OnShowSameSourceTargetWarning));
                        }
                        // In drive-settings-only mode the selection is recorded, but no gauge
                        // statistics are rebound.
                        if (!this.IsSettingsOnly)
                        {
                            // The destination stack is rebound only when it still holds the
                            // selected drive, compared with Equals.
                            if (this.DestinationStack != null && Information.SelectedDrive != null && this.DestinationStack.Drive.Equals(Information.SelectedDrive))
                            {
                                GaugeStatistics.SetBindings(this.Dispatcher, App.SelectedSourceDrive, Information.SelectedDrive, this.DestinationStack, true, true);
                            }
                            if (!string.IsNullOrEmpty(Information.Source))
                            {
                                // The source stack is bound with false as the fifth argument,
                                // where destination stacks pass true. The selected drive may be
                                // null here.
                                GaugeStatistics.SetBindings(this.Dispatcher, App.SelectedSourceDrive, Information.SelectedDrive != null ? Information.SelectedDrive : null, this.PART_System, false, true);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fixed automation identifier and name exposed to bindings; nothing here changes them.
        /// </summary>
        public int SourcePartitionAutomationId
        {
            get
            {
                return 1300;
            }
        }

        public string SourcePartitionAutomationName
        {
            get
            {
                return "SourcePartitions";
            }
        }

        /// <summary>
        /// Ignores a cleared selection. The URI is saved for later starts only after
        /// SetLastSelectedSystemPartition has set PartitionsSet, and only for drives other than
        /// LibraryDevice. It then updates Information.Source and the two capacity properties.
        /// </summary>
        private void OnSystemPartitionSelectionChanged(object sender, EventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            DiskGaugeStack stack = sender as DiskGaugeStack;
            PartitionInfo partition = stack.SelectedPartition;

            if (partition != null)
            {
                if (stack.PartitionsSet && this.PART_System.Drive.DriveType != DriveRadioButtonTypes.LibraryDevice)
                {
                    GaugeStatistics.SetLastSelected(Environment.MachineName, partition.URI);
                }
                if (this.Information != null)
                {
                    this.Information.Source = partition.URI;
                    this.OnPropertyChanged("TotalCapacity");
                    this.OnPropertyChanged("FreeCapacity");
                }
            }
        }

        /// <summary>
        /// Attached to each destination stack by OnEcoSystemStackLoaded. It rebinds that stack's
        /// statistics and starts the used-capacity update on a task, because that call can wait up
        /// to 7.5 seconds. If the stack's drive is selected, it becomes Information.SelectedDrive.
        /// Exceptions are logged, not raised.
        /// </summary>
        private void OnDestinationPartitionSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                DiskGaugeStack stack = sender as DiskGaugeStack;
                GaugeStatistics.SetBindings(this.Dispatcher, App.SelectedSourceDrive, stack.Drive, stack, true, true);

                Task.Factory.StartNew(() =>
                {
                    this.asyncSetUsedCapacity(stack);

                });

                if (stack.Drive.IsSelected)
                {
                    this.Information.SelectedDrive = stack.Drive;
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.OnDestinationPartitionSelection - " + exception.ToString());
            }
        }

        private void EraseDrive(DiskGaugeStack stack, WdDrive drive)
        {
            EraseDrive dlg = new EraseDrive(drive);
            dlg.Owner = Application.Current.MainWindow;
            // Any result other than true leaves the drive unselected.
            if (!(bool)dlg.ShowDialog())
            {
                drive.IsSelected = false;
            }
        }

        private void OnDestinationUnchecked(object sender, RoutedEventArgs e)
        {
            // Acts only when App.hNotSuspendedEvent is signalled, which is tested without waiting.
            // A drive unchecked while suspended keeps its selection.
            if (!DesignerProperties.GetIsInDesignMode(this) && WinApi.WaitForSingleObject(App.hNotSuspendedEvent, 0) == WinApi.WAIT_OBJECT_0)
            {
                DiskGaugeStack stack = sender as DiskGaugeStack;
                if (stack != null)
                {
                    WdDrive drive = null;
                    drive = stack.Drive;
                    if (drive != null)
                    {
                        // Drives are matched by serial number. Unchecking a drive other than the
                        // selected one changes nothing.
                        if (Information.SelectedDrive != null && drive.SerialNumber.Equals(Information.SelectedDrive.SerialNumber))
                        {
                            this.DestinationStack = null;
                            Information.SelectedDrive = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by the activation check, or directly for the hard drive. A locked drive sends
        /// ViewCloud back to 0. Otherwise the drive becomes both App.SelectedSourceDrive and
        /// PART_System.Drive, the remembered partition is restored and pushed to
        /// Information.Source, and the destination path runs too. A drive with no partitions
        /// throws, because SelectedPartition stays null.
        /// </summary>
        private void OnSourceDeviceAuthenticated(WdDrive drive)
        {
            if (drive.IsDriveLocked == true)
            {
                this.PART_System.ViewCloud = 0;
            }
            else
            {
                App.SelectedSourceDrive = this.PART_System.Drive = drive;
                this.SetLastSelectedSystemPartition();
                this.Information.Source = this.PART_System.SelectedPartition.URI;
                App.BindCategories(this.PART_System);
                this.OnDestDeviceAuthenticated(drive);
            }
        }

        /// <summary>
        /// Locked drives stop here. Otherwise App.DoDeviceAuthenticated runs, and a selected drive
        /// becomes Information.SelectedDrive, which starts the statistics rebinding in
        /// OnInformationPropertyChanged.
        /// </summary>
        private void OnDestDeviceAuthenticated(WdDrive drive)
        {
            if (drive.IsDriveLocked == true)
            {
                return;
            }
            App.DoDeviceAuthenticated(drive);
            if (drive.IsSelected)
            {
                Information.SelectedDrive = drive;
            }
        }

        private void OnDestinationChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resetting this stops OnEcoSystemRefresh from queuing App.OnSetDestinationDrive,
                // so a drive the user checks by hand is not replaced by an automatic choice.
                App.AutoSelectDevice.Reset();

                DiskGaugeStack stack = sender as DiskGaugeStack;
                // Detached while the check is handled, so a Checked event raised meanwhile does
                // not re-enter. The inner finally re-attaches it.
                stack.Checked -= OnDestinationChecked;
                try
                {
                    DASDevice device = stack.Drive as DASDevice;
                    if (device != null && device.IsDriveLocked == true)
                    {
                        // A locked attached drive has its partition selection cleared before the
                        // activation check.
                        stack.SelectedPartition = null;
                    }
                    // windows 8 hyb or other cloud or eject or SD is not allowed to view source scan
                    bool removeCloud = App.CheckActivationAuthentication(stack.Drive, OnDestDeviceAuthenticated);
                    // When the check returns false, the handler authenticates the drive directly.
                    // When it returns true, completion is left to the callback it was given.
                    if (!removeCloud)
                    {
                        // removable
                        OnDestDeviceAuthenticated(stack.Drive);
                    }
                }
                finally
                {
                    stack.Checked += OnDestinationChecked;
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.OnDestinationChecked - " + exception.ToString());
            }
        }

        /// <summary>
        /// Detaches itself, so each stack is set up only once even if Loaded fires again. It puts
        /// the stack in the "EcoSystem" radio group and builds the destination segments. It sets
        /// the drive's context menu on the stack's button and attaches
        /// OnDestinationPartitionSelectionChanged. A stack without a drive throws when its menu is
        /// built.
        /// </summary>
        private void OnEcoSystemStackLoaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DiskGaugeStack stack = sender as DiskGaugeStack;
                if (stack != null)
                {
                    stack.Loaded -= OnEcoSystemStackLoaded;
                    WdDrive drive = stack.Drive;

                    stack.GroupName = "EcoSystem";

                    DiskGaugeContent version = new DiskGaugeContent();
                    version.CategoryID = "3231EBCA-AF6D-49DB-A66E-8A065EB7AAD2";
                    version.Category = "BACKUP_CATEGORY_VERSIONS";
                    version.Margin = new Thickness(0, 2, 0, 0);

                    DiskGaugeContent pictures = new DiskGaugeContent();
                    pictures.CategoryID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
                    pictures.Category = "BACKUP_CATEGORY_PICTURES";
                    pictures.Margin = new Thickness(0);
                    pictures.Style = FindResource("DestinationContent") as Style;
                    // Six file categories are marked active. The files segment below is not, and
                    // neither are the other-backups and versions segments.
                    pictures.IsActive = true;

                    DiskGaugeContent other = new DiskGaugeContent();
                    other.CategoryID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
                    other.Category = "BACKUP_CATEGORY_OTHER";
                    other.Margin = new Thickness(0);
                    other.Style = FindResource("DestinationContent") as Style;
                    other.IsActive = true;

                    DiskGaugeContent music = new DiskGaugeContent();
                    music.CategoryID = "891fd160-92b3-4c13-bcdb-6688053906ff";
                    music.Category = "BACKUP_CATEGORY_MUSIC";
                    music.Margin = new Thickness(0);
                    music.Style = FindResource("DestinationContent") as Style;
                    music.IsActive = true;

                    DiskGaugeContent video = new DiskGaugeContent();
                    video.CategoryID = "631e23d7-b381-44d5-8201-4204fe508cf3";
                    video.Category = "BACKUP_CATEGORY_MOVIES";
                    video.Margin = new Thickness(0);
                    video.Style = FindResource("DestinationContent") as Style;
                    video.IsActive = true;

                    DiskGaugeContent mail = new DiskGaugeContent();
                    mail.CategoryID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
                    mail.Category = "BACKUP_CATEGORY_MAIL";
                    mail.Margin = new Thickness(0);
                    mail.Style = FindResource("DestinationContent") as Style;
                    mail.IsActive = true;

                    DiskGaugeContent documents = new DiskGaugeContent();
                    documents.CategoryID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
                    documents.Category = "BACKUP_CATEGORY_DOCUMENTS";
                    documents.Margin = new Thickness(0);
                    documents.Style = FindResource("DestinationContent") as Style;
                    documents.IsActive = true;

                    DiskGaugeContent files = new DiskGaugeContent();
                    files.CategoryID = "10368936-d088-40ae-95e0-34118c846e87";
                    files.Category = "BACKUP_FILES_CATEGORY";
                    files.Margin = new Thickness(0);
                    files.Style = FindResource("DestinationContent") as Style; 

                    DiskGaugeContent others = new DiskGaugeContent();
                    others.CategoryID = "EC86D9F4-5A10-493F-B6B0-B7128E46A5CC";
                    others.Category = "BACKUP_CATEGORY_OTHER_BACKUPS";
                    others.Margin = new Thickness(0, 2, 0, 0);
                    others.Style = FindResource("OtherBackupContent") as Style;

                    // The seven file categories are added with the true argument, in the same
                    // order as the source stack; other backups and versions follow without it. The
                    // versions and other-backups segments get a top margin of 2.
                    stack.Gauge.AddContent(documents, true);
                    stack.Gauge.AddContent(mail, true);
                    stack.Gauge.AddContent(video, true);
                    stack.Gauge.AddContent(music, true);
                    stack.Gauge.AddContent(other, true);
                    stack.Gauge.AddContent(pictures, true);
                    stack.Gauge.AddContent(files, true);
                    stack.Gauge.AddContent(others);
                    stack.Gauge.AddContent(version);

                    stack.Button.ContextMenu = drive.ContextMenu(stack);

                    stack.SelectionChanged += OnDestinationPartitionSelectionChanged;
                }
            }
        }

        protected void ShowSourceStatistics()
        {
            try
            {
                // Used capacity is total minus free, never below 0. For example, 500 total and 120
                // free give 380; stale readings with free above total give 0. It runs on the
                // statistics thread. A missing source drive is logged, not thrown.
                long totalSize =  App.SelectedSourceDrive.TotalCapacity;
                long capacityAvailable =  App.SelectedSourceDrive.FreeCapacity; ;
                long capacityUsed = Math.Max(totalSize - capacityAvailable, 0);
                GaugeStatistics.SetSourceUsedCapacity(this.Information.Source, capacityUsed);
                this.OnPropertyChanged("FreeCapacity");
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.ShowSourceStatistics - " + exc.ToString());
            }
        }

        /// <summary>
        /// Waits on App.hExitEvent alone and returns when it is signalled. The wait starts at 100
        /// ms and becomes 1000 ms after the first pass that finds the page selected and not
        /// suspended. It stays at 1000 ms from then on, even after the page is deselected.
        /// </summary>
        private void OnStatistics(object sender, DoWorkEventArgs e)
        {
            IntPtr[] waitHandles = new IntPtr[] { App.hExitEvent };
            uint defaultTimeout = 100;
            uint waitTimeout = defaultTimeout;

            while (true)
            {
                try
                {
                    switch (WinApi.WaitForMultipleObjects((uint)waitHandles.Length, waitHandles, false, waitTimeout))
                    {
                        // hExitEvent
                        case WinApi.WAIT_OBJECT_0:
                            return;

                        // timeout
                        case WinApi.WAIT_TIMEOUT:
                            if (WinApi.WaitForSingleObject(App.hNotSuspendedEvent, 0) == WinApi.WAIT_OBJECT_0 && this.Information != null && this.Information.IsSelected)
                            {
                                waitTimeout = 1000;

                                // counter boundary can also be affected by other partitions
                                this.ShowSourceStatistics();

                                List<DiskGaugeStack> EcoSystemCopy = null;
                                bool acquiredLock = false;
                                try
                                {
                                    // Copies the collection under a lock on the collection itself.
                                    // The copy is then walked outside the lock, so drive reads do
                                    // not block others who lock it.
                                    Monitor.Enter(App.EcoSystem, ref acquiredLock);
                                    EcoSystemCopy = new List<DiskGaugeStack>(App.EcoSystem);
                                }
                                finally
                                {
                                    if (acquiredLock)
                                    {
                                        Monitor.Exit(App.EcoSystem);
                                    }
                                }
                                foreach (var stack in EcoSystemCopy)
                                {
                                    try
                                    {
                                        PartitionInfo part = stack.SelectedPartition;
                                        if (part != null)
                                        {
                                            if (stack.SelectedPartition == null && stack.Drive.Partitions.Count == 1)
                                            {
                                                stack.SelectedPartition = stack.Drive.Partitions[0] as PartitionInfo;
                                            }
                                            // Drives without MountPointRules and locked drives are
                                            // skipped. The value is stored under MountPointRules,
                                            // which is also the key used when checking whether the
                                            // source and destination are the same.
                                            if (!string.IsNullOrEmpty(stack.Drive.MountPointRules) && stack.Drive.IsDriveLocked == false)
                                            {
                                                long totalSize = stack.Drive.TotalCapacity;
                                                long capacityAvailable = stack.Drive.FreeCapacity;
                                                long capacityUsed = Math.Max(totalSize - capacityAvailable, 0);
                                                GaugeStatistics.SetDestinationUsedCapacity(stack.Drive.MountPointRules, capacityUsed);
                                            }
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        ApplicationLog.Instance.LogEvent("Home.Content.OnStatistics - " + exc.ToString());
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Exception exc)
                {
                    // Any other failure is logged, and the loop goes straight to its next wait;
                    // only the exit event ends it.
                    ApplicationLog.Instance.LogEvent("Home.Content.OnStatistics - " + exc.ToString());
                }
            }
        }

        /// <summary>
        /// Enabled by default. A NAS drive needs a Share that is not empty and not exactly
        /// "SmartWare"; the comparison is ordinal and case-sensitive. For example, "Public" enables
        /// the item and "" disables it. Non-NAS drives stay enabled.
        /// </summary>
        public void CanExecuteMapDriveLetter(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    WdDrive sourceDrive = null;
                    sourceDrive = stack.Drive;
                    if (sourceDrive != null)
                    {
                        if (sourceDrive.IsNAS == true)
                        {
                            e.CanExecute = !string.IsNullOrEmpty(sourceDrive.Share) && !String.Equals(sourceDrive.Share, "SmartWare");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.CanExecuteMapDriveLetter - " + exc.ToString());
            }
        }

        public void CanExecuteCreateShortcut(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    // Same rule as mapping, but it tests for the NASDevice type instead of the
                    // IsNAS flag.
                    NASDevice sourceDrive = stack.Drive as NASDevice;
                    if (sourceDrive != null)
                    {
                        e.CanExecute = !string.IsNullOrEmpty(sourceDrive.Share) && !String.Equals(sourceDrive.Share, "SmartWare");
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.CanExecuteShortcut - " + exc.ToString());
            }
        }

        public void CanExecuteProperties(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    // Only attached DASDevice drives are restricted: an unpartitioned gauge or a
                    // locked drive disables Properties.
                    DASDevice device = stack.Drive as DASDevice;
                    if (device != null)
                    {
                        e.CanExecute = (!stack.Gauge.IsUnpartitioned && device.IsDriveLocked == false);
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.CanExecuteProperties - " + exc.ToString());
            }
        }

        public void CanExecuteExplorer(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    WdDrive drive = null;
                    drive = stack.Drive;
                    if (drive != null)
                    {
                        // NAS drives stay enabled. Other drives need a partitioned gauge and an
                        // unlocked drive.
                        if (drive.IsNAS != true )
                        {
                            e.CanExecute = (!stack.Gauge.IsUnpartitioned && drive.IsDriveLocked == false);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.CanExecuteExplorer - " + exc.ToString());
            }
        }

        public void CanExecuteAlerts(object sender, CanExecuteRoutedEventArgs e)
        {
            // Disabled by default. Only a NAS drive with a non-empty Alerts string enables it.
            e.CanExecute = false;
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    WdDrive drive = null;
                    drive = stack.Drive;
                    if (drive != null)
                    {
                        if (drive.IsNAS)
                        {
                            e.CanExecute = (drive.Alerts != null && drive.Alerts.Length > 0);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.CanExecuteAlerts - " + exc.ToString());
            }
        }


        /// <summary>
        /// This method polls for device changes until the application exits
        /// and triggers the automatic selection of the destination drive.
        /// </summary>
        protected void OnEcoSystemRefresh(object sender, DoWorkEventArgs e)
        {
            System.Diagnostics.Stopwatch s = new System.Diagnostics.Stopwatch();
            s.Start();           

            // load started with empty bay, the OnNASDeviceChanged event may not always catch the NAS devices which come up after the host
            this.OnDASDeviceChanged();
            this.OnNASDeviceChanged();

            // First wait is 100 ms. After each unsuspended, non-erasing pass it becomes 1000 ms
            // while App.AutoSelectDevice is signalled and 5000 ms otherwise. While suspended or
            // erasing it keeps its last value. It bounds the wait on App.DASDevicesChanged, so a
            // device change wakes the loop early.
            int pollTime = 100;
            do
            {
                try
                {
                    if (WinApi.WaitForSingleObject(App.hNotSuspendedEvent, 0) == WinApi.WAIT_OBJECT_0 && (WDDM.WdDriveCollection.IsDriveErasing == false))
                    {
                        // Tested without waiting. While AutoSelectDevice stays signalled, every
                        // pass queues App.OnSetDestinationDrive on the UI thread;
                        // OnDestinationChecked resets it.
                        if (App.AutoSelectDevice.WaitOne(0))
                        {
                            pollTime = 1000;
                            this.Dispatcher.BeginInvoke(new EventHandler(App.OnSetDestinationDrive),
                                                        DispatcherPriority.Background, null, System.EventArgs.Empty);
                        }
                        else
                        {
                            pollTime = 5000;
                        }
                    }
                }
                catch (Exception exc)
                {
                    ApplicationLog.Instance.LogEvent("Home.Content.OnEcoSystemRefresh - " + exc.ToString());
                }

                // perform memory cleanup every minute
                if (s.Elapsed.TotalMinutes > 1)
                {
                    try
                    {
                        WorkingSet.Collect();
                        // The stopwatch restarts only after a successful collection; if Collect
                        // throws, it is tried again on the next pass.
                        s.Reset();
                        s.Start();
                    }
                    catch (Exception exc)
                    {
                        ApplicationLog.Instance.LogEvent("Home.Content.OnEcoSystemRefresh - " + exc.ToString());
                    }
                }

                if (App.DASDevicesChanged.WaitOne(pollTime))
                {
                    // Exit is checked again after a wake-up, so no scan starts once shutdown has
                    // been signalled.
                    if (WinApi.WaitForSingleObject(App.hExitEvent, 0) == WinApi.WAIT_OBJECT_0)
                    {
                        break;
                    }
                    else
                    {
                        this.OnDASDeviceChanged();
                    }
                }
            } while (WinApi.WaitForSingleObject(App.hExitEvent, 0) != WinApi.WAIT_OBJECT_0);
        }

        protected void OnSafeRemoveDrive(WdDrive drive)
        {
            try
            {
                // The failure dialog shows only when Eject returns exactly 30; every other value
                // shows nothing. Exceptions are logged.
                int count = drive.Eject();

                if (30 == count)
                {
                    RemoveDeviceFailed dlg = new RemoveDeviceFailed(drive.ToString());
                    dlg.Owner = Application.Current.MainWindow;
                    dlg.ShowDialog();
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.OnSafeRemoveDrive - " + exc.ToString());
            }
        }

        /// <summary>
        /// DelegateSafeRemove is the shape of the SafeRemove field. EmptyArgumentsDelegate lets the
        /// static warning be queued through BeginInvoke.
        /// </summary>
        public delegate void DelegateSafeRemove(WdDrive drive);
        public delegate void EmptyArgumentsDelegate();
        
        /// <summary>
        /// Set to OnSafeRemoveDrive in the constructor. OnSafeRemove does nothing while it is null.
        /// </summary>
        protected DelegateSafeRemove SafeRemove;


        /// <summary>
        /// This method is invoked when the Safe Remove menu item is 
        /// clicked.  The drive of the given stack is handed to the
        /// safe remove handler.
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="sender">The object that trigger the event</param>
        /// <param name="e">The event data</param>
        public void OnSafeRemove(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                if (drive != null)
                {
                    if (this.SafeRemove != null)
                    {
                        // Queued at Background rather than called, so the eject and any failure
                        // dialog run after this command handler has returned.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, this.SafeRemove, drive);
                    }
                }
            }
        }       

        public void OnProperties(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                // Local source: shell properties for a fixed shell namespace path. Cloud or
                // Dropbox: account switch. Baidu: account switch with null. A NAS drive opens
                // PropertiesNAS. Any other drive opens the shell properties of its selected
                // partition, or does nothing with no selection. A null drive reaches the IsNAS
                // test and throws.
                if (drive is LocalSourceDevice)
                {
                    WinApi.SHELLEXECUTEINFO info = new WinApi.SHELLEXECUTEINFO();
                    info.cbSize = Marshal.SizeOf(info);
                    info.nShow = (int)WinApi.ShowCommands.SW_SHOWNORMAL;
                    info.fMask = 0x0000000C; // SEE_MASK_INVOKEIDLIST
                    info.lpVerb = "properties";
                    info.lpFile = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
                    info.hwnd = App.HwndMainWindow.Handle;
                    bool ok = WinApi.ShellExecuteEx(ref info);
                }
                else if (drive is CloudSourceDevice || drive is DropboxDevice)
                {
                    App.SwitchDropboxAccount();
                }

                else if (drive is BaiduSourceDevice || drive is BaiduDevice)
                {
                    App.SwitchBaiduAccount(null);
                }
                else
                {
                    if (drive.IsNAS == false)
                    {
                        PartitionInfo partition = stack.SelectedPartition;
                        if (partition != null)
                        {
                            WinApi.SHELLEXECUTEINFO info = new WinApi.SHELLEXECUTEINFO();
                            info.cbSize = Marshal.SizeOf(info);
                            info.nShow = (int)WinApi.ShowCommands.SW_SHOWNORMAL;
                            info.fMask = 0x0000000C; // SEE_MASK_INVOKEIDLIST
                            info.lpVerb = "properties";
                            info.lpFile = partition.Name;
                            info.hwnd = App.HwndMainWindow.Handle;
                            bool ok = WinApi.ShellExecuteEx(ref info);
                        }
                    }
                    else
                    {
                        PropertiesNAS dlg = new PropertiesNAS(drive);
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                    }
                }
            }
        }

        public void OnDashboard(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                if (drive != null)
                {
                    // Opens SetupURL with the shell "open" verb, so the system's default handler
                    // for that address handles it.
                    WinApi.ShellExecute(IntPtr.Zero, "open", drive.SetupURL, string.Empty, string.Empty, WinApi.ShowCommands.SW_SHOWNORMAL);
                }
            }
        }

        public void OnExplorer(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                if (drive != null && drive.IsNAS)
                {
                    // A NAS opens at its server root. For example, FriendlyName "nas1" gives
                    // "\\nas1". Other drives open their selected partition's Name, or nothing
                    // without a selection.
                    string folder = string.Format(@"\\{0}", drive.FriendlyName);
                    WinApi.ShellExecute(IntPtr.Zero, "explore", folder, string.Empty, string.Empty, WinApi.ShowCommands.SW_SHOWNORMAL);
                }
                else
                {
                    PartitionInfo partition = stack.SelectedPartition;
                    if (partition != null)
                    {
                        WinApi.ShellExecute(IntPtr.Zero, "explore", partition.Name, string.Empty, string.Empty, WinApi.ShowCommands.SW_SHOWNORMAL);
                    }
                }
            }
        }

        public void OnMapDriveLetter(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                if (drive != null)
                {
                    if (drive.IsNAS)
                    {
                        try
                        {
                            // Builds the UNC path from the server and share; for example, "nas1"
                            // and "Public" give "\\nas1\Public". Failures are logged only.
                            string folder = string.Format(@"\\{0}\{1}", drive.FriendlyName, drive.Share);
                            NetworkUtilities.MapNetworkShare(folder, App.HwndMainWindow.Handle);
                        }
                        catch (Exception exc)
                        {
                            ApplicationLog.Instance.LogEvent("Home.Content.OnMapDriveLetter - " + exc.ToString());
                        }
                    }
                }
            }
        }

        public void OnCreateShortcut(object sender, ExecutedRoutedEventArgs e)
        {
            DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
            if (stack != null)
            {
                WdDrive drive = null;
                drive = stack.Drive;
                if (drive != null)
                {
                    if (drive.IsNAS)
                    {
                        try
                        {
                            string folder = string.Format(@"\\{0}\{1}", drive.FriendlyName, drive.Share);
                            // Shortcut name is "Share on Description (FriendlyName).lnk" on the
                            // user's desktop; for example, "Public on Storage (nas1).lnk" for the
                            // share "\\nas1\Public".
                            string shortcut = string.Format(@"{0}\{1} on {2} ({3}).lnk", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                            drive.Share, drive.Description, drive.FriendlyName);
                            WindowHelper.CreateShortcut(folder, shortcut, App.HwndMainWindow.Handle);
                        }
                        catch (Exception exc)
                        {
                            ApplicationLog.Instance.LogEvent("Home.Content.OnCreateShortcut - " + exc.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NAS only. If the drive has an owner password, ShutDownDlg collects it and Cancel stops.
        /// Otherwise a warning with a visible Cancel button must return true. Then DoNASShutdown
        /// sends the halt request. Any failure, including the password check, is logged and shown
        /// in a message box.
        /// </summary>
        public void OnShutDown(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    bool proceed = true;
                    string password = string.Empty;

                    WdDrive drive = null;
                    drive = stack.Drive;
                    if (drive != null)
                    {
                        if (drive.IsNAS)
                        {
                            if (HasPassword(drive))
                            {
                                ShutDownDlg dlg = new ShutDownDlg(string.Format("{0} - {1}", LocaleMgr.Instance.LookupString("NAS_SHUTDOWN_LABEL"), drive.FriendlyName));
                                dlg.Owner = Application.Current.MainWindow;
                                if ((bool)dlg.ShowDialog())
                                {
                                    password = dlg.PART_Password.Password;
                                }
                                else
                                {
                                    proceed = false;
                                }
                            }
                            else
                            {
                                WarningDlg dlg = new WarningDlg();
                                dlg.Owner = Application.Current.MainWindow;
                                dlg.PART_Help.Visibility = System.Windows.Visibility.Collapsed;
                                dlg.PART_DontShow.Visibility = System.Windows.Visibility.Collapsed;
                                dlg.PART_Title.Text = string.Format("{0} - {1}", LocaleMgr.Instance.LookupString("NAS_SHUTDOWN_LABEL"), drive.FriendlyName);
                                dlg.PART_Info.Text = LocaleMgr.Instance.LookupString("NAS_SHUTDOWN_WARNING");
                                dlg.PART_Cancel.Visibility = System.Windows.Visibility.Visible;

                                // The initial true is replaced at once by the dialog result; a
                                // null or false result stops the shutdown.
                                bool? result = new bool?(true);
                                result = dlg.ShowDialog();
                                proceed = result.HasValue && result.Value;
                            }
                            if (proceed)
                            {
                                this.DoNASShutdown(drive, password);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.OnShutDown - " + exc.ToString());
                MessageBox.Show(exc.Message);
            }
        }
        public void OnAlerts(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                DiskGaugeStack stack = e.Parameter as DiskGaugeStack;
                if (stack != null)
                {
                    WdDrive drive = null;
                    drive = stack.Drive;
                    if (drive != null)
                    {
                        if (drive.IsNAS)
                        {
                            ObservableCollection<rssChannelItem> alerts = new ObservableCollection<rssChannelItem>();
                            XmlSerializer ser = new XmlSerializer(typeof(rss));

                            rss feed = null;
                            // The Alerts string is read and parsed under the drive's syncRoot
                            // lock. A null Alerts opens the dialog with an empty list.
                            lock (drive.syncRoot)
                            {
                                if (drive.Alerts != null)
                                {
                                    StringReader reader = new StringReader(drive.Alerts);

                                    feed = ser.Deserialize(reader) as rss;
                                }
                            }
                            if (feed != null)
                            {
                                foreach (rssChannel channel in feed.channel)
                                {
                                    foreach (rssChannelItem item in channel.item)
                                    {
                                        // reverse chrono order
                                        alerts.Insert(0, item);
                                    }
                                }
                            }
                            AlertsDlg dlg = new AlertsDlg(drive.FriendlyName, alerts);
                            dlg.Owner = Application.Current.MainWindow;
                            dlg.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.OnAlerts - " + exc.ToString());
            }
        }

        private static void AsyncNASDeviceChanged(Dispatcher dispatcher, DriveManager driveManager, Content content)
        {
            bool lockTaken = false;
            try
            {
                // Locks the working set with a zero timeout, so a scan that finds another in
                // progress does nothing. It wraps every current NAS entry in a new NASDevice. An
                // empty or null manager list still passes an empty set, so App.DoDeviceChanged
                // sees every NAS as gone.
                Monitor.TryEnter(content._workingSetNAS, 0, ref lockTaken);
                if (lockTaken)
                {
                    try
                    {
                        List<WdDrive> currentSet = new List<WdDrive>();
                        INASDrives nasDrives = driveManager.NASDrives;
                        if (nasDrives != null && nasDrives.Count > 0)
                        {
                            foreach (INASDrive nasDrive in nasDrives)
                            {
                                WdDrive device = new NASDevice(nasDrive as NASDrive);
                                currentSet.Add(device);
                            }
                        }
                        content.DoDeviceChanged(dispatcher, currentSet, content._workingSetNAS, content);
                    }
                    catch (Exception exc)
                    {
                        ApplicationLog.Instance.LogEvent("Home.Content.asyncNASDeviceChanged - " + exc.ToString());
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(content._workingSetNAS);
                }
            }
        }

        private static void AsyncDASDeviceChanged(Dispatcher dispatcher, DriveManager driveManager, Content content)
        {
            bool lockTaken = false;
            try
            {
                // Same as the NAS scan, for attached drives, which are wrapped in DASDevice and
                // compared with _workingSetDAS.
                Monitor.TryEnter(content._workingSetDAS, 0, ref lockTaken);
                if (lockTaken)
                {
                    try
                    {
                        List<WdDrive> currentSet = new List<WdDrive>();
                        IApolloDrives drives = driveManager.Drives;
                        if (drives != null && drives.Count > 0)
                        {
                            foreach (IApolloDrive drive in drives)
                            {
                                WdDrive device = new DASDevice(drive as ApolloDrive);
                                currentSet.Add(device);
                            }
                        }
                        content.DoDeviceChanged(dispatcher, currentSet, content._workingSetDAS, content);
                    }
                    catch (Exception exc)
                    {
                        ApplicationLog.Instance.LogEvent("Home.Content.asyncDASDeviceChanged - " + exc.ToString());
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(content._workingSetDAS);
                }
            }
        }

        private static void AsyncDropboxDeviceChanged(Dispatcher dispatcher, DriveManager driveManager, Content content)
        {
            try
            {
                // The account is one device; it is offered again every few seconds until the program
                // exits, so that CheckDevices reloads its session when an account switch has changed
                // the partition App.DropboxPartition names (App.DropboxPartitionChanged).
                List<WdDrive> workingSet = new List<WdDrive>();
                // The try wraps the whole loop, so one exception ends the polling for the rest of
                // the run after it is logged.
                do
                {
                    // A new device with its own handler is built each round. The returned working
                    // set carries into the next round, so App.DoDeviceChanged compares it with the
                    // previous one.
                    DropboxDevice device = new DropboxDevice();
                    device.PropertyChanged += content.OnDropboxDrivePropertyChanged;
                    workingSet = content.DoDeviceChanged(dispatcher, new List<WdDrive> { device }, workingSet, content);
                }
                while (WinApi.WaitForSingleObject(App.hExitEvent, 5000) != WinApi.WAIT_OBJECT_0);
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.asyncDropboxDeviceChanged - " + exc.ToString());
            }
        }

        private static void AsyncBaiduDeviceChanged(Dispatcher dispatcher, DriveManager driveManager, Content content)
        {
            try
            {
                // As the Dropbox account (App.BaiduPartitionChanged).
                List<WdDrive> workingSet = new List<WdDrive>();
                do
                {
                    // As with Dropbox, a new device per round, a five-second wait on the exit
                    // event, and any exception ends the loop.
                    BaiduDevice device = new BaiduDevice();
                    device.PropertyChanged += content.OnBaiduDrivePropertyChanged;
                    workingSet = content.DoDeviceChanged(dispatcher, new List<WdDrive> { device }, workingSet, content);
                }
                while (WinApi.WaitForSingleObject(App.hExitEvent, 5000) != WinApi.WAIT_OBJECT_0);
            }
            catch (Exception exc)
            {
                ApplicationLog.Instance.LogEvent("Home.Content.asyncBaiduDeviceChanged - " + exc.ToString());
            }
        }

        private static void AsyncSetUsedCapacity(DiskGaugeStack stack)
        {
            // Drives without MountPointRules are skipped. Otherwise it polls MountPointWin32 up to
            // 30 times at 250 ms, at most 7.5 seconds. It stores used capacity either way; for
            // example, 2000 total and 500 free give 1500 under MountPointRules.
            if (!string.IsNullOrEmpty(stack.Drive.MountPointRules))
            {
                for (int retry = 0; retry < 30; retry++)
                {
                    if (!string.IsNullOrEmpty(stack.Drive.MountPointWin32))
                    {
                        break;
                    }
                    Thread.Sleep(250);
                }
                long capacityUsed = Math.Max(stack.Drive.TotalCapacity - stack.Drive.FreeCapacity, 0);
                GaugeStatistics.SetDestinationUsedCapacity(stack.Drive.MountPointRules, capacityUsed);
            }
        }
    }
}
