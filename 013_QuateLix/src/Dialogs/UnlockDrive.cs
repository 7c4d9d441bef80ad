/*
 * Asks for a drive password, shows the stored hint and tries to unlock the drive. OnUnlockClicked
 * calls UnlockDrive. A wrong password either shows an error so the user can retry or, once the
 * drive reports its unlock limit is reached, sets IsDriveUnlocksExceeded and closes the dialog
 * with false. On success the password is stored if auto-unlock is ticked, and the dialog closes
 * with true. A window hook presses Cancel on a matching device-change message for a drive lettered
 * '?'.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;

using LormeVia;

using WDDM;

using QuateLix.Utilities;

namespace QuateLix.Dialogs
{
    /// <summary>
    /// Interaction logic for UnlockDrive.xaml
    /// </summary>
    public partial class UnlockDrive : DialogWindow
    {
        private const int WMDeviceChange = 0x0219;

        WdDrive _drive = null;

        public UnlockDrive(WdDrive drive)
        {
            _drive = drive;

            InitializeComponent();

            IsDriveUnlocksExceeded = false;
        }

        /// <summary>
        /// The hook is attached once the window has an HwndSource. The auto-unlock checkbox is
        /// shown only for drives that support drive settings.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            System.Windows.Interop.HwndSource hWnd = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;

            hWnd.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));

            PART_CheckboxAutoUnlock.Visibility = (_drive.SupportsDriveSettings) ? Visibility.Visible : Visibility.Collapsed;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WMDeviceChange:
                    {
                        int item = wParam.ToInt32();

                        // Cancel is invoked only when wParam equals 32772 and the drive letter is
                        // '?'. The hook never sets handled, so WPF keeps processing every message.
                        if (item == 32772 && _drive.DriveLetter == '?')
                        {
                            Button button = FindName("PART_Cancel") as Button;
                            ButtonAutomationPeer peer = new ButtonAutomationPeer(button);
                            IInvokeProvider invoker = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                            invoker.Invoke();
                        }
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Expander expander = FindName("PART_Expander") as Expander;
            expander.Header = LocaleMgr.Instance.LookupString("GENERIC_LABEL_PASSWORDHINT");

            TextBlock title = FindName("PART_Title") as TextBlock;
            title.Text = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_UNLOCKYOURDRIVE");

            TextBlock prompt = FindName("PART_Prompt") as TextBlock;
            prompt.Text = string.Format(LocaleMgr.Instance.LookupString("UNLOCK_LABEL_UNLOCKDRIVE"), _drive.ToShortString());

            TextBlock hint = FindName("PART_Hint") as TextBlock;
            // The hint is cut at its first null character, so "abc\0\0" shows as "abc".
            string strHint = _drive.GetPasswordHint();

            StringBuilder sb = new StringBuilder();

            foreach (char c in strHint)
            {
                if (c == '\0')
                {
                    break;
                }

                sb.Append(c);
            }

            hint.Text = sb.ToString();

            // An empty hint, or one equal to the raw no-hint text, is replaced by that text
            // formatted with the drive's short string and shown in italics.
            if (string.IsNullOrEmpty(hint.Text) || hint.Text.Equals(LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT")))
            {
                hint.FontStyle = FontStyles.Italic;
                hint.Text = string.Format(LocaleMgr.Instance.LookupString("GENERIC_LABEL_NOSAVEDHINT"), _drive.ToShortString());
            }
        }

        /// <summary>
        /// Set only when a failed unlock leaves the drive reporting its unlock limit as exceeded;
        /// otherwise it stays false.
        /// </summary>
        public bool IsDriveUnlocksExceeded { get; private set; }

        private void OnUnlockClicked(object sender, RoutedEventArgs e)
        {
            TextBlock title = FindName("PART_Title") as TextBlock;
            TextBlock error = FindName("PART_PasswordError") as TextBlock;

            PasswordBox password = FindName("PART_Password") as PasswordBox;
            string pass = password.Password;

            try
            {
                error.Visibility = Visibility.Hidden;
 
                // SecurityState.Unlocked or SecurityState.Disabled counts as a successful unlock;
                // any other state is handled as a wrong password.
                SecurityState securityState = _drive.UnlockDrive(pass);

                if (securityState != SecurityState.Unlocked && securityState != SecurityState.Disabled)
                {
                    // Pauses 200 ms on the calling thread after a failed attempt, before
                    // IsUnlocksExceeded is read.
                    System.Threading.Thread.Sleep(200);

                    // Once the limit is reached the dialog closes at once with false, without
                    // showing the invalid-password message.
                    if(_drive.IsUnlocksExceeded)
                    {
                        IsDriveUnlocksExceeded = true;
                        DialogResult = false;
                        return;
                    }

                    title.Text = LocaleMgr.Instance.LookupString("UNLOCK_NOTIFICATION_PASSWORDINVALID");
                    title.Foreground = (SolidColorBrush)this.FindResource("WarningColorBrush");

                    error.Text = LocaleMgr.Instance.LookupString("GENERIC_ERROR_PASSWORDINVALID");
                    error.Visibility = Visibility.Visible;

                    // Clears the box and puts focus back in it for another try.
                    password.Password = string.Empty;
                    password.Focus();
                }
                else
                {
                    // IsChecked is nullable, so the password is stored only when it is explicitly
                    // true.
                    if (PART_CheckboxAutoUnlock.IsChecked.HasValue)
                    {
                        if (PART_CheckboxAutoUnlock.IsChecked.Value == true)
                        {
                            _drive.StoreEncryptedPassword(pass, false);
                        }
                    }

                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.LogEvent("Dialogs.UnlockDrive.OnUnlockClicked - " + ex.ToString());
                // Any exception is logged and closes the dialog with false, leaving
                // IsDriveUnlocksExceeded unchanged.
                DialogResult = false;
            }
        }

        private void OnPasswordTextChanged(object sender, RoutedEventArgs e)
        {
            Button unlock = FindName("PART_Unlock") as Button;

            PasswordBox password = e.Source as PasswordBox;
            // Unlock stays disabled until the box holds at least one character.
            unlock.IsEnabled = password.Password.Length > 0;
        }
    }
}
