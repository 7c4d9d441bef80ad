/*
 * Runs a WPF panel where the user picks one eligible drive and enters a first name, last name and
 * email to request a free upgrade activation through a backup service component. Setup takes the
 * shared App.FreeUpgradeEcoSystem collection, hooks each DiskGaugeStack's Checked and Unchecked
 * events, shows its remaining licence count, binds the collection to PART_EcoSystem and starts a
 * background worker that refreshes partitions about once a minute until the app's exit event is
 * signalled. Checking, unchecking and typing all queue work on the Dispatcher that updates
 * SelectedDrive and then recomputes EnableActivate. OnActivate sends the form data and the
 * selected drive's identifiers, stores ResultCode, raises the static OnActivationResult event and
 * issues the Next command. The DAS and NAS device-change handlers rebuild their lists of eligible
 * drives and pass them to App.DoDeviceChanged; stacks it adds get the same hooks in
 * OnEcoSystemStackLoaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WDDM;
using WDDriveManager;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Utilities;
using WDUtilities;
using LormeVia;

namespace QuateLix.Activate
{
    /// <summary>
    /// Interaction logic for AutoFreeUpgrade.xaml
    /// </summary>
    public partial class AutoFreeUpgrade : WorkPanel, INotifyPropertyChanged
    {
        public delegate void DelegateUpgradeActivationResult(int resultCode);
        /// <summary>
        /// Static, so every subscriber receives the code from any instance of this panel; it is
        /// raised only after ActivateFreeUpgrade returns without throwing.
        /// </summary>
        public static event DelegateUpgradeActivationResult OnActivationResult;

        /// <summary>
        /// Holds the last value returned by ActivateFreeUpgrade; it is set before
        /// OnActivationResult is raised, so handlers can read it here as well.
        /// </summary>
        public int ResultCode { get; private set; }

        private DriveManager DriveManager
        {
            get 
            {
                // Reads the drive manager from the running App instance on each access rather than
                // caching it.
                var app = Application.Current as App;
                return app.DriveManager;
            }
        }

        public WdDrive SelectedDrive
        { get; set; }

        private bool _enableActivate = false;
        public bool EnableActivate
        {
            get { return _enableActivate; }
            // Raises PropertyChanged on each set, even when the value is unchanged, so bindings on
            // the Activate button re-evaluate every time OnCheckEnable runs.
            set { _enableActivate = value; OnPropertyChanged("EnableActivate"); }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copies the delegate to a local so a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #region WorkPanel

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Focus is queued through the Dispatcher so it runs after OnInitialized returns rather
            // than while the panel is still initializing.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateSetFocus(OnSetFocus), PART_FirstName);
        }
        #endregion

        #region Eco System
        private SortableObservableCollection<DiskGaugeStack> _ecoSystem;
        private BackgroundWorker _ecoSystemWorker;

        private void Setup()
        {
            try
            {
                // Activation starts disabled until OnCheckEnable finds a drive, both names and a
                // valid email.
                EnableActivate = false;
                _ecoSystem = App.FreeUpgradeEcoSystem;
                foreach (var stack in _ecoSystem)
                {
                    try
                    {
                        stack.GaugeVisibility = Visibility.Collapsed;
                        stack.PartitionVisibility = Visibility.Collapsed;
                        // Handlers are attached before the licence lookup, so a stack whose lookup
                        // throws is still selectable even though its licence text is not set.
                        stack.Checked += new RoutedEventHandler(OnChecked);
                        stack.Unchecked += new RoutedEventHandler(OnUnchecked);
                        WdDrive d = stack.Drive;
                        // Convert.ToInt16 throws OverflowException for values outside the Int16
                        // range; that is caught per stack, logged, and the loop moves on to the
                        // next stack.
                        Int16 remaining = Convert.ToInt16(d.RemainingLicenses());
                        // A zero from RemainingLicenses triggers a second query through
                        // GetRemainingLicenses before the value is displayed.
                        if(remaining == 0)
                            remaining = Convert.ToInt16(d.GetRemainingLicenses());
                        // Only -1 and -2 are remapped: -1 is displayed as 3 and -2 as 0; every
                        // other value is shown as returned.
                        switch (remaining)
                        {
                            case -1:    remaining = 3;
                                        break;
                            case -2:    remaining = 0;
                                        break;
                        }
                        stack.RemainingLicenses = string.Format(LocaleMgr.Instance.LookupString("ACTIVATION_REMAINING_LICENSE_LEFT_inf"), remaining);
                        // Only the first stack reached with no drive selected becomes the
                        // selection; later stacks leave SelectedDrive alone.
                        if (SelectedDrive == null)
                            OnSelectDrive(stack.Drive);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.Setup - " + ex.ToString());
                    }
                }
                PART_EcoSystem.ItemsSource = _ecoSystem;
                _ecoSystemWorker = new BackgroundWorker();
                _ecoSystemWorker.DoWork += new DoWorkEventHandler(OnEcoSystemRefresh);
                // The worker runs OnEcoSystemRefresh on a thread-pool thread, so that method must
                // reach UI objects only through the Dispatcher it is given.
                _ecoSystemWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.Setup - " + ex.ToString());
            }
        }

        protected void OnEcoSystemRefresh(object sender, DoWorkEventArgs e)
        {
            var watch = new Stopwatch();
            watch.Start();
            // Each wait on the exit event lasts 100 ms, so the loop ends within about 100 ms of
            // the event being signalled.
            uint wait = 100;
            do
            {
                // The stopwatch is restarted only after a successful refresh; if RefreshPartitions
                // or Collect throws, elapsed time stays above a minute and the refresh is retried
                // on each following 100 ms pass.
                if (watch.Elapsed.TotalMinutes > 1)
                {
                    try
                    {
                        WdDriveCollection.RefreshPartitions(Dispatcher);
                        WorkingSet.Collect();
                        watch.Reset();
                        watch.Start();
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.OnEcoSystemRefresh - " + ex.ToString());

                    }
                }
            }
            while (WinApi.WaitForSingleObject(App.hExitEvent, wait) != 0);
        }

        public delegate void DelegateSelectDrive(WdDrive drive);
        private void OnSelectDrive(WdDrive drive)
        {
            SelectedDrive = drive;
            // Marks the new drive selected but does not clear IsSelected on any drive that was
            // selected before.
            SelectedDrive.IsSelected = true;
        }

        public delegate void DelegateUnselectDrive(WDDM.WdDrive drive);
        private void OnUnselectDrive(WdDrive drive)
        {
            // Drives are matched by serial number, so an unchecked stack clears the selection only
            // if it holds the currently selected drive; IsSelected on that drive is not changed
            // here.
            if (SelectedDrive != null && drive.SerialNumber.Equals(SelectedDrive.SerialNumber))
                SelectedDrive = null;
        }
        #endregion

        #region Activate/Skip

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }

        public delegate void DelegateSetFocus(TextBox tbx);
        private void OnSetFocus(TextBox tbx)
        {
            // A null box is ignored, so focusing still works if PART_FirstName is not yet
            // available.
            if (tbx == null)
                return;
            tbx.Focus();
            tbx.SelectAll();
        }

        public delegate void DelegateCheckEnable();
        private void OnCheckEnable()
        {
            // All four checks must pass, for example a selected drive, names "Ann" and "Lee" and a
            // well-formed email enables Activate, while an empty last name disables it.
            EnableActivate = (SelectedDrive != null &&
                                (PART_FirstName != null && !string.IsNullOrEmpty(PART_FirstName.Text)) &&
                                (PART_LastName != null && !string.IsNullOrEmpty(PART_LastName.Text)) &&
                                (PART_Email != null && StringUtils.IsValidEmailAddress(PART_Email.Text))
                             );
        }

        #endregion

        #region Event Handlers
        private void OnNameTextPreview(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops any typed text that IsAlpha rejects, so only letters
            // reach the name boxes.
            e.Handled = !StringUtils.IsAlpha(e.Text);
        }
        private void OnTextChanged(object sender, RoutedEventArgs e)
        {
            // The check is queued rather than run inline so it sees the text after the change has
            // been applied.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateCheckEnable(OnCheckEnable), null);
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedDrive == null)
                    return;
                
                #region DLL Activation Hookup
                // Any failure here, including in the call itself, goes to ShowException, and then neither the result event nor
                // Next runs.
                WDBackupService.IWDBackupManager2 backup = new WDBackupService.WDBackupManager();
                ResultCode = backup.ActivateFreeUpgrade(PART_FirstName.Text, PART_LastName.Text, PART_Email.Text,
                                        string.IsNullOrEmpty(SelectedDrive.PID) ? string.Empty : SelectedDrive.PID,
                                        string.IsNullOrEmpty(SelectedDrive.ModelNumber) ? string.Empty : SelectedDrive.ModelNumber,
                                        string.IsNullOrEmpty(SelectedDrive.SerialNumber) ? string.Empty : SelectedDrive.SerialNumber,
                                        LocaleMgr.Instance.CultureName
                                        );
                if (OnActivationResult != null)
                    OnActivationResult(ResultCode);
                // Next runs only after the result event has been raised, so handlers see
                // ResultCode before navigation.
                DoCommand(CommandLibrary.Next);

                #endregion
            }
            catch (Exception ex)
            {
                WindowHelper.ShowException(ex);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.Cancel);
        }

        private void DoCommand(RoutedCommand command)
        {
            // Nothing happens when the command is null or cannot execute for this panel.
            if (command != null && command.CanExecute(null, this))
                command.Execute(null, this);
        }
        #endregion

        #region Drive Sense
        /// <summary>
        /// Lists of the drives currently offered for DAS and NAS devices; each is replaced by the
        /// result of DoDeviceChanged and is also the object its handler locks on.
        /// </summary>
        private List<WdDrive> _workingSetDAS; 
        private List<WdDrive> _workingSetNAS;

        private void OnChecked(object sender, RoutedEventArgs e)
        {
            DiskGaugeStack stack = sender as DiskGaugeStack;
            try
            {
                // The handler is detached while the two dispatches are queued and reattached in
                // finally whether or not queuing throws.
                stack.Checked -= new RoutedEventHandler(OnChecked);
                // Selection and the enable check are queued in that order at the same priority, so
                // OnCheckEnable sees the new SelectedDrive.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateSelectDrive(OnSelectDrive), stack.Drive);
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateCheckEnable(OnCheckEnable), null);
            }
            finally { stack.Checked += new RoutedEventHandler(OnChecked); }
        }

        private void OnUnchecked(object sender, RoutedEventArgs e)
        {
            DiskGaugeStack stack = sender as DiskGaugeStack;
            // Unselect is queued before the enable check, so EnableActivate is recomputed after
            // SelectedDrive may have been cleared.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateUnselectDrive(OnUnselectDrive), stack.Drive);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateCheckEnable(OnCheckEnable), null);
        }

        private void OnDASDeviceChanged()
        {
            lock (_workingSetDAS)
            {
                try
                {
                    IApolloDrives appArray = DriveManager.Drives;
                    // When the manager returns null or no drives, the working set is left as it
                    // was instead of being emptied.
                    if (appArray != null && appArray.Count > 0)
                    {
                        List<WdDrive> apps = new List<WdDrive>();
                        foreach (var drive in appArray)
                        {
                            try
                            {
                                WdDrive app = new DASDevice(drive as ApolloDrive);
                                if (app.EligibleForFreeUpgrade())
                                {
                                    var device = app as DASDevice;
                                    // Drives already in the working set, as decided by Contains,
                                    // stay listed whatever their licence count; only new drives
                                    // must show a positive count.
                                    if (_workingSetDAS.Contains(app))
                                        apps.Add(app);
                                    else
                                    {
                                        // A zero count is re-queried once; for example a new drive
                                        // reporting 0 and then 2 is added, while one reporting 0
                                        // both times is left out.
                                        if (device.RemainingLicenses == 0)
                                            device.RemainingLicenses = app.GetRemainingLicenses();
                                        if (device.RemainingLicenses > 0)
                                            apps.Add(app);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.OnDASDeviceChanged - " + ex.ToString());
                            }
                        }
                        _workingSetDAS = DoDeviceChanged(apps, _workingSetDAS);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.OnDASDeviceChanged - " + ex.ToString());
                }
            }
        }

        private void OnNASDeviceChanged()
        {
            lock (_workingSetNAS)
            {
                try
                {
                    INASDrives appArray = DriveManager.NASDrives;
                    if (appArray != null && appArray.Count > 0)
                    {
                        List<WdDrive> apps = new List<WdDrive>();
                        foreach (var drive in appArray)
                        {
                            try
                            {
                                WdDrive app = new NASDevice(drive as NASDrive);
                                if (app.EligibleForFreeUpgrade())
                                {
                                    var device = app as NASDevice;
                                    // Same rule as for DAS drives: drives already listed are kept,
                                    // new ones need a positive licence count after a re-query on
                                    // zero.
                                    if (_workingSetNAS.Contains(app))
                                        apps.Add(app);
                                    else
                                    {
                                        if (device.RemainingLicenses == 0)
                                            device.RemainingLicenses = app.GetRemainingLicenses();
                                        if (device.RemainingLicenses > 0)
                                            apps.Add(app);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.OnNASDeviceChanged - " + ex.ToString());
                            }
                        }
                        _workingSetNAS = DoDeviceChanged(apps, _workingSetNAS);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.LogEvent("Activate.AutoFreeUpgrade.OnNASDeviceChanged - " + ex.ToString());
                }
            }
        }

        private List<WdDrive> DoDeviceChanged(List<WdDrive> currentSet, List<WdDrive> workingSet)
        {
            // Passes the shared eco system collection with its name, the check handlers and the
            // Loaded callback to App.DoDeviceChanged, and returns its result as the new working
            // set.
            return App.DoDeviceChanged(Dispatcher, _ecoSystem, "FreeUpgradeEcoSystem", true, currentSet, workingSet, new RoutedEventHandler(OnChecked), new RoutedEventHandler(OnUnchecked), OnEcoSystemStackLoaded);
        }

        private void OnEcoSystemStackLoaded(object sender, RoutedEventArgs e)
        {
            DiskGaugeStack stack = sender as DiskGaugeStack;
            // Detaching itself makes this setup run once per stack even if the stack is loaded
            // again.
            stack.Loaded -= new RoutedEventHandler(OnEcoSystemStackLoaded);
            stack.Checked += new RoutedEventHandler(OnChecked);
            stack.Unchecked += new RoutedEventHandler(OnUnchecked);
            stack.GaugeVisibility = Visibility.Collapsed;
            // Unlike Setup, the count from RemainingLicenses is formatted as returned, with no
            // second query and no remapping of -1 or -2.
            stack.RemainingLicenses = string.Format(LocaleMgr.Instance.LookupString("ACTIVATION_REMAINING_LICENSE_LEFT_inf"), stack.Drive.RemainingLicenses());
            // Selection is queued, so a stack loaded while no drive is selected becomes the
            // selection once the Dispatcher runs it.
            if (this.SelectedDrive == null)
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateSelectDrive(OnSelectDrive), stack.Drive);
        }
        #endregion
    }
}
