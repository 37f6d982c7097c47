/*
 * Drives a two-step email login. One method asks the server to send a login code, and the other
 * signs in with that code. Each one checks its input, starts a background job only when none is
 * running, and returns whether a job was started. The job then raises a finished event carrying
 * the result and releases the job manager.
 */
using System.Diagnostics;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Login with email

        public bool GenerateLoginCodeFromEmailAddress(string emailAddress)
        {
            // An address that fails the check returns false without touching the job manager.
            if (GeneralHelper.IsValidEmail(emailAddress) == true)
            {
                if (BackgroundJobManager.IsProcessing(true) == false)
                {
                    BackgroundJobManager.StartJob(() =>
                    {
                        var result = SollavanApiLoginManager.GenerateLoginCodeFromEmail(emailAddress, _appSettings.ApplicationInstanceId);
                        RaiseGenerateLoginCodeFinishedEvent(result);

                        // FinishJob is called only after the event is raised, so handlers run
                        // while the job still counts as busy.
                        BackgroundJobManager.FinishJob();

                    }, "Requesting login code..");

                    return true;
                }
                else
                {
                    LogWriter.Debug("Background Job Manager reports BUSY");
                }
            }

            return false;
        }

        public bool LoginWithEmailAddress(string emailAddress, string tempCode)
        {
            // Both a valid email and a non-blank code are needed. A code made only of spaces is
            // rejected.
            if (GeneralHelper.IsValidEmail(emailAddress) == true
                && string.IsNullOrWhiteSpace(tempCode) == false)
            {
                if (BackgroundJobManager.IsProcessing(true) == false)
                {
                    BackgroundJobManager.StartJob(() =>
                    {
                        var result = DoSollavanLoginUsingEmailAndTempCode(emailAddress, tempCode);
                        RaiseLoginWithEmailFinishedEvent(result);

                        BackgroundJobManager.FinishJob();

                    }, "Logging in..");

                    return true;
                }
                else
                {
                    // A busy job manager is logged at debug level and reported to the caller only
                    // through the false return.
                    LogWriter.Debug("Background Job Manager reports BUSY");
                }
            }

            return false;
        }

        /// <summary>
        /// Public and null-checked, so it can be called whether or not anything has subscribed.
        /// </summary>
        public void RaiseGenerateLoginCodeFinishedEvent(GenerateLoginCodeFromEmailResponse result)
        {
            if(GenerateLoginCodeFinishedEvent != null)
            {
                GenerateLoginCodeFinishedEvent(result);
            }
        }

        public void RaiseLoginWithEmailFinishedEvent(bool result)
        {
            if(LoginWithEmailFinishedEvent != null)
            {
                LoginWithEmailFinishedEvent(result);
            }
        }

        #endregion Login with email
    }
}
