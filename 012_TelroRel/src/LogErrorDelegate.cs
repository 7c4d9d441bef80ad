using System;

namespace TelroRel {
    /// <summary>
    /// Delegate Funciton for the message logger which adds a LogMessage 
    /// and (optional) Location (message prefix) to the end of every message.
    /// </summary>
    /// <param name="message">Main log to report</param>
    /// <param name="location">e.g. AnyClass.AnyMethod has caused an error</param>
    /// <param name="exception">any caught exception</param>
    public delegate void LogErrorDelegate<T1, T2, T3>(string message, string location = null, Exception exception = null);
}
