using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.ComponentModel;

namespace WDHttpHelper
{
    /// <summary>
    /// One instance runs one request: a second BeginAsync throws to its caller, and the shared
    /// wait handle is signalled once per completion.
    /// </summary>
    public abstract class BaseWebRequest<T> :ICancelableRequest where T : BaseRequestEventArgs, new()
    {
        protected BaseWebRequest()
        { }

        private bool _started = false;
        private WebClient _webClient;
        private T _results;
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);

        /// <summary>
        /// HTTP method applied to API request. Example: GET, POST, PUT, DELETE, etc.
        /// </summary>
        protected abstract string Method { get; }

        /// <summary>
        /// Callback for the web request end call
        /// </summary>
        public delegate void CompletedCallback(T results);
        private CompletedCallback _callback = null;

        /// <summary>
        /// The URL to make the API call on
        /// </summary>
        protected abstract string Url { get; }

        /// <summary>
        /// The data to post to the API
        /// </summary>
        protected abstract string BodyData { get; }

        /// <summary>
        /// Takes the response from the API call and returns the details
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        protected abstract T GetResults(object result);

        /// <summary>
        /// Add http request headers after derived types have been constructed
        /// </summary>
        protected Dictionary<HttpRequestHeader, string> Headers { get; set; }

        /// <summary>
        /// Makes a synchronous web rest call and waits for the response
        /// </summary>
        /// <returns>All results of the web request</returns>
        public T Begin(int timeoutMs = -1)
        {
            // Blocks the caller until the request completes or the timeout passes; -1 waits
            // without limit.
            BeginAsync();
            return EndAsync(timeoutMs);
        }

        /// <summary>
        /// Makes an asynchronous web rest call that will call the callback on completion. 
        /// Calls Completed event.
        /// </summary>
        /// <param name="userToken">User specified token to identify request. Added to results.UserToken before callbacks are executed.</param>
        /// <param name="callback">Callback executed with the request results</param>
        public void BeginAsync(object userToken = null, CompletedCallback callback = null)
        {
            // Setup runs on a pool thread, so the "already started" check is made before it is
            // queued, where the exception reaches the caller of BeginAsync.
            lock (_waitHandle)
            {
                if (_started)
                    throw new InvalidOperationException("Request already started");
                _started = true;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                _callback = callback;
                _webClient = new WebClient();
                
                if (Headers != null && Headers.Count > 0)
                    foreach (var key in Headers.Keys)
                        _webClient.Headers[key] = Headers[key];

                string url = Url;

                // A URL that is not a well-formed absolute URI is escaped before the Uri
                // constructor sees it; an escaped relative URL still makes new Uri throw.
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                    url = Uri.EscapeUriString(url);

                // Only GET, PUT, POST and DELETE start a request; any other method completes at
                // once as a NetworkError with a NotSupportedException.
                switch (Method)
                {
                    case "GET":
                        _webClient.OpenReadCompleted += _webClient_OpenReadCompleted;
                        _webClient.OpenReadAsync(new Uri(url), userToken);
                        break;
                    case "PUT":
                    case "POST":
                    case "DELETE":
                        _webClient.UploadStringCompleted += _webClient_UploadStringCompleted;
                        _webClient.UploadStringAsync(new Uri(url), Method, BodyData, userToken);
                        break;
                    default:
                        _webClient_Completed(_webClient, new AsyncCompletedEventArgs(new NotSupportedException(Method), false, userToken), null);
                        break;
                }
            }, null);
        }

        /// <summary>
        /// Causes the current context to wait for the results of a BeginAsync call
        /// </summary>
        /// <returns></returns>
        public T EndAsync(int timeoutMs = -1)
        {
            // On timeout a fresh Timeout result is returned, and the request keeps running and may
            // still fire the callback and Completed later.
            if (!_waitHandle.WaitOne(timeoutMs))
            {
                var results = new T();
                results.Result = BaseRequestEventArgs.ResultType.Timeout;
                return results;
            }
            return _results;
        }

        /// <summary>
        /// Reading e.Result throws when the operation failed or was cancelled; that case is left to
        /// the Error and Cancelled checks below.
        /// </summary>
        void _webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            object result = null;
            try { result = e.Result; }
            catch { }
            _webClient_Completed(sender, e, result);
        }

        void _webClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            object result = null;

            try
            {
                result = e.Result;
            }
            catch { }

            _webClient_Completed(sender, e, result);

        }

        /// <summary>
        /// Processes the results from the web request, signals waiting callers and 
        /// raises the callback and the Completed event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="result"></param>
        void _webClient_Completed(object sender, AsyncCompletedEventArgs e, object result)
        {
            
            // An error occurred
            try
            {
                // WebClient reports a cancelled call with a RequestCanceled error as well, so the
                // error branch is taken only when the call was not cancelled.
                if (e.Error != null && !e.Cancelled)
                {
                    if (e.Error is WebException)
                    {
                        // The web request result type, network by default
                        var result_type = BaseRequestEventArgs.ResultType.NetworkError;

                        // Specific status of the web exception
                        var status = ((WebException)e.Error).Status;

                        // HTTP response of the result set, if any
                        var response = ((WebException)e.Error).Response as HttpWebResponse;

                        // On protocol or unknown errors we look at the HTTP status code
                        if ((status == WebExceptionStatus.ProtocolError || status == WebExceptionStatus.UnknownError) && response != null)
                        {
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                    result_type = BaseRequestEventArgs.ResultType.Unauthorized;
                                    break;
                                default:
                                    break;
                            }
                        }
                        _results = new T() { Result = result_type, Ex = e.Error };
                    } //else we have an undefined network exception
                    else _results = new T() { Result = BaseRequestEventArgs.ResultType.NetworkError, Ex = e.Error }; 
                    
                } else if (e.Cancelled)
                {
                    _results = new T() {Result = BaseRequestEventArgs.ResultType.Cancelled};
                } 
                else
                {
                    // GetResults may return null; then UserToken is not set and null reaches
                    // waiters and handlers.
                    _results = GetResults(result);
                }
                if(_results != null) _results.UserToken = e.UserState;
                
                
            }
            catch {_results = new T() {Result = BaseRequestEventArgs.ResultType.NetworkError};}
            
            // Waiters are released before the callback and the Completed event run, so EndAsync
            // can return while handlers are still executing.
            _waitHandle.Set();
            if (_callback != null)
                _callback(_results);

            var handler = Completed;
            if (handler != null)
                handler(this, _results);
        }

        /// <summary>
        /// Cancels the currently executing HTTP web request and raises the Cancelled signal 
        /// in the Completed event
        /// </summary>
        public void CancelRequest()
        {
            // Before the worker thread has created the client, this does nothing and the request
            // still runs.
            if (_webClient != null && _webClient.IsBusy)
            {
                _webClient.CancelAsync();
            }
        }

        /// <summary>
        /// Raised when callback has finished executing. 
        /// </summary>
        public event EventHandler<T> Completed;
    }
}
