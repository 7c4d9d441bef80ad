namespace QuateLix.Dialogs
{
	using System;
	using QuateLix.Controls;
	using LormeVia;
	using System.Windows;
	using System.Windows.Input;


	public class DialogWindow : BorderlessWindow
	{
		public DialogWindow() : base() { }

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			base.Style = (this.FindResource("Dialog") as Style);

			// A dialog with no owner takes its font and data context from the locale manager. An
			// owned dialog copies them from its owner so the two match. A dialog that sets its own
			// data context (PropertiesNAS and AlertsDlg bind to themselves) keeps it.
			bool ownDataContext = ReadLocalValue(DataContextProperty) != DependencyProperty.UnsetValue;
			if (null == this.Owner)
			{
				base.FontFamily = LocaleMgr.Instance.Font;
				if (!ownDataContext)
				{
					base.DataContext = LocaleMgr.Instance.Providers;
				}
			}
			else
			{
				base.FontWeight = this.Owner.FontWeight;
				base.FontSize = this.Owner.FontSize;
				base.FontFamily = this.Owner.FontFamily;
				if (!ownDataContext)
				{
					base.DataContext = this.Owner.DataContext;
				}
			}

			// Every dialog binds Help to the application-wide handlers.
			base.CommandBindings.Add(new CommandBinding(
				ApplicationCommands.Help,
				new ExecutedRoutedEventHandler(App.HelpExecuted),
				new CanExecuteRoutedEventHandler(App.HelpCanExecute)));
		} 
	}
}
