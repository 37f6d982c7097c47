using System;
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
        /// <summary>
        /// Any stored time later than DateTime.MinValue makes this true. How long ago the feedback
        /// was given is not checked.
        /// </summary>
        public bool FeedbackSentRecently()
        {
            return _appSettings.FeedbackGiven > DateTime.MinValue;
        }

        public void NewFeedbackSent()
        {
            // DateTime.Now records local time.
            _appSettings.FeedbackGiven = DateTime.Now;
        }

        # region Shortcut dialogs

        /// <summary>
        /// Opens either the newsletter or the feedback web dialog. Each one records a screen view,
        /// then raises an event with a spec that posts the URL-encoded instance id as form data.
        /// </summary>
        public void OpenNewsletterSignupDialog()
        {
            Analytics.AppClient.ViewScreen(Analytics.Screen.NewsletterSignup);

            // The instance id is URL-encoded because the Content-Type header declares the body as
            // form-urlencoded.
            var dialogSpec = new WebDialogSpec()
            {
                Action = WebDialogActions.NewsletterSignup,
                Title = "Newsletter",
                URL = "https://www.app-vendor.example/NewsletterSignup",
                PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                Headers = "Content-Type: application/x-www-form-urlencoded",
            };

            RaiseOpenWebDialogEvent(dialogSpec);
        }

        public void OpenSendFeedbackDialog()
        {
            Analytics.AppClient.ViewScreen(Analytics.Screen.SendFeedback);

            var feedbackUrl = "https://www.app-vendor.example/GetFeedback";
            // GetUsersEmailAddress is called twice. The query parameter is added only when the
            // first call returns a non-empty address; otherwise the bare URL is used.
            if (string.IsNullOrEmpty(_facebookManager.GetUsersEmailAddress()) == false)
            {
                feedbackUrl = feedbackUrl + "?EmailAddress=" + StringHelper.URLEncode(_facebookManager.GetUsersEmailAddress());
            }

            var dialogSpec = new WebDialogSpec()
            {
                Action = WebDialogActions.SendFeedback,
                Title = "Feedback",
                URL = feedbackUrl,
                PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId),
                Headers = "Content-Type: application/x-www-form-urlencoded",
            };

            RaiseOpenWebDialogEvent(dialogSpec);
        }

        #endregion Shortcut dialogs
    }
}
