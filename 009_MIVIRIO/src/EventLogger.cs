namespace MIVIRIO
{
    using System.Diagnostics;

    /// <summary>
    /// The log that the engine writes to by location and message. It hands every entry to
    /// TelroRel's Logger, which is set up from the application settings (LogType, ...).
    /// </summary>
    public class EventLogger
    {
        private static readonly EventLogger _singleton = new EventLogger();

        private readonly TelroRel.Logger _logger = new TelroRel.Logger();

        public static EventLogger Singleton {
            get { return _singleton; }
        }

        public void LogInformation(string location, string message) {
            _logger.Log(message, location);
        }

        /// <summary>
        /// Logs only while the switch is on.
        /// </summary>
        public void LogInformation(BooleanSwitch traceSwitch, string location, string message) {
            if (traceSwitch.Enabled) {
                LogInformation(location, message);
            }
        }

        public void LogError(string location, string message) {
            _logger.LogError(message, location);
        }
    }
}
