namespace TelroRel {
    /// <summary>
    /// Delegate Function for the message logger which adds a LogMessage 
    /// and (optional) Location (message prefix) to the end of every message.
    /// </summary>
    /// <param name="message">Main log to report </param>
    /// <param name="location">e.g. AnyClass.AnyMethod has caused an error </param>
    public delegate void LogMessageDelegate<T1, T2>(string message, string location = null);
}
