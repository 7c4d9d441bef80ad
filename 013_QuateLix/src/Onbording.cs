/*
 * Drives a first-run wizard window that takes the user from an optional free upgrade page through
 * choosing a destination drive, a backup type and a frequency, and on to the backup, drive
 * settings and finish pages. OnNext and OnBack swap the content template and title for each
 * PageType. CanExecuteNext gates both buttons on the upgrade result, the selected drive and, on
 * the frequency page, the schedule's days. Attached (DAS) and network (NAS) drives are listed
 * through App.DoDeviceChanged, and the drive stacks' Checked and SelectionChanged events set
 * SelectedDrive, which copies the choice to App.SelectedDestDrive. A background loop polls for
 * auto-selection and refreshes partitions about once a minute until App's exit event or the
 * window's close event is signalled, while a window hook passes volume arrival and removal to
 * App.NotifyDevice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using LormeVia;

using QuateLix.Controls;
using QuateLix.Utilities;
using QuateLix.Extensions;
using QuateLix.Statistics;

using WDDriveManager;
using WDDM;

using MIVIRIO;

namespace QuateLix
{
  public partial class OnBording : BorderlessWindow, INotifyPropertyChanged
  {
    #region INotifyPropertyChanged
    /// <summary>
    /// Backing field for the PropertyChanged event; subscribers are added and removed through the
    /// lock-free accessors below rather than the compiler-generated ones.
    /// </summary>
    private PropertyChangedEventHandler _propertyChanged;

    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        Delegate c;
        Delegate e = _propertyChanged;
        // Lock-free add: combine onto a snapshot, then publish only if the field still holds that
        // snapshot; if another thread changed it meanwhile, CompareExchange returns the newer
        // value and the loop retries with it.
        do
        {
          c = e;
          Delegate d = Delegate.Combine(c, value);
          e = Interlocked.CompareExchange(ref _propertyChanged, (PropertyChangedEventHandler)d, (PropertyChangedEventHandler)c);
        } while ((object)e != (object)c);
      }
      remove
      {
        Delegate c;
        Delegate e = _propertyChanged;
        // Same retry loop as add, using Delegate.Remove; removing a handler that isn't subscribed
        // leaves the list unchanged.
        do
        {
          c = e;
          Delegate d = Delegate.Remove(c, value);
          e = Interlocked.CompareExchange(ref _propertyChanged, (PropertyChangedEventHandler)d, (PropertyChangedEventHandler)c);
        } while ((object)e != (object)c);
      }
    }

    protected void OnPropertyChanged(String name)
    {
      // Copied to a local first, so a remove on another thread between the null check and the call
      // can't leave a null to invoke.
      PropertyChangedEventHandler handler = _propertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(name));
    }
    #endregion

    // window messages
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    /// <summary>
    /// Device type for a volume, read from the notification header in WndProc.
    /// </summary>
    private const int DBT_VOLUME = 2;
    /// <summary>
    /// Base return value of WaitForMultipleObjects; the index of the signalled handle is added to
    /// it.
    /// </summary>
    private const uint WAIT_OBJECT_0 = 0;

    /// <summary>
    /// Wizard pages in the order OnNext visits them; DriveSettings is shown only for drives that
    /// support it and aren't NAS, otherwise Backup goes straight to Finish.
    /// </summary>
    public enum PageType
    {
      Page_FreeUpgrade,
      Page_SelectBackupDrive, 
      Page_SelectBackupType, 
      Page_SelectBackupFrequency, 
      Page_Backup,
      Page_DriveSettings,
      Page_Finish
    };
    public PageType CurrentPageType { get; set; }

    // the drive finder
    private DriveManager DriveManager { get { return ((App)Application.Current).DriveManager; } }

    private BackgroundWorker _ecoSystemWorker;
    // Set when the wizard closes: the application outlives it, so its refresh loop ends then.
    private IntPtr _hClosedEvent = WinApi.CreateEvent(IntPtr.Zero, true, false, string.Empty);
    /// <summary>
    /// Set true only when the free upgrade page is shown; the refresh loop auto-selects a
    /// destination only while it is true.
    /// </summary>
    private bool _canSelectDrive { get; set; }
    #region working sets
    /// <summary>
    /// Each list holds the set returned by the last App.DoDeviceChanged call and is passed back in
    /// as the previous set on the next call.
    /// </summary>
    private List<WdDrive> _workingSetDAS = new List<WdDrive>();
    private List<WdDrive> _workingSetNAS = new List<WdDrive>();
    #endregion

    // the current destination drive
    private WdDrive _current;

    public OnBording()
    {
      InitializeComponent();

      // Caps the width at 1020 but never wider than the work area, e.g. 1366 wide gives 1020 and
      // 800 wide gives 800.
      Width = Math.Min(1020, System.Windows.SystemParameters.WorkArea.Width);
      SetFontFamily();
    }

    #region Ownership
    protected override void OnInitialized(EventArgs e)
    {
      base.OnInitialized(e);

      // Back shares Next's can-execute rule, so both buttons are enabled or disabled together.
      CommandBindings.Add(new CommandBinding(CommandLibrary.Next,
                                             OnNext,
                                             CanExecuteNext));
      CommandBindings.Add(new CommandBinding(CommandLibrary.Back,
                                             OnBack,
                                             CanExecuteNext));
      CommandBindings.Add(new CommandBinding(CommandLibrary.Cancel, OnCancel));

      // Runs before the window subscribes to its own and App's PropertyChanged below, so changes
      // raised during the first page setup don't reach OnPropertyChanged(object, ...).
      CheckFreeUpgrade();

      PropertyChanged += new PropertyChangedEventHandler(OnPropertyChanged);

      App app = Application.Current as App;
      app.PropertyChanged += new PropertyChangedEventHandler(OnPropertyChanged);
    }

    protected override void OnClosed(EventArgs e)
    {
      // Home takes over: the refresh loop and the subscription to App's changes end here.
      WinApi.SetEvent(_hClosedEvent);
      (Application.Current as App).PropertyChanged -= new PropertyChangedEventHandler(OnPropertyChanged);
      base.OnClosed(e);
    }

    /// <summary>
    /// Handles both this window's and App's PropertyChanged. When the source partition or
    /// destination changes and both drives are known, a case-insensitive match of their
    /// MountPointRules (e.g. "E:\" and "e:\") queues the same source/target warning at Background
    /// priority, unless the user has turned it off in settings.
    /// </summary>
    protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      string propertyName = e.PropertyName;
      switch (propertyName)
      {
        case "SelectedSourcePartition":
        case "PartitionChanged":
          if (null != SelectedDrive && null != App.SelectedSourceDrive)
          {
            if (string.Compare(App.SelectedSourceDrive.MountPointRules, SelectedDrive.MountPointRules, true) == 0 && !Properties.Settings.Default.DontShowSameSourceTargetWarning)
            {
              Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Home.Content.EmptyArgumentsDelegate(Home.Content.OnShowSameSourceTargetWarning));
            }
          }
          break;
      }
    }

    /// <summary>
    /// Activation info is fetched first. An activated app goes straight to drive selection.
    /// Otherwise the free upgrade page is shown only if App found at least one free upgrade
    /// ecosystem entry; in that case the activation result handler is hooked and auto-selection is
    /// enabled.
    /// </summary>
    private void CheckFreeUpgrade()
    {
      //check for free upgrade
      App.GetActivationInfo();

      App app = Application.Current as App;

      if (app.IsActivated)
      {
        DoDriveSelection();
      }
      else
      {
        app.GetFreeUpgradeEcoSystem();
        bool freeUpgradeAvailable = App.FreeUpgradeEcoSystem.Count > 0;
        if (freeUpgradeAvailable)
        {
          PART_Content.ContentTemplate = FindResource("FreeUpgrade") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("NOTIFICATION_AREA_UPGRADE_lbl");
          CurrentPageType = PageType.Page_FreeUpgrade;
          // hook up event handlers
          QuateLix.Activate.AutoFreeUpgrade.OnActivationResult += new QuateLix.Activate.AutoFreeUpgrade.DelegateUpgradeActivationResult(QuateLix.App.DoActivationResult);
          _canSelectDrive = true;
        }
        else
        {
          DoDriveSelection();
        }
      }
    }

    /// <summary>
    /// Shows the drive selection page, then lists the attached and network drives and starts the
    /// refresh loop (once) that keeps the partitions current and auto-selects a destination.
    /// </summary>
    private void DoDriveSelection()
    {
      CurrentPageType = PageType.Page_SelectBackupDrive;
      PART_Content.ContentTemplate = FindResource("SelectDevice") as DataTemplate;
      PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPPLAN_BACKUP_DRIVE_TITLE");

      // Both working sets are rebuilt each time the drive page is shown, so the stacks match the
      // currently attached drives.
      OnDASDeviceChanged();
      OnNASDeviceChanged();

      // The worker is created only once; later calls from Cancel or from Next on the upgrade page
      // reuse the running loop instead of starting a second one.
      if (null == _ecoSystemWorker)
      {
        _ecoSystemWorker = new BackgroundWorker();
        _ecoSystemWorker.DoWork += OnEcoSystemRefresh;
        _ecoSystemWorker.RunWorkerAsync();
      }
      System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Records Cancel as the upgrade result, which CanExecuteNext treats as allowing Next whatever
    /// the drive, then shows the drive selection page.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
      App.UpgradeResult = QuateLix.Activate.ActivationResult.Cancel;
      DoDriveSelection();
    }
    #endregion

    #region device service handling

    /// <summary>
    /// Callback for App's authentication checks: App finishes its own handling first, then the
    /// drive becomes the destination only if its stack is still selected.
    /// </summary>
    private void OnDeviceAuthenticated(WdDrive drive)
    {
      App.DoDeviceAuthenticated(drive);

      if (drive.IsSelected)
      {
        SelectedDrive = drive;
      }
    }

    private void OnChecked(object sender, RoutedEventArgs e)
    {
      // A manual pick resets App.AutoSelectDevice, the flag the refresh loop polls before
      // auto-selecting a destination.
      App.AutoSelectDevice.Reset();
      DiskGaugeStack stack = sender as DiskGaugeStack;

      try
      {
        // Checked is detached while the selection is applied, so a Checked raised meanwhile
        // doesn't run this handler again; finally reattaches it even if authentication throws.
        stack.Checked -= OnChecked;

        SelectedDrive = stack.Drive;
        App.CheckActivationAuthentication(SelectedDrive, OnDeviceAuthenticated);
      }
      finally
      {
        stack.Checked += OnChecked;
      }
    }

    private void OnUnchecked(object sender, RoutedEventArgs e)
    {
      DiskGaugeStack stack = sender as DiskGaugeStack;
      // Clears the destination only when the unchecked stack's drive has the same serial number as
      // the current one, so unchecking another drive's stack keeps the user's current pick.
      if (null != _current && stack.Drive.SerialNumber.Equals(_current.SerialNumber))
      {
        SelectedDrive = null;
      }
    }

    private void OnEcoSystemStackLoaded(object sender, RoutedEventArgs e)
    {
      DiskGaugeStack theStack = sender as DiskGaugeStack;
      // A shared group name makes all drive stacks act as one selection group. Loaded is detached
      // so this setup runs once per stack even if it loads again.
      theStack.GroupName = "EcoSystem";
      theStack.Loaded -= OnEcoSystemStackLoaded;
      theStack.SelectionChanged += new EventHandler(OnDestinationPartitionSelectionChanged);
    }

    private void OnDestinationPartitionSelectionChanged(object sender, EventArgs e)
    {
      try
      {
        DiskGaugeStack stack = sender as DiskGaugeStack;

        // Locked drives are sent through DeviceAuthenticate, which calls OnDeviceAuthenticated
        // when done; unlocked drives go to it directly.
        if (null != SelectedDrive)
        {
          if (SelectedDrive.IsDriveLocked)
          {
            SelectedDrive.DeviceAuthenticate(Dispatcher, Application.Current.MainWindow, this, OnDeviceAuthenticated);
          }
          else
          {
            OnDeviceAuthenticated(SelectedDrive);
          }
        }

        // PartitionChanged lets OnPropertyChanged(object, ...) recheck for a source and
        // destination on the same partition.
        if (stack.Drive.IsSelected)
        {
          OnPropertyChanged("PartitionChanged");
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.Instance.LogEvent("Onbording.OnDestinationPartitionSelection - " + ex.ToString());
      }
      finally
      {
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
      }
    }

    /// <summary>
    /// Builds a fresh DASDevice wrapper for every drive the manager reports, or an empty list when
    /// it reports none or null, and hands it to App.DoDeviceChanged with the previous set. If
    /// anything throws, it is logged and the old working set is kept.
    /// </summary>
    private void OnDASDeviceChanged()
    {
      lock (_workingSetDAS)
      {
        try
        {
          // enumerate the drives
          List<WdDrive> currentSetDAS = new List<WdDrive>();

          IApolloDrives drives = DriveManager.Drives;
          if (null != drives && drives.Count > 0)
          {
            foreach (IApolloDrive drive in drives)
            {
              WdDrive das = new DASDevice(drive as ApolloDrive);
              currentSetDAS.Add(das);
            }
          }

          _workingSetDAS = DoDeviceChanged(currentSetDAS, _workingSetDAS);
        }
        catch (Exception ex)
        {
          ApplicationLog.Instance.LogEvent("OnBording.OnDASDeviceChanged - " + ex.ToString());
        }
      }
    }

    /// <summary>
    /// NAS counterpart of OnDASDeviceChanged: wraps each network drive in a NASDevice and swaps in
    /// the set App returns, logging any exception and keeping the old set.
    /// </summary>
    private void OnNASDeviceChanged()
    {
      lock (_workingSetNAS)
      {
        try
        {
          // enumerate the drives
          List<WdDrive> currentSetNAS = new List<WdDrive>();

          INASDrives drives = DriveManager.NASDrives;
          if (null != drives && drives.Count > 0)
          {
            foreach (INASDrive nAS in drives)
            {
              WdDrive das = new NASDevice(nAS as WDDriveManager.NASDrive);
              currentSetNAS.Add(das);
            }
          }

          _workingSetNAS = DoDeviceChanged(currentSetNAS, _workingSetNAS);
        }
        catch (Exception ex)
        {
          ApplicationLog.Instance.LogEvent("OnBording.OnNASDeviceChanged - " + ex.ToString());
        }
      }
    }

    /// <summary>
    /// Hands the new and previous sets to App.DoDeviceChanged on this window's dispatcher, with
    /// this window's Checked, Unchecked and Loaded handlers, and returns the working set App
    /// builds.
    /// </summary>
    private List<WdDrive> DoDeviceChanged(List<WdDrive> currentSet, List<WdDrive> workingSet)
    {
      RoutedEventHandler onChecked = new RoutedEventHandler(OnChecked);
      RoutedEventHandler onUnchecked = new RoutedEventHandler(OnUnchecked);
      RoutedEventHandler onLoaded = new RoutedEventHandler(OnEcoSystemStackLoaded);

      List<WdDrive> newWorkingSet = App.DoDeviceChanged(Dispatcher,
        true, currentSet, workingSet,
        onChecked, onUnchecked, onLoaded);

      return newWorkingSet;
    }
    #endregion

    // backup schedule
    public bool IsCategoryBackup { get; set; }
    public Backup.Schedule Schedule { get; set; }

    // navigational buttons
    private void CanExecuteNext(object sender, CanExecuteRoutedEventArgs e)
    {
      // Next is allowed when the upgrade was cancelled or the result still has its zero value, or
      // when a destination is chosen that is unlocked and has a mount point.
      e.CanExecute = QuateLix.Activate.ActivationResult.Cancel == App.UpgradeResult || 0 == App.UpgradeResult || (null != SelectedDrive && ((SelectedDrive.IsDriveLocked == false) && !string.IsNullOrEmpty(SelectedDrive.MountPointRules)));

      switch (CurrentPageType)
      {
        case PageType.Page_SelectBackupFrequency:
          // On the frequency page a scheduled daily or weekly plan overrides that: with no days
          // chosen (Days == 0) Next is disabled.
          if (Schedule.Scheduled)
          {
            if (Schedule.IsWeekly || Schedule.IsDaily)
            {
              e.CanExecute = (0 != Schedule.Days);
            }
          }
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Steps back one page from type, frequency or backup. Any other page is left unchanged.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e)
    {
      switch (CurrentPageType)
      {
        case PageType.Page_SelectBackupType:
          CurrentPageType = PageType.Page_SelectBackupDrive;
          PART_Content.ContentTemplate = FindResource("SelectDevice") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPPLAN_BACKUP_DRIVE_TITLE");
          break;
        case PageType.Page_SelectBackupFrequency:
          CurrentPageType = PageType.Page_SelectBackupType;
          PART_Content.ContentTemplate = FindResource("PlanSelection") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPPLAN_LABEL_TITLE");
          break;
        case PageType.Page_Backup:
          CurrentPageType = PageType.Page_SelectBackupFrequency;
          PART_Content.ContentTemplate = FindResource("BackupFrequency") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPFREQUENCY_TITLE");
          break;
        default:
          break;
      }
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
      App app = Application.Current as App;
      switch (CurrentPageType)
      {
        case PageType.Page_FreeUpgrade:
          // unhook event handler
          QuateLix.Activate.AutoFreeUpgrade.OnActivationResult -= new QuateLix.Activate.AutoFreeUpgrade.DelegateUpgradeActivationResult(QuateLix.App.DoActivationResult);
          DoDriveSelection();
          break;
        case PageType.Page_SelectBackupDrive:
          // The source partition is taken from App's selected source drive when leaving the drive
          // page.
          app.SelectedSourcePartition = App.SelectedSourceDrive.MountPointRules;
          bool doNext = true;
          // Stays on the drive page if the activation check fails or the drive is still locked;
          // the last selected serial is stored only when moving on.
          if (!App.CheckActivationAuthentication(SelectedDrive, OnDeviceAuthenticated))
            doNext = false;
          if (doNext && SelectedDrive.IsDriveLocked)
            doNext = false;
          if (doNext)
          {
            GaugeStatistics.SetLastSelectedDrive(SelectedDrive.SerialNumber);
            CurrentPageType = PageType.Page_SelectBackupType;
            PART_Content.ContentTemplate = FindResource("PlanSelection") as DataTemplate;
            PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPPLAN_LABEL_TITLE");
          }
          break;
        case PageType.Page_SelectBackupType:
          GaugeStatistics.SetLastSelectedDrive(SelectedDrive.SerialNumber);
          GaugeStatistics.SetPreferenceIsCategoryBackup(app.SelectedSourcePartition, SelectedDrive.MountPointRules, IsCategoryBackup);

          if (null != Schedule)
          {
            Schedule = null;
          }
          // A new Schedule is built each time this page is left, so going back and changing the
          // drive or backup type yields a fresh schedule for the frequency and backup pages.
          Schedule = new Backup.Schedule(SelectedDrive, App.SelectedSourceDrive, app.SelectedSourcePartition, IsCategoryBackup);
          CurrentPageType = PageType.Page_SelectBackupFrequency;
          PART_Content.ContentTemplate = FindResource("BackupFrequency") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("SELECTBACKUPFREQUENCY_TITLE");
          break;
        case PageType.Page_SelectBackupFrequency:
          CurrentPageType = PageType.Page_Backup;
          PART_Content.ContentTemplate = FindResource("Backup") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("GENERIC_TAB_BACKUP");
          break;
        case PageType.Page_Backup:
          if (SelectedDrive.SupportsDriveSettings && !(SelectedDrive.IsNAS))
          {
            CurrentPageType = PageType.Page_DriveSettings;
            PART_Content.ContentTemplate = FindResource("DeviceSettings") as DataTemplate;
            PART_Title.Text = LocaleMgr.Instance.LookupString("GENERIC_LABEL_DRIVESETTINGS");
          }
          else
          {
            CurrentPageType = PageType.Page_Finish;
            PART_Content.ContentTemplate = FindResource("Finished") as DataTemplate;
            PART_Title.Text = LocaleMgr.Instance.LookupString("ABOUT_LABEL_QUATELIX");
          }
          break;
        case PageType.Page_DriveSettings:
          CurrentPageType = PageType.Page_Finish;
          PART_Content.ContentTemplate = FindResource("Finished") as DataTemplate;
          PART_Title.Text = LocaleMgr.Instance.LookupString("ABOUT_LABEL_QUATELIX");
          break;
        case PageType.Page_Finish:
          // Closing signals _hClosedEvent in OnClosed, which ends the refresh loop.
          Close();
          break;
      }
      // Re-evaluates CanExecuteNext, since the page and its rules have just changed.
      System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public WdDrive SelectedDrive
    {
      get
      {
        return _current;
      }
      set
      {
        // Only a different reference triggers updates; assigning the current drive again raises no
        // events.
        if (_current != value)
        {
          _current = value;
          App app = Application.Current as App;
          // Mirrors the choice into App so the rest of the application sees the same destination.
          app.SelectedDestDrive = value;
          OnPropertyChanged("SelectedDrive");
          OnPropertyChanged("PartitionChanged");
          System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
      }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);

      // The window handle exists only once the source is initialized, so the message hook is added
      // here and not in the constructor. App.HwndMainWindow is stored even when it is null.
      HwndSource hwnd = PresentationSource.FromVisual(this) as HwndSource;
      App.HwndMainWindow = hwnd;
      if (null != hwnd)
      {
        hwnd.AddHook(WndProc);
      }

      //add help handler to main window
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, new ExecutedRoutedEventHandler(App.HelpExecuted), new CanExecuteRoutedEventHandler(App.HelpCanExecute)));

      System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Handles only WM_DEVICECHANGE for volume arrival and removal. It always returns zero and
    /// never sets handled, so every message still gets default processing; any exception while
    /// reading the notification is swallowed.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      try
      {
        switch (msg)
        {
          // device notification
          case WM_DEVICECHANGE:
            switch (wParam.ToInt32())
            {
              case DBT_DEVICEARRIVAL:
                {
                  // only process media / volume context changes.
                  int type = Marshal.ReadInt32(lParam, 4);
                  if (DBT_VOLUME == type)
                  {
                    DevBroadcastVolume vol = (DevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(DevBroadcastVolume));
                    App.NotifyDevice(vol, true);
                  }
                }
                break;

              case DBT_DEVICEREMOVECOMPLETE:
                {
                  // only process media / volume context changes.
                  int type = Marshal.ReadInt32(lParam, 4);
                  if (DBT_VOLUME == type)
                  {
                    DevBroadcastVolume vol = (DevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(DevBroadcastVolume));
                    App.NotifyDevice(vol, false);
                  }
                } break;
            }
            break;
        }
      }
      catch
      {
        // ignored
      }

      return IntPtr.Zero;
    }

    #region event handlers
    /// <summary>
    /// Runs on the background worker until the application exit event is signalled or the wizard
    /// closes.
    /// </summary>
    protected void OnEcoSystemRefresh(object sender, DoWorkEventArgs e)
    {
      Stopwatch recollectSW = new Stopwatch();
      recollectSW.Start();

      // Starts at 100 ms so a pending auto-select is acted on quickly; once a poll finds nothing
      // pending, each wait lasts up to 60 seconds from then on.
      uint sleepInterval = 100;
      // The order fixes the wait's return values: 0 means App's exit event, 1 means this window
      // closed, and a timeout returns a larger value that keeps the loop going.
      IntPtr[] stopEvents = new IntPtr[] { App.hExitEvent, _hClosedEvent };
      do
      {
        try
        {
          // WaitOne(0) only polls the flag and does not block. Dispatcher.Invoke then runs the
          // selection on the UI thread and waits for it to finish.
          if (App.AutoSelectDevice.WaitOne(0))
          {
            if (_canSelectDrive)
            {
              Dispatcher.Invoke(new EventHandler(App.OnSetDestinationDrive), null, EventArgs.Empty);
            }
          }
          else
          {
            sleepInterval = 60 * 1000; // every 60 seconds
          }
        }
        catch (Exception ex)
        {
          ApplicationLog.Instance.LogEvent("Onbording.OnDestinationPartitionSelection - " + ex.ToString());
        }

        // About once a minute the partitions are refreshed and the stopwatch is restarted. With
        // the 60 s wait, this happens roughly every other pass.
        if (recollectSW.Elapsed.TotalMinutes > 1)
        {
          try
          {
            WdDriveCollection.RefreshPartitions(Dispatcher);

            // after a refresh, we want to collect
            WorkingSet.Collect();

            recollectSW.Reset();
            recollectSW.Start();
          }
          catch (Exception ex)
          {
            ApplicationLog.Instance.LogEvent("Onbording.OnDestinationPartitionSelection - " + ex.ToString());
          }
        }
      }
      // Goes on while neither event is signalled (the wait returns WAIT_OBJECT_0 + a signalled one's index).
      while (WinApi.WaitForMultipleObjects((uint)stopEvents.Length, stopEvents, false, sleepInterval) - WAIT_OBJECT_0 >= stopEvents.Length);
    }

    /// <summary>
    /// Keeps the window on screen after a resize. For example, with a 1040-high work area, height
    /// 738 and Top 400, the bottom at 1138 overflows, so Top becomes 302. Left is clamped against
    /// the virtual screen width in the same way, and MaxHeight is kept at 738 or the work area
    /// height if smaller.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      if ((Top + ActualHeight) > System.Windows.SystemParameters.WorkArea.Height)
      {
        Top = Math.Max(0, System.Windows.SystemParameters.WorkArea.Height - ActualHeight);
      }

      if ((Left + ActualWidth) > System.Windows.SystemParameters.VirtualScreenWidth)
      {
        Left = Math.Max(0, System.Windows.SystemParameters.VirtualScreenWidth - ActualWidth);
      }

      MaxHeight = Math.Min(738, System.Windows.SystemParameters.WorkArea.Height);
    }

    /// <summary>
    /// Hands the Schedule built when leaving the backup type page to the backup view, marks it as
    /// onboarding, and refreshes the bindings that depend on both.
    /// </summary>
    private void OnBackupLoaded(object sender, RoutedEventArgs e)
    {
      Backup.Backup backup = sender as Backup.Backup;
      backup.PART_Content.IsOnBoarding = true;
      backup.PART_Content.Schedule = Schedule;
      backup.OnPropertyChanged("BackupActionText");
      OnPropertyChanged("ScheduledStatusVisibility");
    }

    // The drive settings page's Continue (Finish in drive-settings-only mode) goes on to
    // Finished, as Next does.
    private void OnContinueToHomeClick(object sender, RoutedEventArgs e)
    {
      // On the Finish page the same call closes the window.
      OnNext(sender, e);
    }
    #endregion
  }
}
