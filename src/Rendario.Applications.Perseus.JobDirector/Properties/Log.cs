/*
 * Static logging helpers that forward info, warning and error messages to the logging service,
 * tagging every entry with the PLShell originator.
 */
namespace Rendario.Applications.Perseus.JobDirector.Properties
{
    using System;

    using Maps.Common.Services;
    using Maps.Common.Services.Logging;

    internal static class Log
    {
        /// <summary>
        /// Resolved through MapsServices on each access instead of being cached, so every log call
        /// looks the service up again.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.PLShell);
        }
        
        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.PLShell, null);
        }

        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.PLShell, exception);
        }
    }
}
