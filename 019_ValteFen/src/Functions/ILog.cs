/*
 * Holds three settable logging callbacks: one for a message, one for an error string, and one for
 * an exception with its method and a value array.
 */
using System;
using System.Reflection;

namespace ValteFen.Functions
{
    public interface ILog
    {
        LogMessageHandler<string> LogMessage { get; set; }

        LogErrorHandler<Exception> LogError { get; set; }

        LogExceptionHandler<MethodBase, Exception, object[]> LogException { get; set; }
    }
}
