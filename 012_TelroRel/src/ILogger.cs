namespace TelroRel {
    /// <summary>
    /// Interface For DALMEVIA logging functionality, used throughout external loggers created.
    /// </summary>
    public interface ILogger {

        /// <summary>
        /// Message logger delegate funciton, set to what ever the 
        /// prefered logger you want to use.
        /// </summary>
        LogMessageDelegate<string, string> LogMessage { get; set; }

        /// <summary>
        /// Message logger delegate funciton, set to what ever the 
        /// prefered logger you want to use.
        /// </summary>
        LogErrorDelegate<string, string, System.Exception> LogError { get; set; }
    }
}
