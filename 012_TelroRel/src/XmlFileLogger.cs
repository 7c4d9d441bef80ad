/*
 * Sends log calls to an XmlLogger that keeps entries in an XML document. The public Log,
 * LogWarning and LogError overrides pass severity, location, message and exception straight to
 * XmlLogger, which builds the element itself. FormatDetails and DoLog form a second route, where
 * the entry is first written as XML text and then parsed.
 */
using System;
using System.Collections.Specialized;

namespace TelroRel
{
    public class XmlFileLogger : BaseInternalLogger
    {
        private XmlLogger _xmlLogger;

        #region Constructors

        public XmlFileLogger()
        {
            Init();
        }

        public XmlFileLogger(NameValueCollection settings)
        {
            _settings = settings;
            Init();
        }

        #endregion

        protected override void Init()
        {
            // Set before base.Init so a default file name ends in .xml.
            LogFileExt = ".xml";

            base.Init();

            _xmlLogger = new XmlLogger();
            _xmlLogger.Company = CompanyName;
            _xmlLogger.Product = ProductName;
            // XmlLogger's setter only creates the target directory; the file is written later by
            // its save timer.
            _xmlLogger.LogFilePath = LogFilePath;
        }

        /// <summary>
        /// Builds one self-closing LogEntry element; message and location are XML-escaped
        /// before insertion.
        /// </summary>
        protected override string FormatDetails(Severity severity, string message, string location = "", Exception ex = null)
        {
            // SecurityElement.Escape turns characters such as <, & and quotes into entities. A
            // message a<b is therefore written as Message="a&lt;b", and the text stays parseable.
            string details = string.Format("<LogEntry Time=\"{0}\" Severity=\"{1}\"{2}{3}",
                                            DateTime.Now.ToString(),
                                            severity.ToString(),
                                            string.IsNullOrEmpty(message) ? string.Empty : " Message=\"" + System.Security.SecurityElement.Escape(message.Replace("\0", string.Empty)) + "\"",
                                            string.IsNullOrEmpty(location) ? string.Empty : " Location=\"" + System.Security.SecurityElement.Escape(location) + "\"");
            details += GetExceptionInfo(ex);
            details += " />";

            return details;
        }

        protected override void DoLog(string msg, Exception ex = null)
        {
            _xmlLogger.Log(msg, LogToOutputWindow, ex);
        }

        public override void Log(string message, string location = "", Exception exception = null)
        {
            _xmlLogger.Log(Severity.INFORMATION, location, message, LogToOutputWindow, exception);
        }

        public override void LogWarning(string message, string location = "", Exception exception = null)
        {
            _xmlLogger.Log(Severity.WARNING, location, message, LogToOutputWindow, exception);
        }

        public override void LogError(string message, string location = "", Exception exception = null)
        {
            _xmlLogger.Log(Severity.ERROR, location, message, LogToOutputWindow, exception);
        }

        public override void FlushLog()
        {
            _xmlLogger.FlushLog();
        }
    }
}
