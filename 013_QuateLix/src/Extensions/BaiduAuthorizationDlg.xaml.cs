/*
 * Lets the user sign in through a browser and captures the authorization code that results.
 * Sign-in opens LoginUrl with the shell, records the clipboard text at that moment and starts a
 * one-second timer. Each tick compares the clipboard with that record; when it has changed, the
 * new text goes into AuthorizationCode and the text box, and Finish is enabled. Typing in the box
 * also toggles Finish. Finish closes the dialog with a true result, and closing stops and disposes
 * the timer.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using LormeVia;
using QuateLix.Dialogs;
using ValteFen.Factories;
using ValteFen.Functions;
using WDUtilities;
using System.Windows.Threading;
using QuateLix.Utilities;
using System.Timers;
using System.Windows.Controls;
#endregion

namespace QuateLix.Extensions
{
    /// <summary>
    /// Interaction logic for BaiduAuthorizationDlg.xaml
    /// </summary>
    public partial class BaiduAuthorizationDlg : DialogWindow
    {
        private string authorizationCode;
        public string LoginUrl { get; set; }

        public BaiduAuthorizationDlg()
        {
            // Must run before anything sets IsFinishEnabled, because that setter writes to
            // PART_Finish directly.
            InitializeComponent();

            // System.Timers.Timer raises Elapsed on a pool thread, which is why the handler
            // marshals its work to the dispatcher.
            ClipboardTimer = new Timer(1000.0);
            ClipboardTimer.Elapsed += ClipboardTimer_Elapsed;
        }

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
                // Finish follows the code: a null or empty code disables it, and any other text
                // enables it.
                IsFinishEnabled = !String.IsNullOrEmpty(authorizationCode);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        bool _isFinishedEnabled = false;

        public bool IsFinishEnabled
        {
            get
            {
                return _isFinishedEnabled;
            }
            set
            {
                _isFinishedEnabled = value;
                PART_Finish.IsEnabled = _isFinishedEnabled;
                OnPropertyChanged("IsFinishEnabled");
            }
        }

        private void FinishClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            ClipboardTimer.Stop();
            ClipboardTimer.Dispose();
            base.OnClosed(e);
        }

        #region Event Handlers
        private void SignInClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled before launching so that a second click cannot start another sign-in
                // while the first is pending.
                PART_SignIn.IsEnabled = false;

                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = LoginUrl;

                    // trigger the sign in process
                    proc.Start();
                    // The snapshot is taken after the browser starts and before the timer runs, so
                    // text already on the clipboard is not mistaken for the code.
                    ClipboardText = System.Windows.Clipboard.GetText();
                    ClipboardTimer.Start();
                }
                       
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }

        private void AuthorizationCode_TextChanged(object sender, TextChangedEventArgs eventArgs)
        {
            TextBox textbox = eventArgs.Source as TextBox;

            IsFinishEnabled = !String.IsNullOrEmpty(textbox.Text);
        }
        #endregion Event Handlers

        protected string ClipboardText
        {
            get;
            set;
        }

        protected Timer ClipboardTimer{ get; set; }

        private void ClipboardTimer_Elapsed(object sender, ElapsedEventArgs eventArgs)
        {
            // Clipboard access and control updates need the UI thread, and Invoke blocks the pool
            // thread until the check has run.
            Application.Current.Dispatcher.Invoke(new Action<Window>(x =>
            {
                string text = System.Windows.Clipboard.GetText();

                // ClipboardText is updated after a change, so the same text is applied only once.
                // For example, with snapshot X, the user copies Y: the next tick sets the code to
                // Y, and later ticks see Y equal to Y and do nothing.
                if (ClipboardText != text)
                {
                    AuthorizationCode = text;
                    ClipboardText = text;
                    AuthorizationCodeTextBox.Text = text;

                    IsFinishEnabled = true;
                }
            }), this);
        }
    }
}
