using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The user's application settings, stored between runs. The settings are public fields
    /// because LockedAppSettingManager overrides them by field name (see ValidateSettings); the
    /// "b", "i" and "s" prefixes of some names are part of those keys.
    /// </summary>
    [Serializable]
    public class DLL_Settings
    {
        public const int DefaultFastPreviewSeconds = 10;
        public const int DefaultFastPreviewSkipPercent = 20;
        public const int DefaultPlayerSkipPercent = 20;
        public const int DefaultFetchDays = 4;
        public const string DefaultSortKey = "ReleaseDate";
        public const string DefaultSortOrder = "desc";

        #region Identity and account
        /// <summary>
        /// Unique id of this installation, generated on first run.
        /// </summary>
        public string ApplicationInstanceId;

        /// <summary>
        /// Id of the linked account on the API; -1 when the app is not linked to one.
        /// </summary>
        public int ProfileId = -1;

        public string AccessKey;
        public string DisplayName;
        public string EmailAddress;
        public string EmailLoginTempCode;
        public string AvatarPath;
        public string ChatUserId;
        #endregion

        #region Versions and housekeeping
        public bool bApplicationHasRunBefore;
        public string LastActiveVersion;
        public string PreviousVersion;
        public DateTime AppLastOptimised = DateTime.MinValue;
        public DateTime FeedbackGiven = DateTime.MinValue;
        #endregion

        #region Location and currency
        /// <summary>
        /// Country code from the geolocation lookup; null until looked up.
        /// </summary>
        public string GeoLocationCountryCode;

        /// <summary>
        /// Currency prices are shown in; null until set from the geolocation or by the user.
        /// </summary>
        public string CurrencyCode;
        #endregion

        #region Fetching and searching
        /// <summary>
        /// How far back get-latest fetches when there is no earlier fetch to resume from.
        /// </summary>
        public TimeSpan DefaultFetchTimespan = TimeSpan.FromDays(DefaultFetchDays);

        public SearchCriteria LastSearch = new SearchCriteria();
        public bool ExcludeTracksOnCompilations;
        public bool VoteForUnavailableTracks;
        public bool bPreferredFormatIsLossless;
        #endregion

        #region Player
        public bool DontStreamPlayback;
        public bool bWarnOnStreamingPlayback = true;
        public bool bShowMessageOnPlaybackErrors = true;
        public bool bMediaPlayerSkipMixesOfSameTrack;
        public bool bMediaPlayerSkipTracksBySameArtist;
        public bool IgnoreArtistWhenSkipping;
        public bool IgnoreLabelWhenSkipping;

        /// <summary>
        /// Seconds fast listen plays before jumping on.
        /// </summary>
        public int iFastPreviewSeconds = DefaultFastPreviewSeconds;

        /// <summary>
        /// Percent of the track fast listen jumps each time.
        /// </summary>
        public int iFastPreviewSkipPercent = DefaultFastPreviewSkipPercent;

        /// <summary>
        /// Percent of the track the skip button jumps.
        /// </summary>
        public int iPlayerSkipPercent = DefaultPlayerSkipPercent;
        #endregion

        #region Offline previews
        public bool bAutoPreloadAfterGetLatest;

        /// <summary>
        /// Most previews preloaded in one go; 0 or less means no limit.
        /// </summary>
        public int batchPreloadAmount = 100;
        #endregion

        #region Track lists
        public string sSortKey = DefaultSortKey;
        public string sSortOrder = DefaultSortOrder;
        #endregion

        #region Tagging
        public bool RemoveFileFromShortlistAfterTagging;
        public bool DeleteOriginalFileAfterConversion;
        #endregion

        #region Auto sync
        public bool AutoSyncActive;
        public DateTime LastAutoSync = DateTime.MinValue;
        #endregion

        #region Network
        public bool UseProxy;
        public string ProxyAddress;
        public string ProxyUsername;
        public string ProxyPassword;
        #endregion

        /// <summary>
        /// Applies the settings an administrator has locked (LockedAppSettingManager) over the
        /// loaded values, and gives back the defaults of values that settings stored by an older
        /// version lack.
        /// </summary>
        public void ValidateSettings()
        {
            if (LastSearch == null)
            {
                LastSearch = new SearchCriteria();
            }
            if (string.IsNullOrEmpty(sSortKey))
            {
                sSortKey = DefaultSortKey;
            }
            if (string.IsNullOrEmpty(sSortOrder))
            {
                sSortOrder = DefaultSortOrder;
            }

            LockedAppSettingManager.ParseAppSettings(this);
        }
    }
}
