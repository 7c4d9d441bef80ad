using System;
using System.Linq;
using ElsaVio;
using ElsaVio.DataContracts;
using Xunit;

namespace Security.Tests.ElsaVio
{
    /// <summary>
    /// A session whose rest callers talk to the local server instead of the service.
    /// </summary>
    public class LocalSession : Session
    {
        private readonly string _apiUrl;

        public LocalSession(string apiUrl)
            : base(new AuthorizationInformation { AccessToken = "token-1" }, DateTime.MinValue, "/apps/backup")
        {
            _apiUrl = apiUrl;
        }

        public override BaiduRestCaller CreateRestCaller()
        {
            var caller = base.CreateRestCaller();
            caller.ApiUrl = _apiUrl;
            return caller;
        }
    }

    /// <summary>
    /// ElsaVio encodes its queries with System.Web, and on Mono System.Web's first use puts its
    /// own configuration in place of the program's: appSettings read empty from then on. Tests
    /// in this collection run on their own after all the others.
    /// </summary>
    [CollectionDefinition("System.Web", DisableParallelization = true)]
    public class SystemWebCollection
    {
    }

    [Collection("System.Web")]
    public class ElsaVioTests
    {
        [Fact]
        public void GetsQuotaAndListsFolder()
        {
            using (var server = new LoopbackServer(context =>
            {
                var q = context.Request.QueryString;
                if (q["access_token"] != "token-1")
                    LoopbackServer.Reply(context, 401, "application/json", "{\"error_code\":110}");
                else if (context.Request.Url.AbsolutePath == "/pcs/quota" && q["method"] == "info")
                    LoopbackServer.Reply(context, 200, "application/json", "{\"quota\":1000,\"used\":250}");
                else if (context.Request.Url.AbsolutePath == "/pcs/file" && q["method"] == "list" && q["path"] == "/apps/backup/docs")
                    LoopbackServer.Reply(context, 200, "application/json",
                        "{\"list\":[{\"path\":\"/apps/backup/docs/a.txt\",\"ctime\":1,\"mtime\":2,\"size\":12,\"isdir\":false}," +
                        "{\"path\":\"/apps/backup/docs/sub\",\"ctime\":3,\"mtime\":4,\"size\":0,\"isdir\":true}]}");
                else if (q["path"] == "/apps/backup/gateway")
                    LoopbackServer.Reply(context, 502, "text/html", "<html><body>Bad Gateway</body></html>");
                else
                    LoopbackServer.Reply(context, 404, "application/json", "{\"error_code\":31066,\"error_msg\":\"file does not exist\"}");
            }))
            {
                var session = new LocalSession(server.Url + "pcs");

                var quota = new Quota(session).GetQuotaInformation();
                Assert.Equal(1000UL, quota.Quota);
                Assert.Equal(250UL, quota.Used);

                var list = new Folder(session).List("/apps/backup/docs");
                Assert.Equal(new[] { "/apps/backup/docs/a.txt", "/apps/backup/docs/sub" }, list.List.Select(m => m.Path));
                Assert.Equal(12UL, list.List[0].Size);
                Assert.False(list.List[0].IsDirectory);
                Assert.True(list.List[1].IsDirectory);

                var ex = Assert.Throws<BaiduApiException>(() => new Folder(session).List("/apps/backup/missing"));
                Assert.Equal(31066, ex.Code);
                // An error page that is not JSON still arrives as the API's error.
                Assert.Equal(0, Assert.Throws<BaiduApiException>(() => new Folder(session).List("/apps/backup/gateway")).Code);
            }
        }
    }
}
