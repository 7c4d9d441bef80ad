using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using ElsaVio;
using ElsaVio.DataContracts;
using ValteFen.Factories;
using ValteFen.Functions;
using ValteFen.Helpers;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// A Baidu account as a session, over ElsaVio. Paths are "baidu:{id}\a\b.txt" (BasePath is
    /// the account's root, "baidu:{id}" and the system's separator); on the service they lie
    /// under the application's folder, AppFolder. Identifier ("baidu:{id}") names the session
    /// configuration file in configPath, where signing in keeps the tokens and the account's
    /// DisplayName.
    /// </summary>
    public class BaiduSession : ISessionAuthentication
    {
        /// <summary>
        /// The application's folder on the service: an application reaches only its own.
        /// </summary>
        public const string AppFolder = "/apps/DALMEVIA SmartWare";

        private static readonly Regex RootExpression = new Regex(@"^((?i)baidu:|[\\/])", RegexOptions.Compiled);
        private static readonly Regex IdentifierExpression = new Regex(@"^[^\\/]*", RegexOptions.Compiled);
        private static readonly char[] Separators = { '\\', '/' };

        private Session _api;
        private BaiduFolder _folder;

        public BaiduSession(string path, string configPath)
        {
            Identifier = IdentifierExpression.Match(path).Value;
            // The rules name a root with the system's separator, so on Linux the engine finds the
            // rules of "baidu:{id}\" under "baidu:{id}/".
            BasePath = Identifier + System.IO.Path.DirectorySeparatorChar;
            Blacklist = BlacklistFactory.GetBlacklist(BasePath);
            Tag = new Authorize().AuthorizationUrl;
            if (!string.IsNullOrEmpty(configPath))
            {
                SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, this);
            }
            if (Setting("AccessToken") != null)
            {
                var kept = new AuthorizationInformation { AccessToken = Setting("AccessToken"), RefreshToken = Setting("RefreshToken"), Scope = Setting("Scope") };
                Open(new Session(kept, DateTime.Parse(Setting("TokenExpirationTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), AppFolder));
            }
        }

        public string Identifier { get; private set; }

        public string BasePath { get; private set; }

        public string FriendlyName
        {
            get { return Setting("DisplayName") ?? "Baidu"; }
        }

        public IFolder Folder
        {
            get { return _folder ?? (_folder = new BaiduFolder(FullPath(BasePath), this)); }
        }

        public IBlacklist Blacklist { get; private set; }

        /// <summary>
        /// The account's quota; null until the session reaches an account.
        /// </summary>
        public IStorageInfo StorageInfo
        {
            get
            {
                try
                {
                    var quota = new Quota(Api).GetQuotaInformation();
                    return new BaiduStorageInfo { TotalCapacity = quota.Quota, FreeCapacity = quota.Quota - Math.Min(quota.Used, quota.Quota), FolderName = BasePath };
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The authorization address until Authorize, which takes the code the user got there
        /// from it and puts the address back.
        /// </summary>
        public object Tag { get; set; }

        public Configuration SessionConfiguration { get; private set; }

        public bool HasValidCredentials
        {
            get
            {
                try
                {
                    Login();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// ElsaVio's session, which refreshes the kept token when it expires; throws while no
        /// account is signed in.
        /// </summary>
        internal Session Api
        {
            get
            {
                if (_api == null)
                {
                    throw new UnauthorizedAccessException("No Baidu account is signed in.");
                }
                return _api;
            }
        }

        /// <summary>
        /// The path in the session's form: "\a" and "a" lie under the account's root, and one
        /// separator follows the root, also when the engine adds the system's ("baidu:{id}\/a").
        /// </summary>
        internal string FullPath(string path)
        {
            path = path.Replace('/', '\\');
            string root = path.StartsWith("baidu:", StringComparison.OrdinalIgnoreCase) ? IdentifierExpression.Match(path).Value : string.Empty;
            return (root.Length > 0 ? root : Identifier) + "\\" + path.Substring(root.Length).TrimStart('\\');
        }

        /// <summary>
        /// The path on the service: "baidu:{id}\a\b.txt" is AppFolder + "/a/b.txt".
        /// </summary>
        internal string RemotePath(string path)
        {
            return string.Join("/", new[] { AppFolder }.Concat(Tokenize(path).Skip(1)));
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
        /// The account's root comes first: "baidu:{id}\a\b.txt" gives {"baidu:{id}", "a", "b.txt"}.
        /// </summary>
        public string[] Tokenize(string path)
        {
            return FullPath(path).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The account's root is there while the account answers.
        /// </summary>
        public bool Exists(string path)
        {
            try
            {
                var remote = RemotePath(path);
                return remote == AppFolder ? new Quota(Api).GetQuotaInformation() != null : new Item(Api).GetMetaData(remote) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ItemAttributes GetAttributes(string path)
        {
            try
            {
                return new Item(Api).GetMetaData(RemotePath(path)).IsDirectory ? ItemAttributes.Directory | ItemAttributes.Normal : ItemAttributes.Normal;
            }
            catch (Exception)
            {
                return (ItemAttributes)uint.MaxValue;
            }
        }

        public IJournal CreateJournal()
        {
            return new BaiduJournal(this);
        }

        /// <summary>
        /// An account has no snapshots; the engine then reads the live folder.
        /// </summary>
        public IFolder Snapshot(bool enlistWriters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws when the kept token reaches no account.
        /// </summary>
        public void Login()
        {
            new Users(Api).GetUserInformation();
        }

        /// <summary>
        /// Exchanges the authorization code in Tag for tokens and keeps them with the account's
        /// name; a code the service refuses throws and leaves the session as it was.
        /// </summary>
        public void Authorize(object owner, object content)
        {
            var code = Tag as string;
            Tag = new Authorize().AuthorizationUrl;
            var issued = DateTime.Now;
            var authorization = new Authorize().GetAccessToken(code);
            var api = new Session(authorization, issued.AddSeconds(authorization.ExpiresIn), AppFolder);
            var user = new Users(api).GetUserInformation();
            Open(api);
            Keep(api, user.UserName);
        }

        /// <summary>
        /// requestCredentials shows the address in Tag and puts the code back into Tag; the
        /// address is back in Tag afterwards.
        /// </summary>
        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            if (requestCredentials(this, user => { }, password => { }))
            {
                Authorize(null, null);
            }
            else
            {
                Tag = new Authorize().AuthorizationUrl;
            }
        }

        private void Open(Session api)
        {
            api.TokenRefreshedEvent += () => Keep(api, FriendlyName);
            _api = api;
        }

        private string Setting(string key)
        {
            var setting = SessionConfiguration == null ? null : SessionConfiguration.AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }

        private void Keep(Session api, string displayName)
        {
            if (SessionConfiguration != null)
            {
                var settings = SessionConfiguration.AppSettings.Settings;
                foreach (var setting in new[] {
                    Tuple.Create("AccessToken", api.AuthorizationInformation.AccessToken),
                    Tuple.Create("RefreshToken", api.AuthorizationInformation.RefreshToken),
                    Tuple.Create("Scope", api.AuthorizationInformation.Scope),
                    Tuple.Create("TokenExpirationTime", api.TokenExpirationTime.ToString("o", CultureInfo.InvariantCulture)),
                    Tuple.Create("DisplayName", displayName) })
                {
                    settings.Remove(setting.Item1);
                    settings.Add(setting.Item1, setting.Item2);
                }
                SessionConfiguration.Save(ConfigurationSaveMode.Modified);
            }
        }

        public void Dispose()
        {
            if (_folder != null) _folder.Dispose();
            _folder = null;
        }
    }
}
