/*
 * Connects the base formatting to a TxtLogger that appends plain text lines to a file. The
 * resolved path, size limit and names are copied into it once, during Init.
 */
using System;
using System.Collections.Specialized;
using System.Security;

namespace TelroRel
{
    public class TxtFileLogger : BaseInternalLogger
    {
        private TxtLogger _txtLogger;

        #region Constructors

        public TxtFileLogger()
        {
            Init();
        }

        public TxtFileLogger(NameValueCollection settings)
        {
            _settings = settings;
            Init();
        }

        #endregion

        protected override void Init()
        {
            // Set before base.Init so a default file name ends in .txt.
            LogFileExt = ".txt";
            
            base.Init();

            _txtLogger = new TxtLogger();
            // Assigning the path makes TxtLogger create the directory and open the file for
            // appending.
            _txtLogger.LogFilePath = LogFilePath;
            _txtLogger.LogFileMaxSize = LogFileMaxSize;
            _txtLogger.Company = CompanyName;
            _txtLogger.Product = ProductName;
        }

        protected override void DoLog(string msg, Exception ex = null)
        {
            _txtLogger.Log(msg, LogToOutputWindow, ex);
        }

        public override void FlushLog()
        {
            _txtLogger.FlushLog();
        }
    }
}
