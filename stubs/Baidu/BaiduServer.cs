// Stand-in for Baidu's cloud storage (PCS) and sign-in (OAuth 2.0 and passport) server, which
// ElsaVio (005) calls and which cannot be had here. It serves those calls over a local folder,
// the account's storage (the account is named by the folder): the authorization page gives a new
// code, the token call exchanges a code it gave or refreshes a refresh token it gave (any other is
// refused), the user's information, the quota (the folder's volume), and the file and folder calls
// on paths inside the folder (a Baidu path /apps/<app>/x is <folder>/apps/<app>/x). Calls without
// an access token it gave are refused. Codes, tokens, uploaded blocks and diff cursors are kept in
// memory for the length of the run.
// Start: mono BaiduServer.exe <folder> <port>; it runs until Ctrl+C or the end of its standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BaiduServer
{
    static class Program
    {
        // An error answered as Baidu does: HTTP status and {"error_code", "error_msg"}, or an OAuth error
        class Refusal : Exception
        {
            public int Status;
            public object Body;
            public Refusal(int status, int code, string message) : base(message)
            {
                Status = status;
                Body = new { error_code = code, error_msg = message };
            }
            public Refusal(int status, string error, string description) : base(description)
            {
                Status = status;
                Body = new { error = error, error_description = description };
            }
        }

        const int ExpiresIn = 2592000;
        static readonly object Sync = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly char Sep = Path.DirectorySeparatorChar;
        static string Root;
        static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        static readonly Dictionary<string, DateTime> AccessTokens = new Dictionary<string, DateTime>();
        static readonly HashSet<string> RefreshTokens = new HashSet<string>();
        static readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, Dictionary<string, Tuple<long, long, bool>>> Cursors =
            new Dictionary<string, Dictionary<string, Tuple<long, long, bool>>>();

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BaiduServer <folder> <port>");
                return 2;
            }
            Root = Path.GetFullPath(args[0]).TrimEnd(Sep);
            Directory.CreateDirectory(Root);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + int.Parse(args[1]) + "/");
            listener.Start();
            Console.WriteLine("Baidu stand-in for " + Root + " at http://localhost:" + args[1] + "/");

            ManualResetEvent exitEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                exitEvent.Set();
            };
            Thread input = new Thread(() =>
            {
                try
                {
                    while (null != Console.In.ReadLine())
                    {
                    }
                }
                catch (Exception)
                {
                }
                exitEvent.Set();
            });
            input.IsBackground = true;
            input.Start();
            Thread serve = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => Handle(context));
                    }
                }
                catch (Exception)
                {
                }
            });
            serve.IsBackground = true;
            serve.Start();

            exitEvent.WaitOne();
            listener.Close();
            return 0;
        }

        static void Handle(HttpListenerContext context)
        {
            try
            {
                try
                {
                    lock (Sync)
                    {
                        Route(context);
                    }
                }
                catch (Refusal refusal)
                {
                    Reply(context, refusal.Status, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(refusal.Body)));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    Reply(context, 500, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(new { error_code = 1, error_msg = e.Message })));
                }
            }
            catch (Exception e)
            {
                // The answer could not be sent (the client has gone); the server goes on
                Console.Error.WriteLine(e.Message);
            }
        }

        static void Route(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath;
            if (path == "/oauth/2.0/authorize")
            {
                Authorize(context, q["response_type"], q["client_id"]);
                return;
            }
            if (path == "/oauth/2.0/token")
            {
                Send(context, Token(q));
                return;
            }

            // Every other call needs an access token this server gave
            DateTime expires;
            if (q["access_token"] == null || !AccessTokens.TryGetValue(q["access_token"], out expires))
                throw new Refusal(401, 110, "Access token invalid or no longer valid");
            if (expires < DateTime.UtcNow)
                throw new Refusal(401, 111, "Access token expired");

            string method = q["method"];
            if (path == "/rest/2.0/passport/users/getLoggedInUser")
            {
                string name = Path.GetFileName(Root);
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
                Send(context, new { uid = (long)BitConverter.ToUInt32(hash, 0), uname = name, portrait = Hex(hash) });
            }
            else if (path == "/rest/2.0/pcs/quota" && method == "info")
            {
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && (Root + Sep).StartsWith(d.RootDirectory.FullName.TrimEnd(Sep) + Sep, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => d.RootDirectory.FullName.Length).Last();
                Send(context, new { quota = drive.TotalSize, used = drive.TotalSize - drive.AvailableFreeSpace });
            }
            else if (path == "/rest/2.0/pcs/file")
            {
                File(context, method, q);
            }
            else
            {
                throw new Refusal(404, 3, "Open api interface not supported");
            }
        }

        // The authorization page: a new code for the application, shown as text
        static void Authorize(HttpListenerContext context, string responseType, string clientId)
        {
            if (responseType != "code" || string.IsNullOrEmpty(clientId))
                throw new Refusal(400, "invalid_request", "response_type must be code and client_id is required");
            string code = NewSecret();
            Codes[code] = clientId;
            string page = "<html><head><title>Authorization code</title></head><body>" +
                "<p>Copy this authorization code into the program:</p><p id=\"code\">" + code + "</p></body></html>";
            Reply(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
        }

        static object Token(System.Collections.Specialized.NameValueCollection q)
        {
            string clientId;
            if (q["grant_type"] == "authorization_code")
            {
                if (q["code"] == null || !Codes.TryGetValue(q["code"], out clientId) || clientId != q["client_id"])
                    throw new Refusal(400, "invalid_grant", "Invalid authorization code: " + q["code"]);
                Codes.Remove(q["code"]);
            }
            else if (q["grant_type"] == "refresh_token")
            {
                if (q["refresh_token"] == null || !RefreshTokens.Remove(q["refresh_token"]))
                    throw new Refusal(400, "invalid_grant", "Invalid refresh token");
            }
            else
            {
                throw new Refusal(400, "unsupported_grant_type", "The authorization grant type is not supported");
            }
            string accessToken = NewSecret();
            string refreshToken = NewSecret();
            AccessTokens[accessToken] = DateTime.UtcNow.AddSeconds(ExpiresIn);
            RefreshTokens.Add(refreshToken);
            return new
            {
                expires_in = ExpiresIn,
                refresh_token = refreshToken,
                access_token = accessToken,
                session_secret = NewSecret(),
                session_key = NewSecret(),
                scope = string.IsNullOrEmpty(q["scope"]) ? "basic netdisk" : q["scope"]
            };
        }

        // The file and folder calls of /rest/2.0/pcs/file
        static void File(HttpListenerContext context, string method, System.Collections.Specialized.NameValueCollection q)
        {
            if (method == "upload" && q["type"] == "tmpfile")
            {
                byte[] block = Body(context);
                string md5 = Hex(MD5.Create().ComputeHash(block));
                Blocks[md5] = block;
                Send(context, new { md5 = md5 });
            }
            else if (method == "upload" || method == "createsuperfile")
            {
                string local = Local(q["path"]);
                if (Directory.Exists(local) || (System.IO.File.Exists(local) && q["ondup"] != "overwrite"))
                    throw new Refusal(400, 31061, "file already exists");
                byte[] data = Body(context);
                if (method == "createsuperfile")
                {
                    var param = Json.Deserialize<Dictionary<string, object[]>>(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(data))["param"]);
                    var blocks = param["block_list"].Select(md5 => Blocks.ContainsKey((string)md5) ? Blocks[(string)md5] : null).ToArray();
                    if (blocks.Contains(null))
                        throw new Refusal(400, 31363, "block miss in superfile2");
                    data = blocks.SelectMany(block => block).ToArray();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                System.IO.File.WriteAllBytes(local, data);
                var meta = Meta(local);
                meta["md5"] = Hex(MD5.Create().ComputeHash(data));
                Send(context, meta);
            }
            else if (method == "download")
            {
                Download(context, Existing(q["path"]));
            }
            else if (method == "meta")
            {
                Send(context, new { list = new[] { Meta(Existing(q["path"])) } });
            }
            else if (method == "list")
            {
                string local = Existing(q["path"]);
                if (!Directory.Exists(local))
                    throw new Refusal(400, 31066, "file does not exist");
                Send(context, new { list = Directory.GetFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal).Select(Meta).ToArray() });
            }
            else if (method == "mkdir")
            {
                string local = Local(q["path"]);
                if (Directory.Exists(local) || System.IO.File.Exists(local))
                    throw new Refusal(400, 31061, "file already exists");
                Directory.CreateDirectory(local);
                Send(context, Meta(local));
            }
            else if (method == "move")
            {
                string from = Existing(q["from"]), to = Local(q["to"]);
                if (from == Root || to == Root)
                    throw new Refusal(400, 31062, "file name is invalid");
                if (Directory.Exists(to) || System.IO.File.Exists(to))
                    throw new Refusal(400, 31061, "file already exists");
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (Directory.Exists(from))
                    Directory.Move(from, to);
                else
                    System.IO.File.Move(from, to);
                Send(context, new { extra = new { list = new[] { new { to = q["to"], from = q["from"] } } } });
            }
            else if (method == "delete")
            {
                string local = Existing(q["path"]);
                if (local == Root)
                    throw new Refusal(400, 31062, "file name is invalid");
                if (Directory.Exists(local))
                    Directory.Delete(local, true);
                else
                    System.IO.File.Delete(local);
                Send(context, new { });
            }
            else if (method == "diff")
            {
                Diff(context, q["cursor"]);
            }
            else
            {
                throw new Refusal(400, 31023, "param error");
            }
        }

        // The file, whole or the range the Range header names ("bytes=first-last")
        static void Download(HttpListenerContext context, string local)
        {
            if (Directory.Exists(local))
                throw new Refusal(400, 31066, "file does not exist");
            using (FileStream file = System.IO.File.OpenRead(local))
            {
                long first = 0, last = file.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] ends = range.Substring(6).Split('-');
                    first = long.Parse(ends[0]);
                    if (ends[1] != "")
                        last = Math.Min(last, long.Parse(ends[1]));
                    if (first > last)
                        throw new Refusal(416, 31023, "param error");
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + file.Length);
                }
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = last - first + 1;
                file.Seek(first, SeekOrigin.Begin);
                byte[] buffer = new byte[65536];
                for (long left = last - first + 1; left > 0; )
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    context.Response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
                context.Response.OutputStream.Close();
            }
        }

        // What changed in the folder since the cursor's listing (everything, with reset, for an
        // unknown cursor such as "null"); the answer's cursor names the listing now
        static void Diff(HttpListenerContext context, string cursor)
        {
            var now = Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories).ToDictionary(
                local => Cloud(local),
                local => Directory.Exists(local)
                    ? Tuple.Create(Directory.GetLastWriteTimeUtc(local).Ticks, 0L, true)
                    : Tuple.Create(System.IO.File.GetLastWriteTimeUtc(local).Ticks, new FileInfo(local).Length, false));
            Dictionary<string, Tuple<long, long, bool>> before = null;
            bool reset = cursor == null || !Cursors.TryGetValue(cursor, out before);
            if (reset)
                before = new Dictionary<string, Tuple<long, long, bool>>();

            var entries = new Dictionary<string, object>();
            foreach (var entry in now.Where(e => !before.ContainsKey(e.Key) || !before[e.Key].Equals(e.Value)))
            {
                var meta = Meta(Local(entry.Key));
                meta["isdelete"] = 0;
                entries[entry.Key] = meta;
            }
            foreach (var entry in before.Where(e => !now.ContainsKey(e.Key)))
            {
                entries[entry.Key] = new Dictionary<string, object>
                {
                    { "path", entry.Key }, { "ctime", 0 }, { "mtime", 0 }, { "size", 0 },
                    { "isdir", entry.Value.Item3 ? 1 : 0 }, { "isdelete", 1 }
                };
            }
            string next = NewSecret();
            Cursors[next] = now;
            Send(context, new { entries = entries, has_more = false, reset = reset, cursor = next });
        }

        static Dictionary<string, object> Meta(string local)
        {
            bool isDirectory = Directory.Exists(local);
            FileSystemInfo info = isDirectory ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            return new Dictionary<string, object>
            {
                { "path", Cloud(local) },
                { "ctime", Seconds(info.CreationTimeUtc) },
                { "mtime", Seconds(info.LastWriteTimeUtc) },
                { "size", isDirectory ? 0 : ((FileInfo)info).Length },
                { "isdir", isDirectory ? 1 : 0 }
            };
        }

        // The local path of a Baidu path; a path that leaves the folder is refused
        static string Local(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '/')
                throw new Refusal(400, 31062, "file name is invalid");
            string local = Path.GetFullPath(Path.Combine(Root, path.Substring(1).Replace('/', Sep))).TrimEnd(Sep);
            if (local != Root && !local.StartsWith(Root + Sep))
                throw new Refusal(400, 31062, "file name is invalid");
            return local;
        }

        static string Existing(string path)
        {
            string local = Local(path);
            if (!Directory.Exists(local) && !System.IO.File.Exists(local))
                throw new Refusal(404, 31066, "file does not exist");
            return local;
        }

        static string Cloud(string local)
        {
            return "/" + local.Substring(Root.Length).TrimStart(Sep).Replace(Sep, '/');
        }

        static long Seconds(DateTime utc)
        {
            return Math.Max(0, (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        }

        static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }

        static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        static byte[] Body(HttpListenerContext context)
        {
            using (MemoryStream body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        static void Send(HttpListenerContext context, object answer)
        {
            Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(answer)));
        }

        static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }
    }
}
