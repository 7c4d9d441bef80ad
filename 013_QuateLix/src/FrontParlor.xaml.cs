/*
 * Main borderless window holding the home, backup, retrieve, transfer, support and settings tabs;
 * it sizes itself to the work area and keeps the tabs in step with drive selection. A
 * window-procedure hook added in OnSourceInitialized handles power and device-change messages and
 * two application messages. It forwards volume arrivals and removals to App and sets or resets a
 * shared not-suspended event. Property changes from the home and retrieve contents drive tab
 * enabling and selection: losing the selected drive sends the user back to Home unless an erase is
 * running. The drive-settings-only flag lives in the application settings, is saved on every set,
 * and is announced both as a property change and as a bubbling routed event.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;

using QuateLix.Utilities;
using QuateLix.Controls;
using QuateLix.Retrieve;
using QuateLix.Dialogs;
using WDDM;

namespace QuateLix
{
  /// <summary>
  /// Interaction logic for FrontParlor.xaml
  /// </summary>
  public partial class FrontParlor : BorderlessWindow, INotifyPropertyChanged
  {
    public delegate void DelegateDriveUnplugged();

    public event PropertyChangedEventHandler PropertyChanged;

    public static readonly RoutedEvent IsSettingsOnlyChangedEvent = EventManager.RegisterRoutedEvent("IsSettingsOnlyChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FrontParlor));

    /// <summary>
    /// Static, so it is shared by every instance; DestinationChanged reads it to keep the current
    /// tab open during an erase.
    /// </summary>
    static bool _isDriveErasing = false;
    public static bool IsDriveErasing
    {
      get
      {
        return _isDriveErasing;
      }
      internal set
      {
        _isDriveErasing = value;
      }
    }

    protected DispatcherTimer _timer;

    bool _isHomeTabEnabled = true;


    public FrontParlor()
    {
      InitializeComponent();

      // This resets the drive collection's own erasing flag, which is separate from this window's
      // static IsDriveErasing.
      WdDriveCollection.IsDriveErasing = false;

      SetFontFamily();

      // Prefers 1020 by 738 but never exceeds the work area: a 900-pixel-high work area gives a
      // height of 738, and a 700-pixel one gives 700.
      this.Width = Math.Min(1020, System.Windows.SystemParameters.WorkArea.Width);
      this.Height = Math.Min(738, System.Windows.SystemParameters.WorkArea.Height);

      // Published through a static property, so other code can show the unplugged dialog through
      // this instance's handler.
      DriveUnplugged = new DelegateDriveUnplugged(OnDriveUnplugged);

      PART_HomeContent.PropertyChanged += new PropertyChangedEventHandler(OnHomePropertyChanged);
    }

    protected override void OnContentRendered(EventArgs e)
    {
      base.OnContentRendered(e);

      App application = System.Windows.Application.Current as App;
      // OnContentRendered runs after the first render, so the free-trial check happens once the
      // window has been drawn.
      application.CheckFreeTrialCountdown();
    }

    private void OnTick(object sender, EventArgs e)
    {
      try
      {
        // Synthesizes a GotKeyboardFocus event on the tab control, with the current focused
        // element as the old focus; any exception is logged instead of propagating.
        KeyboardFocusChangedEventArgs focusArgs = new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, Environment.TickCount, Keyboard.FocusedElement, PART_TabControl);
        focusArgs.RoutedEvent = Keyboard.GotKeyboardFocusEvent;
        PART_TabControl.RaiseEvent(focusArgs);
      }
      catch (Exception ex)
      {
        ApplicationLog.Instance.LogEvent("FrontParlor.OnTick - " + ex.ToString());
      }
    }

    public static DelegateDriveUnplugged DriveUnplugged { get; private set; }

    void OnDriveUnplugged()
    {
      DriveUnpluggedDlg dlg = new DriveUnpluggedDlg();
      // The dialog is owned by the application's main window, which need not be this instance, and
      // is shown modally.
      dlg.Owner = System.Windows.Application.Current.MainWindow;
      dlg.ShowDialog();
    }

    protected void OnPropertyChanged(string name)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    public bool IsDriveSettingsOnly 
    {
      get
      {
        App app = System.Windows.Application.Current as App;
        // Falls back to false when the current application is not App.
        if (app == null)
          return false;

        return app.AppSettings.IsDriveSettingsOnly;
      }
      set
      {
        App app = System.Windows.Application.Current as App;
        if (app != null)
        {
          app.AppSettings.IsDriveSettingsOnly = value;
          // Saved on every set, even when the value is unchanged, and the notifications follow the
          // save.
          app.AppSettings.Serialize();

          OnPropertyChanged("IsDriveSettingsOnly");
          RaiseIsSettingsOnlyChanged();
        }
      }
    }

    public event RoutedEventHandler IsSettingsOnlyChanged
    {
      add { AddHandler(IsSettingsOnlyChangedEvent, value); }
      remove { RemoveHandler(IsSettingsOnlyChangedEvent, value); }
    }

    void RaiseIsSettingsOnlyChanged()
    {
      // Any exception from the routed handlers is swallowed, so the setter still completes.
      try
      {
        RoutedEventArgs newEventArgs = new RoutedEventArgs(IsSettingsOnlyChangedEvent);
        RaiseEvent(newEventArgs);
      }
      catch
      { }
    }

    /// <summary>
    /// Windows message and event codes; WM_DEVICECHANGE (0x219) and WM_POWERBROADCAST (0x218) are
    /// written in decimal.
    /// </summary>
    const int WM_DEVICECHANGE = 537;
    const int DBT_DEVICEARRIVAL = 0x8000;
    const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    const int WM_APP = 0x8000;
    /// <summary>
    /// Private messages offset from WM_APP; whatever posts them must use the same offsets.
    /// </summary>
    const int WM_USER_DRIVE_ERASE = WM_APP + 11;
    const int WM_USER_ENABLE_SETTINGS = WM_APP + 12;
    const int WM_POWERBROADCAST = 536;
    const int PBT_APMRESUMECRITICAL = 6;
    const int PBT_APMRESUMESUSPEND = 7;
    const int PBT_APMRESUMEAUTOMATIC = 18;
    const int PBT_APMSUSPEND = 4;
    /// <summary>
    /// Set on suspend to the selected drive's serial number and cleared on resume.
    /// </summary>
    string SelectedSerial { get;  set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);

      HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
      // Stored on App before the null check, so App.HwndMainWindow is null if the window has no
      // HwndSource.
      App.HwndMainWindow = source;
      if (source != null)
      {
        source.AddHook(WndProc);
      }

      CommandBindings.Add(new CommandBinding(CommandLibrary.Buy, App.OnActivate));
      CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, App.HelpExecuted, App.HelpCanExecute));

      // Makes commands requery CanExecute now that the Buy and Help bindings exist.
      CommandManager.InvalidateRequerySuggested();

      // Applies the templates now rather than on first display, before the subscription below
      // reaches into PART_RetrieveContent.
      PART_BackupContent.ApplyTemplate();
      PART_RetrieveContent.ApplyTemplate();

      // data bindings for tab items
      Binding backupTabBinding = new Binding();
      backupTabBinding.Source = System.Windows.Application.Current; 
      // The Backup tab needs a device chosen for backup, while the Retrieve tab only needs any
      // selected device; both bind to properties on the application object.
      backupTabBinding.Path = new PropertyPath("IsDeviceSelectedForBackup");
      PART_Backup.SetBinding(TabItem.IsEnabledProperty, backupTabBinding);

      Binding retrieveTabBinding = new Binding();
      retrieveTabBinding.Source = System.Windows.Application.Current; 
      retrieveTabBinding.Path = new PropertyPath("IsDeviceSelected");
      PART_Retrieve.SetBinding(TabItem.IsEnabledProperty, retrieveTabBinding);

      PART_RetrieveContent.PART_Content.PropertyChanged += new PropertyChangedEventHandler(OnRetrievePropertyChanged);
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      try
      {
        switch (msg)
        {
          case WM_POWERBROADCAST:
            // Any of the three resume codes signals the not-suspended event and clears the
            // remembered serial. Suspend resets the event and remembers the selected drive's
            // serial, and an error while reading it is ignored.
            if (wParam.ToInt32() == PBT_APMRESUMESUSPEND || wParam.ToInt32() == PBT_APMRESUMEAUTOMATIC || wParam.ToInt32() == PBT_APMRESUMECRITICAL)
            {
              WinApi.SetEvent(App.hNotSuspendedEvent);
              SelectedSerial = string.Empty;
            }
            else if (wParam.ToInt32() == PBT_APMSUSPEND)
            {
              WinApi.ResetEvent(App.hNotSuspendedEvent);

              try
              {
                if (PART_HomeContent != null && PART_HomeContent.Information.SelectedDrive != null)
                {
                  SelectedSerial = PART_HomeContent.Information.SelectedDrive.SerialNumber;
                }
              }
              catch
              { }
            }
            break;

          case WM_DEVICECHANGE:
            switch (wParam.ToInt32())
            {
              case DBT_DEVICEARRIVAL:
                // Reads the device-type field at byte offset 4 of the broadcast header; only type
                // 2 is marshalled as DevBroadcastVolume.
                int devType = Marshal.ReadInt32(lParam, 4);
                if (devType == 2)
                {
                  DevBroadcastVolume vol;
                  vol = (DevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(DevBroadcastVolume));

                  // The flag is true for an arrival and false for a completed removal.
                  App.NotifyDevice(vol, true);
                }
                break;
              case DBT_DEVICEREMOVECOMPLETE:
                int devType2 = Marshal.ReadInt32(lParam, 4);
                if (devType2 == 2)
                {
                  DevBroadcastVolume vol;
                  vol = (DevBroadcastVolume)Marshal.PtrToStructure(lParam, typeof(DevBroadcastVolume));

                  App.NotifyDevice(vol, false);
                }
                break;
            }
            break;

          case WM_USER_DRIVE_ERASE:
            // Deferred to the dispatcher at Background priority; a nonzero wParam means erasing,
            // and zero means not erasing.
            Dispatcher.BeginInvoke(
              (Action<IntPtr>)delegate(IntPtr w)
              {
                IsDriveErasing = w != IntPtr.Zero ? true : false;
              }
              , System.Windows.Threading.DispatcherPriority.Background
              , wParam);
            break;

          case WM_USER_ENABLE_SETTINGS:
            // Goes through the setter, so settings are saved and both change notifications are
            // raised.
            this.IsDriveSettingsOnly = false;
            break;

          case (int)WinApi.WM_APP_DRIVEVOLUMENAMECHANGED:
            break;
        }
      }
      catch
      {
      }

      // Zero is returned for every message and handled is never set, so WPF's normal processing
      // still sees each message.
      return IntPtr.Zero;
    }

    private void OnHomeLoaded(object sender, RoutedEventArgs e)
    {
    }

    public bool IsHomeTabEnabled
    {
      get { return _isHomeTabEnabled; }
      set
      {
        _isHomeTabEnabled = value;
        OnPropertyChanged("IsHomeTabEnabled");
      }
    }

    private void OnRetrievePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case "IsRetrieving":
          // Reads the static Retrieve Content.IsRetrieving, not the sender, and disables the Home
          // tab while a retrieve runs.
          IsHomeTabEnabled = !QuateLix.Retrieve.Content.IsRetrieving;
          break;
      }
    }

    private void OnHomePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      try
      {
        switch (e.PropertyName)
        {
          case "SelectedDrive":
            // Runs before the settings tab is updated and may switch to Home when the drive is
            // gone.
            DestinationChanged();

            if (PART_Settings != null)
            {
              PART_SettingsContent.SelectedDrive = PART_HomeContent.Information.SelectedDrive;
            }
            break;

          case "Source":
            // Source changes reach the settings tab only outside drive-settings-only mode, while
            // SelectedDrive changes always do.
            if (!this.IsDriveSettingsOnly && PART_Settings != null)
            {
              PART_SettingsContent.SelectedDrive = PART_HomeContent.Information.SelectedDrive;
            }
            break;
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.Instance.LogEvent("FrontParlor.OnHomePropertyChanged - " + ex.ToString());
      }
    }

    void DestinationChanged()
    {
      // Acts only when the selected drive has been cleared; if Backup, Retrieve or Transfer is
      // open, it returns to Home unless an erase is in progress.
      if ((PART_HomeContent != null) && (PART_HomeContent.Information != null) && (PART_HomeContent.Information.SelectedDrive == null))
      {
        if (PART_Backup.IsSelected || PART_Retrieve.IsSelected || PART_Transfer.IsSelected)
        {
          if (!IsDriveErasing)
            PART_Home.IsSelected = true;
        }
      }
    }

    private void HomeIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // RetrieveCompleted is saved as true before the unplugged dialog is queued, so later
      // visibility changes skip this block.
      if( PART_Home.IsSelected && 
          !QuateLix.Properties.Settings.Default.RetrieveCompleted &&
          !QuateLix.Retrieve.Content.IsRetrieving )
      {
        QuateLix.Properties.Settings.Default.RetrieveCompleted = true;
        QuateLix.Properties.Settings.Default.Save();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, DriveUnplugged);
      }
    }

    protected void OnSelectedTabChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectionChanged bubbles up from nested selectors, so only the tab control's own changes
      // are handled.
      if (e.OriginalSource == PART_TabControl)
      {
        if (PART_Retrieve.IsSelected)
        {
          // Retrieve content is told only when it becomes selected; the other contents get the
          // selected state either way.
          PART_RetrieveContent.Information.IsSelected = PART_Retrieve.IsSelected;
        }

        if ((PART_HomeContent != null) && (PART_HomeContent.Information != null))
        {
          PART_HomeContent.Information.IsSelected = PART_Home.IsSelected;
        }

        if ((PART_BackupContent != null) && (PART_BackupContent.PART_Content != null) && (PART_BackupContent.PART_Content.Information != null))
        {
          PART_BackupContent.PART_Content.Information.IsSelected = PART_Backup.IsSelected;
        }

        if ((PART_SupportContent != null) && (PART_SupportContent.Information != null))
        {
          PART_SupportContent.Information.IsSelected = PART_Support.IsSelected;
        }

        // pass the selected drive to the settings tab
        if (PART_Settings.IsSelected)
        {
          // Settings receives the home tab's selected drive each time it is shown.
          PART_SettingsContent.SelectedDrive = PART_HomeContent.Information.SelectedDrive;
        }
      }
    }
  }
}
