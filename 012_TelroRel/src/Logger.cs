using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TelroRel
{
    /// <summary>
    /// Front end that reads the log type and file settings and hands calls to a shared
    /// IInternalLogger chosen by type.
    /// </summary>
    public class Logger
    {
        #region Data Members
        private static NullLogger _nullLogger = new NullLogger();

        /// <summary>
        /// Static, so every Logger instance with the same key shares one underlying logger and its
        /// open file.
        /// </summary>
        private static Dictionary<string, IInternalLogger> _internalLoggers = new Dictionary<string, IInternalLogger>();

        public NameValueCollection Settings { get; set; }
        public UInt64 LogFileMaxSize { get; private set; }

        public string LogFileName { get; private set; }
        public string LogFilePath { get; private set; }
        public string CompanyName { get; private set; }
        public string ProductName { get; private set; }

        public LogType LogType { get; private set; }

        public bool IsLogging 
        { 
            get { return InternalLogger.IsLogging; } 
        }

        public bool LogToOutputWindow
        {
            get { return InternalLogger.LogToOutputWindow; }
            set { InternalLogger.LogToOutputWindow = value; }
        }

        /// <summary>
        /// Lazily creates and caches the logger for the current key; a NULL log type always gets
        /// the shared NullLogger.
        /// </summary>
        public IInternalLogger InternalLogger
        {
            get
            {
                if (LogType.NULL == LogType) return _nullLogger;

                var key = InternalLoggerKey;
                if (_internalLoggers.Keys.Contains(key))
                {
                    return _internalLoggers[key];
                }
                else
                {
                    IInternalLogger logger = null;
                    // The constructor receives Settings, so the internal logger reads the same
                    // collection as this Logger.
                    switch (LogType)
                    {
                        case LogType.EVENT:
                            logger = new EventLogger(Settings);
                            break;
                        case LogType.TXT:
                            logger = new TxtFileLogger(Settings);
                            break;
                        case LogType.XML:
                            logger = new XmlFileLogger(Settings);
                            break;
                    }

                    _internalLoggers.Add(key, logger); 
                }

                return _internalLoggers[key];
            }
            set
            {
                // Dictionary.Add throws if a logger is already cached under this key, so this only
                // works before first use.
                _internalLoggers.Add(InternalLoggerKey, value); 
            }
        }

        #endregion

        #region Constructors

        public Logger()
        {
            Init();
        }

        public Logger(NameValueCollection settings)
        {
            Settings = settings;
            Init();
        }

        /// <summary>
        /// Builds settings in memory instead of reading configuration; a null argument still adds
        /// its key with a null value, which GetSettings replaces with its default.
        /// </summary>
        public Logger(LogType type,
                      string companyName = null,
                      string appName = null, 
                      string logFileName = null,
                      string logFileDirectory = null,
                      UInt64 logFileMaxSize = 16)
        {
            Settings = new NameValueCollection();
            Settings.Add("LogType", type.ToString());
            Settings.Add("CompanyName", companyName);
            Settings.Add("AppName", appName);
            Settings.Add("LogFileName", logFileName);
            // The path is set only when both directory and file name are given; otherwise the
            // default path under CommonApplicationData is used.
            string logFilePath = (null == logFileDirectory || null == logFileName) ? null : Path.Combine(logFileDirectory, logFileName);
            Settings.Add("LogFilePath", logFilePath);
            Settings.Add("LogFileMaxSize", logFileMaxSize.ToString());

            Init();
        }

        #endregion

        #region Public Methods

        protected void Init()
        {
            string type = string.Empty;
            try
            {
                // An empty collection is treated the same as none and replaced by appSettings, so
                // the other constructor cannot opt out of configuration with an empty collection.
                if (null == Settings || Settings.Count == 0)
                    Settings = ConfigurationManager.AppSettings;

                type = Settings["LogType"];
            }
            catch
            {
            }

            // A missing LogType means no logging; the value is upper-cased so "txt" matches
            // LogType.TXT, and an unknown name makes Enum.Parse throw from the constructor.
            if (string.IsNullOrEmpty(type))
                type = "NULL";
            else
                type = type.ToUpper();

            LogType = (LogType)Enum.Parse(typeof(LogType), type);

            GetSettings();
        }

        /// <summary>
        /// Mirrors BaseInternalLogger.Init so that the cache key computed here matches the path the
        /// internal logger uses.
        /// </summary>
        protected virtual void GetSettings()
        {
            if (null == Settings)
                Settings = ConfigurationManager.AppSettings;

            CompanyName = Settings["CompanyName"];
            if (string.IsNullOrEmpty(CompanyName))
                CompanyName = "Contoso";

            ProductName = Settings["AppName"];
            if (string.IsNullOrEmpty(ProductName))
                ProductName = CompanyName;

            LogFileName = Settings["LogFileName"];
            if (string.IsNullOrEmpty(LogFileName))
                LogFileName = ProductName + ".log"; 
            
            LogFilePath = Settings["LogFilePath"];
            if (string.IsNullOrEmpty(LogFilePath))
            {
                // Default path is <CommonApplicationData>\<CompanyName>\Logs\<AppName>\<LogFileName>

                string companyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                            CompanyName);
                string logsPath = Path.Combine(companyPath, "Logs");
                string appPath = Path.Combine(logsPath, ProductName);

                LogFilePath = Path.Combine(appPath, LogFileName);
            }

            // A missing value becomes 0; the internal logger reads its own size limit from
            // Settings rather than from this property.
            LogFileMaxSize = Convert.ToUInt64(Settings["LogFileMaxSize"]);
        }

        /// <summary>
        /// Log to the message file indicated.
        /// </summary>
        /// <param name="message" type="string">The message to log.</param>
        /// <param name="location" type="string">(Optional) Code location, e.g.: namespace.class.member.  Defaults to unknown.</param>
        /// <param name="exception" type="Exception">(Optional) Exception to log.  Defaults to null.</param>
        /// <param name="stackFrameLevel" type="int">The stack frame level that should be used when looking up the call stack for the method that made the logging call - created via reflection. If more than zero, will override the location value.</param> 
        public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            try
            {
                // The caller's location wins when given; location.Count() throws on null, and that
                // exception is swallowed by the catch below, dropping the entry.
                if (stackFrameLevel > 0 && location.Count() == 0)
                {
                    location = GetLocation(stackFrameLevel);
                }

                // Logging failures are swallowed so that a logging fault never reaches the caller.
                InternalLogger.Log(message, location, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Log Warning to the message file indicated.
        /// </summary>
        /// <param name="message" type="string">The message to log.</param>
        /// <param name="location" type="string">(Optional) Code location, e.g.: namespace.class.member.  Defaults to unknown.</param>
        /// <param name="exception" type="Exception">(Optional) Exception to log.  Defaults to null.</param>
        /// <param name="stackFrameLevel" type="int">The stack frame level that should be used when looking up the call stack for the method that made the logging call - created via reflection. If more than zero, will override the location value.</param> 
        public void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            try
            {
                if (stackFrameLevel > 0 && location.Count() == 0)
                {
                    location = GetLocation(stackFrameLevel);
                }

                InternalLogger.LogWarning(message, location, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Log Error to the message file indicated.
        /// </summary>
        /// <param name="message" type="string">The message to log.</param>
        /// <param name="location" type="string">(Optional) Code location, e.g.: namespace.class.member.  Defaults to unknown.</param>
        /// <param name="exception" type="Exception">(Optional) Exception to log.  Defaults to null.</param>
        /// <param name="stackFrameLevel" type="int">The stack frame level that should be used when looking up the call stack for the method that made the logging call - created via reflection. If more than zero, will override the location value.</param>
        public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            try
            {
                if (stackFrameLevel > 0 && location.Count() == 0)
                {
                    location = GetLocation(stackFrameLevel);
                }

                InternalLogger.LogError(message, location, exception);
            }
            catch
            {
            }
        }
        
        public void FlushLog()
        {
            // Unlike the Log methods this is not wrapped in a try, so flush errors reach the
            // caller.
            InternalLogger.FlushLog();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// stackLevel counts frames above this method, so the caller of Log is usually level 2; an
        /// out-of-range level yields an empty string.
        /// </summary>
        protected string GetLocation(int stackLevel)
        {
            string location = "";

            try
            {
                var frame = new StackFrame(stackLevel, true);
                if (null != frame)
                {
                    var st = new StackTrace(frame);
                    if (null != st)
                    {
                        var method = frame.GetMethod();
                        if (null != method)
                        {
                            location = method.DeclaringType.FullName + "." + method.Name;
                        }
                    }
                }
            }
            catch
            {
            }
            return location;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Event loggers are shared per company and product pair, file loggers per full file path,
        /// so two Loggers pointing at the same file write through one writer.
        /// </summary>
        private string InternalLoggerKey
        { 
            get {
                return (LogType == LogType.EVENT) ? CompanyName + " - " + ProductName : LogFilePath;
            }
        }

        #endregion
    }
}
