/*
 * Default ILog whose three handlers start as empty delegates, so callers can invoke them without
 * null checks and replace only the ones they need.
 */
using System;
using System.Reflection;

namespace ValteFen.Functions
{
    public class BaseLog : ILog
    {
        public BaseLog()
        {
            LogMessage = (string message) => { };
            LogError = (string exception) => { };
            LogException = (MethodBase method, Exception ex, object[] values) => { };
        }

        public LogMessageHandler<string> LogMessage
        {
            get;
            set;
        }

        public LogErrorHandler<Exception> LogError
        {
            get;
            set;
        }

        public LogExceptionHandler<MethodBase, Exception, object[]> LogException
        {
            get;
            set;
        }
    }
}
