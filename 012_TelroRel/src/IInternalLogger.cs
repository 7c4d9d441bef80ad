using System;

namespace TelroRel {
    /// <summary>
    /// Interface For Internal logger functionalyty, 
    /// so that loggers are up to date and polymorphism 
    /// of passing around authorised loggers.
    /// </summary>
    public interface IInternalLogger {
        /// <summary>
        /// Will log a string message to a specified format to a specified file name and file path.
        /// </summary>
        /// <param name="message">Message appended to log.</param>
        /// <param name="location">specifies where in your application an error occurred by expressing the method signature.</param>
        /// <param name="exception">Optional exception that can be passed to the logged method through the log system.</param>
        void Log(string message, string location = "", Exception exception = null);

        /// <summary>
        /// Will log a string message to a specified format to a specified file name and file path.
        /// </summary>
        /// <param name="message">Message appended to log.</param>
        /// <param name="location">specifies where in your application an error occurred by expressing the method signature.</param>
        /// <param name="exception">Optional exception that can be passed to the logged method through the log system.</param>
        void LogWarning(string message, string location = "", Exception exception = null);

        /// <summary>
        /// Will log a string message to a specified format to a specified file name and file path.
        /// </summary>
        /// <param name="message">Message appended to log.</param>
        /// <param name="location">specifies where in your application an error occurred by expressing the method signature.</param>
        /// <param name="exception">Optional exception that can be passed to the logged method through the log system.</param>
        void LogError(string message, string location = "", Exception exception = null);

        /// <summary>
        /// Will flush all the current messages still to be printed in to the log.
        /// </summary>
        void FlushLog();

        /// <summary>
        /// If set to true the system is able to log messages.
        /// </summary>
        bool IsLogging { get; }

        /// <summary>
        /// allows the system to print logs to the visible output.
        /// </summary>
        bool LogToOutputWindow { get; set; }

        /// <summary>
        /// Max file size of the log file before it is overwritten to save space.
        /// </summary>
        ulong LogFileMaxSize { get; }

        /// <summary>
        /// Name of the log file to be written.
        /// </summary>
        string LogFileName { get; }

        /// <summary>
        /// path of file to store the message logs to.
        /// </summary>
        string LogFilePath { get; }

        /// <summary>
        /// Name of your company, this is mainly used when using event viewer logger.
        /// </summary>
        string CompanyName { get; }

        /// <summary>
        /// Name of your product, this is mainly used when using event viewer logger. 
        /// </summary>
        string ProductName { get; }
    }
}
