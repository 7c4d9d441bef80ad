/*
 * Modal dialog whose OK handler sets DialogResult to true, which closes it and makes ShowDialog
 * return true.
 */
using System.Windows;
namespace QuateLix.Extensions
{
	/// <summary>
	/// Interaction logic for NASAuthorizationDlg.xaml
	/// </summary>
	public partial class NASAuthorizationDlg : QuateLix.Dialogs.DialogWindow
	{
		public NASAuthorizationDlg()
		{
			InitializeComponent();
		}

		private void OnOK(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
