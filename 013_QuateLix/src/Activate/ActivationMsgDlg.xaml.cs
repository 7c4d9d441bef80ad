/*
 * Shows a title and message in the Message panel and closes with a true result when that panel
 * routes Next.
 */
namespace QuateLix.Activate
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using WDUtilities;
	using QuateLix.Utilities;
	using LormeVia;
	using QuateLix.Dialogs;

	/// <summary>
	/// Interaction logic for ActivationMsgDlg.xaml
	/// </summary>
	public partial class ActivationMsgDlg : DialogWindow
	{
		public ActivationMsgDlg(string title, string msg, bool isError = false)
			: base()
		{
			InitializeComponent();

			base.CommandBindings.Add(new CommandBinding(
				CommandLibrary.Next,
				OnNext));

			ShowMessage(title, msg, isError);
		}

		private void ShowMessage(string title, string msg, bool isError = false)
		{
			this.PART_Content.ContentTemplate = FindResource("Message") as DataTemplate;

			// LoadContent makes a fresh panel, but because ActivationMessage keeps its values in
			// static fields, the panel actually shown picks them up too.
			ActivationMessage pc = this.PART_Content.ContentTemplate.LoadContent() as ActivationMessage;

			pc.SetInfo(title, msg, isError);
		}

		private void OnNext(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
