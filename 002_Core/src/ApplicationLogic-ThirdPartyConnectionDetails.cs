/*
 * Works out the user's display name, avatar path and email for display, and clears locked
 * settings. Each lookup applies only when a profile id is set. It prefers the value stored in app
 * settings, then asks _facebookManager, then _spotifyManager. If none supplies a value, it gives a
 * fixed text or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;
using System.Collections.Concurrent;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region User profile

        public void SaveLoginState()
        {
            _facebookManager.SaveState();
        }

        public string GetUserProfileFriendlyName()
        {
            // A ProfileId of zero or below means no profile and gives "Not connected". A profile
            // with no name from any source gives "Connected".
            if (_appSettings.ProfileId > 0)
            {
                if (string.IsNullOrWhiteSpace(_appSettings.DisplayName) == false)
                {
                    return _appSettings.DisplayName;
                }

                string name = null;

                if (_facebookManager.IsConnected() == true)
                {
                    name = GetNameFromThirdPartyApiLogin(_facebookManager);
                }
                
                // _spotifyManager is asked only when the name is still blank. Here, a name made
                // only of spaces counts as blank, while the avatar and email lookups test only for
                // null or empty.
                if (String.IsNullOrWhiteSpace(name) && _spotifyManager.IsConnected) {
                    name = GetNameFromThirdPartyApiLogin(_spotifyManager);
                }

                if (string.IsNullOrWhiteSpace(name) == true)
                {
                    return "Connected";
                }

                return name;
            }

            return "Not connected";
        }

        private string GetNameFromThirdPartyApiLogin(IThirdPartyAPILoginManager loginManager)
        {
            return loginManager.DisplayName;
        }

        #endregion User profile

        #region User profile avatar

        public string GetUserProfileAvatar()
        {
            // With no profile, or when no source has a path, the result is null rather than a
            // fallback text.
            if (_appSettings.ProfileId > 0)
            {
                if (string.IsNullOrWhiteSpace(_appSettings.AvatarPath) == false)
                {
                    return _appSettings.AvatarPath;
                }

                string avatarPath = null;

                if (_facebookManager.IsConnected() == true)
                {
                    avatarPath = GetAvatarPathFromThirdPartyApiLogin(_facebookManager);
                }

                if (String.IsNullOrEmpty(avatarPath) && _spotifyManager.IsConnected) {
                    avatarPath = GetAvatarPathFromThirdPartyApiLogin(_spotifyManager);
                }

                if (string.IsNullOrEmpty(avatarPath) == true)
                {
                    return null;
                }

                return avatarPath;
            }

            return null;
        }

        private string GetAvatarPathFromThirdPartyApiLogin(IThirdPartyAPILoginManager loginManager)
        {
            return loginManager.AvatarPath;
        }

        #endregion User profile avatar

        #region Library lock

        public void ClearLockedSettings(List<string> keys)
        {
            // Each key is cleared in turn. An empty list does nothing, and a null list throws when
            // enumerated.
            foreach (var key in keys)
            {
                LockedAppSettingManager.ClearLockedSetting(key);
            }
        }

        #region User profile email address

        public string GetUserProfileEmailAddress()
        {
            if (_appSettings.ProfileId > 0)
            {
                // A stored email made only of spaces is passed over in favour of the login
                // managers. A value from a login manager is returned if it is not null or empty,
                // even when it is only spaces.
                if (string.IsNullOrWhiteSpace(_appSettings.EmailAddress) == false)
                {
                    return _appSettings.EmailAddress;
                }

                string emailAddress = null;

                if (_facebookManager.IsConnected() == true)
                {
                    emailAddress = GetEmailFromThirdPartyApiLogin(_facebookManager);
                }

                if (String.IsNullOrEmpty(emailAddress) && _spotifyManager.IsConnected) {
                    emailAddress = GetEmailFromThirdPartyApiLogin(_spotifyManager);
                }

                if (string.IsNullOrEmpty(emailAddress) == true)
                {
                    return null;
                }

                return emailAddress;
            }

            return null;
        }

        private string GetEmailFromThirdPartyApiLogin(IThirdPartyAPILoginManager loginManager)
        {
            return loginManager.Email;
        }
        #endregion User profile email address

        #endregion Library lock
    }
}
