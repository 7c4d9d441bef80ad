using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;

namespace ValteFen
{
    public abstract class BaseWebRequest<T> : ICancelableRequest where T : BaseRequestEventArgs, new()
    {
        #region Types

        public delegate void CompletedCallback(T results);
        #endregion

        #region Variables

        private bool _started = false;
        private WebClient _webClient;
        private T _results;
        private CompletedCallback _callback;

        // A handle to tell the synchronous Begin method when the asynchronous request completes.
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);

        public event EventHandler<T> Completed;
        #endregion

        #region Abstract Members
        protected abstract T GetResults(object result);

        protected abstract string Method { get; }

        protected abstract string Url { get; }

        protected abstract string BodyData { get; }
        #endregion

        #region Public Methods
        public T Begin(int timeoutMs = System.Threading.Timeout.Infinite)
        {
            this.BeginAsync(null, null);
            // Blocks the calling thread. On timeout a fresh Timeout result is returned while the
            // request keeps running.
            return this.EndAsync(timeoutMs);
        }

        public void BeginAsync(Object userToken = null, CompletedCallback callback = null)
        {
            // Checked before the work is queued, so a second call throws to its caller.
            lock (_waitHandle)
            {
                if (_started)
                    throw new InvalidOperationException("Request already started");
                _started = true;
            }

            ThreadPool.QueueUserWorkItem(o =>
                                {
                                    _callback = callback;

                                    _webClient = new WebClient();

                                    // Headers
                                    if (Headers != null && Headers.Count > 0)
                                    {
                                        foreach (HttpRequestHeader key in Headers.Keys)
                                            _webClient.Headers[key] = Headers[key];
                                    }

                                    string urlToCreate = Url;
                                    // Only malformed URLs are escaped, so an already-escaped URL
                                    // is not escaped twice.
                                    if (!Uri.IsWellFormedUriString(urlToCreate, UriKind.Absolute))
                                        urlToCreate = Uri.EscapeUriString(urlToCreate);

                                    // Any other method starts no request and completes at once as
                                    // a NetworkError with a NotSupportedException.
                                    switch (Method)
                                    {
                                        case "GET":
                                            _webClient.OpenReadCompleted += _webClient_OpenReadCompleted;
                                            _webClient.OpenReadAsync(new Uri(urlToCreate), userToken);
                                            break;
                                        case "PUT":
                                        case "POST":    
                                        case "DELETE":
                                            _webClient.UploadStringCompleted += _webClient_UploadStringCompleted;
                                            _webClient.UploadStringAsync(new Uri(urlToCreate), Method, BodyData, userToken);
                                            break;
                                        default:
                                            _webClient_Completed(_webClient, new AsyncCompletedEventArgs(new NotSupportedException(Method), false, userToken), null);
                                            break;
                                    }
                                });
        }

        public T EndAsync(int timeoutMs = System.Threading.Timeout.Infinite)
        {
            if (!_waitHandle.WaitOne(timeoutMs))
            {
                T results = Activator.CreateInstance<T>();
                results.Result = BaseRequestEventArgs.ResultType.Timeout;
                return results;
            }

            return _results;
        }
        #endregion

        #region Event Handlers
        void _webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            object result;
            try
            {
                // Reading Result rethrows the request's error; it is swallowed here because
                // e.Error is examined in _webClient_Completed.
                result = e.Result;
            }
            catch
            {
                result = null;
            }
            _webClient_Completed(sender, e, result);
        }

        void _webClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            object result;
            try
            {
                result = e.Result;
            }
            catch
            {
                result = null;
            }
            _webClient_Completed(sender, e, result);
        }

        void _webClient_Completed(object sender, AsyncCompletedEventArgs e, object result)
        {
            try
            {
                if (e.Error != null)
                {
                    if (e.Error is WebException)
                    {
                        BaseRequestEventArgs.ResultType type = BaseRequestEventArgs.ResultType.NetworkError;
                        WebExceptionStatus status = ((WebException)e.Error).Status;
                        // Response is null for errors without a reply, such as a failed name
                        // lookup; such an error stays a NetworkError.
                        HttpWebResponse response = ((WebException)e.Error).Response as HttpWebResponse;
                        HttpStatusCode code = response != null ? response.StatusCode : 0;

                        switch (status)
                        {
                            case WebExceptionStatus.ProtocolError:
                            case WebExceptionStatus.UnknownError:
                                switch (code)
                                {
                                    case HttpStatusCode.Unauthorized:
                                        type = BaseRequestEventArgs.ResultType.Unauthorized;
                                        break;
                                }
                                break;
                        }

                        _results = new T { Result = type, Ex = e.Error };
                    }
                    else
                    {
                        _results = new T { Result = BaseRequestEventArgs.ResultType.NetworkError, Ex = e.Error };
                    }
                }
                else if (e.Cancelled)
                {
                    _results = new T { Result = BaseRequestEventArgs.ResultType.Cancelled };
                }
                else
                {
                    _results = GetResults(result);
                }

                if (_results != null)
                {
                    _results.UserToken = e.UserState;
                }
            }
            catch
            {
                // Covers a GetResults that throws, so waiters and callbacks always get a non-null
                // result.
                _results = new T { Result = BaseRequestEventArgs.ResultType.NetworkError };
            }

            // Tell the synchronous thread we're done
            _waitHandle.Set();

            // Fire callback
            if (_callback != null)
                _callback(_results);

            // Raise Event
            EventHandler<T> handler = Completed;
            if (handler != null)
                handler(this, _results);
        }
        #endregion

        #region Properties
        protected Dictionary<HttpRequestHeader, String> Headers { get; set; }
        #endregion

        #region Public Methods
        public void CancelRequest()
        {
            // Before BeginAsync's work item has created the client, this does nothing.
            if (_webClient != null && _webClient.IsBusy)
            {
                _webClient.CancelAsync();
            }
        }
        #endregion
    }
}
