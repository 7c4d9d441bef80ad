using System;
using System.Configuration;
using System.Security;
using System.Text.RegularExpressions;
using ValteFen.Factories;
using ValteFen.Functions;
using ValteFen.Helpers;

namespace ValteFenDropbox.Functions
{
    /// <summary>
    /// A Dropbox account as a session. BasePath is the transport's form ("dropbox:{id}\dropbox\"),
    /// items' FullNames the account's form ("\dropbox\a\b.txt"). Identifier ("dropbox:{id}") names
    /// the session configuration file in configPath, where signing in keeps the DisplayName.
    /// </summary>
    public class DropboxSession : ISessionAuthentication
    {
        private static readonly Regex RootExpression = new Regex(@"^(?i:dropbox:[^\\/]*)?[\\/]", RegexOptions.Compiled);
        private static readonly Regex IdentifierExpression = new Regex(@"^[^\\/]*", RegexOptions.Compiled);

        private DropboxFolder _folder;

        public DropboxSession(string path, string configPath)
        {
            // The rules name a root with the system's separator, so on Linux the engine finds the
            // rules of "dropbox:{id}\dropbox\" under "dropbox:{id}\dropbox/".
            BasePath = path.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            Identifier = IdentifierExpression.Match(BasePath).Value;
            Blacklist = BlacklistFactory.GetBlacklist(BasePath);
            // The engine opens sessions without a configuration path; its sessions then take the
            // account from the program's settings.
            if (!string.IsNullOrEmpty(configPath))
            {
                SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, this);
            }
        }

        public string Identifier { get; private set; }

        public string BasePath { get; private set; }

        public string FriendlyName
        {
            get
            {
                var setting = SessionConfiguration == null ? null : SessionConfiguration.AppSettings.Settings["DisplayName"];
                return setting == null ? "Dropbox" : setting.Value;
            }
        }

        public IFolder Folder
        {
            // The folder ends its name with a backslash, whatever the root's separator.
            get { return _folder ?? (_folder = new DropboxFolder(BasePath.TrimEnd('\\', '/'), this)); }
        }

        public IBlacklist Blacklist { get; private set; }

        /// <summary>
        /// Null until the session reaches an account.
        /// </summary>
        public IStorageInfo StorageInfo
        {
            get
            {
                if (!HasValidCredentials)
                {
                    return null;
                }
                var account = DropboxAPI.AccountInfo(this);
                return new DropboxStorageInfo { TotalCapacity = account.Quota, FreeCapacity = account.Free, FolderName = BasePath };
            }
        }

        public object Tag { get; set; }

        public Configuration SessionConfiguration { get; private set; }

        public bool HasValidCredentials
        {
            get
            {
                try
                {
                    return DropboxAPI.AccountInfo(this) != null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public string CombinePath(string path1, string path2)
        {
            if (IsPathRooted(path2) || string.IsNullOrEmpty(path1)) return path2;
            if (path1.EndsWith("\\") || path1.EndsWith("/")) return path1 + path2;
            return path1 + "\\" + path2;
        }

        public bool IsPathRooted(string path)
        {
            return RootExpression.IsMatch(path);
        }

        /// <summary>
        /// The account's root comes first, as the rules key it: "dropbox:{id}\dropbox\a\b.txt" and
        /// "\dropbox\a\b.txt" both give {"dropbox:{id}\dropbox", "a", "b.txt"}.
        /// </summary>
        public string[] Tokenize(string path)
        {
            var tokens = DropboxAPI.ConvertPath(BasePath, path).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 0) tokens[0] = Identifier + "\\" + tokens[0];
            return tokens;
        }

        public bool Exists(string path)
        {
            return DropboxAPI.Exists(this, path);
        }

        public ItemAttributes GetAttributes(string path)
        {
            try
            {
                return DropboxAPI.GetMetadata(this, path).IsDir ? ItemAttributes.Directory | ItemAttributes.Normal : ItemAttributes.Normal;
            }
            catch (Exception)
            {
                return (ItemAttributes)uint.MaxValue;
            }
        }

        public IJournal CreateJournal()
        {
            return new DropboxJournal(this);
        }

        /// <summary>
        /// An account has no snapshots; the engine then reads the live folder.
        /// </summary>
        public IFolder Snapshot(bool enlistWriters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws when the session reaches no account.
        /// </summary>
        public void Login()
        {
            DropboxAPI.AccountInfo(this);
        }

        /// <summary>
        /// Dropbox's sign-in page cannot be had: the account is the one the setting names, and
        /// signing in keeps its name, which the devices show.
        /// </summary>
        public void Authorize(object owner, object content)
        {
            var account = DropboxAPI.AccountInfo(this);
            if (SessionConfiguration != null)
            {
                SessionConfiguration.AppSettings.Settings.Remove("DisplayName");
                SessionConfiguration.AppSettings.Settings.Add("DisplayName", account.DisplayName);
                SessionConfiguration.Save(ConfigurationSaveMode.Modified);
            }
        }

        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            if (requestCredentials(this, user => { }, password => { }))
            {
                Authorize(null, null);
            }
        }

        public void Dispose()
        {
            if (_folder != null) _folder.Dispose();
            _folder = null;
        }
    }
}
