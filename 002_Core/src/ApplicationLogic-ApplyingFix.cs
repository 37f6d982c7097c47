/*
 * Starts applying a fix code as a background job, and passes progress from the fix on to
 * subscribers of FixActionEvent.
 */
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
        #region Applying fix

        public bool ApplyFix(string code)
        {
            if (string.IsNullOrEmpty(code) == false)
            {
                // A job starts only when none is running. An empty code or a busy job manager both
                // return false, so the caller can tell that nothing was started.
                if (BackgroundJobManager.IsProcessing(true) == false)
                {
                    BackgroundJobManager.StartJob(() => FixManager.PerformApplyFix(code, this), "PerformApplyFix", "Applying fix..", true);

                    return true;
                }
            }

            return false;
        }

        private void RaiseFixActionEvent(FixActionCode code, string message)
        {
            // The null check skips the call when the event has no subscribers.
            if (FixActionEvent != null)
            {
                FixActionEvent(code, message);
            }
        }

        #endregion Applying fix

    }
}
