/*
 * Checks that one analytics event arrives at a local HTTP server with the expected query fields.
 * LocalAnalytics points the sender at the server, and the handler records the request and sets a
 * wait handle. The fields are asserted only after the server is disposed.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using WDGoogleAnalytics;
using Xunit;

namespace Security.Tests.WDGoogleAnalytics
{
    /// <summary>
    /// Sends its hits to the address it is given instead of the analytics service.
    /// </summary>
    public class LocalAnalytics : GoogleAnalytics
    {
        public LocalAnalytics(string url, string name, string tid, string an, string av)
            : base(name, tid, an, av)
        {
            // _urlToUse is set after the base constructor, so hits sent afterwards go to the local
            // server.
            _urlToUse = new Uri(url);
        }
    }

    public class GoogleAnalyticsTests
    {
        [Fact]
        public void SendsHitThatServerReceives()
        {
            // Logging is switched off for the sender before any hit is sent.
            GoogleAnalytics.IsLogging = false;
            var received = new ManualResetEvent(false);
            string path = null;
            NameValueCollection query = null;
            using (var server = new LoopbackServer(context =>
            {
                path = context.Request.Url.AbsolutePath;
                query = context.Request.QueryString;
                LoopbackServer.Reply(context, 200, "image/gif", "GIF89a");
                received.Set();
            }))
            {
                var analytics = new LocalAnalytics(server.Url, "machine-7", "UA-1-1", "Backup", "1.2.3");
                try
                {
                    analytics.SelectedDeviceType("NAS");
                    // The hit is sent in the background, so the test waits up to 5 seconds for the
                    // handler to run.
                    Assert.True(received.WaitOne(5000));
                }
                finally
                {
                    analytics.Dispose();
                }
            }

            Assert.Equal("/collect", path);
            Assert.Equal("event", query["t"]);
            Assert.Equal("Adding A NAS Device", query["ec"]);
            Assert.Equal("Device Type", query["ea"]);
            Assert.Equal("NAS", query["el"]);
            Assert.Equal("UA-1-1", query["tid"]);
            Assert.Equal("Backup", query["an"]);
            Assert.Equal("1.2.3", query["av"]);
            // The client id is the hash of the name given, not the name itself, so both sides use
            // ComputeHash.
            Assert.Equal(GoogleAnalytics.ComputeHash("machine-7"), query["cid"]);
        }
    }
}
