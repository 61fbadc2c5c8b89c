/*
 * Declares the logging contract: four severity levels, each tagged with an Originator. Every level
 * except LogInfo also takes an exception.
 */
using System;

namespace Maps.Common.Services.Logging
{
    /// <summary>
    /// Who a log message comes from.
    /// </summary>
    public enum Originator
    {
        FromApplication
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);

        void LogWarning(string message, Originator originator, Exception exception);

        void LogError(string message, Originator originator, Exception exception);

        void LogTrace(string message, Originator originator, Exception exception);
    }
}
