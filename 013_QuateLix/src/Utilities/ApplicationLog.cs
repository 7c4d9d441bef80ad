using System;
using TelroRel;

namespace QuateLix.Utilities
{
    /// <summary>
    /// The program's event log. It hands every entry to TelroRel's Logger, which is set up from
    /// the application settings (LogType, CompanyName, AppName, ...).
    /// </summary>
    public class ApplicationLog
    {
        private static readonly ApplicationLog _instance = new ApplicationLog();

        private readonly Logger _logger = new Logger();

        public static ApplicationLog Instance
        {
            get { return _instance; }
        }

        public void LogEvent(string message)
        {
            _logger.Log(message);
        }

        public void LogEvent(Exception exception)
        {
            _logger.Log(exception.Message, string.Empty, exception);
        }
    }
}
