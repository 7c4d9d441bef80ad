#region using

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LormeVia;
using QuateLix.Controls;
using QuateLix.Utilities;
using WDUtilities;
using WDActivation;

#endregion // using

namespace QuateLix.Activate
{
    /// <summary>
    /// Interaction logic for ManualFreeUpgrade.xaml
    /// </summary>
    public partial class ManualFreeUpgrade : WorkPanel
    {
        public delegate void DelegateSetFocus(TextBox tbx);
        private DelegateSetFocus SetFocus;

        /// <summary>
        /// event that is fired after the activation process is completed
        /// </summary>
        public static event DelegateUpgradeActivationResult OnActivationResult;
        public delegate void DelegateUpgradeActivationResult(int resultCode);

        /// <summary>
        /// constructor
        /// </summary>
        public ManualFreeUpgrade()
        {
            InitializeComponent(); 
            SetFocus += new DelegateSetFocus(OnSetFocus);
            ResultCode = 0; //default to 0
        }

        /// <summary>
        /// After the ui is initialized, set the fock to the key textbox
        /// There is no any direct way to set the focus in the constructor 
        /// because all the inside sub panels have not been fully initialized
        /// We have to use this dispatcher to do so 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Posted at Normal priority so the focus call runs after the current initialization
            // pass returns, once the key box is in a focusable state.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, SetFocus, PART_Key);
        }

        /// <summary>
        /// Focus and select all in the textbox
        /// </summary>
        /// <param name="tbx">the textbox control</param>
        void OnSetFocus(TextBox tbx)
        {
            if (null != tbx)
            {
                tbx.Focus();
                tbx.SelectAll();
            }
        }

        #region Model properties

        /// <summary>
        /// email address
        /// </summary>
        public string Email {get;set;}

        /// <summary>
        /// the activation result
        /// </summary>
        public int ResultCode{get;private set;}
        #endregion // Model properties

        #region Data Error & Validation

        /// <summary>
        /// validate all input field data
        /// the accessor the method itself
        /// </summary>
        /// <param name="columnName">column name</param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Email":
                        // Only "Email" is checked; any other column name returns null, meaning no
                        // error.
                        if (false == StringUtils.IsValidEmailAddress(PART_Email.Text))
                        {
                            return LocaleMgr.Instance.LookupString("ACTIVATION_KEY_INVALIDEMAIL_inf");
                        }
                        break;
                }
                return null;
            }
        }

        #endregion // Data Error & Validation

        #region UI action

        /// <summary>
        /// form state changed
        /// do the validation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnTextChanged(object sender, RoutedEventArgs e)
        {
            // Only dashes and outer spaces are stripped before counting, so "ABCDE-FGHIJ-KLMNO"
            // passes as 15 characters; inner spaces still count. Both null checks guard against
            // TextChanged firing during InitializeComponent, before the later box is created.
            PART_Activate.IsEnabled = (null != PART_Key) && 15 == PART_Key.Text.Trim().Replace("-", string.Empty).Length && null != PART_Email && StringUtils.IsValidEmailAddress(PART_Email.Text);
        }

        /// <summary>
        /// do the activation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnActivate(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "as" cast gives null if the object lacks the second interface, so the next
                // line then throws and lands in the catch below.
                var manager = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;
                // The raw key text is passed as typed, dashes and spaces included; the count check
                // above only decides whether the button is enabled.
                ResultCode = manager.ActivateSoftware(PART_Key.Text, PART_Email.Text);
                // The event is static, so every handler subscribed from any instance receives this
                // result; it is raised before moving on so listeners see the code first.
                if (null != OnActivationResult)
                    OnActivationResult(ResultCode);

                // Next runs only when the command reports it can execute for this panel; otherwise
                // the panel stays put without any message.
                DoCommand(CommandLibrary.Next);
            }
            catch (Exception ex)
            {
                // Any failure, from creating the service object through the Next command, is shown
                // to the user and leaves ResultCode at its last value.
                WindowHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// no activation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnCancel(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.Cancel);
        }

        /// <summary>
        /// execute the command on this panel if it can be executed
        /// </summary>
        /// <param name="command">the command</param>
        private void DoCommand(RoutedCommand command)
        {
            if (null != command && command.CanExecute(null, this))
                command.Execute(null, this);
        }

        #endregion // UI action
    }
}
