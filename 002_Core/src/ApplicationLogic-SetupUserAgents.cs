using System;
using APICommon;
using APICommon.Common;
using APICommon.Login;
using Core;
using log4net;
using System.Timers;
using APICommon.Model;
using Core.Notifications;
using Core.DataSources;
using Core.Authentication;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using Core.Jobs;
using Plugin.GoogleAnalytics.Abstractions;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region User agents

        public string MakeUserAgentString()
        {
            return String.Format("Sollavan/{0} ({1}), {2}, www.app-vendor.example", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        /// <summary>
        /// The same three values as the user agent, as path segments ending in a trailing slash.
        /// </summary>
        public string MakeRefererString()
        {
            return String.Format("https://www.app-vendor.example/Application/{0}/{1}/{2}/", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
        }

        #endregion User agents
    }
}
