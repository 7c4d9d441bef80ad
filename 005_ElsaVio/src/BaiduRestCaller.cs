using System;
using System.Net;
using System.Linq;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Collections.Specialized;
using System.IO;

namespace ElsaVio
{
    // The raw API as described in the documentation
    public class BaiduRestCaller
    {
        #region Constructor

        /// <summary>
        /// ApiUrl starts as the PCS URL. Token, upload and download calls replace it.
        /// </summary>
        public BaiduRestCaller(string appPath)
        {
            AppPath = appPath;
            QueryParameters = new NameValueCollection();

            // Set up with default values
            ApiUrl = PcsApi2Url;
        }

        #endregion

        #region Public Static Variables

        // The possible URLs we need to call when using the API
        public const string OAuth2Url = "https://openapi.baidu.com/oauth/2.0";
        public const string UsersUrl = "https://openapi.baidu.com/rest/2.0/passport/users";
        public const string PcsApi2Url = "https://pcs.baidu.com/rest/2.0/pcs";

        public const string DownloadUrl = "https://d.pcs.baidu.com/rest/2.0/pcs";
        public const string UploadUrl = "https://c.pcs.baidu.com/rest/2.0/pcs";

        // The appSetting BaiduServer (a base address such as http://localhost:18799) takes the
        // place of the scheme, host and port of Baidu's addresses; empty means Baidu's own. Read
        // once, before System.Web's first use, which on Mono can hide the program's appSettings.
        public static readonly string Server = System.Configuration.ConfigurationManager.AppSettings["BaiduServer"];

        // A Baidu address with the scheme, host and port of BaiduServer when it is set
        public static string ServerUrl(string url)
        {
            if (string.IsNullOrEmpty(Server) || !new Uri(url).Host.EndsWith(".baidu.com"))
            {
                return url;
            }
            return Server.TrimEnd('/') + url.Substring(url.IndexOf('/', url.IndexOf("://") + 3));
        }

        #endregion

        #region Public Properties

        // Base Path that comes before any other operations in the URL
        public string AppPath { get; protected set; }
        // This text comes after the base url and appPath
        public string ApiUrl { get; set; }
        // The operation we are calling on the service
        public string Operation { get; set; }
        // List of all the parameters we want to pass in the query string
        public NameValueCollection QueryParameters { get; set; }
        // range to download
        public Tuple<long, long> Range
        {
            // Holds inclusive byte offsets that are sent as a Range header. Null means the whole
            // resource.
            get;
            set;
        }
        // for putting data
        public byte[] Body
        {
            // PUT and POST send this when it is non-null. GET requests never send it.
            get;
            set;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// The indexer replaces any earlier access_token or method value. The method parameter is
        /// left out when methodValue is null or empty.
        /// </summary>
        public void InitParameters(Session session, string methodValue)
        {
            QueryParameters["access_token"] = session.AccessToken;
            if (!string.IsNullOrEmpty(methodValue))
            {
                QueryParameters["method"] = methodValue;
            }
        }

        // Make a request to the API if we are expecting binary back, such as during a download
        public Stream GetRequest()
        {
            // Create a Web request
            HttpWebRequest webRequest = CreateRequest();
            // Get the response stream
            Stream resultStream = GetResponseStream(webRequest);
            return resultStream;
        }

        // Make a request to the API if we are expecting JSON back
        public object GetRequest(Type returnType)
        {
            // Create a Web request
            HttpWebRequest webRequest = CreateRequest();
            object result = GetJsonResponse(webRequest, returnType);
            return result;
        }

        // Make a PUT request to the API if we are not expecting a response
        public void PutRequest()
        {
            // Create a Web request
            HttpWebRequest webRequest = CreatePutRequest();
            // Get the response stream
            Stream resultStream = GetResponseStream(webRequest);
            // We aren't expecting a response, so we'll close this stream
            resultStream.Dispose();
        }

        // Make a PUT request to the API if we are expecting JSON back
        public object PutRequest(Type returnType)
        {
            // Create a Web request
            HttpWebRequest webRequest = CreatePutRequest();
            object result = GetJsonResponse(webRequest, returnType);
            return result;
        }

        // Make a POST request to the API if we are not expecting a response
        public void PostRequest()
        {
            // Create a Web request
            HttpWebRequest webRequest = CreatePostRequest();
            // Get the response stream
            Stream resultStream = GetResponseStream(webRequest);
            // We aren't expecting a response, so we'll close this stream
            resultStream.Dispose();
        }

        // Make a POST request to the API if we are expecting JSON back
        public object PostRequest(Type returnType)
        {
            // Create a Web request
            HttpWebRequest webRequest = CreatePostRequest();
            // Get the JSON response
            object result = GetJsonResponse(webRequest, returnType);
            return result;
        }

        /// <summary>
        /// WebClient sends the values as a form-encoded body, and the query string still comes from
        /// QueryParameters. Range and Body are not applied here.
        /// </summary>
        public void UploadValues(NameValueCollection values)
        {
            // Construct Uri
            string requestString = FormatUri();

            // Create a Uri object
            Uri requestUri = new Uri(requestString);

            // Use standard web client methods to upload the values
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.UploadValues(requestUri, values);
                }
            }
            catch (WebException ex)
            {
                throw new BaiduApiException("Error upload values", ex);
            }
        }

        #endregion

        #region Protected Functions

        // Configure a http request for sending
        protected HttpWebRequest CreateRequest()
        {
            // Create the complete URI with the query string
            string requestString = FormatUri();

            // Create a Web request
            HttpWebRequest webRequest = WebRequest.Create(requestString) as HttpWebRequest;

            // Set download range
            if (Range != null)
            {
                // Both offsets are inclusive, so (0, 1023) asks for the first 1024 bytes.
                webRequest.AddRange(Range.Item1, Range.Item2);
            }

            return webRequest;
        }

        private string FormatUri()
        {
            string queryString = GetQueryParameters();

            // Example: ApiUrl ".../pcs", Operation "file" and query "method=meta&path=%2fa" give
            // ".../pcs/file?method=meta&path=%2fa". Keys keep their insertion order.
            string requestString = string.Format("{0}/{1}?{2}", ApiUrl, Operation, queryString);
            return ServerUrl(requestString);
        }

        // Configure a http request for sending
        protected HttpWebRequest CreatePutRequest()
        {
            HttpWebRequest webRequest = CreateRequest();

            webRequest.Method = "PUT";
            webRequest.ContentType = "";

            // The body must be written after Method and ContentType are set. GetRequestStream
            // starts the request, and headers can't change after that.
            this.WriteBodyToRequestStream( webRequest );

            return webRequest;
        }

        // Configure a http request for sending
        protected HttpWebRequest CreatePostRequest()
        {
            HttpWebRequest webRequest = CreateRequest();

            webRequest.Method = "POST";
            webRequest.Accept  = "*/*";
            webRequest.ContentType  = "application/x-www-form-urlencoded";
            webRequest.ContentType = "";

            this.WriteBodyToRequestStream( webRequest );

            return webRequest;
        }

        protected virtual void WriteBodyToRequestStream(HttpWebRequest request)
        {
            if (Body != null)
            {
                // ContentLength is set before GetRequestStream and must equal the number of bytes
                // written. With a null Body, a zero length and no body are sent.
                request.ContentLength = Body.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write( Body, 0, Body.Length );
                }
            }
            else
            {
                // Mono sends no length for an empty PUT or POST, and servers answer that with 411
                request.ContentLength = 0;
            }
        }

        // Send the request and get the response stream
        protected virtual Stream GetResponseStream(HttpWebRequest request)
        {
            // Non-success statuses throw WebException from GetResponse, which is rethrown wrapped
            // in BaiduApiException. The caller owns the returned stream and must dispose it to
            // release the response.
            try
            {
                // Get the response from the server
                WebResponse webResponse = request.GetResponse();

                // Get the response stream
                Stream responseStream = webResponse.GetResponseStream();

                return responseStream;
            }
            catch (WebException ex)
            {
                throw new BaiduApiException("Error getting web response", ex);
            }
        }

        // Send the request and read the JSON response
        protected object GetJsonResponse(HttpWebRequest request, Type returnType)
        {
            using (Stream resultStream = GetResponseStream(request))
            {
                // Malformed JSON throws SerializationException rather than BaiduApiException. JSON
                // keys missing from the JSON leave their properties at default values. The stream
                // is disposed even if reading fails.
                object result = DeserializeJsonData(resultStream, returnType);
                return result;
            }
        }

        // Retrieving data from the service
        protected static object DeserializeJsonData(Stream stream, Type returnType)
        {
            // Set up data contract with Json serializer
            DataContractJsonSerializer ser = new DataContractJsonSerializer(returnType);

            // Read data structure from response message
            object data = ser.ReadObject(stream);

            return data;
        }

        // Turn the request paramaters into a string
        protected string GetParameters(NameValueCollection parameters)
        {
            // A key with several values gives one pair per value, for example path=a&path=b. Only
            // values are URL-encoded, so "/a b" becomes %2fa+b. An empty collection gives an empty
            // string, leaving the URL ending in "?".
            var paramArray = parameters.AllKeys.SelectMany(
                key => parameters.GetValues(key),
                (key, value) => key + "=" + HttpUtility.UrlEncode(value));

            string[] parameterArray = paramArray.ToArray();

            string parameterString = string.Join("&", parameterArray);
            return parameterString;
        }

        // Turn the query parameters into a string
        protected string GetQueryParameters()
        {
            string queryString = GetParameters(QueryParameters);
            return queryString;
        }

        #endregion
    }
}
