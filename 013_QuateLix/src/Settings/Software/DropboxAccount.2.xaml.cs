/*
 * A settings control that shows the current cloud account's friendly name and has handlers that
 * switch to a Dropbox or a Baidu account. Both switch handlers refresh the name straight away, and
 * again when the switch's authentication callback fires. Every refresh reads
 * App.DropboxDrive.FriendlyName.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace QuateLix.Settings.Software
{
    /// <summary>
    /// Interaction logic for DropboxAccount.xaml
    /// </summary>
    public partial class DropboxAccount : UserControl
    {
        #region Members

        public delegate void DelegateSetFriendlyName();

        /// <summary>
        /// Points at DoSetFriendlyName; the handlers call it directly, and OnSetFriendlyName queues
        /// it on the dispatcher.
        /// </summary>
        private DelegateSetFriendlyName SetFriendlyName;

        #endregion

        #region Construction/Destruction

        public DropboxAccount()
        {
            InitializeComponent();

            SetFriendlyName += new DelegateSetFriendlyName(DoSetFriendlyName);
            DoSetFriendlyName();
        }

        #endregion

        private void OnSetAcount(object sender, RoutedEventArgs e)
        {
            App.SwitchDropboxAccount(new DropboxAuthenticatedDelegate(OnSetFriendlyName));
            // Shows the name immediately, before the switch's callback arrives.
            SetFriendlyName.Invoke();
        }

        private void OnSetBaiduAcount(object sender, RoutedEventArgs e)
        {
            App.SwitchBaiduAccount(new BaiduAuthenticatedDelegate(OnSetFriendlyName));
            SetFriendlyName.Invoke();
        }

        private void DoSetFriendlyName()
        {
            // Any failure reading the name is swallowed, leaving the previous text on screen.
            try
            {
                    PART_CurrentAccount.Text = App.DropboxDrive.FriendlyName;
            }
            catch
            {
            }
        }

        private void OnSetFriendlyName()
        {
            // BeginInvoke queues the refresh to run on the control's dispatcher thread, whichever
            // thread raised the callback.
            Dispatcher.BeginInvoke(SetFriendlyName);
        }

        public Visibility ChineseVisibility
        {
            get 
            {
                // Recomputed on every read from the current culture, with no change notification.
                var visibility = LormeVia.LocaleMgr.IsChinese(CultureInfo.CurrentCulture) ?
                    Visibility.Visible :
                    Visibility.Collapsed;
                return visibility;
            }
        }


    }
}
