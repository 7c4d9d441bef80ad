/*
 * CredentialsFailedDlg only loads its markup. UserCredentials clears the typed name and the static
 * User when it opens, and on OK copies the name into User and sets a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Security;

using QuateLix.Extensions;
using LormeVia;
namespace QuateLix.Dialogs
{
    public partial class CredentialsFailedDlg : DialogWindow
    {
        public CredentialsFailedDlg()
        {
            InitializeComponent();
        }
    }    

    public partial class UserCredentials : DialogWindow
    {
        /// <summary>
        /// Static, so one value is shared by every instance and outlives the dialog; each new
        /// dialog resets it to empty.
        /// </summary>
        public static string User = "";

        public UserCredentials()
        {
            InitializeComponent();
            PART_UserName.Text = "";
            User = "";
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            User = this.PART_UserName.Text;
            DialogResult = true;
        }
    }
}
