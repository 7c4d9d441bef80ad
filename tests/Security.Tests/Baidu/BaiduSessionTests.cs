using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using ValteFen.Factories;
using WDBackupService;
using WDRegistry;
using Xunit;
using Keys = WDBackupLibrary.BackupRules;

namespace Security.Tests.Baidu
{
    /// <summary>
    /// A Baidu account from SessionFactory, served by the stand-in (stubs/Baidu) over a temp
    /// folder at the address of the tests' BaiduServer setting, or a Dropbox account, whose
    /// stand-in (stubs/Dropbox) is that folder. ElsaVio's first use of System.Web
    /// hides the process's appSettings on Mono (see ElsaVioTests), so each test runs in an
    /// AppDomain of its own with the tests' configuration, and BackupTask runs as a program.
    /// </summary>
    [Collection("System.Web")]
    public class BaiduSessionTests
    {
        /// <summary>
        /// Runs test in a new AppDomain with the tests' settings and a company of its own (so the
        /// rules and manifests are not those this process holds open), which BackupTask.exe gets
        /// too; its failure comes back as text (xunit's exceptions do not cross domains).
        /// </summary>
        private static void InADomainOfItsOwn(CrossAppDomainDelegate test)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            string config = System.IO.Path.Combine(setup.ApplicationBase, "BackupTask.exe.config");
            XDocument settings = XDocument.Load(setup.ConfigurationFile);
            settings.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "CompanyName"), new XAttribute("value", "BaiduTests")));
            settings.Save(config);
            AppDomain domain = AppDomain.CreateDomain("Baidu", null, new AppDomainSetup { ApplicationBase = setup.ApplicationBase, ConfigurationFile = config });
            try
            {
                domain.SetData("test", test);
                domain.DoCallBack(() =>
                {
                    try
                    {
                        ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("test"))();
                    }
                    catch (Exception e)
                    {
                        AppDomain.CurrentDomain.SetData("failure", e.ToString());
                    }
                });
                string failure = (string)domain.GetData("failure");
                Assert.True(null == failure, failure);
            }
            finally
            {
                AppDomain.Unload(domain);
                string company = System.IO.Path.Combine(global::MIVIRIO.SpecialFolderPath.ProgramData(), "BaiduTests");
                if (Directory.Exists(company))
                {
                    Directory.Delete(company, true);
                }
            }
        }

        /// <summary>
        /// The stand-in over a temp folder named Account, and a session of a new account id.
        /// </summary>
        private sealed class Account : Security.Tests.WDBackupLibrary.BackupFolders, IDisposable
        {
            public readonly string Folder;
            public readonly string Files;
            public readonly string Config;
            public readonly string Path;
            public readonly ISessionAuthentication Session;
            private readonly Process _server;

            /// <summary>
            /// The account's own files lie in Files: the folder of a Dropbox account, the
            /// application's folder in that of a Baidu account.
            /// </summary>
            public Account(bool dropbox = false)
                : base("baidu-")
            {
                Folder = System.IO.Path.Combine(_root, "Account");
                Files = Directory.CreateDirectory(dropbox ? Folder : System.IO.Path.Combine(Folder, "apps", "DALMEVIA SmartWare")).FullName;
                Path = dropbox ? "dropbox:" + Guid.NewGuid().ToString("D") + "\\dropbox\\" : "baidu:" + Guid.NewGuid().ToString("D") + "\\";
                Config = Directory.CreateDirectory(System.IO.Path.Combine(_root, "config")).FullName;
                string server = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BaiduServer.exe");
                _server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", server, Folder, new Uri(global::ElsaVio.BaiduRestCaller.Server).Port)) { UseShellExecute = false, RedirectStandardInput = true });
                Session = (ISessionAuthentication)SessionFactory.GetSession(Path, Config);
                if (dropbox)
                {
                    Session.SessionConfiguration.AppSettings.Settings.Add("DropboxAccountFolder", Folder);
                }
            }

            public new void Dispose()
            {
                Session.Dispose();
                _server.StandardInput.Close();
                _server.WaitForExit();
                _server.Dispose();
                base.Dispose();
            }

            /// <summary>
            /// The code on the page at the address in Tag, once the server answers.
            /// </summary>
            public static string Code(object address)
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        return Regex.Match(new WebClient().DownloadString((string)address), "id=\"code\">([^<]+)<").Groups[1].Value;
                    }
                    catch (WebException) when (i < 300)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }

            /// <summary>
            /// As BaiduDevice.Authorize: the dialog gets the address from Tag and gives the code
            /// back in it. Dropbox's stand-in signs in to the folder its setting names.
            /// </summary>
            public void SignIn()
            {
                Session.Authorize((session, user, password) => { if (session is ValteFenBaidu.Functions.BaiduSession) session.Tag = Code(session.Tag); return true; });
            }

            /// <summary>
            /// Sets the rules the user interface sets for a scheduled backup of the folder on the
            /// volume to the destination, with the account's configuration folder for the sessions.
            /// </summary>
            public void Include(string folder, string volume, string destination)
            {
                IBackupRules rules = new BackupRules();
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                    Keys.keyPath, folder, Keys.keyDestination, destination, Keys.keyInclude, true, Keys.keyEnabled, true)));
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters(Keys.keyScheduled, true)));
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("EnableBackupByUser", Parameters(
                    Keys.keySource, volume, Keys.keyDestination, destination, Keys.keyCategoryBackup, false,
                    Keys.keyEnabled, true, Keys.keyScheduled, true, Keys.keySessionConfigPath, Config)));
            }

            public string Source
            {
                get { return _source; }
            }

            public string Volume
            {
                get { return _volume; }
            }

            public string Destination
            {
                get { return _destination; }
            }

            /// <summary>
            /// BackupTask.exe, with this domain's settings, backs the source up to the destination.
            /// </summary>
            public static int BackupTask(string source, string destination)
            {
                string program = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupTask.exe");
                // An account path ends with a backslash, doubled before the closing quote.
                Func<string, string> argument = path => "\"" + (path.EndsWith("\\") ? path + "\\" : path) + "\"";
                using (Process task = Process.Start(new ProcessStartInfo("mono", string.Join(" ", argument(program), argument(source), argument(destination))) { UseShellExecute = false }))
                {
                    task.WaitForExit();
                    return task.ExitCode;
                }
            }
        }

        /// <summary>
        /// A cloud destination is Pro: the licence server's stand-in refuses, so the test starts the trial.
        /// </summary>
        private static int InTrial(Func<int> backup)
        {
            string hive = global::WDBackupLibrary.BackupManager.TrialHiveLocation;
            RegistrySettings.SetTrialStartTime(hive, DateTime.Now);
            try
            {
                return backup();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA\Backup", false);
                File.Delete(hive);
            }
        }

        private static void WriteFolder(string folder)
        {
            File.WriteAllText(System.IO.Path.Combine(folder, "a.txt"), "one");
            Directory.CreateDirectory(System.IO.Path.Combine(folder, "sub"));
            File.WriteAllText(System.IO.Path.Combine(folder, "sub", "b.txt"), "bee");
        }

        private static string ReadSingle(string folder, string name)
        {
            return File.ReadAllText(Directory.GetFiles(folder, name, SearchOption.AllDirectories).Single());
        }

        [Fact]
        public void Signs_in_with_the_code_from_the_page_and_BackupTask_backs_a_folder_up_to_the_account()
        {
            InADomainOfItsOwn(SignInAndBackUp);
        }

        private static void SignInAndBackUp()
        {
            using (var account = new Account())
            {
                account.SignIn();
                using (var kept = (ISessionAuthentication)SessionFactory.GetSession(account.Path, account.Config))
                {
                    Assert.True(kept.HasValidCredentials);
                    Assert.Equal("Account", kept.FriendlyName);
                }

                BackUpAFolderTo(account);
            }
        }

        /// <summary>
        /// BackupTask backs a source folder of a.txt and sub/b.txt up to the signed-in account.
        /// </summary>
        private static void BackUpAFolderTo(Account account)
        {
            WriteFolder(account.Source);
            account.Include(account.Source, account.Volume, account.Path);

            Assert.Equal(0, InTrial(() => Account.BackupTask(account.Volume, account.Path)));

            Assert.Equal("one", ReadSingle(account.Folder, "a.txt"));
            Assert.Equal("bee", ReadSingle(account.Folder, "b.txt"));
        }

        /// <summary>
        /// On Linux the rules name the Dropbox account's root "dropbox:{id}\dropbox/", which its
        /// session's root must be for the engine to find them.
        /// </summary>
        [Fact]
        public void BackupTask_backs_a_folder_up_to_a_Dropbox_account()
        {
            InADomainOfItsOwn(BackUpToDropbox);
        }

        private static void BackUpToDropbox()
        {
            using (var account = new Account(true))
            {
                account.SignIn();
                BackUpAFolderTo(account);
            }
        }

        /// <summary>
        /// The account as the source, to a local folder: the file at the account's root lands
        /// in the store, not at the root of this machine.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackupTask_backs_an_account_up_with_the_file_at_its_root(bool dropbox)
        {
            InADomainOfItsOwn(dropbox ? (CrossAppDomainDelegate)BackUpDropbox : BackUpBaidu);
        }

        private static void BackUpBaidu()
        {
            BackUpAccount(false);
        }

        private static void BackUpDropbox()
        {
            BackUpAccount(true);
        }

        private static void BackUpAccount(bool dropbox)
        {
            using (var account = new Account(dropbox))
            {
                string top = "top-" + Guid.NewGuid().ToString("N") + ".txt";
                File.WriteAllText(System.IO.Path.Combine(account.Files, top), "top");
                WriteFolder(account.Files);
                account.SignIn();
                account.Include(account.Path, account.Path, account.Destination);

                Assert.Equal(0, Account.BackupTask(account.Path, account.Destination));

                Assert.Equal("top", ReadSingle(account.Destination, top));
                Assert.Equal("bee", ReadSingle(account.Destination, "b.txt"));
                Assert.False(File.Exists(System.IO.Path.Combine(System.IO.Path.GetPathRoot(account.Destination), top)));
            }
        }

        [Fact]
        public void A_code_the_server_did_not_issue_leaves_the_session_without_valid_credentials()
        {
            InADomainOfItsOwn(SignInWithACodeNotIssued);
        }

        private static void SignInWithACodeNotIssued()
        {
            using (var account = new Account())
            {
                // Once the server answers, the refusal is the server's.
                Account.Code(account.Session.Tag);
                Assert.ThrowsAny<Exception>(() => account.Session.Authorize((session, user, password) => { session.Tag = "not-issued"; return true; }));

                Assert.False(account.Session.HasValidCredentials);
            }
        }
    }
}
