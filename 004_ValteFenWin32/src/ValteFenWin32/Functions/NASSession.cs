using System;
using System.Configuration;
using System.Security;
using ValteFen;
using ValteFen.Factories;
using ValteFen.Helpers;
using WDNet;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A share of a NAS, reached as a local session on its UNC path. The user interface names a
    /// share "&lt;device&gt;\&lt;share&gt;\", and a NAS device's unique id is its host, so BasePath is
    /// "\\&lt;host&gt;\&lt;share&gt;\". The account the share is opened with is kept by 014 under the
    /// share's name (NetworkUtilities.NetUseSave, read back and connected by NetUseAdd).
    /// </summary>
    public class NASSession : Win32Session, ISessionAuthentication
    {
        private readonly string _share;
        private readonly LocaleLookupDelegate _localeLookup;

        public NASSession(string path, string configPath, LocaleLookupDelegate localeLookup)
            : base(@"\\" + path)
        {
            _share = path;
            _localeLookup = localeLookup;
            if (!string.IsNullOrEmpty(configPath))
            {
                SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, this);
            }
        }

        public Configuration SessionConfiguration { get; private set; }

        /// <summary>
        /// True when the share can be reached now.
        /// </summary>
        public bool HasValidCredentials
        {
            get { return Exists(BasePath); }
        }

        /// <summary>
        /// Connects the machine to the share with the kept account unless the share is reached
        /// already (netapi32: Windows only); throws when the share is still not reached.
        /// </summary>
        public void Login()
        {
            if (!HasValidCredentials)
            {
                NetworkUtilities.NetUseAdd(_share, Tokenize(BasePath)[0]);
            }
            if (!HasValidCredentials)
            {
                throw new UnauthorizedAccessException(BasePath);
            }
        }

        /// <summary>
        /// Puts a user name and password form into content (a ContentControl of the owner, a
        /// dialog with OK and Cancel) and shows the owner; OK keeps the account and signs in.
        /// WPF's types stay inside this body, so the plug-in loads where there is no WPF.
        /// </summary>
        public void Authorize(object owner, object content)
        {
            var user = new System.Windows.Controls.TextBox();
            var password = new System.Windows.Controls.PasswordBox();
            var form = new System.Windows.Controls.StackPanel();
            form.Children.Add(new System.Windows.Controls.TextBlock { Text = Lookup("GENERIC_LABEL_USERNAME", "User name") });
            form.Children.Add(user);
            form.Children.Add(new System.Windows.Controls.TextBlock { Text = Lookup("GENERIC_LABEL_PASSWORD", "Password") });
            form.Children.Add(password);
            ((System.Windows.Controls.ContentControl)content).Content = form;
            if (((System.Windows.Window)owner).ShowDialog() == true)
            {
                Keep(user.Text, password.SecurePassword);
                Login();
            }
        }

        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            string user = null;
            SecureString password = null;
            if (requestCredentials(this, value => user = value, value => password = value))
            {
                Keep(user, password);
                Login();
            }
        }

        /// <summary>
        /// Keeps "domain\user" (or "user") and the password for the share.
        /// </summary>
        private void Keep(string domainUser, SecureString password)
        {
            domainUser = domainUser ?? string.Empty;
            var separator = domainUser.IndexOf('\\');
            NetworkUtilities.NetUseSave(_share, separator < 0 ? string.Empty : domainUser.Substring(0, separator), domainUser.Substring(separator + 1), password == null ? string.Empty : password.ConvertToUnsecureString());
        }

        /// <summary>
        /// The localised text of key, or text where no table has it.
        /// </summary>
        private string Lookup(string key, string text)
        {
            var value = _localeLookup == null ? null : _localeLookup(key);
            return string.IsNullOrEmpty(value) || value == key ? text : value;
        }
    }
}
