/*
 * A settings control that shows the current Dropbox and Baidu account names, taken from the
 * matching devices in App.EcoSystem. Each switch button refreshes the names at once, and again
 * when App calls back, with that refresh queued on the control's dispatcher. ChineseVisibility
 * shows the Baidu part only under a Chinese current culture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using LormeVia;
using QuateLix.Controls;
using QuateLix.Extensions;

namespace QuateLix.Settings.Software
{
    public partial class DropboxAccount : System.Windows.Controls.UserControl
    {
        public delegate void DelegateSetFriendlyName();
        DelegateSetFriendlyName SetFriendlyName;
        
        public DropboxAccount()
        {
            InitializeComponent();
            // The delegate field wraps DoSetFriendlyName so it can be passed to
            // Dispatcher.BeginInvoke.
            SetFriendlyName += new DelegateSetFriendlyName(DoSetFriendlyName);
            DoSetFriendlyName();
        }

        void OnSetAcount(object sender, RoutedEventArgs e)
        {
            App.SwitchDropboxAccount(OnSetFriendlyName);
            // The names are refreshed straight away. OnSetFriendlyName refreshes them a second
            // time when the switch reports back.
            SetFriendlyName();
        }
        void OnSetBaiduAcount(object sender, RoutedEventArgs e)
        {
            App.SwitchBaiduAccount(OnSetFriendlyName);
            SetFriendlyName();
        }

        void DoSetFriendlyName()
        {
            // The names come from the sessions of the account devices Home lists, which an account
            // switch signs in again.
            foreach (DiskGaugeStack stack in App.EcoSystem)
            {
                // If several devices of one kind are listed, the last one's name wins. If none is
                // listed, the text is left as it was.
                if (stack.Drive is DropboxDevice)
                {
                    PART_CurrentAccount.Text = stack.Drive.FriendlyName;
                }
                else if (stack.Drive is BaiduDevice)
                {
                    PART_BaiduCurrentAccount.Text = stack.Drive.FriendlyName;
                }
            }
        }
        

        void OnSetFriendlyName()
        {
            // BeginInvoke queues the refresh on the control's dispatcher thread, whatever thread
            // runs the callback.
            Dispatcher.BeginInvoke(SetFriendlyName, null);
        }

        
        public Visibility ChineseVisibility
        {
            get
            {
                // This is re-evaluated on every read and raises no change notification, so it
                // reflects the culture at binding time.
                Visibility visibility = LocaleMgr.IsChinese(CultureInfo.CurrentCulture) ? Visibility.Visible : Visibility.Collapsed;
                return visibility;
            }
        }

        

    }
}
