/*
 * Runs the activation flow in one dialog. The constructor binds the Activate, Buy, TryForFree,
 * Upgrade, Next and Cancel commands, picks a starting option and runs the matching command. The
 * Activate, Buy and Upgrade handlers swap the template in PART_Content and hook that page's static
 * result event to App.DoActivationResult; the trial handler starts the trial at once. Pages route
 * Next or Cancel back to this window. Next closes the dialog with a true result once the app is
 * activated or a trial was chosen, and closing unhooks all three events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LormeVia;
using QuateLix.Dialogs;
using QuateLix.Utilities;
using WDUtilities;

namespace QuateLix.Activate
{
    public partial class ActivationDlg : DialogWindow
    {
        /// <summary>
        /// _startingOption drives PerformAction. _selectedOption records the page that was actually
        /// chosen and decides what OnNext does.
        /// </summary>
        protected ActivationOption _startingOption, _selectedOption;

        public ActivationDlg(ActivationOption option)
        {
            InitializeComponent();
            // In the designer no bindings are added and no command runs.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            #region Initialize Command Bindings

            CommandBindings.Add(new CommandBinding(CommandLibrary.Activate, OnActivate));
            CommandBindings.Add(new CommandBinding(CommandLibrary.Buy, OnBuy));
            CommandBindings.Add(new CommandBinding(CommandLibrary.TryForFree, OnTryForFree));
            CommandBindings.Add(new CommandBinding(CommandLibrary.Upgrade, OnUpgrade));
            CommandBindings.Add(new CommandBinding(CommandLibrary.Next, OnNext));
            CommandBindings.Add(new CommandBinding(CommandLibrary.Cancel, OnCancel));

            #endregion

            _startingOption = option;
            if (ActivationOption.Try == _startingOption)
            {
                PART_Content.ContentTemplate = FindResource("EnablePro") as DataTemplate;
                // LoadContent builds a separate EnablePro from the template only to read Shown.
                // When Shown is false, the dialog starts at key entry instead of the trial.
                var enablePro = PART_Content.ContentTemplate.LoadContent() as EnablePro;
                if (!enablePro.Shown)
                    _startingOption = ActivationOption.Activate;
            }
            PerformAction();
        }

        protected void PerformAction()
        {
            // An option with no case here runs no command.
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
                    DoCommand(CommandLibrary.Upgrade);
                    break;
            }
        }

        private void DoCommand(RoutedCommand command)
        {
            if ((null != command) && command.CanExecute(null, this))
                command.Execute(null, this);
        }

        private void OnTryForFree(object sender, RoutedEventArgs e)
        {
            _selectedOption = ActivationOption.Try;
            var mgr = new WDBackupService.WDBackupManager() as WDBackupService.IWDBackupManager2;
            mgr.StartFreeTrial();

            // The trial is reported as a success and announced in its own message before Next is
            // routed. OnNext then accepts because _selectedOption is Try, even when the app is not
            // activated.
            App.UpgradeResult = ActivationResult.Success;
            App.ShowActivationMessage(LocaleMgr.Instance.LookupString("ACTIVATION_FREE_TRIAL_BEGINS_TITLE"),
                                          SmartWareLocaleMgr.Instance.LookupString("ACTIVATION_FREE_TRIAL_BEGINS_DESC"));
            DoCommand(CommandLibrary.Next);
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            _selectedOption = ActivationOption.Activate;
            PART_Content.ContentTemplate = FindResource("ActivateKey") as DataTemplate;
            // The handler is attached each time this page is chosen and detached in OnClosing.
            ActivateKey.OnActivationResult += App.DoActivationResult;
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            _selectedOption = ActivationOption.Buy;
            PART_Content.ContentTemplate = FindResource("Buy") as DataTemplate;
            Buy.OnActivationResult += App.DoActivationResult;
        }

        private void OnUpgrade(object sender, RoutedEventArgs e)
        {
            _selectedOption = ActivationOption.Upgrade;
            PART_Content.ContentTemplate = FindResource("Upgrade") as DataTemplate;
            AutoFreeUpgrade.OnActivationResult += App.DoActivationResult;
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            var app = Application.Current as App;
            // If the app is not activated and the trial was not chosen, Next leaves DialogResult
            // unset and the dialog stays open.
            if (app.IsActivated)
            {
                DialogResult = true;
                if (ActivationOption.Buy == _selectedOption)
                {
                    // CloseBrowser is called on a Buy built from the template.
                    var buy = PART_Content.ContentTemplate.LoadContent() as Buy;
                    buy.CloseBrowser();
                }
            }
            else if (ActivationOption.Try == _selectedOption)
                DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            App.UpgradeResult = ActivationResult.Cancel;
            // UpgradeResult is set to Cancel before Close is routed, so it is recorded even if
            // nothing can execute Close.
            DoCommand(ApplicationCommands.Close);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            ActivateKey.OnActivationResult -= App.DoActivationResult;
            Buy.OnActivationResult -= App.DoActivationResult;
            AutoFreeUpgrade.OnActivationResult -= App.DoActivationResult;
        }
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Pulls the window back on screen after a resize. For example, with Top 500, height
            // 400 and a work area 800 high, Top becomes 400. Width is checked against the virtual
            // screen width, not the work area.
            if (Top + ActualHeight > SystemParameters.WorkArea.Height)
                Top = SystemParameters.WorkArea.Height - ActualHeight;
            if (Left + ActualWidth > SystemParameters.VirtualScreenWidth)
                Left = SystemParameters.VirtualScreenWidth - ActualWidth;

            MaxHeight = double.PositiveInfinity;
        }
    }
}
