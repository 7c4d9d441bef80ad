/*
 * Prompts for a drive's password and tries to unlock it, reporting back through DialogResult and
 * IsDriveUnlocksExceeded. The constructor stores the drive. OnSourceInitialized hooks the window's
 * message loop and shows the auto-unlock box only for drives that support settings.
 * OnApplyTemplate fills in the localized title, prompt and hint. OnPasswordTextChanged keeps
 * Unlock disabled while the box is empty, and OnUnlockClicked then calls the drive: it closes with
 * true on success, closes with false when unlocks are exceeded or something throws, and otherwise
 * resets the form for another try.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;

using WDDM;
using QuateLix.Controls;
using LormeVia;
using QuateLix.Utilities;
using QuateLix.Extensions;

using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace QuateLix.Dialogs
{
    public partial class UnlockDrive : DialogWindow
    {
        /// <summary>
        /// Windows message and its device-removal event code, matched in WndProc so the dialog can
        /// react when a device goes away.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Drive this dialog unlocks; every handler reads it, and it is not replaced after
        /// construction.
        /// </summary>
        WdDrive _drive;

        public UnlockDrive(WdDrive drive)
        {
            _drive = drive;

            InitializeComponent();

            // Starts false and is set to true only in OnUnlockClicked, just before the dialog
            // closes, so callers can read it after the dialog returns.
            IsDriveUnlocksExceeded = false;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs the Win32 handle, which exists only once the source is initialized,
            // so it cannot be added in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);

            PART_CheckboxAutoUnlock.Visibility = _drive.SupportsDriveSettings ? Visibility.Visible : Visibility.Collapsed;
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            Button button;
            ButtonAutomationPeer peer;
            IInvokeProvider invokeProv;

            // When device removal completes, the dialog cancels itself, but only when its drive
            // reports '?' as its letter. The Cancel button is pressed through its automation
            // Invoke pattern so that its own click handling runs. The message is never marked
            // handled and zero is returned, so other hooks and the default procedure still see it.
            switch (msg) {
                case WM_DEVICECHANGE:
                    int param = wParam.ToInt32();
                    if (param == DBT_DEVICEREMOVECOMPLETE) {
                        if (this._drive.DriveLetter == '?') {
                            button = this.FindName("PART_Cancel") as Button;
                            peer = new ButtonAutomationPeer(button);
                            invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                            invokeProv.Invoke();
                        }
                    }
                    break;
                default:
                    break;
            }

            return IntPtr.Zero;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Expander expander = FindName("PART_Expander") as Expander;
            expander.Header = LocaleMgr.Instance.LookupString("GENERIC_LABEL_PASSWORDHINT", null);

            TextBlock textblock = FindName("PART_Title") as TextBlock;
            textblock.Text = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_UNLOCKYOURDRIVE", null);

            TextBlock prompt = FindName("PART_Prompt") as TextBlock;
            prompt.Text = String.Format(LocaleMgr.Instance.LookupString("UNLOCK_LABEL_UNLOCKDRIVE", null), _drive.ToShortString());

            // Add the password hint if there is one
            TextBlock hint = FindName("PART_Hint") as TextBlock;

            string passwordHint = _drive.GetPasswordHint();
            StringBuilder stringBuilder = new StringBuilder();

            // Copies the hint only up to the first null character, so a padded value such as
            // "blue\0\0" shows as "blue".
            foreach (char value in passwordHint)
            {
                if (value == '\0')
                    break;

                stringBuilder.Append(value);                
            }

            hint.Text = stringBuilder.ToString();

            // An empty hint, or one that equals the unformatted no-hint text, is replaced with the
            // no-hint text formatted with the drive's short name and shown in italics.
            if (String.IsNullOrEmpty(hint.Text) ||
                hint.Text.Equals(LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT", null)))
            {
                hint.FontStyle = FontStyles.Italic;
                hint.Text = String.Format(LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT", null), _drive.ToShortString());
            }
        }

        public bool IsDriveUnlocksExceeded { get; private set; }

        private void OnUnlockClicked(object sender, RoutedEventArgs e)
        {
            TextBlock title = FindName("PART_Title") as TextBlock;
            TextBlock pwError = FindName("PART_PasswordError") as TextBlock;
            PasswordBox password = FindName("PART_Password") as PasswordBox;

            string pw = password.Password;

            try
            {
                // Hides any error left from the previous attempt before trying again.
                pwError.Visibility = Visibility.Hidden;

                SecurityState state = _drive.UnlockDrive(pw);

                if (state != SecurityState.Unlocked)
                {
                    // We'll wait a short time since the drive can be in a busy state and this
                    // ensures we catch the Unlocks Exceeded. Still not sure if we can ever get a hard
                    // answer for this state.
                    Thread.Sleep(200);
                
                    // We need to catch the unlocks exceeded state, which will ultimately lead to the
                    // drive being erased.   If the drive gets erased, led set to red, we'll keep
                    // another dialog up that lets the user clear the state of the drive, but not
                    // change it's state
                    if (_drive.IsUnlocksExceeded)
                    {
                        IsDriveUnlocksExceeded = true;
                        this.DialogResult = false;
                        return;
                    } 
                    
                    // Wrong password without lockout: the title and error switch to warning text,
                    // and the box is cleared and refocused for another try.
                    title.Text = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_PASSWORDINVALID", null);
                    title.Foreground = this.FindResource("WarningColorBrush") as SolidColorBrush;
                    pwError.Text = LocaleMgr.Instance.LookupString("GENERIC_ERROR_PASSWORDINVALID", null);
                    pwError.Visibility = Visibility.Visible;
                    password.Password = string.Empty;
                    password.Focus();
                }
                else
                {
                    // The password is stored only when the box is explicitly checked; a null or
                    // unchecked state skips it. Storing happens only after a successful unlock, so
                    // a rejected password is never kept.
                    if (this.PART_CheckboxAutoUnlock.IsChecked.HasValue)
                    {
                        if (this.PART_CheckboxAutoUnlock.IsChecked.Value)
                        {
                            _drive.StoreEncryptedPassword(pw, false);
                        }
                    }
                    
                    this.DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the drive calls is logged and closes the dialog as false.
                // This is the same result as an exceeded-unlocks close, but IsDriveUnlocksExceeded
                // stays false.
                ApplicationLog.Instance.LogEvent("Dialogs.UnlockDrive.OnUnlockClicked - " + ex.ToString());
                this.DialogResult = false;
            }
        }

        private void OnPasswordTextChanged(object sender, RoutedEventArgs e)
        {
            Button unlock = this.FindName("PART_Unlock") as Button;
            PasswordBox password = e.Source as PasswordBox;
            // Unlock is enabled only while the box holds at least one character.
            unlock.IsEnabled = password.Password.Length > 0 ? true : false;
        }  
    }
}
