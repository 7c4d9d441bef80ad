/*
 * Confirmation dialog showing a given name; OK closes it with a true DialogResult. The name is set
 * before InitializeComponent so the markup sees it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

using LormeVia;
using QuateLix.Controls;

namespace QuateLix.Home
{
    public partial class ShutDownDlg : QuateLix.Dialogs.DialogWindow
    {
        public ShutDownDlg(string name)
        {
            Description = name;
            
            InitializeComponent();
        }

        public string Description { get; private set; }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
