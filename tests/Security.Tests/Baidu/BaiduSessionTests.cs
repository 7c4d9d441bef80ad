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
    /// folder at the address of the tests' BaiduServer setting. ElsaVio's first use of System.Web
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
            public readonly string Config;
            public readonly string Path = "baidu:" + Guid.NewGuid().ToString("D") + "\\";
            public readonly ISessionAuthentication Session;
            private readonly Process _server;

            public Account()
                : base("baidu-")
            {
                Folder = System.IO.Path.Combine(_root, "Account");
                Config = Directory.CreateDirectory(System.IO.Path.Combine(_root, "config")).FullName;
                string server = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BaiduServer.exe");
                _server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", server, Folder, new Uri(global::ElsaVio.BaiduRestCaller.Server).Port)) { UseShellExecute = false, RedirectStandardInput = true });
                Session = (ISessionAuthentication)SessionFactory.GetSession(Path, Config);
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
            /// Sets the rules the user interface sets for a scheduled backup of the source folder
            /// to the account, with its configuration folder for the sessions.
            /// </summary>
            public void IncludeSource()
            {
                IBackupRules rules = new BackupRules();
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheSetFileFolderRule", Parameters(
                    Keys.keyPath, _source, Keys.keyDestination, Path, Keys.keyInclude, true, Keys.keyEnabled, true)));
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("CacheFileFolderApply", Parameters(Keys.keyScheduled, true)));
                Assert.Equal(WorkflowResult.Success, rules.ExecuteRule("EnableBackupByUser", Parameters(
                    Keys.keySource, _volume, Keys.keyDestination, Path, Keys.keyCategoryBackup, false,
                    Keys.keyEnabled, true, Keys.keyScheduled, true, Keys.keySessionConfigPath, Config)));
            }

            public string Source
            {
                get { return _source; }
            }

            /// <summary>
            /// BackupTask.exe, with this domain's settings, backs the source's volume up to the account.
            /// </summary>
            public int BackupTask()
            {
                string program = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupTask.exe");
                // The account path ends with a backslash, doubled before the closing quote.
                using (Process task = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\\\"", program, _volume, Path)) { UseShellExecute = false }))
                {
                    task.WaitForExit();
                    return task.ExitCode;
                }
            }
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
                File.WriteAllText(System.IO.Path.Combine(account.Source, "a.txt"), "one");
                Directory.CreateDirectory(System.IO.Path.Combine(account.Source, "sub"));
                File.WriteAllText(System.IO.Path.Combine(account.Source, "sub", "b.txt"), "bee");
                account.IncludeSource();
                // A cloud destination is Pro: the licence server's stand-in refuses, so the test starts the trial.
                string hive = global::WDBackupLibrary.BackupManager.TrialHiveLocation;
                RegistrySettings.SetTrialStartTime(hive, DateTime.Now);
                try
                {
                    // As BaiduDevice.Authorize: the dialog gets the address from Tag and gives the code back in it.
                    account.Session.Authorize((session, user, password) => { session.Tag = Account.Code(session.Tag); return true; });
                    using (var kept = (ISessionAuthentication)SessionFactory.GetSession(account.Path, account.Config))
                    {
                        Assert.True(kept.HasValidCredentials);
                        Assert.Equal("Account", kept.FriendlyName);
                    }

                    Assert.Equal(0, account.BackupTask());
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA\Backup", false);
                    File.Delete(hive);
                }

                Assert.Equal("one", File.ReadAllText(Directory.GetFiles(account.Folder, "a.txt", SearchOption.AllDirectories).Single()));
                Assert.Equal("bee", File.ReadAllText(Directory.GetFiles(account.Folder, "b.txt", SearchOption.AllDirectories).Single()));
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
