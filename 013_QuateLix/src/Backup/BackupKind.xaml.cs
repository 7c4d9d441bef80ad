/*
 * Code-behind for a user control that only loads its XAML markup in the constructor and holds no
 * state of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuateLix.Backup
{
	/// <summary>
	/// Interaction logic for BackupKind.xaml
	/// </summary>
    public partial class BackupKind : UserControl
	{
		public BackupKind()
		{
			this.InitializeComponent();
        }

        private void OnScheduledChecked(object sender, RoutedEventArgs e)
        {
        }
    }
}
