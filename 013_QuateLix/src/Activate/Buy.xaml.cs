/*
 * Hosts an embedded web browser that shows a purchase page and reads the activation code and email
 * printed on the shop's thank-you page. The constructor asks the backup service for the purchase
 * URL, and OnApplyTemplate navigates to it. Each completed navigation registers a ChangeMonitor
 * with the document's markup container, so every DOM change calls OnContentChanged. That handler
 * scrapes the page through GetValue until both values are found or the URL matches a problem page,
 * and then sets GotInfo. OK sends the scraped pair to ActivateSoftware and reports the result
 * through the static OnActivationResult event; unloading the frame unregisters the monitor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Runtime.InteropServices;
using mshtml;
using System.Windows.Threading;
using QuateLix.Controls;
using LormeVia;
using QuateLix.Utilities;
using System.Windows.Interop;

namespace QuateLix.Activate
{
    public partial class Buy : WorkPanel, INotifyPropertyChanged
    {
        #region Delegates

        /// <summary>
        /// Signature of OnActivationResult; it receives the integer returned by the backup
        /// service's ActivateSoftware call.
        /// </summary>
        public delegate void DelegateBuyActivationResult(int resultCode);

        #endregion Delegates

        #region Fields

        protected System.Windows.Controls.WebBrowser _browser;
        protected mshtml.IMarkupContainer2 _docMarkupCtrl = null;
        /// <summary>
        /// Cookie returned by RegisterForDirtyRange; UnregisterForChangeMonitor must pass this same
        /// value to stop notifications.
        /// </summary>
        protected uint _cookie;
        /// <summary>
        /// These flags latch: once GetError, GetEmailAdress or GetActivationCode sets one, that
        /// method returns at once on later calls, so the page is not searched again for that value.
        /// </summary>
        protected bool _gotError;
        protected bool _gotEmail;
        private bool _gotCode;
        private bool _gotInfo;
        /// <summary>
        /// Static, so a subscriber hears results from every Buy instance, not only one.
        /// </summary>
        public static event DelegateBuyActivationResult OnActivationResult;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Holds the last ActivateSoftware return value and stays 0 until OK runs the validation.
        /// </summary>
        public int ResultCode { get; private set; }

        protected FrameOverlay _overlay { get; set; }

        protected string _purchaseURL = string.Empty;

        /// <summary>
        /// Kept in a static field because Marshal.QueryInterface takes the interface ID by ref.
        /// </summary>
        private static Guid IMarkupContainer2GUID = typeof(mshtml.IMarkupContainer2).GUID;

        public bool GotInfo
        {
            get { return _gotInfo; }

            set
            {
                _gotInfo = value;
                // Raised on every assignment, even when the value does not change.
                OnPropertyChanged("GotInfo");
            }
        }

        protected ChangeMonitor _changeMonitor = new ChangeMonitor();
        protected String _errorMsg = String.Empty;
        protected string _emailAddress = String.Empty;
        protected string _activationCode = String.Empty;

        #endregion Properties

        #region Constructors

        public Buy()
        {
            InitializeComponent();
            this.GotInfo = false;
            // The purchase URL for the current culture name is fetched here, before
            // OnApplyTemplate runs, so the navigation there has a target.
            WDBackupService.IWDBackupManager2 _manager = (WDBackupService.IWDBackupManager2)new WDBackupService.WDBackupManager();
            WDBackupService.WDBackupUserRequestResult result = _manager.GetPurchaseURL(LocaleMgr.Instance.CultureName, out _purchaseURL);            
        }

        #endregion Constructors

        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnUnloading(object sender, RoutedEventArgs e)
        {
            UnregisterForChangeMonitor();
        }

        private void OnNavigated(object sender, NavigationEventArgs e)
        {
            // Makes WPF re-check CanExecute on its commands after the page has changed.
            CommandManager.InvalidateRequerySuggested();
            // Each navigation loads a new document, so the change sink is registered on that
            // document's markup container.
            RegisterForChangeMonitor();
        }

        private void OnContentChanged(Object sender, EventArgs e)
        {
            // Once GotInfo is true, later change notifications do nothing.
            if (!this.GotInfo)
            {
                GetEmailAdress();
                GetActivationCode();

                // Example: on the thank-you page both lookups succeed and GotInfo becomes true. If
                // only the email is present, the error URLs are checked. If none of them match,
                // GotInfo stays false until a later change.
                if (_gotEmail && _gotCode)
                {
                    this.GotInfo = true;
                    return;
                }

                GetError();               
                if (_gotError)
                {
                    this.GotInfo = true;
                }
            }
        }

        #endregion Event Handlers

        #region Methods

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The overlay places the frame over _webBrowserPlacementTarget, and the frame's
            // Unloaded event is what triggers unregistering.
            _overlay = new FrameOverlay(_webBrowserPlacementTarget, false);

            System.Windows.Controls.Frame frame = _overlay.WebBrowser;
            frame.Unloaded += new RoutedEventHandler(OnUnloading);

            try
            {
                _browser = new System.Windows.Controls.WebBrowser();
                frame.Content = _browser;
                // RelativeOrAbsolute accepts whatever string the service returned; any exception
                // from Uri or Navigate goes to ShowException and the method returns.
                Uri uri = new Uri(_purchaseURL, UriKind.RelativeOrAbsolute);

                // Attached before Navigate so that the first Navigated event is caught.
                _browser.Navigated += new NavigatedEventHandler(OnNavigated);
                _browser.Navigate(uri);

            }
            catch (Exception err)
            {
                WDUtilities.WindowHelper.ShowException.Invoke(err);
                return;
            }
            
        }

        protected void OnPropertyChanged(string name)
        {
            // Copied to a local so that the null check and the call use the same delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public void CloseBrowser()
        {
            if (_overlay != null)
            {
                _overlay.Close();
            }
        }

        private void OnCanel(Object sender, RoutedEventArgs e)
        {
            CloseBrowser();
            DoCommand(CommandLibrary.Cancel);
        }

        private void OnOK(Object sender, RoutedEventArgs e)
        {
            // Without both values, or after an error page, OK acts as Cancel: it closes the
            // browser and runs the Cancel command.
            if (!GotInfo || _gotError)
            {
                OnCanel(sender, e);
                return;
            }

            ValidateActivationCode();
            DoCommand(CommandLibrary.Next);
        }

        private void DoCommand(RoutedCommand command)
        {
            // Runs only when the command can execute with this panel as its target; a null command
            // is ignored.
            if (command != null && command.CanExecute(null, this))
            {
                command.Execute(null, this);
            }
        }

        /// <summary>
        /// Scans elements with the given tag and returns the text after the first colon of the
        /// first element whose attribute matches any entry of attribs. Returns empty when the
        /// browser or document is missing, the URL is not a ThankYouPage, or nothing matches.
        /// </summary>
        private string GetValue(string tag, string className, string[] attribs)
        {
            string val = string.Empty;
            int end;
            IHTMLElementCollection elColl;

            if (_browser != null)
            {
                var document = _browser.Document as HTMLDocument;

                if (document != null)
                {
                    // Only the thank-you page carries the values, so any other page returns at
                    // once.
                    if (!document.url.Contains("ThankYouPage"))
                    {
                        return string.Empty;
                    }

                    elColl = document.getElementsByTagName(tag);
                    foreach (IHTMLElement el in elColl)
                    {
                        bool found = false;
                        try
                        {
                            object value = el.getAttribute(className, 0);

                            foreach (string attrib in attribs)
                            {
                                try
                                {
                                    if (value != null && attrib == value.ToString())
                                    {
                                        val = el.innerText;

                                        // Example: innerText "Unlock code: ABC-123" gives IndexOf
                                        // 11 and yields "ABC-123". With no colon, IndexOf is -1
                                        // and the whole trimmed text is returned.
                                        end = val.IndexOf(":");
                                        val = val.Substring(end + 1, val.Length - end - 1).Trim();

                                        found = true;
                                        break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception on one attribute or element is logged, and the
                                    // scan moves on to the next.
                                    ApplicationLog.Instance.LogEvent("Activate.Buy.GetValue - " + e.ToString());
                                }
                            }

                            if (found)
                            {
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.Instance.LogEvent("Activate.Buy.GetValue - " + e.ToString());
                        }
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Checks the status of the browser. 
        /// The browser goes to DPLSuppressionPage or DPLReviewPage when 
        /// we are informed that there's an error.
        /// </summary>
        private void GetError()
        {
            if (_gotError)
            {
                return;
            }           

            // Reaching any of these pages counts as an error: GotInfo becomes true and OK then
            // acts as Cancel.
            string[] problemFiles = new string[] {"YourOrderIsBeingProcessedPage", "DPLSuppressionPage", "DPLReviewPage"};

            if (_browser != null)
            {
                var document = _browser.Document as HTMLDocument;

                if (document != null)
                {
                    foreach (string problemFile in problemFiles)
                    {
                        if (document.url.Contains(problemFile))
                        {
                            _gotError = true;
                            return;
                        }
                    }
                }
            }

            return;
        }

        private void GetEmailAdress()
        {
            if (_gotEmail)
            {
                return;
            }

            // An empty result leaves _gotEmail false, so the next content change tries again.
            _emailAddress = GetValue("div", "id", new string[] { "dr_tyMail" });

            if (!String.IsNullOrEmpty(_emailAddress))
            {
                _gotEmail = true;
            }
        }

        private void GetActivationCode()
        {
            if (_gotCode)
            {
                return;
            }

            _activationCode = GetValue("li", "className", new string[] { "dr_UnlockCodeDisplay" });

            if (!String.IsNullOrEmpty(_activationCode))
            {
                _gotCode = true;
            }

        }

        private void ValidateActivationCode()
        {
            try
            {
                // Shows a wait cursor during the blocking service call; finally resets it even
                // when the call throws.
                Cursor = Cursors.Wait;
                WDBackupService.IWDBackupManager2 _manager = (WDBackupService.IWDBackupManager2)new WDBackupService.WDBackupManager();
                // Uses the values that GetEmailAdress and GetActivationCode scraped earlier.
                ResultCode = _manager.ActivateSoftware(_activationCode, _emailAddress);
                if (OnActivationResult != null)
                    OnActivationResult(ResultCode);
            }
            catch (Exception e)
            {
                WDUtilities.WindowHelper.ShowException.Invoke(e);
            }
            finally
            {
                Cursor = null;
            }
        }

        /// <summary>
        /// Gets the document's IMarkupContainer2 through a raw COM QueryInterface and wraps it in a
        /// runtime callable wrapper. Returns null when there is no browser or when any step throws.
        /// </summary>
        private mshtml.IMarkupContainer2 GetMarkupContainer()
        {
            if (_browser == null)
            {
                return null;
            }

            mshtml.IMarkupContainer2 markupContainer = null;

            try
            {
                object document = _browser.Document;

                IntPtr pnUnk = Marshal.GetIUnknownForObject(document);
                IntPtr pnResult = IntPtr.Zero;
                Marshal.QueryInterface(pnUnk, ref IMarkupContainer2GUID, out pnResult);

                object obj = System.Runtime.InteropServices.Marshal.GetUniqueObjectForIUnknown(pnResult);
                // The wrapper holds its own reference, so both raw pointers from
                // GetIUnknownForObject and QueryInterface are released here.
                System.Runtime.InteropServices.Marshal.Release(pnUnk);
                System.Runtime.InteropServices.Marshal.Release(pnResult);

                markupContainer = (mshtml.IMarkupContainer2) obj;
            }
            catch (Exception e)
            {
                // On failure the exception is only written to the console and null is returned, so
                // RegisterForChangeMonitor skips registration.
                Console.WriteLine(e.ToString());
            }

            return markupContainer;
        }

        protected void RegisterForChangeMonitor()
        {
            if (_browser != null)
            {
                _changeMonitor.ContentChanged += new EventHandler(OnContentChanged);
                _docMarkupCtrl = GetMarkupContainer();
                if (_docMarkupCtrl != null)
                {
                    // Registers the sink so that MSHTML calls ChangeMonitor.Notify when the
                    // document changes.
                    _docMarkupCtrl.RegisterForDirtyRange(_changeMonitor, out _cookie);
                }
            }
        }

        protected void UnregisterForChangeMonitor()
        {
            if (_docMarkupCtrl != null)
            {
                _docMarkupCtrl.UnRegisterForDirtyRange(_cookie);
                // Cleared so that a second unload does not unregister the same cookie again.
                _docMarkupCtrl = null;
            }
        }

        #endregion Methods
    }

    /// <summary>
    /// MSHTML calls Notify on a registered change sink, and this class forwards that call as the
    /// plain ContentChanged event.
    /// </summary>
    public class ChangeMonitor : IHTMLChangeSink
    {
        #region Events

        public event EventHandler ContentChanged;

        #endregion Events

        #region Methods

        /// <summary>
        /// It has to be "Notify" to handle the callback call        
        /// </summary>
        public void  Notify()
        {
 	        if (ContentChanged != null)
            {
                // The sender is the monitor and the args are null; OnContentChanged uses neither.
                ContentChanged(this, null);
            }
        }

        #endregion Methods
    }
}
