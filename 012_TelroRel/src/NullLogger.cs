/*
 * An IInternalLogger that does nothing: every logging call is ignored, IsLogging reports false,
 * and every name, path and size property returns empty or zero. Logger hands out one shared
 * instance whenever its log type is NULL.
 */
using System;

namespace TelroRel
{
    public class NullLogger : IInternalLogger
    {
        #region Constructors

        public NullLogger()
        { }

        #endregion

        public void Log(string message, string location = "", Exception exception = null)
        {
            // Nothing to do here.
        }

        public void LogWarning(string message, string location = "", Exception exception = null)
        {
            // Nothing to do here.
        }

        public void LogError(string message, string location = "", Exception exception = null)
        {
            // Nothing to do here.
        }

        public void FlushLog()
        {
            // Nothing to do here.
        }

        public bool IsLogging { get { return false; } }

        /// <summary>
        /// The setter discards the value, so LogToOutputWindow always stays false.
        /// </summary>
        public bool LogToOutputWindow { get { return false; } set { } }

        public UInt64 LogFileMaxSize { get { return 0; } }

        public string LogFileName { get { return string.Empty; } }

        public string LogFilePath { get { return string.Empty; } }

        public string CompanyName { get { return string.Empty; } }

        public string ProductName { get { return string.Empty; } }
    }
}
