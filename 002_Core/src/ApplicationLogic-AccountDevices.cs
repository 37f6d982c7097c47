/*
 * Fetches and edits the devices linked to the user's profile. Both methods first check the
 * connection to the API, then pass the stored profile id to ApiUtils.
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
using Core.InAppMessaging;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Profile devices

        public void GetAccountDevices()
        {
            if (IsConnectedToSollavanAPI(false) == true)
            {
                ApiUtils.GetAccountDevicesData((long)_appSettings.ProfileId, _appSettings.ApplicationInstanceId);
            }
        }

        public bool RemoveDeviceFromAccount(string appInstanceId)
        {
            // The && short-circuits, so when the connection check fails no removal is attempted
            // and false is returned.
            return IsConnectedToSollavanAPI(true)
                && ApiUtils.RemoveDeviceFromAccount((long)_appSettings.ProfileId, appInstanceId);
        }

        #endregion Profile devices

    }
}
