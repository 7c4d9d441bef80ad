/*
 * Applies the shared dialog look once the window handle exists. It sets the Dialog style, copies
 * fonts and DataContext from the owner or, without an owner, takes them from LocaleMgr, and adds a
 * Help binding handled by App.
 */
using System;
using System.Windows;
using System.Windows.Input;
using LormeVia;
using QuateLix.Controls;

namespace QuateLix.Dialogs
{
    public class DialogWindow : BorderlessWindow
    {
        public DialogWindow()
        {
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Style = (Style)FindResource("Dialog");
            // Owner must be set before the window is shown for its font size, weight and
            // DataContext to be copied. Unowned dialogs keep their default size and weight.
            if (null == Owner)
            {
                FontFamily = LocaleMgr.Instance.Font;
                DataContext = LocaleMgr.Instance.Providers;
            }
            else
            {
                FontWeight = Owner.FontWeight;
                FontSize = Owner.FontSize;
                FontFamily = Owner.FontFamily;
                DataContext = Owner.DataContext;
            }
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, App.HelpExecuted, App.HelpCanExecute));
        }
    }
}
