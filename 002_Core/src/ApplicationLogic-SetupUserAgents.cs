/*
 * Builds the User-Agent and Referer strings that identify the app. Both embed the code version,
 * the platform identifier and the application instance id: the first as a product token, the
 * second as a URL path.
 */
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
        #region User agents

        public string MakeUserAgentString()
        {
            return String.Format("Sollavan/{0} ({1}), {2}, www.app-vendor.example", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        public string MakeRefererString()
        {
            return String.Format("https://www.app-vendor.example/Application/{0}/{1}/{2}/", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        #endregion User agents
    }
}
