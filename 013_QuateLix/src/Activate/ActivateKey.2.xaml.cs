/*
 * Collects a product key and an email address, and enables OK only when both are well formed. On
 * OK it asks the backup manager to activate the software, publishes the returned code through the
 * static OnActivationResult event and routes Next. Buy, Next and Cancel go out as routed commands
 * for an enclosing window such as ActivationDlg to handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using QuateLix.Controls;
using QuateLix.Utilities;
using WDUtilities;

namespace QuateLix.Activate
{
    public partial class ActivateKey : WorkPanel
    {
        public delegate void DelegateActivateKeyActivationResult(int resultCode);
        public static event DelegateActivateKeyActivationResult OnActivationResult;
        public delegate void DelegateSetFocus(TextBox tbx);

        private DelegateSetFocus SetFocus;

        public int ResultCode { get; private set; }
        public ActivateKey()
        {
            InitializeComponent();
            SetFocus += OnSetFocus;
            ResultCode = 0;
        }

        #region Event Handlers

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Queued on the dispatcher instead of called directly, so the key box is focused and
            // its text selected only after the current initialization work has finished.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateSetFocus(OnSetFocus), PART_Key);
        }

        private void OnSetFocus(TextBox tbx)
        {
            if (null == tbx)
                return;

            tbx.Focus();
            tbx.SelectAll();
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            CommandLibrary.Buy.ExecuteIfValid(null, this);
        }

        public string Email { get; set; }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Email":
                        // Only the Email column is checked. Any other name, or a valid address,
                        // yields null, which means no error.
                        if (!WDUtilities.StringUtils.IsValidEmailAddress(PART_Email.Text))
                            return LormeVia.LocaleMgr.Instance.LookupString("ACTIVATION_KEY_INVALIDEMAIL_inf");
                        break;
                }
                return null;
            }
        }

        private void OnTextChanged(object sender, RoutedEventArgs e)
        {
            // The key counts as complete when exactly 15 characters remain after trimming and
            // dropping dashes. For example, "ABCDE-FGHIJ-KLMNO" gives 15 and passes, while
            // "ABCDE-FGHIJ" gives 10 and keeps OK disabled.
            PART_OK.IsEnabled = (null != PART_Key) && (15 == PART_Key.Text.Trim().Replace("-", string.Empty).Length)
                             && (null != PART_Email) && WDUtilities.StringUtils.IsValidEmailAddress(PART_Email.Text);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            try
            {
                var mgr = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;
                // The key text is passed with its dashes. ResultCode is stored before subscribers
                // are told of it.
                ResultCode = mgr.ActivateSoftware(PART_Key.Text, PART_Email.Text);
                if (null != OnActivationResult)
                    OnActivationResult(ResultCode);
				// Reached only if activation did not throw. When it throws, the exception is shown
				// and Next is not raised.
				DoCommand(CommandLibrary.Next);
            }
            catch (Exception ex)
            {
                WDUtilities.WindowHelper.ShowException(ex);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
			DoCommand(CommandLibrary.Cancel);
        }
        
        private void DoCommand(RoutedCommand command)
        {
            if ((null != command) && command.CanExecute(null, this))
                command.Execute(null, this);
        }
        #endregion
    }
}
