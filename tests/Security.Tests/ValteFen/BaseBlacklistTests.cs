using System;
using System.IO;
using ValteFen.Functions;
using ValteFen.Helpers;
using Xunit;

namespace Security.Tests.ValteFen
{
    public class BaseBlacklistTests
    {
        [Fact]
        public void MatchesAndSkipsPathsByItsXmlRules()
        {
            var config = Path.GetTempFileName();
            try
            {
                // [RecycleBin] comes before the .zzz rule: its lookup must not cost the later rules.
                File.WriteAllText(config,
                    "<blacklist><attribute value=\"hidden\" /><contain value=\"[RecycleBin]\" />" +
                    "<extension value=\".zzz\" /><contain value=\"\\cache\\\" /><end value=\"thumbs.db\" /></blacklist>");
                var blacklist = new BaseBlacklist(config);

                Assert.True(blacklist.IsBlacklisted(@"C:\data\a.ZZZ", ItemAttributes.Normal));
                Assert.True(blacklist.IsBlacklisted(@"C:\data\Cache\a.doc", ItemAttributes.Normal));
                Assert.True(blacklist.IsBlacklisted(@"C:\data\Thumbs.db", ItemAttributes.Normal));
                Assert.True(blacklist.IsBlacklisted(@"C:\data\a.doc", ItemAttributes.Hidden | ItemAttributes.Normal));
                Assert.True(blacklist.IsBlacklisted(@"C:\data\a%2Ezzz", ItemAttributes.Normal));

                Assert.False(blacklist.IsBlacklisted(@"C:\data\a.doc", ItemAttributes.Normal));
                Assert.False(blacklist.IsBlacklisted(@"C:\data\cached.doc", ItemAttributes.System));
                Assert.False(blacklist.IsBlacklisted(string.Empty, ItemAttributes.Hidden));

                // Without attributes only the path rules apply.
                Assert.True(blacklist.IsBlacklisted(@"C:\data\a.zzz"));
                Assert.False(blacklist.IsBlacklisted(@"C:\data\a.doc"));
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
