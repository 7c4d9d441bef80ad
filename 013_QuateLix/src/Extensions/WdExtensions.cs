/*
 * Adds the authentication flow and dialog for cloud devices. LoadPartitions returns the fixed
 * partition list. DeviceAuthenticate runs a device's Authorize with a wait cursor and disabled
 * content, then updates credentials, selection and notifications. BaiduDevice.Authorize gives
 * Session.Authorize a callback that shows BaiduAuthorizationDlg with the session's Tag as the
 * login URL and writes the entered code back into Tag. The dialog hands that URL to the shell,
 * polls the clipboard every second to fill in the code, and enables Finish once a code is present.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WDDM;
using LormeVia;
using QuateLix.Dialogs;
using QuateLix.Utilities;

namespace QuateLix.Extensions 
{
    /// <summary>
    /// Invoked after each authentication attempt, whether it succeeded or failed.
    /// </summary>
    public delegate void DeviceAuthenticatedDelegate(CloudDeviceBase device);
    public static class CloudDeviceBaseExtension
    {
        /// <summary>
        /// Returns a one-element list holding App.BaiduPartition. If reading it throws, the root
        /// exception is logged and an empty list is returned, and notifications are refreshed
        /// either way.
        /// </summary>
        public static List<PartitionInfo> LoadPartitions(this CloudDeviceBase device)
        {
            var partitions = new List<PartitionInfo>();

            try
            {
                #region try
                partitions.Add(App.BaiduPartition);
                #endregion
            }
            catch(Exception exc)
            {
                while (exc.InnerException != null)
                {
                    exc = exc.InnerException;
                }

                ApplicationLog.Instance.LogEvent(exc);
            }
            finally
            {
                device.RefreshProperties();
            }

            return partitions;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null device or Session before any UI change. On
        /// failure the device is deselected and the root exception logged, and only a WebException
        /// carrying an HTTP response is shown to the user. The finally block always restores the
        /// UI, calls OnAuthenticated and recomputes selection.
        /// </summary>
        public static void DeviceAuthenticate(this CloudDeviceBase device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
        {
            if(device == null)
            {
                throw new ArgumentNullException("device");
            }

            if(device.Session == null)
            {
                throw new ArgumentNullException("device.Session");
            }
            
            try
            {
                #region try
                // Dispatcher.Invoke is synchronous, so the wait cursor is in place before
                // Authorize starts.
                d.Invoke(new Action<Window, FrameworkElement>(
                        ShowWaitCursor
                    ), DispatcherPriority.Background, new object[] { owner, content });

                device.Authorize(owner);
                
                // The setter refreshes bound properties after the credential state is copied from
                // the session.
                device.HasValidCredentials = device.Session.HasValidCredentials;
                device.MountPointLabel = device.BackupLocationLabel;
                #endregion
            }
            catch(Exception exc)
            {
                device.IsSelected = false;

                while (exc.InnerException != null)
                {
                    exc = exc.InnerException;
                }

                #region dump stack
                ApplicationLog.Instance.LogEvent(exc);
                #endregion

                #region report error
                // Other failures, including a WebException with no HTTP response, are only logged.
                if (exc is WebException)
                {
                    var wexc = (WebException)exc;
                    var httpWebResponse = wexc.Response as HttpWebResponse;

                    if (httpWebResponse != null)
                    {
                        MessageBox.Show(exc.Message);        
                    } 
                } 
                #endregion
            }
            finally
            {
                d.Invoke(new Action<Window, FrameworkElement>(
                            HideWaitCursor
                        ), DispatcherPriority.Background, new object[] { owner, content });

                if(OnAuthenticated != null)
                {
                    OnAuthenticated(device);
                }

                // IsDriveLocked is true with no session or invalid credentials, so the device is
                // selected only when a session exists and its credentials are valid.
                device.IsSelected = !(device.IsDriveLocked) && device.HasValidCredentials;
                device.RefreshProperties();
                device.OnPropertyChanged("Session");
            }
        }
        /// <summary>
        /// Runs on the dispatcher thread, and the content element may be null.
        /// </summary>
        private static Action<Window, FrameworkElement> ShowWaitCursor = new Action<Window, FrameworkElement>(
            (Window w, FrameworkElement c) =>
            {
                w.Cursor = System.Windows.Input.Cursors.Wait;
                if(c != null)
                {
                    c.IsEnabled = false;
                }
            });
        
        private static Action<Window, FrameworkElement> HideWaitCursor = new Action<Window, FrameworkElement>(
            (Window w, FrameworkElement c) =>
            {
                w.Cursor = null;
                if (c != null)
                {
                    c.IsEnabled = true;
                }
            });
    }
    public partial class BaiduAuthorizationDlg : DialogWindow, System.Windows.Markup.IComponentConnector
    {
        public BaiduAuthorizationDlg()
        {
            InitializeComponent();
            // Elapsed fires every 1000 ms on a pool thread. The timer starts only in SignInClick
            // and is stopped and disposed in OnClosed.
            ClipboardTimer = new System.Timers.Timer(1000);
            ClipboardTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClipboardTimer_Elapsed);
        }

        public string LoginUrl 
        { 
            get; 
            set; 
        }
        
        private string authorizationCode;
        /// <summary>
        /// A non-empty code enables Finish, and null or empty disables it.
        /// </summary>
        public string AuthorizationCode
        {
            get
            {
                return authorizationCode;
            }
            set
            {
                authorizationCode = value;
                OnPropertyChanged("AuthorizationCode");
                IsFinishEnabled = !(string.IsNullOrEmpty(authorizationCode));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));   
            }
        }

        private bool _isFinishedEnabled;
        public bool IsFinishEnabled
        {
            get
            {
                return _isFinishedEnabled;
            }
            set
            {
                _isFinishedEnabled = value;
                // The value is pushed straight to the button, so Finish follows it even without a
                // binding.
                PART_Finish.IsEnabled = _isFinishedEnabled;   
                OnPropertyChanged("IsFinishEnabled");
            }
        }

        private void FinishClicked(object sender, RoutedEventArgs e)
        {
            // Closes the dialog so ShowDialog returns true, after which the caller reads
            // AuthorizationCode.
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            ClipboardTimer.Stop();
            ClipboardTimer.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Ignores the click unless LoginUrl parses as an absolute http or https URI. Sign-in is
        /// then disabled, and the current clipboard text is stored as a baseline before polling, so
        /// only later copies count as a code. Any failure is shown in a message box.
        /// </summary>
        private void SignInClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Uri loginUri;
                if (!Uri.TryCreate(this.LoginUrl, UriKind.Absolute, out loginUri) ||
                    (loginUri.Scheme != Uri.UriSchemeHttps && loginUri.Scheme != Uri.UriSchemeHttp))
                {
                    return;
                }

                PART_SignIn.IsEnabled = false;

                // Disposing releases only this Process object, and the launched program keeps
                // running.
                using(var p = new System.Diagnostics.Process())
                {
                    p.StartInfo.FileName = loginUri.AbsoluteUri;
                    p.Start();

                    ClipboardText = Clipboard.GetText();
                    ClipboardTimer.Start();
                }
            }
            catch(Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        private void AuthorizationCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
        {
            var textBox = eventArgs.Source as System.Windows.Controls.TextBox;
            IsFinishEnabled = !(string.IsNullOrEmpty(textBox.Text));
        }
    
        protected string ClipboardText
        {
            get;
            set;
        }

        protected System.Timers.Timer ClipboardTimer
        {
            get;
            set;
        }

        void ClipboardTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs eventArgs)
        {
            // Clipboard and control access must happen on the UI thread, so the work is marshalled
            // through the application dispatcher. Any text differing from the baseline becomes the
            // code and the new baseline, so the same text is not applied twice.
            App.Current.Dispatcher.Invoke(new Action<Window>(
                (Window x) =>
                {
                    var clipboardTextNow = Clipboard.GetText();
                    if(ClipboardText != clipboardTextNow)
                    {
                        AuthorizationCode = clipboardTextNow;
                        ClipboardText = clipboardTextNow;
                        AuthorizationCodeTextBox.Text = clipboardTextNow;
                        IsFinishEnabled = true;
                    }
                }), this);
        }
    }


    /// <summary>
    /// Cloud device of type DriveRadioButtonTypes.Baidu with the fixed serial "Baidu". Its copy
    /// constructor shares the other device's session.
    /// </summary>
    public class BaiduDevice : CloudDeviceBase
    {
        public BaiduDevice()
            : base(DriveRadioButtonTypes.Baidu, LocaleMgr.Instance.LookupString("BAIDU_lbl"), "Baidu")
        {
            InitLabels();
        }

        public BaiduDevice(BaiduDevice device)
            : base(device, DriveRadioButtonTypes.Baidu, LocaleMgr.Instance.LookupString("BAIDU_lbl"), "Baidu")
        {
            InitLabels();
        }

        /// <summary>
        /// Session.Authorize calls back with the session, and session.Tag carries the login URL in
        /// and the authorization code out. The domain-user and password setters are not used. The
        /// callback returns true only when Finish was clicked, but Tag is overwritten with the
        /// dialog's code either way.
        /// </summary>
        public override void Authorize(Window owner)
        {
            ValteFen.Factories.RequestCredentials<ValteFen.Factories.ISession, Action<string>, Action<System.Security.SecureString>> credentialsMethod =
               new ValteFen.Factories.RequestCredentials<ValteFen.Factories.ISession, Action<string>, Action<System.Security.SecureString>>(
                   (ValteFen.Factories.ISession session, Action<string> setDomainUser, Action<System.Security.SecureString> setPassword) =>
                   {
                        BaiduAuthorizationDlg dialogWindow = new BaiduAuthorizationDlg();
                        dialogWindow.Owner = owner;
                        dialogWindow.LoginUrl = session.Tag.ToString();
                        bool? result = dialogWindow.ShowDialog();

                        // Set the authorization code
                        session.Tag = dialogWindow.AuthorizationCode;
                        
                        return result.Value;
                   });

           Session.Authorize(credentialsMethod);
        }

        /// <summary>
        /// Fills in the keys the base class reads: SetAccountMenuTag for the context menu and
        /// DriveNameTag for DriveName.
        /// </summary>
        protected void InitLabels()
        {
            SetAccountMenuTag = "SET_BAIDU_ACCOUNT_mnu";
            DriveNameTag = "BAIDU_lbl";
            SignInTag = "BAIDU_SIGN_IN_lbl";
            LoginRequiredTag = "BAIDU_LOGINREQUIRED";
            OauthInstructionsTag = "BAIDU_OAUTH_INSTRUCTIONS_lbl";
            PartitionInfo = App.BaiduPartition;
        }
    }
}
