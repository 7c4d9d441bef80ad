using System;

namespace ValteFen.Functions
{
    /// <summary>
    /// Called by a journal for each changed item, with the reasons it changed.
    /// </summary>
    public delegate void ChangeNotificationHandler(IItem item, ChangeReasons reason);

    public delegate void LogMessageHandler<T>(string message);

    public delegate void LogErrorHandler<T>(string error);

    public delegate void LogExceptionHandler<T1, T2, T3>(T1 method, T2 exception, T3 values);
}
