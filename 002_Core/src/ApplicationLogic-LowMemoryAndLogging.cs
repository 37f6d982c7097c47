/*
 * Warns the user when memory runs low and asks any running background jobs to stop. It also
 * forwards log messages at a chosen level to the log4net logger in LogWriter, and drops them until
 * that logger is set.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Timers;
using APICommon;
using APICommon.Common;
using Core.InAppMessaging;
using Core.Notifications;
using Core.ThirdPartyAPI;
using Core.WebDialog;
using log4net;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Reads the login manager's premium flag on every access; nothing is cached here.
        /// </summary>
        public bool IsPremium
        {
            get { return SollavanApiLoginManager.IsPremium; }
        }

        /// <summary>
        /// Jobs are only marked to stop, not awaited, so they may still be running when the message
        /// appears.
        /// </summary>
        public void HandleLowMemoryWarning()
        {
            LogWriter.Warn("Low memory warning recevied");

            var jobsRunning = BackgroundJobManager.IsProcessing(false);
            if (jobsRunning)
            {
                BackgroundJobManager.MarkToStop();
            }

            // jobsRunning was read before the stop request, so the message mentions cancelled jobs
            // only when jobs were found running.
            var jobsMessage = jobsRunning ? "Running background jobs have been cancelled.\n" : "";

            RaiseShowMessageEvent("Low memory", "Your device is running low on memory.\n" + jobsMessage + "Clear up some memory otherwise Sollavan may be forced to close by the OS.", MessageType.Exclamation, MessageButtons.Ok);
        }

        /// <summary>
        /// Does nothing before LogWriter is assigned. Any level not listed in the switch is
        /// dropped.
        /// </summary>
        public static void LogMessage(Logging.LoggingLevel level, string message)
        {
            // LogMessage is static and can run before LogWriter is assigned, so this check stops
            // those early calls from throwing.
            if (LogWriter != null)
            {
                switch (level)
                {
                    case Logging.LoggingLevel.Debug:
                        LogWriter.Debug(message);
                        break;
                    case Logging.LoggingLevel.Info:
                        LogWriter.Info(message);
                        break;
                    case Logging.LoggingLevel.Warning:
                        LogWriter.Warn(message);
                        break;
                    case Logging.LoggingLevel.Error:
                        LogWriter.Error(message);
                        break;
                }
            }
        }
    }
}
