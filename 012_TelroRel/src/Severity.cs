namespace TelroRel {
    /// <summary>
    /// error Reporting level
    /// </summary>
    public enum Severity {
        /// <summary>
        /// Inside scope Message
        /// </summary>
        INFORMATION = 0,

        /// <summary>
        /// General Warning
        /// </summary>
        WARNING = 1,

        /// <summary>
        /// Exception accured
        /// </summary>
        ERROR = 2,

        /// <summary>
        /// outside of scope critical event
        /// </summary>
        FATALERROR = 3
    }
}
