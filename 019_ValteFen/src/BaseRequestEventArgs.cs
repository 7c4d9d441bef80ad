using System;
using System.Linq;
using System.Text;

namespace ValteFen
{
    public class BaseRequestEventArgs : EventArgs
    {
        #region Properties
        public enum ResultType
        {
            Success,
            NetworkError,
            Timeout,
            Unauthorized,
            Cancelled,
            UnknownError
        }
        #endregion

        #region Constructors
        public BaseRequestEventArgs()
        {
            // Success is the default, so failure results must set Result explicitly.
            Result = ResultType.Success;
        }
        #endregion

        #region Public Methods
        public override string ToString()
        {            
            var properties = GetType().GetProperties();
            StringBuilder sb = new StringBuilder();

            // When an exception is present, only its message is written and the property dump is
            // skipped.
            if (this.Ex != null)
            {
                sb.Append(this.Ex.Message);
            }
            else
            {
                foreach (var p in properties)
                {
                    sb.Append(p.Name + ": " + p.GetValue(this, null) + System.Environment.NewLine);
                }
            }

            return sb.ToString();
        }
        #endregion

        #region Properties
        public Object UserToken { get; set; }
        public ResultType Result { get; set; }
        public Exception Ex { get; set; }
        #endregion
    }
}
