/*
 * Carries the outcome of one web request to callbacks and Completed handlers: a result kind, an
 * optional exception and a caller token. Result is Success until the request code sets something
 * else.
 */
using System;
using System.Linq;
using System.Text;

namespace WDHttpHelper
{
    public class BaseRequestEventArgs : EventArgs
    {
        /// <summary>
        /// A user supplied token for referencing a request
        /// </summary>
        public object UserToken { get; set; }

        public ResultType Result { get; set; }
        public enum ResultType
        {
            Success,
            NetworkError,
            Timeout,
            Unauthorized,
            Cancelled,
            UnknownError
        }
        public Exception Ex { get; set; }

        public BaseRequestEventArgs()
        {
            Result = ResultType.Success;
        }

        /// <summary>
        /// When an exception is set, only its message is returned. Otherwise each public property
        /// of the runtime type, including those added by derived types, is written as one "Name:
        /// value" line.
        /// </summary>
        public override string ToString()
        {
            var properties = this.GetType().GetProperties();
            var s = new StringBuilder();
            if (this.Ex != null)
            {
                s.Append(this.Ex.Message);
            }
            else
            {
                foreach (var prop in properties)
                    s.Append(prop.Name + ": " + prop.GetValue(this, null) + System.Environment.NewLine);
            }
            return s.ToString();
        }
    }
}
