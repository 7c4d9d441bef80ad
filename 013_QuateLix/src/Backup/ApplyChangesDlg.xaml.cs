/*
 * Modal confirmation dialog whose apply handler sets DialogResult to true, which closes the window
 * and makes ShowDialog return true.
 */
using System.Windows;
using System.Windows.Controls;
using QuateLix.Dialogs;

namespace QuateLix.Backup
{
  /// <summary>
  /// Interaction logic for ApplyChangesDlg.xaml
  /// </summary>
  public partial class ApplyChangesDlg : DialogWindow
  {
    public ApplyChangesDlg()
    {
      InitializeComponent();

    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }
  }
}
