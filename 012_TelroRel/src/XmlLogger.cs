/*
 * Collects log entries as LogEntry elements under a single Logger root in an in-memory
 * XmlDocument. The whole document is written to LogFilePath by a one-second timer or by FlushLog.
 * Entries arrive either as XML text to parse or as severity, location and message values turned
 * into attributes. Writers lock _logFile and then _rootNode, and Save locks _logFile, so a save
 * never runs in the middle of an append. Each save rewrites the full file, and entries stay in
 * memory for the object's lifetime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Xml;

namespace TelroRel
{
    public class XmlLogger
    {
        private string _logFilePath;

        private XmlDocument _logFile;
        private XmlElement _rootNode;
        private Timer _saveTimer;

        /// <summary>
        /// Child count of the root at the last save. Save writes only when the root has grown
        /// beyond it.
        /// </summary>
        private int _numberOfLogEntries;

        #region Constructors

        public XmlLogger()
        {
            _logFilePath = LogFilePath;

            _logFile = new XmlDocument();
            _rootNode = _logFile.CreateElement("Logger");
            _logFile.AppendChild(_rootNode);

            // Elapsed fires on a thread-pool thread every 1000 ms.
            _saveTimer = new Timer(1000);
            _saveTimer.Elapsed += OnSaveTimerElapsed;
            _numberOfLogEntries = 0;

            _saveTimer.Enabled = true;
        }

        #endregion

        #region Properties

        public string LogFilePath
        {
            get { return _logFilePath; }

            // Only creates the directory and records the path; unlike TxtLogger, no file is
            // opened. If directory handling fails, the previous path stays in place.
            set
            {
                try
                {
                    var fileInfo = new FileInfo(value);
                    if (!fileInfo.Directory.Exists)
                    {
                        Directory.CreateDirectory(fileInfo.Directory.FullName);
                    }

                    _logFilePath = value;
                }
                catch
                { }
            }
        }

        public string Company { get; set; }
        public string Product { get; set; }

        #endregion

        #region Public Methods

        public void Log(Severity severity, string location, string message, bool logToOutputWindow = false, Exception ex = null)
        {
            DoLog(severity, location, message, logToOutputWindow, ex);
        }

        public void Log(string message, bool logToOutputWindow, Exception ex = null)
        {
            DoLog(message, logToOutputWindow, ex);
        }

        public void FlushLog()
        {
            SaveLogToDisk();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Expects message to be one complete XML element, such as the text
        /// XmlFileLogger.FormatDetails builds. Text that does not parse is traced and the entry is
        /// dropped.
        /// </summary>
        private void DoLog(string message, bool logToOutputWindow, Exception e)
        {
            if (logToOutputWindow)
                BaseInternalLogger.DoLogToOutputWindow(message, e);

            lock (_logFile)
            {
                lock (_rootNode)
                {
                    try
                    {
                        // Insert our data into the document
                        var log = new XmlDocument();
                        // With no resolver, external resources referenced by the text are not
                        // fetched while parsing.
                        log.XmlResolver = null;
                        log.LoadXml(message);
                        // ImportNode copies the parsed element into _logFile. A node from another
                        // document must be imported before it can be appended.
                        var element = (XmlElement)_logFile.ImportNode(log.DocumentElement, true);

                        if (null != e)
                            element = AddExceptionInfo(element, e);

                        _rootNode.AppendChild(element);
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(exc.ToString());
                    }
                }
            }
        }

        private void DoLog(Severity severity, string location, string message, bool logToOutputWindow, Exception e = null)
        {
            // These Replace calls run outside any try block, so a null location or message throws
            // to the caller.
            location = location.Replace("\0", string.Empty);
            message = message.Replace("\0", string.Empty);

            if (logToOutputWindow)
                DoLogToOutputWindow(severity, location, message, e);

            lock (_logFile)
            {
                lock (_rootNode)
                {
                    try
                    {
                        // Insert our data into the document
                        var element = _logFile.CreateElement("LogEntry");
                        // With an exception, its message is appended to the text after a comma and
                        // its Source fills the Source attribute. Without one, Source is empty.
                        if (null == e)
                        {
                            element = AddElementNodes(element, severity, location, message, "");
                        }
                        else
                        {
                            element = AddElementNodes(element, severity, location, message + ", " + e.Message, e.Source);
                            element = AddExceptionInfo(element, e);
                        }
                        
                        _rootNode.AppendChild(element);
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(exc.ToString());
                    }
                }
            }
        }

        private void DoLogToOutputWindow(Severity severity, string location, string message, Exception ex = null)
        {
            var sevMsg = message.Length;
        }

        private XmlElement AddElementNodes(XmlElement element, Severity severity, string location, string message, string value)
        {
            var node = element;

            try
            {
                // Attributes are added in the order Time, Severity, Location, Message, Source.
                // XmlDocument escapes their values when saving.
                var attrib = _logFile.CreateAttribute("Time");
                attrib.Value = DateTime.Now.ToString();
                node.Attributes.Append(attrib);

                attrib = _logFile.CreateAttribute("Severity");
                attrib.Value = severity.ToString();
                node.Attributes.Append(attrib);

                attrib = _logFile.CreateAttribute("Location");
                attrib.Value = location;
                node.Attributes.Append(attrib);

                attrib = _logFile.CreateAttribute("Message");
                attrib.Value = message;
                node.Attributes.Append(attrib);

                attrib = _logFile.CreateAttribute("Source");
                attrib.Value = value;
                node.Attributes.Append(attrib);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            return node;
        }

        private XmlElement AddExceptionInfo(XmlElement element, Exception e)
        {
            if (null == e) return element;

            var exceptionElement = element;
            // The outer exception's stack trace becomes the element's text. Each inner exception
            // down the chain is appended as an InnerException child with its own message, source
            // and stack trace.
            exceptionElement.InnerText = e.StackTrace;

            if (e.InnerException != null)
            {
                var ex = e.InnerException;
                while (null != ex)
                {
                    AddExceptionDetails(exceptionElement, ex);
                    ex = ex.InnerException;
                }
            }

            return exceptionElement;
        }

        private void AddExceptionDetails(XmlElement parentElement, Exception e)
        {
            try
            {
                var innerException = _logFile.CreateElement("InnerException");

                var attrib = _logFile.CreateAttribute("Message");
                attrib.Value = e.Message;
                innerException.Attributes.Append(attrib);

                attrib = _logFile.CreateAttribute("Source");
                attrib.Value = e.Source;
                innerException.Attributes.Append(attrib);

                innerException.InnerText = e.StackTrace;
                parentElement.AppendChild(innerException);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private bool Save()
        {
            if (null == _logFile)
            {
                return false;
            }

            bool result = true;
            lock (_logFile)
            {
                try
                {
                    // Example: with 3 entries saved and 5 now present, the file is written and 5
                    // is recorded.
                    if (_numberOfLogEntries < _rootNode.ChildNodes.Count && null != _logFilePath)
                    {
                        _numberOfLogEntries = _rootNode.ChildNodes.Count;
                        lock (this)
                        {
                            // Overwrites the file with the whole document, including every earlier
                            // entry.
                            _logFile.Save(_logFilePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                    result = false;
                }
            }
            return result;
        }

        #endregion

        #region Delegate Methods

        private void OnApplicationExit(object sender, EventArgs e)
        {
            _saveTimer.Enabled = false;
            Save();
        }

        private void OnSaveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SaveLogToDisk();
        }

        /// <summary>
        /// Save already traces its own errors and returns false. This wrapper also catches anything
        /// else, so a timer tick does not throw.
        /// </summary>
        private void SaveLogToDisk()
        {
            try
            {
                Save();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        #endregion
    }
}
