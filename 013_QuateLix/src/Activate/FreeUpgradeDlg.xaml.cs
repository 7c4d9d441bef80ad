/*
 * A dialog whose constructor fills its content control with the "Upgrade" data template resource.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using QuateLix.Utilities;
using LormeVia;
using QuateLix.Dialogs;

namespace QuateLix.Activate
{
    /// <summary>
    /// Interaction logic for FreeUpgradeDlg.xaml
    /// </summary>
    public partial class FreeUpgradeDlg
    {
        public FreeUpgradeDlg()
        {
            InitializeComponent();
            // Initial Content Template
            PART_Content.ContentTemplate = FindResource("Upgrade") as DataTemplate;
            // LoadContent builds the template's element tree; the returned element is not kept.
            PART_Content.ContentTemplate.LoadContent();
        }
    }
}
