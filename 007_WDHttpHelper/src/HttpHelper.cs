/*
 * Builds synchronous HttpWebRequest objects and turns their responses into strings, streams, XML
 * documents or objects read by DataContract serializers, with JSON helpers beside them. GetRequest
 * adds a rest_method query parameter, the helper's timeout and a cookie container shared by all
 * requests made through this instance. The response methods then call the server, record the
 * status in LastHttpStatusCode and route failures through HandleException. HandleException either
 * rethrows or, for a protocol error whose code is listed as ignorable, logs it and lets the caller
 * get null or an empty string. Logging goes only to the LogString and LogStream delegates, and
 * failures inside them are swallowed.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Configuration;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace WDHttpHelper
{
    /// <summary>
    /// Helper Class to form HTTP requests & get responses
    /// </summary>
    public class HttpHelper
    {
        #region HTTP Header

        public const string REST_METHOD_GET = "GET";
        public const string REST_METHOD_PUT = "PUT";
        public const string REST_METHOD_POST = "POST";

        #endregion

        #region Static members

        /// <summary>
        /// Tokenize uses this array both to split and to trim. The array is public and mutable, so
        /// changing it changes how every later call splits.
        /// </summary>
        public static char[] PathDelimiters = { '/', '\\' };

        /// <summary>
        /// Runs once, before the first use of the type, and sets process-wide ServicePointManager
        /// values, so they apply to every HTTP request in the application domain, not only this
        /// helper's. Certificates are accepted only without policy errors, the Expect: 100-continue
        /// handshake is not used, and each endpoint allows up to 10 concurrent connections.
        /// </summary>
        static HttpHelper()
        {
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(CertificateValidationCallback);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 10;
        }

        /// <summary>
        /// The method that will execute whenever a log entry is recorded
        /// </summary>
        /// <param name="message"></param>
        /// <param name="location"></param>
        /// <param name="forceLogging"></param>
        public delegate void LogStringHandler<T1, T2, T3>(string message, string location = "", bool forceLogging = false);

        /// <summary>
        /// The Event that gets called ever time a log entry is recorded
        /// </summary>
        public LogStringHandler<string, string, bool> LogString;

        /// <summary>
        /// The method that will execute whenever a log entry is recorded
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="location"></param>
        /// <param name="forceLogging"></param>
        public delegate void LogStreamHandler<T1, T2, T3>(Stream stream, string location = "", bool forceLogging = false);

        /// <summary>
        /// The Event that gets called ever time a log entry is recorded
        /// </summary>
        public LogStreamHandler<Stream, string, bool> LogStream;

        #endregion

        #region Member Variables

        /// <summary>
        /// Shared by every request built in GetRequest, so cookies set by one response are sent
        /// with later requests. ResetCookies replaces it, and requests already built keep the old
        /// container.
        /// </summary>
        CookieContainer _cookies = new CookieContainer();
        object _syncRoot = new object();

        /// <summary>
        /// GetRequest copies this into HttpWebRequest.Timeout in milliseconds, so a change affects
        /// only requests built afterwards.
        /// </summary>
        int _WebRequestTimeout = 1800000;  // 30 minutes

        #endregion

        #region Constructors

        /// <summary>
        /// Both arguments are optional. Without a config, the retry and sleep properties fall back
        /// to their defaults; RootFolder is used only by ConvertPath.
        /// </summary>
        public HttpHelper(KeyValueConfigurationCollection config = null, string rootFolder = null)
        {
            Config = config;
            RootFolder = rootFolder;
        }


        #endregion

        #region Properties

        public KeyValueConfigurationCollection Config { get; private set; }

        public string RootFolder { get; private set; }

        /// <summary>
        /// Returns the current container. After ResetCookies it returns the new one, so a reference
        /// obtained earlier no longer matches.
        /// </summary>
        public CookieContainer Cookies
        {
            get { return _cookies; }
        }

        public int WebRequestTimeout
        {
            get
            {
                return _WebRequestTimeout;
            }
            set
            {
                _WebRequestTimeout = value;
            }
        }

        #region Retry Properties

        private ulong _retryCount = 0;
        /// <summary>
        /// Read lazily from the RetryCount config key and cached. A null Config, a missing key or
        /// an unparsable value is swallowed and gives 15. Because 0 also marks "not yet read", a
        /// configured 0 becomes 15 and the key is read again on each access: RetryCount=0 yields
        /// 15, RetryCount=3 yields 3.
        /// </summary>
        public ulong RetryCount
        {
            get
            {
                if (0 == _retryCount)
                {
                    try { _retryCount = Convert.ToUInt64(Config["RetryCount"].Value.ToString()); }
                    catch { }
                    if (0 == _retryCount)
                    {
                        _retryCount = 15;
                    }
                }
                return _retryCount;
            }
        }

        private TimeSpan? _sleepTime = null;
        /// <summary>
        /// Cached after the first successful read. A null Config, a missing key, an unparsable
        /// value or 0 gives 10000. The number is passed to the TimeSpan constructor that takes
        /// ticks, so a configured 5000 becomes new TimeSpan(5000).
        /// </summary>
        public TimeSpan SleepTime
        {
            get
            {
                if (!_sleepTime.HasValue || _sleepTime.HasValue && _sleepTime.Value == TimeSpan.Zero)
                {
                    ulong ms = 0;
                    try { ms = Convert.ToUInt64(Config["SleepTime"].Value.ToString()); }
                    catch { }
                    if (0 == ms)
                    {
                        ms = 10000;
                    }
                    _sleepTime = new TimeSpan((long)ms);
                }
                return (TimeSpan)_sleepTime;
            }
        }

        private ulong _uploadRetryCount = 0;
        /// <summary>
        /// Follows the same lazy rule as RetryCount but reads the UploadRetryCount key: zero or
        /// unreadable means 15.
        /// </summary>
        public ulong UploadRetryCount
        {
            get
            {
                if (0 == _uploadRetryCount)
                {
                    try { _uploadRetryCount = Convert.ToUInt64(Config["UploadRetryCount"].Value.ToString()); }
                    catch { }
                    if (0 == _uploadRetryCount)
                    {
                        _uploadRetryCount = 15;
                    }
                }
                return _uploadRetryCount;
            }
        }

        private TimeSpan? _uploadSleepTime = null;
        /// <summary>
        /// Follows the same rule as SleepTime with the UploadSleepTime key: 10000 is the fallback,
        /// and the number is also passed to the tick constructor.
        /// </summary>
        public TimeSpan UploadSleepTime
        {
            get
            {
                if (!_uploadSleepTime.HasValue || _uploadSleepTime.HasValue && _uploadSleepTime.Value == TimeSpan.Zero)
                {
                    ulong ms = 0;
                    try { ms = Convert.ToUInt64(Config["UploadSleepTime"].Value.ToString()); }
                    catch { }
                    if (0 == ms)
                    {
                        ms = 10000;
                    }
                    _uploadSleepTime = new TimeSpan((long)ms);
                }
                return (TimeSpan)_uploadSleepTime;
            }
        }

        #endregion

        #region HTTP Status

        HttpStatusCode _LastHttpStatusCode = HttpStatusCode.OK;
        /// <summary>
        /// Holds the status of the most recent call through this instance. SaveHttpStatus sets it
        /// from successful responses and HandleException from protocol errors, so each call
        /// overwrites it and concurrent callers see whichever finished last.
        /// </summary>
        public HttpStatusCode LastHttpStatusCode
        {
            get
            {
                return _LastHttpStatusCode;
            }
            protected set
            {
                _LastHttpStatusCode = value;
            }
        }

        #endregion

        #endregion

        #region Methods

        #region Cookie Management

        /// <summary>
        /// Clears all stored cookies by swapping in a new container; only requests created by
        /// GetRequest after this call use it.
        /// </summary>
        public void ResetCookies()
        {
            _cookies = new CookieContainer();
        }
        #endregion

        #region Path Conversions

        /// <summary>
        /// A null or empty path returns an empty string, and a null basePath throws from
        /// StartsWith. When path begins with basePath, every occurrence of basePath is replaced by
        /// RootFolder wrapped in backslashes. For example, basePath "C:\data\", path
        /// "C:\data\x.txt" and RootFolder "root" give "\root\x.txt". Any other path is returned
        /// unchanged.
        /// </summary>
        public string ConvertPath(string basePath, string path)
        {
            if (string.IsNullOrEmpty(path)) { return string.Empty; }
            if (path.StartsWith(basePath))
            {
                return path.Replace(basePath, "\\" + RootFolder + "\\");
            }
            return path;
        }

        #endregion

        #region GetParameters

        /// <summary>
        /// Builds a query string with no leading ? or &amp;. Each pair becomes key=value, joined by
        /// &amp;, and only the value is escaped with Uri.EscapeDataString; a null or empty value
        /// gives just key=. For example {"a":"x y","b":""} gives "a=x%20y&amp;b=". An empty
        /// dictionary gives an empty string; a null one throws.
        /// </summary>
        public string GetParameters(Dictionary<string, string> keyValuePairs)
        {
            var result = string.Empty;
            foreach (var key in keyValuePairs.Keys)
            {
                result += "&" + key + "=";
                var value = keyValuePairs[key];
                if (!string.IsNullOrEmpty(value))
                {
                    result += Uri.EscapeDataString(value);
                }
            }
            // Removes the separator added before the first pair.
            if (result.StartsWith("&"))
            {
                result = result.Substring(1, result.Length - 1);
            }
            // Percent-encodes ( ) ! and ' across the whole string, keys included, because
            // EscapeDataString can leave these characters as they are.
            result = result.Replace("(", "%28");
            result = result.Replace(")", "%29");
            result = result.Replace("!", "%21");
            result = result.Replace("'", "%27");

            return result;
        }

        #endregion

        #region GetRequest

        /// <summary>
        /// Uses GET when method is null or empty. Unless param already contains rest_method=, the
        /// method is appended as a query parameter: "items" becomes "items?rest_method=GET", and
        /// "items?id=1" with PUT becomes "items?id=1&amp;rest_method=PUT". The Uri constructor then
        /// resolves the string relative to url, so a param starting with / replaces url's path. A
        /// null param throws.
        /// </summary>
        public HttpWebRequest GetRequest(Uri url, string param, string method = null, bool logInfo = true)
        {
            var httpMethod = string.IsNullOrEmpty(method) ? REST_METHOD_GET : method;
            if (!param.Contains("rest_method="))
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("rest_method", httpMethod);
                param = param + (param.Contains("?") ? "&" : "?") + GetParameters(dict);
            }
            var uri = new Uri(url, param);
            if (logInfo) { WriteLog(uri.ToString()); }

            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

            request.Timeout = WebRequestTimeout;
            request.MaximumAutomaticRedirections = 10;
            request.AllowAutoRedirect = true;
            request.Method = httpMethod;
            // A POST gets a zero Content-Length because no body is written here. A caller that
            // writes a body has to set the real length first.
            if (request.Method == REST_METHOD_POST)
            {
                request.ContentLength = 0;
            }
            // Attaches this helper's cookie container together with the default credentials of the
            // current process identity.
            if (null != _cookies)
            {
                request.CookieContainer = _cookies;
                request.Credentials = CredentialCache.DefaultCredentials;
            }
            return request;
        }

        #endregion

        #region GetResponse

        /// <summary>
        /// Returns the raw response, which the caller disposes. No ignore codes are passed, so
        /// protocol errors with a non-OK response are rethrown like any other error. Null comes
        /// back only when HandleException returns without throwing.
        /// </summary>
        public WebResponse GetResponse(HttpWebRequest request, bool logInfo = true, bool logStatus = false, bool incrementRetActivity = true)
        {
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                SaveHttpStatus(response, logStatus);
            }
            catch (Exception ex)
            {
                HandleException(ex, null, null, logInfo);
            }
            return response;
        }

        /// <summary>
        /// Same as the overload above but typed as HttpWebResponse and with ignoreCodes. A protocol
        /// error whose status is listed is logged with an "Ignore: " prefix, and null is returned
        /// instead of throwing. A non-null response belongs to the caller.
        /// </summary>
        public HttpWebResponse GetResponse(HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            HttpWebResponse response = null;
            try
            {
                response = request.GetResponse() as HttpWebResponse;
                SaveHttpStatus(response, logStatus);
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return response;
        }

        #endregion

        #region GetResponseObject

        /// <summary>
        /// The response is disposed before returning. With a null type the body is never read: only
        /// the status is recorded and null is returned. Otherwise the body goes through the
        /// DataContractSerializer overload below. An ignored protocol error also leaves the result
        /// null.
        /// </summary>
        public object GetResponseObject(HttpWebRequest request, Type type = null, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            object result = null;
            try
            {
                using (var response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);
                    if (null != type)
                    {
                        result = GetResponseObject(response, type, logInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return result;
        }

        /// <summary>
        /// The whole body is buffered first, and an empty body gives a null stream and therefore a
        /// null result. The stream goes to LogStream before ReadObject and is not rewound, so a log
        /// handler that moves its position changes what the serializer reads.
        /// </summary>
        public object GetResponseObject(WebResponse response, Type type, bool logInfo = true)
        {
            object result = null;
            using (var memStream = GetResponseMemoryStream(response))
            {
                if (logInfo) { WriteLog(memStream); }

                var serializer = new DataContractSerializer(type);
                if (null != memStream)
                {
                    result = serializer.ReadObject(memStream);
                }
            }
            return result;
        }

        #endregion

        #region GetResponseJsonObject

        /// <summary>
        /// JSON counterpart of GetResponseObject. It always reads the body, which must match type
        /// t's data contract, and returns null for an empty body or an ignored protocol error.
        /// </summary>
        public object GetResponseJsonObject(HttpWebRequest request, Type t, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            object result = null;
            try
            {
                using (var response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);
                    result = GetResponseJsonObject(response, t, logInfo);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return result;
        }

        /// <summary>
        /// Same order as the XML overload: buffer, log the stream, then deserialize with
        /// DataContractJsonSerializer. An empty body returns null.
        /// </summary>
        public object GetResponseJsonObject(WebResponse response, Type type, bool logInfo = true)
        {
            object result = null;
            using (var memStream = GetResponseMemoryStream(response))
            {
                if (logInfo) { WriteLog(memStream); }

                var serializer = new DataContractJsonSerializer(type);
                if (null != memStream)
                {
                    result = serializer.ReadObject(memStream);
                }
            }
            return result;
        }

        #endregion

        #region GetResponseXmlDocument

        /// <summary>
        /// Returns null for an empty body or an ignored protocol error; the response is disposed
        /// after the document is loaded.
        /// </summary>
        public XmlDocument GetResponseXmlDocument(HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            XmlDocument result = null;
            try
            {
                using (var response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);
                    result = GetResponseXmlDocument(response, logInfo);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return result;
        }

        public XmlDocument GetResponseXmlDocument(WebResponse response, bool logInfo = true)
        {
            XmlDocument result = null;
            using (var memStream = GetResponseMemoryStream(response))
            {
                if (logInfo) { WriteLog(memStream); }
                if (null != memStream)
                {
                    result = new XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities referenced
                    // by the response.
                    result.XmlResolver = null;
                    result.Load(memStream);
                }
            }
            return result;
        }

        #endregion

        #region GetResponseString

        /// <summary>
        /// Returns an empty string, not null, when a protocol error is ignored or the body is
        /// empty.
        /// </summary>
        public string GetResponseString(HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            string result = string.Empty;
            try
            {
                using (var response = request.GetResponse())
                {
                    SaveHttpStatus(response, logStatus);
                    result = GetResponseString(response, logInfo);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return result;
        }

        public string GetResponseString(WebResponse response, bool logInfo = true)
        {
            string result = string.Empty;
            using (var memStream = GetResponseMemoryStream(response))
            {
                if (null == memStream) { return result; }
                // The buffered bytes were re-encoded as UTF-8 with no byte order mark, so the
                // reader decodes them as UTF-8. Here the decoded text, not the stream, is logged,
                // after it has been read.
                using (TextReader reader = new StreamReader(memStream, true))
                {
                    result = reader.ReadToEnd();
                    if (logInfo) { WriteLog(result); }
                }
            }
            return result;
        }

        #endregion

        #region GetResponseStream

        /// <summary>
        /// Hands back the live network stream with no buffering or logging of the body. The
        /// response is not disposed here, so the caller owns the stream and has to close it. Null
        /// comes back on an ignored protocol error.
        /// </summary>
        public Stream GetResponseStream(HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            Stream stream = null;
            try
            {
                var response = request.GetResponse();
                SaveHttpStatus(response, logStatus);
                stream = response.GetResponseStream();
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return stream;
        }

        #endregion

        #region GetResponseMemoryStream

        /// <summary>
        /// Buffers the full body and passes the buffered stream to LogStream before returning it
        /// without rewinding. Returns null for an empty body or an ignored protocol error.
        /// </summary>
        public MemoryStream GetResponseMemoryStream(HttpWebRequest request, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true, bool logStatus = false)
        {
            MemoryStream target = null;
            try
            {
                var response = request.GetResponse();
                SaveHttpStatus(response, logStatus);
                target = GetResponseMemoryStream(response);
                if (logInfo) { WriteLog(target); }
            }
            catch (Exception ex)
            {
                HandleException(ex, ignoreCodes, msgHeader, logInfo);
            }
            return target;
        }

        /// <summary>
        /// Decodes the body as UTF-8 text and encodes it back to UTF-8 bytes, so the content passes
        /// through UTF-8 decoding rather than being copied byte for byte. An empty body yields null
        /// rather than an empty stream, and the callers above check for that. Disposing the reader
        /// also disposes the response stream.
        /// </summary>
        public MemoryStream GetResponseMemoryStream(WebResponse response)
        {
            MemoryStream target = null;
            using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var content = streamReader.ReadToEnd();
                if (!string.IsNullOrEmpty(content))
                {
                    var byteContent = Encoding.UTF8.GetBytes(content);
                    target = new MemoryStream(byteContent);
                }
            }
            return target;
        }

        #endregion

        #region Handle Specific WebExceptions

        /// <summary>
        /// Rethrows anything that is not a protocol-error WebException, whether given directly or
        /// as the inner exception, so timeouts, name-resolution and other transport failures reach
        /// the caller. For a protocol error it records the response status, logs the description
        /// and the error body, and then rethrows unless the status appears in ignoreCodes. An
        /// ignored error closes the response and returns normally, which is how the callers above
        /// end up returning null or an empty string.
        /// </summary>
        public void HandleException(Exception ex, HttpStatusCode[] ignoreCodes = null, string msgHeader = null, bool logInfo = true)
        {
            WebException webEx = ex as WebException;
            if (null == webEx)
            {
                Exception innerEx = ex.InnerException;
                if (null == innerEx) { throw ex; }
                webEx = innerEx as WebException;
                if (null == webEx) { throw ex; }
            }
            if (webEx.Status != WebExceptionStatus.ProtocolError) { throw ex; }
            
            // Starts from OK. When the exception carries no response, the status stays OK and the
            // final check does not rethrow.
            this.LastHttpStatusCode = HttpStatusCode.OK;
            var httpResponse = (HttpWebResponse)webEx.Response;
            if (null != httpResponse)
            {
                this.LastHttpStatusCode = httpResponse.StatusCode;
            }

            // For example, with ignoreCodes {NotFound} a 404 is logged with an "Ignore: " prefix
            // and swallowed. A 500 is logged with forceLogging set and then rethrown.
            bool ignoreCode = false;
            if (null != ignoreCodes)
            {
                foreach (var errCode in ignoreCodes)
                {
                    if (errCode == this.LastHttpStatusCode)
                    {
                        ignoreCode = true;
                        break;
                    }
                }
            }
            // Failures while logging, including a missing response, are swallowed here so they
            // cannot replace the original exception.
            try
            {
                if (logInfo)
                {
                    var hdr = string.IsNullOrEmpty(msgHeader) ? string.Empty : msgHeader + " - ";
                    hdr = ignoreCode ? "Ignore: " + hdr : hdr;
                    WriteLog(string.Format("{0}{1} - {2}", hdr, httpResponse.StatusDescription, ex.Message), string.Empty, !ignoreCode);
                    WriteLog(httpResponse.GetResponseStream(), string.Empty, !ignoreCode);
                }
            }
            catch { }
            if (!ignoreCode && (this.LastHttpStatusCode != HttpStatusCode.OK))
            {
                throw ex;
            }
            if (null != httpResponse) { httpResponse.Close(); }
        }

        /// <summary>
        /// Extracts the status and body of an HTTP error without throwing. A null exception, a
        /// non-WebException, or one with no response leaves response empty and status OK. The error
        /// body stream is read to the end and closed.
        /// </summary>
        public void GetWebExceptionResponse(Exception ex, out string response, out HttpStatusCode status)
        {
            response = "";
            status = HttpStatusCode.OK;
            if (null != ex)
            {
                WebException webEx = ex as WebException;
                if (null != webEx)
                {
                    HttpWebResponse webResp = (HttpWebResponse)webEx.Response;
                    if (null != webResp)
                    {
                        status = webResp.StatusCode;
                        using (StreamReader rdr = new StreamReader(webResp.GetResponseStream()))
                        {
                            response = rdr.ReadToEnd();
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Forwards to LogStream when a handler is set; exceptions thrown by the handler are
        /// swallowed so logging cannot fail a request.
        /// </summary>
        public void WriteLog(Stream inStream, string location = "", bool forceLogging = false)
        {
            try
            {
                if (null != LogStream)
                {
                    LogStream(inStream, location, forceLogging);
                }
            }
            catch { }
        }

        /// <summary>
        /// String form of WriteLog with the same swallowing of handler failures. HandleException
        /// sets forceLogging to mark errors that are not ignored.
        /// </summary>
        public void WriteLog(string message, string location = "", bool forceLogging = false)
        {
            try
            {
                if (null != LogString)
                {
                    LogString(message, location, forceLogging);
                }
            }
            catch { }
        }

        #endregion

        #region SSL Certificate check
        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors, so a name
        /// mismatch, an untrusted chain or a missing certificate fails the TLS handshake.
        /// </summary>
        public static bool CertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chainSsl,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion

        #region Tokinize

        /// <summary>
        /// Splits on / and \ and drops empty segments, so repeated, leading and trailing separators
        /// vanish: "/a\b//c/" gives ["a", "b", "c"]. A null value throws.
        /// </summary>
        public static string[] Tokenize(string value)
        {
            List<string> results = new List<string>();
            var tokens = value.Split(PathDelimiters, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                var t = token.Trim(PathDelimiters);
                results.Add(t);
            }
            return results.ToArray();
        }

        #endregion

        #region Save Http Status

        /// <summary>
        /// Records the status only for HTTP responses; other WebResponse types leave
        /// LastHttpStatusCode unchanged. With logStatus set, the status name (for example OK) is
        /// logged.
        /// </summary>
        private void SaveHttpStatus(WebResponse response, bool logStatus = false)
        {
            HttpWebResponse httpResponse = response as HttpWebResponse;
            if (null != httpResponse)
            {
                this.LastHttpStatusCode = httpResponse.StatusCode;
                if (logStatus) { WriteLog(LastHttpStatusCode.ToString()); }
            }
        }

        #endregion
    }

    #region JSON Serializer Helper
    /// <summary>
    /// Round-trips objects through DataContractJsonSerializer using UTF-8 text.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Throws for a null json string and for text that does not match T's data contract.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T));
                T result = (T)deserializer.ReadObject(stream);
                return result;
            }
        }

        public static string Serialize(object objectToSerialize)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(objectToSerialize.GetType());
                serializer.WriteObject(stream, objectToSerialize);
                // Rewinds after writing; otherwise the reader would start at the end and return an
                // empty string.
                stream.Position = 0;
                using (var readerStream = new StreamReader(stream))
                {
                    return readerStream.ReadToEnd();
                }
            }
        }
    }
    #endregion
}
