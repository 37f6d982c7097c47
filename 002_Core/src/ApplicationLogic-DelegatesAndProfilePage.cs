/*
 * Declares the delegate types used by ApplicationLogic's events, and adds a few user actions.
 * SetContinuousPlay rewires a media player's play-state and position handlers. OpenMyProfilePage
 * and BuyShortlist both end in the browser on the profile page. That page's address is rebuilt
 * from the current access key each time it is read. For a non-premium user, BuyShortlist first
 * uploads the shortlist and only opens the page if the upload succeeds; a premium user goes
 * straight to the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;

using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

using Core.Analytics;
using Core.MediaPlayer;
using Core.Notifications;

using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace Core
{
    public partial class ApplicationLogic
    {
        /// <summary>
        /// The logger is keyed by the declaring type, found through reflection at type
        /// initialisation, so entries from this class share one logger name.
        /// </summary>
        private static readonly ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so the flag is shared by every ApplicationLogic instance rather than held per
        /// object.
        /// </summary>
        private static bool _updateAppProfileAndFetchServerDataRunning = false;
        /// <summary>
        /// Holds readable placeholder text until a real value is assigned, so anything that shows
        /// it before then still gets a meaningful string.
        /// </summary>
        private static string _detailedVersionInformation = "Version information not yet collected";
        private static string _platformIdentifier = "Platform information not yet collected";

        #region delegates

        public delegate void AccountConnectionStateChangedEventHandler();

        public delegate void ApplicationExitEventHandler();

        public delegate void AutoSyncLocalQueueChangedEventHandler(int count);

        public delegate void CleanupProgressEventHandler(int progress, JobActionResult actionResult);

        public delegate void DownloadCompleteEventHandler();

        public delegate void DownloadProgressEventHandler(int progress);

        public delegate void EmptyEventHandler();

        public delegate void FetchFinishedEventHandler(bool tracksWereAdded);

        public delegate void FixActionEventHandler(FixActionCode code, string message);

        public delegate void GenerateLoginCodeFinishedEventHandler(GenerateLoginCodeFromEmailResponse result);

        public delegate void GetAccountDevicesEndedEventHandler(int responseCode, List<ProfileDevicesDataModel> devices);

        public delegate void JobFrameUpdateEventHandler(string message, int progress, JobActionResult actionResult, bool showCancelButton);

        public delegate void LoadEventHandler(ApplicationLogic l, string message);

        public delegate void LoginWithEmailFinishedEventHandler(bool result);

        public delegate void NotifyUserOfUpdateEventHandler();

        public delegate void PlayNextTrackEventHandler();

        public delegate void PlaylistChangedEventHandler();

        public delegate void PreloadFinishedEventHandler();

        public delegate void PreloadProgressEventHandler(int progress, string text, JobActionResult jobActionResult, List<PreloadTrack> tracks);

        public delegate void PreloadsChangedEventHandler();

        public delegate void RecheckPricesProgressEventHandler(int progress, JobActionResult jobActionResult);

        public delegate void RedrawPlaylistUIEventHandler();

        public delegate void SearchTracksProgressEventHandler(int progress, int newTrackCount);

        public delegate void SendAppReportFinishedEventHandler(SendCrashReportResult result);

        /// <summary>
        /// Unlike the other handlers this returns the user's choice. If several handlers are
        /// attached, a multicast invocation returns only the last handler's result.
        /// </summary>
        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType, MessageButtons messageButtons);
        public delegate void ShowNotificationMessageEventHandler(NotificationMessageType messageType, string message);

        public delegate void TrackLikedEventHandler(DLL_Track track);

        public delegate void TrackListClearedEventHandler(ApplicationLogic l, TrackListType type);

        public delegate void TrackRemovedFromPlaylistEventHandler(DLL_Track track);

        public delegate void TrackRemovedFromShortlistEventHandler(DLL_Track track);

        public delegate void TrackUpdatedEventHandler(DLL_Track track, TrackListType list);

        public delegate void TrackUpdateProgressEventHandler(int progress, JobActionResult jobActionResult);

        public delegate void TracksAddedToPlaylistEventHandler(List<DLL_Track> tracksAdded);

        public delegate void TracksRemovedFromPlaylistEventHandler(List<DLL_Track> tracks);

        public delegate void TracksUpdatedOnListEventHandler(List<DLL_Track> tracksUpdated);

        public delegate void UpdateJobLabelEventHandler(string message);

        public delegate void UpdatePlaylistUIEventHandler();

        public delegate void UpdateShortlistUIEventHandler();

        #endregion delegates

        #region Business Functions

        /// <summary>
        /// Both handlers are removed before anything is added, so calling this repeatedly with true
        /// never subscribes twice. Calling it with false leaves the player with neither handler
        /// attached.
        /// </summary>
        public void SetContinuousPlay(IMediaPlayer mediaPlayer, bool playContinuously)
        {
            mediaPlayer.RemovePlayStateChangeHandler();
            mediaPlayer.RemovePositionChangeHandler();
            if (playContinuously)
            {
                mediaPlayer.PlayStateChangedEvent += MediaPlayerPlayStateChangeHandler;
                mediaPlayer.PositionChangedEvent += MediaPlayerPositionChangeHandler;
            }
        }

        #endregion Business Functions

        /// <summary>
        /// The screen view is recorded before the browser opens, so it is logged even if opening
        /// the page fails afterwards.
        /// </summary>
        public void OpenMyProfilePage()
        {
            AppClient.ViewScreen(Screen.MyProfile);
            NetworkHelper.OpenURLInBrowser(MyProfilePageURL);
        }

        /// <summary>
        /// The address is rebuilt on every read, so it always carries the current access key.
        /// </summary>
        public string MyProfilePageURL
        {
            get
            {
                // Encoding keeps query-significant characters intact; for example, a key "a+b"
                // becomes "a%2Bb" instead of being read back as "a b".
                var authenticationKey = WebUtility.UrlEncode(_appSettings.AccessKey);
                return "https://www.profile-site.example/my-profile?uak=" + authenticationKey;
            }
        }

        /// <summary>
        /// Only non-premium users upload the shortlist before the profile page opens. For them,
        /// both the analytics event and the browser launch happen only after a successful send.
        /// </summary>
        public void BuyShortlist()
        {
            if (!IsPremium)
            {
                var result = ApiUtils.SendShortlistData(new ShortlistData
                {
                    AppId = _appSettings.ApplicationInstanceId,
                    ProfileId = _appSettings.ProfileId,
                    Tracks = _shortlistManager.GetTrackList()
                });

                if (result.Successful)
                {
                    // The track count is read again after the send and reported as the event's
                    // value.
                    AppClient.SendEventWithValue(Event.BuyShortlist, _shortlistManager.GetTrackList().Count);
                    NetworkHelper.OpenURLInBrowser(MyProfilePageURL);
                }
                else
                {
                    // On failure the server's message is appended to the text so the user sees
                    // why, and the browser is not opened.
                    RaiseShowMessageEvent("Buy Shortlist", "There was a problem sending your shortlist: " + result.Message, MessageType.Error, MessageButtons.Ok);
                }
            }
            else
            {
                // Premium users skip the upload entirely but record the same event and open the
                // same page.
                AppClient.SendEventWithValue(Event.BuyShortlist, _shortlistManager.GetTrackList().Count);
                NetworkHelper.OpenURLInBrowser(MyProfilePageURL);
            }
        }
    }
}
