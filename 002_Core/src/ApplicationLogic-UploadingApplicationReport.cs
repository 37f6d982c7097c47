/*
 * Checks the context a user gave for an application report, and sends the report in a background
 * job. The job builds a report file, uploads it, deletes it, raises SendAppReportFinishedEvent
 * with the outcome, and then shuts the job down and clears authentication state. Failures while
 * building or sending are turned into an unsuccessful result instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using System.IO;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using System.Net;
using Core.Generic;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// Needs a valid email and a description of at least 10 characters. For example, "it
        /// crashed" is exactly 10 and passes, while "crashed" fails. A null description throws on
        /// .Length.
        /// </summary>
        public bool SufficientApplicationReportContextInfo(string emailAddress, string problemDescription)
        {
            if(GeneralHelper.IsValidEmail(emailAddress) == false )
            {
                return false;
            }

            if(problemDescription.Length < 10)
            {
                return false;
            }
      
            return true;
        }

        public void SendApplicationReportAsync(string emailAddress, string description)
        {
            // If a job is already running, the request is dropped without notice, and no finished
            // event follows.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                BackgroundJobManager.StartJob(() => PerformSendApplicationReportInBackground(emailAddress, description), "SendingAppReport", "Sending application report..", true);
            }
        }

        private void PerformSendApplicationReportInBackground(string emailAddress, string description)
        {
            LogWriter.Debug("Sending application report in background thread");

            SendCrashReportResult result;

            try
            {
                result = SendApplicationReport(emailAddress, description);
            }
            catch (Exception ex)
            {
                // Any exception escaping SendApplicationReport becomes a generic failed result, so
                // the finished event and the cleanup always run.
                LogWriter.Error(APICommon.ErrorHandling.ExtractExceptionInfo(ex, "Failed sending application report"));

                result = new SendCrashReportResult()
                {
                    Message = "Failed for unspecified reason",
                    Successful = false
                };
            }

            // Here the host app will find out (after raising the event) about the upload result,
            // and pass that along to the host - popping up a message. Then we get to cleaning up 
            // this background job.
            if (SendAppReportFinishedEvent != null)
            {
                SendAppReportFinishedEvent(result);
            }

            FinishBackgroundJob();
        }

        private void FinishBackgroundJob()
        {
            // The job is shown as finished, paused and cleaned up in that order. Then the list of
            // shown datasource authentication errors and the authentication sessions are cleared.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            ClearDatasourceAuthenticationErrorShownList();
            AuthenticationManager.ClearAuthenticationSessions();
        }

 
        public SendCrashReportResult SendApplicationReport(string emailAddress, string description)
        {
            // When no file path comes back, the default failure result with "Unknown error" is
            // returned unchanged.
            var filePath = Utils.CreateApplicationReport(null, "ThApplicationReport", emailAddress, description, _appSettings);

            var returned = new SendCrashReportResult() 
            { 
                Message = "Unknown error", 
                Successful = false 
            };

            if (string.IsNullOrEmpty(filePath) == false)
            {
                // An upload exception returns at once with its message and skips the delete step.
                // A delete that fails after the upload is only logged, and the upload result still
                // stands.
                try
                {
                    returned = Utils.SendApplicationReport(filePath);
                }
                catch (Exception ex)
                {
                    returned.Message = ex.Message;
                    returned.Successful = false;
                    return returned;
                }

                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Failed deleting ApplicationReport[" + filePath + "]", ex);
                }
            }

            return returned;
        }
    }
}
