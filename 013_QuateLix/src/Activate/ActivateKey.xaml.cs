/*
 * Collects a product key and an email address, enables OK only when both look valid, and on OK
 * asks the backup service to activate the software. The service's result code is kept in
 * ResultCode and raised through the static OnActivationResult event. The panel then routes the
 * Next command to whatever dialog hosts it, and Cancel routes the Cancel command the same way.
 * Focus goes to the key box once initialization finishes.
 */
namespace QuateLix.Activate
{
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Controls.Primitives;
   using System.Windows.Input;
   using System.Windows.Navigation;
   using System.Windows.Threading;
   using WDUtilities;
   using QuateLix.Utilities;
   using LormeVia;
   using QuateLix.Controls;

   /// <summary>
   /// Interaction logic for ActivateKey.xaml
   /// </summary>
   public partial class ActivateKey : WorkPanel
   {
		public delegate void DelegateActivateKeyActivationResult(int resultCode);
		/// <summary>
		/// Static, so every subscriber hears the results of every instance, and hosts must detach
		/// their handlers themselves.
		/// </summary>
		public static event DelegateActivateKeyActivationResult OnActivationResult = null;

      public delegate void DelegateSetFocus(TextBox tbx);
      private DelegateSetFocus SetFocus = null;

      public int ResultCode
      {
         get;
         private set;
      }

      public ActivateKey()
      {
         InitializeComponent();
         SetFocus += OnSetFocus;

         this.ResultCode = 0;
      }

      protected override void OnInitialized(EventArgs e)
      {
         base.OnInitialized(e);
         // Queued on the dispatcher instead of called here, so focusing the key box and selecting
         // its text run after the current initialization work.
         this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, SetFocus, this.PART_Key);
      }

      private void OnSetFocus(TextBox tbx)
      {
         if (null == tbx)
         {
            return;
         }

         tbx.Focus();
         tbx.SelectAll();
      }

		private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			RoutedCommand command = CommandLibrary.Buy;
			if ((null != command) && (command.CanExecute(null, this)))
			{
				command.Execute(null, this);
			}
		}

		public string Email { get; set; }

		/// <summary>
		/// Returns a localized error for "Email" when the text in the email box, not the Email
		/// property, is not a valid address; null means no error.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				if (columnName == "Email")
				{
					if (!StringUtils.IsValidEmailAddress(this.PART_Email.Text))
					{
						return LocaleMgr.Instance.LookupString("ACTIVATION_KEY_INVALIDEMAIL_inf");
					}
				}
				return null;
			}
		}

      private void OnTextChanged(object sender, RoutedEventArgs e)
      {
         // Dashes and outer whitespace are ignored: "ABCDE-FGHIJ-KLMNO" is 17 characters, 15 once
         // the two dashes are removed, so it passes; inner spaces still count.
         this.PART_OK.IsEnabled = (null != this.PART_Key)
            && (15 == this.PART_Key.Text.Trim().Replace("-", String.Empty).Length)
				&& (null != this.PART_Email)
				&& (StringUtils.IsValidEmailAddress(this.PART_Email.Text));
      }

      private void OnOK(object sender, RoutedEventArgs e)
      {
         try
         {
            // Creates the backup service's manager. If creation or the call throws, the catch below reports it and Next is never run.
            WDBackupService.IWDBackupManager2 ibackupmgr = new WDBackupService.WDBackupManager();
            this.ResultCode = ibackupmgr.ActivateSoftware(this.PART_Key.Text, this.PART_Email.Text);

				// Listeners are told the result code before Next is routed to the host.
				if (null != OnActivationResult)
				{
					OnActivationResult(this.ResultCode);
				}

            DoCommand(CommandLibrary.Next);
         }
         catch (Exception ex)
         {
            WindowHelper.ShowException(ex);
         }
      }

      private void OnCancel(object sender, RoutedEventArgs e)
      {
         DoCommand(CommandLibrary.Cancel);
      }

      private void DoCommand(RoutedCommand command)
      {
         if ((null != command) && (command.CanExecute(null, this)))
         {
            command.Execute(null, this);
         }
      }
   }
}
