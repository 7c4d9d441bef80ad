/*
 * Tests HttpHelper and BaseWebRequest against a LoopbackServer whose handler picks its reply by
 * request path. HttpHelper is checked for turning XML and JSON bodies into Item and for returning
 * strings and streams. It is also checked for recording the last status code, including on a 404
 * that either throws or is ignored. TextRequest, a small BaseWebRequest subclass that reads the
 * reply body as text, is used to check synchronous completion, cancelling an asynchronous request,
 * and the error result of a HEAD request.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using WDHttpHelper;
using Xunit;

namespace Security.Tests.WDHttpHelper
{
    /// <summary>
    /// The member names match the XML elements and JSON keys served below, and the empty namespace
    /// lets a plain &lt;Item&gt; element deserialize.
    /// </summary>
    [DataContract(Name = "Item", Namespace = "")]
    public class Item
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "size")]
        public int Size { get; set; }
    }

    public class HttpHelperTests
    {
        private static void Serve(HttpListenerContext context)
        {
            // rest_method is read for every path but used only by /string, which echoes it back.
            var query = context.Request.QueryString["rest_method"];
            switch (context.Request.Url.AbsolutePath)
            {
                case "/object":
                    LoopbackServer.Reply(context, 200, "text/xml", "<Item><name>report.doc</name><size>42</size></Item>");
                    break;
                case "/json":
                    LoopbackServer.Reply(context, 200, "application/json", "{\"name\":\"photo.jpg\",\"size\":7}");
                    break;
                case "/string":
                    LoopbackServer.Reply(context, 200, "text/plain", "method=" + query);
                    break;
                case "/stream":
                    LoopbackServer.Reply(context, 200, "application/octet-stream", "raw bytes");
                    break;
                // Any other path gets a 404, which the error test requests under the name missing.
                default:
                    LoopbackServer.Reply(context, 404, "text/plain", "no such thing");
                    break;
            }
        }

        [Fact]
        public void GetsObjectJsonStringAndStream()
        {
            using (var server = new LoopbackServer(Serve))
            {
                var helper = new HttpHelper();
                var baseUri = new Uri(server.Url);

                // GetRequest joins the base URL with a path segment, and the reply is deserialized
                // into the given type and then cast back.
                var item = (Item)helper.GetResponseObject(helper.GetRequest(baseUri, "object"), typeof(Item));
                Assert.Equal("report.doc", item.Name);
                Assert.Equal(42, item.Size);

                var json = (Item)helper.GetResponseJsonObject(helper.GetRequest(baseUri, "json"), typeof(Item));
                Assert.Equal("photo.jpg", json.Name);
                Assert.Equal(7, json.Size);

                // GetRequest adds rest_method for the server to read.
                Assert.Equal("method=POST", helper.GetResponseString(helper.GetRequest(baseUri, "string", HttpHelper.REST_METHOD_POST)));

                using (var stream = helper.GetResponseStream(helper.GetRequest(baseUri, "stream")))
                using (var reader = new StreamReader(stream))
                {
                    Assert.Equal("raw bytes", reader.ReadToEnd());
                }
                // LastHttpStatusCode holds the status of the most recent call, here the stream
                // request.
                Assert.Equal(HttpStatusCode.OK, helper.LastHttpStatusCode);
            }
        }

        [Fact]
        public void ReportsHttpErrorStatusAndIgnoresListedCodes()
        {
            using (var server = new LoopbackServer(Serve))
            {
                var helper = new HttpHelper();
                var baseUri = new Uri(server.Url);

                // With no codes listed to ignore, the 404 surfaces as a WebException with
                // ProtocolError status, yet the status code is still recorded.
                var ex = Assert.Throws<WebException>(() => helper.GetResponseString(helper.GetRequest(baseUri, "missing")));
                Assert.Equal(WebExceptionStatus.ProtocolError, ex.Status);
                Assert.Equal(HttpStatusCode.NotFound, helper.LastHttpStatusCode);

                // Listing NotFound makes the same reply return an empty string instead of
                // throwing.
                var ignored = helper.GetResponseString(helper.GetRequest(baseUri, "missing"), new[] { HttpStatusCode.NotFound });
                Assert.Equal(string.Empty, ignored);
                Assert.Equal(HttpStatusCode.NotFound, helper.LastHttpStatusCode);
            }
        }
    }

    public class TextRequestArgs : BaseRequestEventArgs
    {
        public string Body { get; set; }
    }

    public class TextRequest : BaseWebRequest<TextRequestArgs>
    {
        private readonly string _url;
        private readonly string _method;
        /// <summary>
        /// method defaults to GET; the HEAD case passes its own.
        /// </summary>
        public TextRequest(string url, string method = "GET") { _url = url; _method = method; }
        protected override string Method { get { return _method; } }
        protected override string Url { get { return _url; } }
        /// <summary>
        /// No request sends a body, whatever the method.
        /// </summary>
        protected override string BodyData { get { return null; } }
        /// <summary>
        /// The result is cast to a Stream and read to the end, and disposing the reader also closes
        /// that stream.
        /// </summary>
        protected override TextRequestArgs GetResults(object result)
        {
            using (var reader = new StreamReader((Stream)result))
            {
                return new TextRequestArgs { Body = reader.ReadToEnd() };
            }
        }
    }

    public class BaseWebRequestTests
    {
        [Fact]
        public void CompletesAndCancels()
        {
            // received tells the test that the slow request has reached the server, and release
            // lets the server finish it after the cancel. The server waits at most five seconds
            // for release.
            var received = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            using (var server = new LoopbackServer(context =>
            {
                if (context.Request.Url.AbsolutePath == "/slow")
                {
                    received.Set();
                    release.WaitOne(5000);
                }
                LoopbackServer.Reply(context, 200, "text/plain", "done");
            }))
            {
                var request = new TextRequest(server.Url + "fast");
                TextRequestArgs raised = null;
                request.Completed += (sender, args) => raised = args;
                // Begin waits up to 5000 ms and returns the same args object that Completed
                // receives, as Assert.Same checks further down.
                var results = request.Begin(5000);
                Assert.Equal(BaseRequestEventArgs.ResultType.Success, results.Result);
                Assert.Equal("done", results.Body);
                // A request that has already run refuses to start again with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => request.BeginAsync());

                var slow = new TextRequest(server.Url + "slow");
                slow.BeginAsync("token");
                Assert.True(received.WaitOne(5000));
                // Cancelling only after the server holds the request means it is cancelled while
                // in flight, not before it is sent.
                slow.CancelRequest();
                var cancelled = slow.EndAsync(5000);
                // release is set only after EndAsync returns, so the cancelled result cannot come
                // from a reply the server had already sent.
                release.Set();
                Assert.Equal(BaseRequestEventArgs.ResultType.Cancelled, cancelled.Result);
                // The token passed to BeginAsync comes back on the result.
                Assert.Equal("token", cancelled.UserToken);
                Assert.Same(results, raised);

                var head = new TextRequest(server.Url + "fast", "HEAD").Begin(5000);
                // HEAD returns a NetworkError result with a NotSupportedException in Ex rather
                // than throwing.
                Assert.Equal(BaseRequestEventArgs.ResultType.NetworkError, head.Result);
                Assert.IsType<NotSupportedException>(head.Ex);
            }
        }
    }
}
