/*
 * Forwards application log messages at info, warning, error and trace levels to a logging service,
 * marking each as coming from the application.
 */
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using System;


namespace Rendario.Applications.Perseus.LayerManager.Properties
{
    static class Log
    {
        /// <summary>
        /// Resolved on each access rather than stored, so every log call looks the service up
        /// again.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.FromApplication);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.FromApplication, null);
        }

        public static void Error(string logMessage, Exception exception = null)
        {
            // Only Error can fill this third argument; Warning and Trace pass null.
            loggingService.LogError(logMessage, Originator.FromApplication, exception);
        }

        internal static void Trace(string logMessage)
        {
            loggingService.LogTrace(logMessage, Originator.FromApplication, null);
        }

    }
}
