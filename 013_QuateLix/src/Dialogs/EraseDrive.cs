/*
 * Erases a drive from a dialog that counts down while the erase runs. The constructor removes any
 * stored encrypted password and sets up a one-second DispatcherTimer. OnFormat deletes the rules
 * for each volume, starts the timer and calls DriveErase with OnDriveEraseCallback, and OnTick
 * refreshes the remaining-time title while _formatComplete is false. The callback restores the
 * cursor and controls and records IsErased; on success it also notifies the main window and swaps
 * the format controls for PART_ResetSecurity. A window hook presses Cancel when a matching
 * device-change message arrives and the drive's letter is '?'.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

using LormeVia;

using WDDM;

using QuateLix.Utilities;

namespace QuateLix.Dialogs
{
    /// <summary>
    /// Interaction logic for EraseDrive.xaml
    /// </summary>
    public partial class EraseDrive : DialogWindow
    {
        /// <summary>
        /// Windows device-change message number, matched in WndProc.
        /// </summary>
        private const int WMDeviceChange = 0x0219;

        private WdDrive _drive;
        /// <summary>
        /// Countdown shown in the title; OnFormat resets it to two minutes and each tick takes one
        /// second off.
        /// </summary>
        private TimeSpan _timeRemaining;
        /// <summary>
        /// Starts true so ticks change nothing before an erase; OnFormat clears it just before
        /// DriveErase and the callback sets it again.
        /// </summary>
        private bool _formatComplete;
        private DispatcherTimer _timer;
        /// <summary>
        /// OnFormat saves the cursor here before switching to the wait cursor, and the erase
        /// callback restores it.
        /// </summary>
        private Cursor _oldCursor;

        public EraseDrive(WdDrive drive)
        {
            IsErased = false;
            _drive = drive;

            InitializeComponent();

            _timeRemaining = new TimeSpan(0, 2, 0);   // 2 minutes
            _drive = drive;

            // Any stored password is removed as soon as the dialog is constructed, before an erase
            // has been started.
            if (drive.HasStoredPassword(false))
            {
                drive.RemoveEncryptedPassword(false);
            }

            _formatComplete = true;
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 1);
            _timer.Tick += new EventHandler(OnTick);
        }

        /// <summary>
        /// The hook can only be added once the window has an HwndSource, so it is attached here and
        /// not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource hWnd = PresentationSource.FromVisual(this) as HwndSource;

            hWnd.AddHook(new HwndSourceHook(WndProc));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WMDeviceChange:
                    {
                        int item = wParam.ToInt32();

                        // Cancel is pressed only when wParam equals 32772 and the drive reports
                        // '?' as its letter. The hook never sets handled, so WPF still processes
                        // every message.
                        if (item == 32772 && _drive.DriveLetter == '?')
                        {
                            Button button = FindName("PART_Cancel") as Button;
                            ButtonAutomationPeer peer = new ButtonAutomationPeer(button);
                            // Invoking through the automation peer raises Cancel's Click just as a
                            // user click would, so the dialog closes by its normal cancel path.
                            IInvokeProvider invoker = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                            invoker.Invoke();
                        }
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        private void OnProgressBarLoaded(object sender, RoutedEventArgs e)
        {
            ProgressBar progressbar = FindName("PART_ProgressBar") as ProgressBar;
            // ApplyTemplate builds the template first; without it Template.FindName could not find
            // PART_BarberPole.
            progressbar.ApplyTemplate();

            Rectangle rectangle = progressbar.Template.FindName("PART_BarberPole", progressbar) as Rectangle;
            rectangle.Visibility = System.Windows.Visibility.Visible;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            string blurb = string.Empty;

            TextBlock title = FindName("PART_Title") as TextBlock;
            // The argument is DriveName, plus a space and DriveName2 when DriveName2 is non-empty.
            // Names "A" and "B" give "A B"; "A" with an empty second name gives just "A".
            title.Text = string.Format(LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_TOOMANYATTEMPTS", null), string.Format("{0}{1}", _drive.DriveName, (string.IsNullOrEmpty(_drive.DriveName2)) ? string.Empty : " " + _drive.DriveName2));

            // Only the eight types in the first group get the MYPASSPORT blurb; every other type,
            // listed or not, gets the MYBOOK blurb.
            switch (_drive.DriveType)
            {
                case DriveRadioButtonTypes.USBExternalTreasure:
                case DriveRadioButtonTypes.USBExternalGiant:
                case DriveRadioButtonTypes.USBExternalLightweight:
                case DriveRadioButtonTypes.USBExternalChief:
                case DriveRadioButtonTypes.USBExternalAlpine:
                case DriveRadioButtonTypes.USBExternalAzure:
                case DriveRadioButtonTypes.USBExternalTrek:
                case DriveRadioButtonTypes.HybridStorageKit:
                    {
                        blurb = LocaleMgr.Instance.LookupString("UNLOCK_LABEL_TOOMANYATTEMPTSBLURB_MYPASSPORT");
                    }
                    break;

                case DriveRadioButtonTypes.MyBookGen1OneFiting:
                case DriveRadioButtonTypes.MyBookGen1OneFito:
                case DriveRadioButtonTypes.MyBookGen1TwoFiting:
                case DriveRadioButtonTypes.MyBookGen1TwoFiFitoRev1:
                case DriveRadioButtonTypes.MyBookGen1TwoFiFitoRev2:
                case DriveRadioButtonTypes.MyBookGen1ThreeFiting:
                case DriveRadioButtonTypes.MyBookGen1ThreeFiFitoRev1:
                case DriveRadioButtonTypes.MyBookGen1ThreeFiFitoRev2:
                case DriveRadioButtonTypes.MyBookGen1DuelFiting:
                case DriveRadioButtonTypes.MyBookGen1DuelFito:
                case DriveRadioButtonTypes.MyBookGen2OneQiting:
                case DriveRadioButtonTypes.MyBookGen2TwoQiting:
                case DriveRadioButtonTypes.MyBookGen2TwoQito:
                case DriveRadioButtonTypes.MyBook3TB:
                case DriveRadioButtonTypes.MyNetGen3OneHCYyto:
                default:
                    {
                        blurb = LocaleMgr.Instance.LookupString("UNLOCK_LABEL_TOOMANYATTEMPTSBLURB_MYBOOK");
                    }
                    break;

                case DriveRadioButtonTypes.DualDriveEthernet:
                case DriveRadioButtonTypes.DualDriveUSB:
                case DriveRadioButtonTypes.DualDrivePlus:
                case DriveRadioButtonTypes.DualDriveMirrorPlus:
                case DriveRadioButtonTypes.DualDriveEthernetWhite:
                {
                    blurb = LocaleMgr.Instance.LookupString("UNLOCK_LABEL_TOOMANYATTEMPTSBLURB_MYBOOK");
                }
                    break;
            }

            TextBlock prompt = FindName("PART_Prompt") as TextBlock;
            prompt.Text = blurb;
        }

        private bool ProgressBarVisible
        {
            set
            {
                ProgressBar progressbar = FindName("PART_ProgressBar") as ProgressBar;
                // False collapses the bar rather than hiding it, so it takes no layout space.
                progressbar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool IsErased { get; private set; }

        /// <summary>
        /// Receives the erase result and first resets the dialog to idle, so after a failure the
        /// user can tick PART_IAgree again and retry Format.
        /// </summary>
        private void OnDriveEraseCallback(bool bSuccess)
        {
            IsErased = bSuccess;
            _formatComplete = true;
            PART_Format.IsEnabled = true;
            ProgressBarVisible = false;
            _timer.Stop();

            this.Cursor = _oldCursor;

            PART_IAgree.IsChecked = false;

            // On failure only the error title is shown and the method returns, leaving the format
            // controls visible and enabled.
            if (!bSuccess)
            {
                PART_Title.Text = LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE");
                return;
            }
            else
            {
                PART_Title.Text = LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_DRIVEISERASED");
            }

            HwndSource hwndsrc = PresentationSource.FromVisual(Application.Current.MainWindow) as HwndSource;

            if (hwndsrc.Handle != IntPtr.Zero)
            {
                // Notify the main window that the drive name needs to be updated on the GUI.
                WinApi.SendMessage(hwndsrc.Handle, WinApi.WM_APP_DRIVEVOLUMENAMECHANGED, IntPtr.Zero, IntPtr.Zero);
            }
            
            // After a successful erase the format controls are hidden but keep their layout space,
            // and PART_ResetSecurity is shown in their place.
            PART_Format.Visibility = 
                PART_DockPanel1.Visibility =
                PART_DockPanel2.Visibility =
                PART_VerticalSeparator.Visibility =
                Visibility.Hidden;

            PART_ResetSecurity.Visibility = Visibility.Visible;

            if (_drive != null)
            {
                // Only USBExternalChief drives get DisableCDROM set after an erase.
                switch (_drive.DriveType)
                {
                    case DriveRadioButtonTypes.USBExternalChief:
                        _drive.DisableCDROM = true;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Each tick takes one second off, so starting from 00:02:00 the first tick shows 00:01:59.
        /// The count keeps dropping while the timer runs, but the title is rewritten only while the
        /// erase is in progress.
        /// </summary>
        private void OnTick(Object sender, EventArgs e)
        {
            TimeSpan timeSpan = TimeSpan.FromSeconds(1);

            _timeRemaining = _timeRemaining.Subtract(timeSpan);

            if (!_formatComplete)
            {
                string buf = string.Format(LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ERASINGDRIVE"), _timeRemaining.ToString());

                TextBlock title = FindName("PART_Title") as TextBlock;
                title.Text = buf;
            }
        }

        private void OnFormat(object sender, RoutedEventArgs e)
        {
            try
            {
                // Resetting the countdown here means a retry after a failed erase starts again
                // from two minutes.
                _timeRemaining = new TimeSpan(0, 2, 0);  // 2 minutes

                // Each volume's rules are deleted inside its own try block, so one failure is
                // logged and the remaining GUIDs are still processed.
                string[] volumeGUIDS = _drive.VolumeGUIDs.ToArray();
                
                foreach (string guid in volumeGUIDS)
                {
                    try
                    {
                        RulesEngineProxy rep = new RulesEngineProxy();
                        rep.DeleteRules(guid);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent("Dialogs.EraseDrive.OnFormat - " + ex.ToString());
                    }
                }

                _oldCursor = this.Cursor;
                this.Cursor = Cursors.Wait;

                ProgressBarVisible = true;
                PART_Format.IsEnabled = false;
                // DispatcherTimer ticks run on this dialog's dispatcher thread, so no tick can run
                // before _formatComplete is cleared below.
                _timer.Start();

                {
                    // The title shows the full two minutes at once instead of waiting a second for
                    // the first tick.
                    string buf = string.Format(LocaleMgr.Instance.LookupString("GENERIC_NOTIFICATION_ERASINGDRIVE"), _timeRemaining.ToString());

                    TextBlock title = FindName("PART_Title") as TextBlock;
                    title.Text = buf;

                    _formatComplete = false;
                    // Passes this dialog's Dispatcher, the literal 120000 and the callback that
                    // completes the dialog.
                    _drive.DriveErase(this.Dispatcher, 120000, OnDriveEraseCallback, true);                 
                }
            }
            catch (Exception ex)
            {
                // Any failure while starting the erase is logged and closes the dialog with
                // DialogResult false.
                ApplicationLog.Instance.LogEvent("Dialogs.EraseDrive.OnFormat - " + ex.ToString());
                DialogResult = false;
            }
        }
    }
}
