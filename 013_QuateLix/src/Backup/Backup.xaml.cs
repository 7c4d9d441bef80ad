/*
 * Work panel that hosts a backup content part and a notification area, binds the backup commands
 * to that content part, and exposes onboarding state to XAML bindings. The On...Click handlers
 * re-raise each click as a bubbling routed event of this panel, so ancestors can react. The start
 * and stop handlers also change the onboarding visibility properties. IsOnBoarding is kept in a
 * field and copied into PART_Content whenever that part exists, both in the setter and again in
 * OnApplyTemplate. This way the value set in the constructor still reaches the content part. Every
 * property change is announced through INotifyPropertyChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

using QuateLix.Controls;
using QuateLix.Dialogs;
using QuateLix.Utilities;
using WDDM;

namespace QuateLix.Backup
{
  /// <summary>
  /// Interaction logic for Backup.xaml
  /// </summary>
  public partial class Backup : WorkPanel, INotifyPropertyChanged
  {
    #region members
 
    // Create a custom routed event by first registering a RoutedEventID
    // This event uses the bubbling routing strategy
    public static readonly RoutedEvent StopBackupClickEvent = EventManager.RegisterRoutedEvent("StopBackupClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Backup));
    /// <summary>
    /// Registered the same way as the stop event, with bubbling routing; each event has a CLR
    /// wrapper in the events region.
    /// </summary>
    public static readonly RoutedEvent SkipBackupClickEvent = EventManager.RegisterRoutedEvent("SkipBackupClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Backup));
    public static readonly RoutedEvent StartBackupClickEvent = EventManager.RegisterRoutedEvent("StartBackupClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Backup));
    public static readonly RoutedEvent ContinueToSettingsClickEvent = EventManager.RegisterRoutedEvent("ContinueToSettingsClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Backup));

    #endregion

    #region constructors

    public Backup()
      : base()
    {
      InitializeComponent();

      // Start and Skip begin visible, and Stop is derived as the opposite of Start, so Stop begins
      // collapsed.
      OnBoardingSkipBackupVisibility = Visibility.Visible;
      OnBoardingStartBackupVisibility = Visibility.Visible;
      // The setter pushes to PART_Content only when it is non-null, and OnApplyTemplate copies the
      // flag again.
      IsOnBoarding = false;
    }

    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The handler is copied to a local before the null check, so a subscriber removed between the
    /// check and the call cannot cause a null invocation.
    /// </summary>
    public void OnPropertyChanged(string name)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    #endregion

    public override void SetHelpSource()
    {
      if (content != null)
      {
        // Reassigns the current value to itself; any effect comes from the HelpSource setter
        // running again.
        content.Information.HelpSource = content.Information.HelpSource;
      }
    }

    #region properties

    // default controls

    public NotificationArea notify { get; private set; }

    // active controls

    public Content content
    {
      get
      {
        return PART_Content;
      }
    }

    #endregion

    #region methods

    void OnNotificationLoaded(object sender, RoutedEventArgs e)
    {
      // The as-cast leaves notify null if the sender is not a NotificationArea.
      notify = sender as NotificationArea;
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      // The flag is set before the content part's template is applied, so it is already in place
      // when that happens.
      PART_Content.IsOnBoarding = IsOnBoarding;

      PART_Content.ApplyTemplate();
      // notify must be assigned before DoBindings, which does nothing while notify or content is
      // null.
      notify = PART_Notification;

      DoBindings();

      // add action command and bind execution handler
      CommandBindings.Add(new CommandBinding(CommandLibrary.ToggleBackupMode, PART_Content.ToggleBackupModeExecuted, PART_Content.ToggleBackupModeCanExecute));
      // The two toggle commands take a CanExecute handler from the content part; BackupAction has
      // none, so its binding treats it as always executable.
      CommandBindings.Add(new CommandBinding(CommandLibrary.ToggleBackupKind, PART_Content.ToggleBackupKindExecuted, PART_Content.ToggleBackupKindCanExecute));
      CommandBindings.Add(new CommandBinding(CommandLibrary.BackupAction, PART_Content.BackupActionExecuted));


      // During onboarding, the free-trial info and the activate and in-trial buttons in the
      // notification area are collapsed.
      if (IsOnBoarding)
      {
        notify.FreeTrialInfo.Visibility = Visibility.Collapsed;
        notify.ActivateButton.Visibility = Visibility.Collapsed;
        notify.InFreeTrialButton.Visibility = Visibility.Collapsed;
      }
    }

    #endregion

    public bool IsOnBoarding
    {
      get
      {
        return _isOnBoarding;
      }
      set
      {
        _isOnBoarding = value;
        // PART_Content can be null here, so the field keeps the value until OnApplyTemplate copies
        // it in.
        if (PART_Content != null)
        {
          PART_Content.IsOnBoarding = IsOnBoarding;
        }
        OnPropertyChanged("IsOnBoarding");
      }
    }
    bool _isOnBoarding;


    public bool IsOnBoarding_Inverse
    {
      get
      {
        return !_isOnBoarding;
      }
    }


    public Visibility OnBoardingSkipBackupVisibility
    {
      get
      {
        return _onBoardingSkipBackupVisibility;
      }
      set
      {
        _onBoardingSkipBackupVisibility = value;
        OnPropertyChanged("OnBoardingSkipBackupVisibility");
      }
    }
    Visibility _onBoardingSkipBackupVisibility;


    public Visibility OnBoardingStartBackupVisibility
    {
      get
      {
        return _onBoardingStartBackupVisibility;
      }
      set
      {
        _onBoardingStartBackupVisibility = value;
        OnPropertyChanged("OnBoardingStartBackupVisibility");
        // Stop visibility is computed from the Start field, so its change notification has to be
        // raised here as well.
        OnPropertyChanged("OnBoardingStopBackupVisibility");
      }
    }
    Visibility _onBoardingStartBackupVisibility;

    // Stop shows while Start is collapsed.
    public Visibility OnBoardingStopBackupVisibility
    {
      get
      {
        // Only Collapsed counts as hidden. Start Collapsed gives Stop Visible, while Start Visible
        // or Hidden gives Stop Collapsed.
        return _onBoardingStartBackupVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
      }
    }


    public BackupInformation Information
    {
      get
      {
        // Read through PART_Content on each access, not cached.
        return PART_Content.Information;
      }
    }

    void DoBindings()
    {
      // Both parts must exist; OnApplyTemplate calls this after assigning notify.
      if (notify != null && content != null)
      {
        content.Information.ApplyBindings(notify);
      }
    }

    #region events

    [Category("Behavior")]
    public event RoutedEventHandler StopBackupClick
    {
      add { AddHandler(StopBackupClickEvent, value); }
      remove { RemoveHandler(StopBackupClickEvent, value); }
    }

    void OnStopBackupClick(object sender, RoutedEventArgs e)
    {
      RoutedEventArgs newEventArgs = new RoutedEventArgs(Backup.StopBackupClickEvent);
      // RaiseEvent runs the ancestor handlers synchronously, before the visibility changes below.
      RaiseEvent(newEventArgs);

      // Stopping restores Start and Skip, which collapses Stop again through the derived property.
      OnBoardingStartBackupVisibility = Visibility.Visible;
      OnBoardingSkipBackupVisibility = Visibility.Visible;
    }

    [Category("Behavior")]
    public event RoutedEventHandler SkipBackupClick
    {
      add { AddHandler(SkipBackupClickEvent, value); }
      remove { RemoveHandler(SkipBackupClickEvent, value); }
    }

    void OnSkipBackupClick(object sender, RoutedEventArgs e)
    {
      RoutedEventArgs newEventArgs = new RoutedEventArgs(Backup.SkipBackupClickEvent);
      // Skip only bubbles the event and leaves the visibility properties unchanged.
      RaiseEvent(newEventArgs);
    }

    [Category("Behavior")]
    public event RoutedEventHandler StartBackupClick
    {
      add { AddHandler(StartBackupClickEvent, value); }
      remove { RemoveHandler(StartBackupClickEvent, value); }
    }

    void OnStartBackupClick(object sender, RoutedEventArgs e)
    {
      RoutedEventArgs newEventArgs = new RoutedEventArgs(Backup.StartBackupClickEvent);
      RaiseEvent(newEventArgs);

      // Collapsing Start makes OnBoardingStopBackupVisibility Visible, so Stop takes the place of
      // Start and Skip.
      OnBoardingStartBackupVisibility = Visibility.Collapsed;
      OnBoardingSkipBackupVisibility = Visibility.Collapsed;
    }

    [Category("Behavior")]
    public event RoutedEventHandler ContinueToSettingsClick
    {
      add { AddHandler(ContinueToSettingsClickEvent, value); }
      remove { RemoveHandler(ContinueToSettingsClickEvent, value); }
    }

    void OnContinueToSettingsClick(object sender, RoutedEventArgs e)
    {
      RoutedEventArgs newEventArgs = new RoutedEventArgs(Backup.ContinueToSettingsClickEvent);
      RaiseEvent(newEventArgs);
    }

    #endregion events
  }
}
