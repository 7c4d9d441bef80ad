/*
 * Code-behind for the modal troubleshooting dialog that SelectDevice opens with the main window as
 * its owner; all it does is load its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using QuateLix.Dialogs;

namespace QuateLix.OnBoarding
{
    /// <summary>
    /// Interaction logic for TroubleshootingTips.xaml
    /// </summary>
    public partial class TroubleshootingTips : DialogWindow
    {
        #region Construction

        public TroubleshootingTips()
        {
            InitializeComponent();
        }

        #endregion
    }
}
