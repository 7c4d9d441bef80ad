using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Security.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 and a free port; each request is handed to the given
    /// handler on the server's thread.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<HttpListenerContext> _handler;
        private readonly Thread _thread;

        static LoopbackServer()
        {
            // Mono's System.Net sets itself up slowly (seconds) when several threads make their
            // first request at once, as tests running in parallel do; one request first avoids it.
            try { WebRequest.Create("http://127.0.0.1:" + FreePort() + "/").GetResponse().Close(); }
            catch (WebException) { }
        }

        /// <summary>
        /// Listening on port 0 makes the system pick a free port. The probe is stopped so that the
        /// listener can take that port next.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public LoopbackServer(Action<HttpListenerContext> handler)
        {
            _handler = handler;
            Port = FreePort();
            Url = "http://127.0.0.1:" + Port + "/";
            // The prefix must end with "/", which Url does, for the listener to take it.
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread doesn't keep the test process alive if the server is never
            // disposed.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public int Port { get; private set; }
        public string Url { get; private set; }

        /// <summary>
        /// The length is set before the body is written, and closing the stream ends the reply, so
        /// the client sees a complete response.
        /// </summary>
        public static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                // Each request gets its own thread, so a slow handler doesn't hold up the next
                // request.
                new Thread(() =>
                {
                    try { _handler(context); }
                    catch { }
                    // The response is closed even if the handler threw, so the client is never
                    // left waiting. Closing one that Reply already closed is ignored.
                    try { context.Response.Close(); }
                    catch { }
                }) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            // Stopping the listener wakes GetContext in the accept thread, which then ends.
            try { _listener.Stop(); _listener.Close(); }
            catch { }
        }
    }
}
