namespace TelroRel {
    /// <summary>
    /// Type of logger to be printed.
    /// </summary>
    public enum LogType {
        /// <summary>
        /// To write a windows event viewer logger.
        /// </summary>
        EVENT = 0,
        /// <summary>
        /// To write a text logger.
        /// </summary>
        TXT = 1,
        /// <summary>
        /// To write an XML logger.
        /// </summary>
        XML = 2,
        /// <summary>
        /// logger to flush and not write any logs
        /// </summary>
        NULL = 3
    }
}
