/*
 * Chooses which trial or activation message this panel shows, based on the app's activation state,
 * the trial days left and two saved don't-show settings. Shown is set only when a message is
 * chosen. Setup runs from the constructor and also copies the settings, inverted, into the backup
 * manager. Every button goes through DoCommand, which first stores the don't-show checkbox for the
 * message that applies and then runs the matching routed command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuateLix.Controls;
using System.Windows.Interop;
using WDUtilities;
using QuateLix.Utilities;
using LormeVia;

namespace QuateLix.Activate
{
    /// <summary>
    /// WHS Enable PRO dialog
    /// </summary>
    public partial class EnablePro : WorkPanel
    {
        /// <summary>
        /// True only when Setup picked a message; the early returns leave it false.
        /// </summary>
        public Boolean Shown;
        /// <summary>
        /// Created during field initialization, ahead of the constructor body, so Setup can use it.
        /// </summary>
        protected WDBackupService.IWDBackupManager2  _manager = (WDBackupService.IWDBackupManager2)new WDBackupService.WDBackupManager();

        //Dialog starts up setting default (hide or show) based on first run
        public bool _dontShowTrialExpired = Properties.Settings.Default.DontShowFreeTrialExpired;
        public bool _dontShowTrialCountdown = Properties.Settings.Default.DontShowFreeTrialCountdown;

        public EnablePro()
        {
            InitializeComponent();
            Setup();
        }

        protected void Setup()
        {
            try
            {
                _manager.ShowFreeTrialExpired = !_dontShowTrialExpired;
                _manager.ShowFreeTrialCountdown = !_dontShowTrialCountdown;

                // We show this dialog as long as the product is not activated or its not the time
                // for cancellation
                PART_Desc.Text = SmartWareLocaleMgr.Instance.LookupString("ACTIVATION_ENABLE_PRO_DESC");

                App app = Application.Current as App;
                // An activated product, or a saved choice to hide the expiry message, returns
                // before the title changes. This also suppresses the countdown and first-run
                // messages.
                if (app.IsActivated || _dontShowTrialExpired)
                {
                    return;
                }
                // Expired
                if (app.FreeTrialDaysLeft == 0)
                {
                    PART_Title.Text = LocaleMgr.Instance.LookupString("ACTIVATION_TRIAL_ENDED_TITLE", null);
                    PART_Desc.Text = SmartWareLocaleMgr.Instance.LookupString("ACTIVATION_TRIAL_ENDED_DESC");
                    PART_Try.Visibility = Visibility.Collapsed;                    
                    Shown = true;
                }
                else
                {
                    //Display message about trial countdown or trial option
                    if (app.FreeTrialDaysLeft <= 5 || 25 == app.FreeTrialDaysLeft)
                    {
                        if (_dontShowTrialCountdown)
                        {
                            return;
                        }

                        PART_Title.Text = String.Format(LocaleMgr.Instance.LookupString("ACTIVATION_TRIAL_COUNTDOWN_TITLE", null), app.FreeTrialDaysLeft);
                        PART_Desc.Text = String.Format(LocaleMgr.Instance.LookupString("ACTIVATION_TRIAL_COUNTDOWN_DESC", null), app.FreeTrialDaysLeft);
                        // Try is hidden in both the expiry and countdown cases; only the first-run
                        // case keeps it.
                        PART_Try.Visibility = Visibility.Collapsed;
                        Shown = true;
                    }
                    else if (!app.FreeTrialStarted)
                    {
                        //Not activated but first ever run after install Hide checbox 
                        PART_DontShow.Visibility = Visibility.Collapsed;
                        Shown = true;
                    }
                }
            }
            catch (Exception e)
            {
                WDUtilities.WindowHelper.ShowException.Invoke(e);
            }
        }
        #region Event Handlers
        private void DoCommand(RoutedCommand command)
        {
            SetDontShow();
            
            if (command != null && command.CanExecute(null, this))
            {
                command.Execute(null, this);
            }
        }

        private void OnTryForFree(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.TryForFree);
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.Buy);
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.Activate);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            DoCommand(CommandLibrary.Cancel);
        }

        private void SetDontShow()
        {
            //Based on which dialog was shown and state of dont show checkbox when user clicks any
            //button we save off user choice to use to decide whether or not to show go async
            App app = Application.Current as App;
            // Mirrors Setup's day checks: 0 stores the expiry choice and up to 5 stores the
            // countdown choice. Any other count, including 25, changes neither setting.
            if (app.FreeTrialDaysLeft == 0)
            {
                // A null IsChecked counts as unchecked.
                _dontShowTrialExpired = PART_DontShow.IsChecked.HasValue ? PART_DontShow.IsChecked.Value : false;
                Properties.Settings.Default.DontShowFreeTrialExpired = _dontShowTrialExpired;                
                // The manager receives the inverse, so it holds show flags while the settings hold
                // don't-show flags.
                _manager.ShowFreeTrialExpired = !_dontShowTrialExpired;
            }
            else if (app.FreeTrialDaysLeft <= 5)
            {
                _dontShowTrialCountdown = PART_DontShow.IsChecked.HasValue ? PART_DontShow.IsChecked.Value : false;                
                Properties.Settings.Default.DontShowFreeTrialCountdown = _dontShowTrialCountdown;
                _manager.ShowFreeTrialCountdown = !_dontShowTrialCountdown;
            }
        }
        #endregion
    }
}
