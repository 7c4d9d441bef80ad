/*
 * Tests NetworkUtilities against real outside ends: the current user's registry for saved
 * credentials and a local HTTP server for the share list. The credentials test deletes its key in
 * finally, so a failed assert leaves nothing behind. The share test feeds back a fixed XML reply
 * and checks both the path that was asked for and the parsed result.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using WDEncrypt;
using WDNet;
using Xunit;

namespace Security.Tests.WDNet
{
    public class NetworkUtilitiesTests
    {
        [Fact]
        public void NetUseSaveStoresCredentialsThatDecryptBack()
        {
            // A fresh uuid per run keeps parallel or earlier runs from sharing a key.
            var uuid = "test-" + Guid.NewGuid().ToString("N");
            var path = @"Software\Example Vendor\DALMEVIA SmartWare\Credentials\" + uuid;
            try
            {
                NetworkUtilities.NetUseSave(uuid, "WORKGROUP", "alice", "s3cret pass");
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                {
                    Assert.Equal("WORKGROUP", key.GetValue("Domain"));
                    Assert.Equal("alice", key.GetValue("User"));
                    var stored = (byte[])key.GetValue("Password");
                    // The stored bytes must not be the plain UTF-16 of the password, yet they must
                    // decrypt back to it.
                    Assert.NotEqual(Encoding.Unicode.GetBytes("s3cret pass"), stored);
                    Assert.Equal("s3cret pass", Encoding.Unicode.GetString(Encryption.Decrypt(stored)));
                }
            }
            finally
            {
                // The false argument makes the cleanup skip without an error when the key was
                // never created.
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void NetworkSharesViaRestListsServerShares()
        {
            string requested = null;
            using (var server = new LoopbackServer(context =>
            {
                requested = context.Request.Url.AbsolutePath;
                LoopbackServer.Reply(context, 200, "application/xml",
                    "<share_names><share><share_name>/shares/Public</share_name><usb_handle></usb_handle></share>" +
                    "<share><share_name>/shares/Backups</share_name><usb_handle>usb1</usb_handle></share></share_names>");
            }))
            {
                // The server's port is passed in, so the request goes to the loopback server
                // rather than a default port.
                var shares = NetworkUtilities.NetworkSharesViaREST("127.0.0.1", server.Port);

                Assert.Equal("/api/1.0/rest/share_names", requested);
                // The "/shares/" prefix is dropped from each name, and the order of the XML is
                // kept; a share with a USB handle is listed too.
                Assert.Equal(new[] { "Public", "Backups" }, shares.Select(s => s.netname));
                Assert.All(shares, s => Assert.Equal(NetworkShareType.STYPE_DISKTREE, s.stype));
            }
        }
    }
}
