/*
 * Runs the activation flow in one dialog, swapping the template of PART_Content for each step. The
 * constructor binds the activate, buy, try, upgrade, next and cancel commands, settles the
 * starting option and lets PerformAction execute the matching command. That command's handler
 * records the selected option, shows its panel and hooks App.DoActivationResult to that panel's
 * static result event. Next closes the dialog with a true result once the application reports
 * activation, or for a trial, and closing detaches the handlers again.
 */
namespace QuateLix.Activate
{
	using System;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using WDUtilities;
	using QuateLix.Utilities;
	using LormeVia;
	using QuateLix.Dialogs;

	/// <summary>
	/// Interaction logic for ActivationDlg.xaml
	/// </summary>
	public partial class ActivationDlg : DialogWindow
	{
		protected ActivationOption _startingOption;
		protected ActivationOption _selectedOption;

		public ActivationDlg(ActivationOption option)
			: base()
		{
			InitializeComponent();

         // In the designer the constructor stops here, so no commands are bound and no starting
         // step is run.
         if (DesignerProperties.GetIsInDesignMode(this))
         {
            return;
         }

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Activate,
				OnActivate));

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Buy,
				OnBuy));

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.TryForFree,
				OnTryForFree));

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Upgrade,
				OnUpgrade));

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Next,
				OnNext));

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Cancel,
				OnCancel));

			_startingOption = option;

			// A Try start loads an EnablePro from its template and falls back to Activate when
			// that panel's Shown is false.
			if (ActivationOption.Try == _startingOption)
			{
            this.PART_Content.ContentTemplate = FindResource("EnablePro") as DataTemplate;
            EnablePro pc = this.PART_Content.ContentTemplate.LoadContent() as EnablePro;

            if (!pc.Shown)
            {
               _startingOption = ActivationOption.Activate;
            }
			}

			// Runs only after all the bindings above exist, since DoCommand executes a command
			// only when it can execute.
			PerformAction();
		}

		protected void PerformAction()
		{
			switch (_startingOption)
			{
				case ActivationOption.Try:
					DoCommand(CommandLibrary.TryForFree);
					break;

				case ActivationOption.Buy:
					DoCommand(CommandLibrary.Buy);
					break;

				case ActivationOption.Activate:
					DoCommand(CommandLibrary.Activate);
					break;

				case ActivationOption.Upgrade:
				case ActivationOption.LicenseFreeUpgrade:
					DoCommand(CommandLibrary.Upgrade);
					break;

				case ActivationOption.All:
				// An unset option, the enum's zero value, is handled like All.
				case 0:
					// The overview that offers try, buy and activate.
					this.PART_Content.ContentTemplate = FindResource("EnablePro") as DataTemplate;
					break;
			}
		}

		private void DoCommand(RoutedCommand command)
		{
			if ((null != command) && (command.CanExecute(null, this)))
			{
				command.Execute(null, this);
			}
		}

		private void OnTryForFree(object sender, RoutedEventArgs e)
		{
			_selectedOption = ActivationOption.Try;
			WDBackupService.IWDBackupManager2 mgr = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;
			mgr.StartFreeTrial();

			// The service logs a refused trial instead of failing the call, so the licence state is
			// read again: only a running trial counts as success.
			App app = Application.Current as App;
			app.IsSetUp = false;
			App.GetActivationInfo();
			// If either check fails, the method ends here without Next, so the dialog stays open;
			// for example, a started trial with 0 days left counts as a failure.
			if (!app.FreeTrialStarted || 0 >= app.FreeTrialDaysLeft)
			{
				App.UpgradeResult = ActivationResult.Fail;
				return;
			}

			App.UpgradeResult = ActivationResult.Success;
			App.ShowActivationMessage(LocaleMgr.Instance.LookupString("ACTIVATION_FREE_TRIAL_BEGINS_TITLE"),
									  SmartWareLocaleMgr.Instance.LookupString("ACTIVATION_FREE_TRIAL_BEGINS_DESC"));
			DoCommand(CommandLibrary.Next);
		}

		private void OnActivate(object sender, RoutedEventArgs e)
		{
			_selectedOption = ActivationOption.Activate;
			this.PART_Content.ContentTemplate = FindResource("ActivateKey") as DataTemplate;
			// Detaching first keeps App.DoActivationResult attached just once when Activate is
			// executed repeatedly.
			ActivateKey.OnActivationResult -= App.DoActivationResult;
			ActivateKey.OnActivationResult += App.DoActivationResult;
		}

		private void OnBuy(object sender, RoutedEventArgs e)
		{
			_selectedOption = ActivationOption.Buy;
			this.PART_Content.ContentTemplate = FindResource("Buy") as DataTemplate;
			// Once however often Buy is chosen; removed again in OnClosing.
			Buy.OnActivationResult -= App.DoActivationResult;
			Buy.OnActivationResult += App.DoActivationResult;
		}

		private void OnUpgrade(object sender, RoutedEventArgs e)
		{
			// The Upgrade and LicenseFreeUpgrade starting options both arrive here and are
			// recorded as Upgrade.
			_selectedOption = ActivationOption.Upgrade;
			this.PART_Content.ContentTemplate = FindResource("Upgrade") as DataTemplate;
			AutoFreeUpgrade.OnActivationResult -= App.DoActivationResult;
			AutoFreeUpgrade.OnActivationResult += App.DoActivationResult;
		}

		private void OnNext(object sender, RoutedEventArgs e)
		{
			App app = (Application.Current as App);

			if (app.IsActivated)
			{
            DialogResult = true;

            // A Buy panel loaded from the Buy template is asked to close its browser.
            if (ActivationOption.Buy == _selectedOption)
            {
               Buy pc = this.PART_Content.ContentTemplate.LoadContent() as Buy;
               pc.CloseBrowser();
            }
			}
			else
			{
				// Without activation only a trial closes the dialog; the other steps stay on
				// screen.
				if (ActivationOption.Try == _selectedOption)
				{
					DialogResult = true;
				}
			}
		}

		private void OnCancel(object sender, RoutedEventArgs e)
		{
			// The cancel result is stored before the window is asked to close.
			App.UpgradeResult = ActivationResult.Cancel;
			DoCommand(ApplicationCommands.Close);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);

			// The events are static, so handlers left attached would keep receiving results after
			// this dialog is gone.
			ActivateKey.OnActivationResult -= App.DoActivationResult;
			Buy.OnActivationResult -= App.DoActivationResult;
			AutoFreeUpgrade.OnActivationResult -= App.DoActivationResult;
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Pulls the window back inside the screen after a resize: with Top 600, height 400 and
			// a work area 900 high, 1000 exceeds 900 and Top becomes 500.
			if (this.Top + this.ActualHeight > SystemParameters.WorkArea.Height)
			{
				this.Top = SystemParameters.WorkArea.Height - this.ActualHeight;
			}

			if (this.Left + this.ActualWidth > SystemParameters.VirtualScreenWidth)
			{
				this.Left = SystemParameters.VirtualScreenWidth - this.ActualWidth;
			}

			this.MaxHeight = Double.PositiveInfinity;
		}
	}
}
