/*
 * Shows a title, a message and an error flag, raising PropertyChanged as each one is set, and
 * routes the Next command when OK is pressed.
 */
namespace QuateLix.Activate
{
	using System;
	using System.ComponentModel;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using QuateLix.Controls;
	using WDUtilities;
	using LormeVia;
	using QuateLix.Utilities;

	/// <summary>
	/// Interaction logic for ActivationMessage.xaml
	/// </summary>
	public partial class ActivationMessage : WorkPanel, INotifyPropertyChanged
	{
		/// <summary>
		/// Static, so every instance reads the same values: text set on one instance, even one
		/// loaded from a template, is what any other displays.
		/// </summary>
		private static string _title = String.Empty;
		private static string _message = String.Empty;
		private static bool _isError = false;

		public event PropertyChangedEventHandler PropertyChanged = null;
		protected void OnPropertyChanged(string name)
		{
			if (null != PropertyChanged)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		public string Title
		{
			get
			{
				return _title;
			}

			set
			{
				_title = value;
				OnPropertyChanged("Title");
			}
		}

		public string Message
		{
			get
			{
				return _message;
			}

			set
			{
				_message = value;
				OnPropertyChanged("Message");
			}
		}

		public bool IsError
		{
			get
			{
				return _isError;
			}

			set
			{
				_isError = value;
				OnPropertyChanged("IsError");
			}
		}

		/// <summary>
		/// Sets the three values in order, raising one change notification per property.
		/// </summary>
		public void SetInfo(string title, string msg, bool isError = false)
		{
			Title = title;
			Message = msg;
			IsError = isError;
		}

		public ActivationMessage()
		{
			InitializeComponent();
		}

		private void OnOK(object sender, RoutedEventArgs e)
		{
			RoutedCommand command = CommandLibrary.Next;
			if ((null != command) && (command.CanExecute(null, this)))
			{
				command.Execute(null, this);
			}
		}
	}
}
