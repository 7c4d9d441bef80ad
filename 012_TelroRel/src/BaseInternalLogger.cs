/*
 * Shared base for the concrete loggers: Log, LogWarning and LogError each format one line of text
 * with FormatDetails and pass it to the abstract DoLog that a subclass implements. Settings come
 * from a name/value collection, or from appSettings when none was supplied. Init fills in missing
 * values as a chain of defaults. Subclasses must call Init from their own constructors, after
 * storing _settings and after choosing LogFileExt. GetExceptionInfo turns an exception and all its
 * inner exceptions into plain text for any caller.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

namespace TelroRel
{
    public abstract class BaseInternalLogger : IInternalLogger
    {
        /// <summary>
        /// These values are only starting points: Init overwrites the name, path and size. A
        /// subclass must change LogFileExt before Init for it to reach the default file name.
        /// </summary>
        public BaseInternalLogger()
        {
            LogToOutputWindow = false;

            IsLogging = true;
            CompanyName = string.Empty;
            ProductName = string.Empty;
            LogFilePath = string.Empty;
            LogFileName = string.Empty;
            LogFileExt = ".log";
            LogFileMaxSize = 16;
        }

        public virtual void Log(string message, string location = "", Exception exception = null)
        {
            var detail = FormatDetails(Severity.INFORMATION, message, location, exception);
            DoLog(detail);
        }

        public virtual void LogWarning(string message, string location = "", Exception exception = null)
        {
            var detail = FormatDetails(Severity.WARNING, message, location, exception);
            DoLog(detail);
        }

        public virtual void LogError(string message, string location = "", Exception exception = null)
        {
            var detail = FormatDetails(Severity.ERROR, message, location, exception);
            DoLog(detail);
        }

        public virtual void FlushLog()
        {
            
        }

        public virtual bool IsLogging { get; private set; }

        public virtual bool LogToOutputWindow { get; set; }

        public string CompanyName { get; private set; }

        public string ProductName { get; private set; }

        public string LogFilePath { get; private set; }

        public string LogFileName { get; private set; }

        public string LogFileExt { get; set; }

        public UInt64 LogFileMaxSize { get; private set; }

        /// <summary>
        /// Settings read by Init. A subclass constructor may assign this first; otherwise Init
        /// falls back to the application's appSettings.
        /// </summary>
        protected NameValueCollection _settings;

        protected virtual void Init()
        {
            if (null == _settings)
                _settings = ConfigurationManager.AppSettings;
            
            CompanyName = _settings["CompanyName"];
            if (string.IsNullOrEmpty(CompanyName))
                CompanyName = "Contoso";

            // Each default builds on the one before it. With no settings, ProductName takes the
            // company default, and LogFileName becomes ProductName plus LogFileExt, e.g. "Svc"
            // with ".txt" gives "Svc.txt".
            ProductName = _settings["AppName"];
            if (string.IsNullOrEmpty(ProductName))
                ProductName = CompanyName;

            LogFileName = _settings["LogFileName"];
            if (string.IsNullOrEmpty(LogFileName))
                LogFileName = ProductName + LogFileExt;

            LogFilePath = _settings["LogFilePath"];
            if (string.IsNullOrEmpty(LogFilePath))
            {
                // Default path is <CommonApplicationData>\<CompanyName>\Logs\<AppName>\<LogFileName>

                string companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                            CompanyName);
                string logsPath = Path.Combine(companyPath, "Logs");
                string appPath = Path.Combine(logsPath, ProductName);

                LogFilePath = Path.Combine(appPath, LogFileName);
            }

            // A missing LogFileMaxSize setting converts to 0 and replaces the constructor's 16. A
            // non-numeric value makes Convert throw out of Init.
            LogFileMaxSize = Convert.ToUInt64(_settings["LogFileMaxSize"]);
        }

        protected virtual string FormatDetails(Severity severity, string message, string location = "", Exception ex = null)
        {
            // Produces e.g. "<local time> Severity=WARNING Message=disk low Location=Svc.Run".
            // Message or Location is left out when empty, and NUL characters are removed from the
            // message; exception blocks follow on new lines.
            string details = string.Format("{0} Severity={1}{2}{3}",
                                            DateTime.Now.ToString(),
                                            severity.ToString(),
                                            string.IsNullOrEmpty(message) ? string.Empty : " Message=" + message.Replace("\0", string.Empty),
                                            string.IsNullOrEmpty(location) ? string.Empty : " Location=" + location);
            details += GetExceptionInfo(ex);

            return details;
        }

        protected abstract void DoLog(string msg, Exception ex = null);


        public static string GetExceptionInfo(Exception exception)
        {
            string exceptionInfo = string.Empty;
            // Walks the InnerException chain from the outermost exception inward, adding a block
            // of message, source, target site and stack trace for each level. A null exception
            // yields an empty string.
            while (null != exception)
            {
                exceptionInfo += "\r\nMessage\r\n" + exception.Message.ToString() + "\r\n\r\n";
                exceptionInfo += "Source\r\n" + exception.Source + "\r\n\r\n";
                exceptionInfo += "Target site\r\n" + exception.TargetSite + "\r\n\r\n";
                exceptionInfo += "Stack trace\r\n" + exception.StackTrace + "\r\n\r\n";
                exception = exception.InnerException;
            }

            return exceptionInfo;
        }


        public static void DoLogToOutputWindow(string message, Exception exception = null)
        {
            message += GetExceptionInfo(exception);
        }

        /// <summary>
        /// Always writes the Location= and Message= labels, even when location is empty, then
        /// passes the line to the single-argument overload. message must not be null because
        /// Replace is called on it.
        /// </summary>
        public static void DoLogToOutputWindow(Severity severity, string location, string message, Exception exception = null)
        {
            var detail = string.Format("{0} Severity={1} Location={2} Message={3}",
                                DateTime.Now.ToString(),
                                severity.ToString(),
                                string.IsNullOrEmpty(location) ? string.Empty : location,
                                message.Replace("\0", string.Empty));

            detail += GetExceptionInfo(exception);

            DoLogToOutputWindow(detail);
        }
    }

}
