using System;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;
using ValteFen.Factories;
using WDEncrypt;
using Xunit;

namespace Security.Tests.ValteFenWin32
{
    /// <summary>
    /// A NAS share as the user interface names it ("&lt;host&gt;\&lt;share&gt;\") gets a session that
    /// signs in with the account 014 keeps under that name; drive paths keep their plain session.
    /// </summary>
    public class NASSessionTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nas-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void AuthorizeKeepsTheAccountIn014sStoreUnderTheShare()
        {
            Assert.False(((ISessionAuthentication)SessionFactory.GetSession("nas-" + Guid.NewGuid().ToString("N") + "\\Public\\", string.Empty)).HasValidCredentials);
            Assert.False(SessionFactory.GetSession("C:\\Users\\", string.Empty) is ISessionAuthentication);

            // Here "\\a\b\" is the folder /a/b/, so the share is reached and Login connects
            // nothing (netapi32 is Windows only).
            var share = _folder.TrimStart('/').Replace('/', '\\') + "\\";
            var key = @"Software\Example Vendor\DALMEVIA SmartWare\Credentials\" + share;
            var password = new SecureString();
            password.AppendChar('p');
            try
            {
                using (var session = (ISessionAuthentication)SessionFactory.GetSession(share, string.Empty))
                {
                    session.Authorize((s, user, pass) => { user("WORKGROUP\\alice"); pass(password); return true; });
                }
                using (var kept = Registry.CurrentUser.OpenSubKey(key))
                {
                    Assert.Equal("WORKGROUP", kept.GetValue("Domain"));
                    Assert.Equal("alice", kept.GetValue("User"));
                    Assert.Equal("p", Encoding.Unicode.GetString(Encryption.Decrypt((byte[])kept.GetValue("Password"))));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
