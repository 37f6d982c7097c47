/*
 * Runs the AutoSync polling timer and its on/off switch, the profile update sent to the server,
 * following artists and labels through include filters, and track searches run as background jobs
 * across every datasource that is registered for searching. It also handles notification caching
 * and startup setup such as the proxy, geo location, cover art, storage migration and the
 * what's-new text. Each timer tick calls AutoSyncTimerElapsed, which passes the remaining playlist
 * and shortlist capacity to AutoSyncManager. DoAutoSync gets an immediate poll by making the timer
 * a one-shot timer with a 1 ms interval, and the elapsed handler then puts back the normal
 * interval. A search goes SearchForTracks → DoSearchForTracks → BackgroundTrackSearch, which
 * pushes matches to the playlist. The shared state is _appSettings, _autoSyncTimer,
 * _notificationCache and the _updateAppProfileAndFetchServerDataRunning flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Common;
using Core.ActionTracking;
using Core.Analytics;
using Core.AutoSync;
using Core.InAppMessaging;
using Core.Notifications;
using Core.OperationResults;
using Core.SyncLogic;
using Core.WebDialog;
using log4net;
using Newtonsoft.Json.Linq;
using Action = APICommon.ActionTracking.Action;
using Timer = System.Timers.Timer;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region AutoSync Logic
        /// <summary>
        /// Handles each tick of the AutoSync timer. The poll is skipped while a background job is
        /// processing, unless the environment allows concurrent database calls. The free capacity
        /// of each list is passed on, so with MaxTracklistItems 1000 and 950 tracks in the
        /// playlist, 50 goes to the poll.
        /// </summary>
        private void AutoSyncTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_envSettings.ConcurrentDatabaseCalls || !BackgroundJobManager.IsProcessing(false))
            {
                AutoSyncManager.PollChanges(MaxTracklistItems - _playlistManager.GetTrackList().Count, MaxTracklistItems - _shortlistManager.GetTrackList().Count, TrackListsAreDisplayingView());
            }

            // AutoReset is false only after DoAutoSync made the timer a 1 ms one-shot. This block
            // turns it back into a repeating timer with the configured interval in milliseconds,
            // so a setting of 30 seconds gives 30000.
            if (!_autoSyncTimer.AutoReset)
            {
                _autoSyncTimer.Stop();
                _autoSyncTimer.Interval = _envSettings.AutoSyncPollIntervalSeconds * 1000;
                _autoSyncTimer.AutoReset = true;
                _autoSyncTimer.Start();
            }
        }

        /// <summary>
        /// True while changes made on this device are still queued and not yet sent.
        /// </summary>
        public bool AutoSyncLocalChangesExist()
        {
            return AutoSyncManager.LocalQueueCount > 0;
        }

        /// <summary>
        /// Asks for a poll almost at once: the timer is stopped, made one-shot and restarted with a
        /// 1 ms interval. Nothing happens when AutoSync is off, when the timer is not running or
        /// when a poll is already busy. The elapsed handler restores the regular repeating interval
        /// after the forced tick.
        /// </summary>
        public void DoAutoSync()
        {
            if (_appSettings.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.AutoSyncIsBusy)
            {
                _autoSyncTimer.Stop();
                _autoSyncTimer.AutoReset = false;
                _autoSyncTimer.Interval = 1;
                _autoSyncTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing when the preconditions in CanDoFullResync fail, and the success flag from
        /// the full sync is discarded.
        /// </summary>
        public void DoFullAutoSync()
        {
            if (CanDoFullResync)
            {
                PerformFullAutoSync();
            }
        }

        /// <summary>
        /// A full resync needs four things: AutoSync switched on, the timer running, no poll in
        /// progress and a premium login.
        /// </summary>
        public bool CanDoFullResync => _appSettings.AutoSyncActive && _autoSyncTimer.Enabled &&
                                       !AutoSyncManager.AutoSyncIsBusy && SollavanApiLoginManager.IsPremium;

        /// <summary>
        /// Shows the "Synchronising.." notification before the sync starts. It returns whatever the
        /// manager reports, and pushDataUp decides whether local data is also pushed to the master
        /// lists.
        /// </summary>
        private bool PerformFullAutoSync(bool pushDataUp = false)
        {
            RaiseShowNotificationMessageEvent(NotificationMessageType.General, "Synchronising..");
            return AutoSyncManager.DoFullSyncWithMasterLists(_datasourceManager, _playlistManager, _shortlistManager, _trackHistoryManager, pushDataUp);
        }

        /// <summary>
        /// Flips catchup mode. Only switching it on triggers an immediate poll, so that catchup
        /// events are fetched without waiting for the next regular tick.
        /// </summary>
        private void ToggleAutoSyncCatchup()
        {
            if (AutoSyncManager.CatchupIsOn())
            {
                AutoSyncManager.Catchup(false);
                LogWriter.Debug("Switched AutoSyncCatchup Off");
            }
            else
            {
                AutoSyncManager.Catchup(true);
                LogWriter.Debug("Switched AutoSyncCatchup On");

                // make sure if AutoSyncActive it has change to catchup events
                if (_appSettings.AutoSyncActive && _autoSyncTimer.Enabled && !AutoSyncManager.AutoSyncIsBusy)
                {
                    DoAutoSync();
                }
            }
        }

        /// <summary>
        /// Note that wasActive is true when AutoSync is currently off, so true means this call is
        /// switching AutoSync on. The method returns the resulting AutoSyncActive value.
        /// </summary>
        public bool ToggleAutoSyncState(MessageResult userResponse = MessageResult.Cancel)
        {
            var wasActive = !_appSettings.AutoSyncActive;
            // A negative ProfileId means no account is linked. The user is told this and the
            // unchanged state (off) is returned.
            if (wasActive && _appSettings.ProfileId < 0)
            {
                RaiseShowMessageEvent("Account Required for AutoSync", "Please connect Sollavan to your Facebook or Spotify account to use Sollavan on multiple devices",
                    MessageType.Exclamation, MessageButtons.Ok);
                return _appSettings.AutoSyncActive;
            }
            if (wasActive)
            {
                // Premium users skip the dialog. AutoSync is switched on and a full sync pushes
                // local data up. The sync result is mapped to Ok or Cancel, so a failed sync
                // leaves AutoSyncActive true but the timer is not started below.
                if (SollavanApiLoginManager.IsPremium)
                {
                    _appSettings.AutoSyncActive = true;
                    userResponse = PerformFullAutoSync(true) ? MessageResult.Ok : MessageResult.Cancel;
                }
                else
                {
                    // The dialog appears only when the caller passed no answer, so callers can
                    // pass Yes, No or Ok to skip it. When no UI handler is attached,
                    // RaiseShowMessageEvent returns Cancel, which keeps AutoSync off.
                    if (userResponse == MessageResult.Cancel)
                    {
                        userResponse = RaiseShowMessageEvent("AutoSync", "As you've just switched AutoSync on, would you like to pull the data that already " +
                                                                         "exists on your other devices onto this device?", MessageType.Question, MessageButtons.YesNoCancel);
                    }
                    // Cancel keeps AutoSync off; both Yes and No switch it on, and only Yes (or a
                    // passed-in Ok) also asks another device for its data.
                    if (userResponse != MessageResult.Cancel)
                    {
                        _appSettings.AutoSyncActive = true;
                    }
                    if (userResponse == MessageResult.Yes || userResponse == MessageResult.Ok)
                    {
                        AutoSyncManager.SendGetDataFromAnotherDeviceRequest();
                        RaiseShowNotificationMessageEvent(NotificationMessageType.General,
                            "Waiting for data from another device, make sure your other device is switched on and AutoSync is enabled, it can take some time " +
                            "depending on the amount of data.");
                    }
                }
            }
            else
            {
                // Switching off also empties the local queue, so changes that were not yet sent
                // are dropped and not sent later.
                _appSettings.AutoSyncActive = false;
                AutoSyncManager.ClearLocalQueue();
            }

            // When switching off the timer is always stopped; when switching on, a Cancel
            // response leaves it untouched.
            if (userResponse != MessageResult.Cancel || !wasActive)
            {
                // Because wasActive means "turning on", this starts the timer when switching on
                // and stops it when switching off.
                SetAutoSyncTimer(wasActive);
            }

            // After any path that leaves AutoSync on, a poll is forced at once instead of waiting
            // one full interval.
            if (_appSettings.AutoSyncActive)
            {
                DoAutoSync();
            }
            return _appSettings.AutoSyncActive;
        }

        /// <summary>
        /// Collects the data from the datasources, playlist and shortlist, then forces a poll so
        /// the collected data is sent straight away. It returns true in every case.
        /// </summary>
        public bool SendAllAutoSyncDataToOtherDevices()
        {
            RaiseShowNotificationMessageEvent(NotificationMessageType.General, "Collecting data to send to other Sollavan device");
            AutoSyncManager.CollectDataToSendToOtherDevices(_datasourceManager, _playlistManager, _shortlistManager);
            DoAutoSync();
            RaiseShowNotificationMessageEvent(NotificationMessageType.General, "Data collected and sent to other Sollavan device");
            return true;
        }

        /// <summary>
        /// When state is true the timer is stopped first if it is already running, then started,
        /// which restarts the countdown from the full interval. When state is false the timer is
        /// simply stopped.
        /// </summary>
        private void SetAutoSyncTimer(bool state)
        {
            if (state)
            {
                if (_autoSyncTimer.Enabled)
                {
                    _autoSyncTimer.Stop();
                }
                _autoSyncTimer.Start();
            }
            else
            {
                _autoSyncTimer.Stop();
            }
        }
        #endregion

        public bool IsAutoSyncActive()
        {
            return _appSettings.AutoSyncActive;
        }

        public bool AutoSyncPollInProgress()
        {
            return AutoSyncManager.AutoSyncIsBusy;
        }

        public string GetAppInstanceID()
        {
            return _appSettings.ApplicationInstanceId;
        }

        /// <summary>
        /// Only -1 is shown as "Not set". Any other value, including other negative numbers, is
        /// formatted with the invariant culture, so the digits never depend on the user's locale.
        /// </summary>
        public string GetRemoteProfileID()
        {
            if (_appSettings.ProfileId == -1)
            {
                return "Not set";
            }
            return _appSettings.ProfileId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the version of the assembly that contains ApplicationLogic.
        /// </summary>
        public static Version GetCodeVersion()
        {
            return typeof(ApplicationLogic).Assembly.GetName().Version;
        }

        #region in-app messaging
        public InAppMessage GetInAppMessage()
        {
            return InAppMessageManager.GetMessage();
        }

        /// <summary>
        /// Builds a fixed sample message with two action buttons. It targets all platforms and
        /// expires once seen or viewed, so the display path can be tried without any server data.
        /// </summary>
        public InAppMessage GetTestInAppMessage()
        {
            return new InAppMessage("test", DateTime.Now, TargetPlatforms.AllPlatforms, null, ExpirationCriterias.SeenOrViewed, DisplayCriterias.All, "https://www.musicapp.example/InAppMessaging/PodcastPromo.html",
                DateTime.MinValue, new List<InAppMessageActionButton> {
                        new InAppMessageActionButton("See the Podcast", "www.musicapp.example/Podcast"),
                        new InAppMessageActionButton("Subscribe", "static.musicapp.example/Podcasts/podcast.xml")
                });
        }

        public void MarkInAppMessageRead(InAppMessage message)
        {
            InAppMessageManager.MarkMessageRead(message.MessageID);
        }

        public void MarkInAppMessageActionTaken(InAppMessage message, string actionTaken)
        {
            InAppMessageManager.MarkMessageActionTaken(message.MessageID, actionTaken);
        }
        #endregion

        /// <summary>
        /// Joins the platform identifier and the OS version with a colon and cuts the result to 50
        /// characters. If OSVersion is null, only the identifier and the colon remain.
        /// </summary>
        private string BuildPlatformIdentifier()
        {
            return StringHelper.TruncateString(_envSettings.PlatformIdentifier + ":" + Environment.OSVersion?.ToString(), 50);
        }

        /// <summary>
        /// Sends the profile update with the queued actions and reads the piggyback data from the
        /// reply. The running flag lets only one call through at a time: a second call returns
        /// false at once. The flag is cleared on every return path after it is set.
        /// </summary>
        internal bool UpdateApplicationProfileAndFetchServerData(int context)
        {   
            if (_updateAppProfileAndFetchServerDataRunning)
            { 
                // there is already a session awaiting as we are not allowed to call this api call at the same time,
                // so return
                LogWriter.Debug("UpdateProfile session already running, not sending again yet");
                return false;
            }

            _updateAppProfileAndFetchServerDataRunning = true;
            Version version = GetCodeVersion();
            LogWriter.Debug("Version[" + version + "]");
            // An invalid stored instance ID is replaced by a newly generated one, and the property
            // is set to the same value so both agree.
            if (!ApiUtils.ApplicationInstanceIdIsValid(_appSettings.ApplicationInstanceId))
            {
                _appSettings.ApplicationInstanceId = ApiUtils.GenerateUniqueApplicationInstanceId();
                ApplicationInstanceId = _appSettings.ApplicationInstanceId;
            }
            LogWriter.Debug("AppId[" + ApplicationInstanceId + "]");

            LogWriter.Debug("Getting action cache to send");
            // A queue of more than 500 actions only logs a warning. Every action is still sent in
            // the same request.
            List<Action> actionsToConsume = ActionManager.GetActionsToConsumeRemotely();
            if (actionsToConsume.Count > 500)
            {
                LogWriter.Warn($"Excessive number of unconsumed actions in queue Count[{actionsToConsume.Count}]");
            }
            else
            {
                LogWriter.Debug($"ActionsToConsume[{actionsToConsume.Count}]");
            }

            LogWriter.Debug("Sending AppProfile update");
            OperationResponse updateResult = ApiUtils.SendApplicationProfileUpdate(_appSettings.ApplicationInstanceId, PlatformIdentifier, version,
                _appSettings.GeoLocationCountryCode, actionsToConsume, context, ConfigurationHelper.TimeoutSeconds_AppProfileUpdate);

            LogWriter.Debug($"Result[{updateResult.Success}]");
            if (updateResult.Success)
            {
                LogWriter.Debug(updateResult);
                // Actions are marked consumed as soon as the server accepts the update, before the
                // reply is parsed. This means they are not sent again even if the piggyback data
                // below fails to parse.
                ActionManager.MarkActionsConsumed(actionsToConsume);
                try
                {
                    // The response message carries XML. A parse error returns false, and a null
                    // result falls through to the error log and also returns false, even though
                    // the update itself succeeded.
                    var piggyResponse = SerializerHelper.DeserializeFromXml<ProfileUpdatePiggybackResponse>(updateResult.Message);
                    if (piggyResponse != null)
                    {
                        RemoteAppProfile = piggyResponse.RemoteAppProfile;
                        LogWriter.Debug("PiggyBack Data Found");
                        InAppMessageManager.QueueMessages(piggyResponse.InAppMessages);
                        LogWriter.Debug("Queued messages");
                        _updateAppProfileAndFetchServerDataRunning = false;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Problem with piggyback data", ex);
                    _updateAppProfileAndFetchServerDataRunning = false;
                    return false;
                }

            }

            // Reached when the update failed or when the piggyback data was null.
            LogWriter.Error(updateResult);
            _updateAppProfileAndFetchServerDataRunning = false;
            return false;
        }

        public DataAccessManager GetDataAccessManager()
        {
            return _dataAccessManager;
        }

        public DatasourceManager GetDatasourceManager()
        {
            return _datasourceManager;
        }
        public TrackHistoryManager GetTrackHistoryManager()
        {
            return _trackHistoryManager;
        }

        #region Follow Artist
        public bool IsFollowingSomething()
        {
            return _filterManager.HasIncludeFilters();
        }

        /// <summary>
        /// The stored filter values are trimmed and sorted with ordinal comparison, so capitals
        /// sort first, for example "Zed" before "abba".
        /// </summary>
        public List<string> GetFollowedArtists()
        {
            var artistNames = new List<string>();
            var filters = _filterManager.GetIncludeFiltersByKey(FilterKey.TrackArtist);
            foreach (var filter in filters)
            {
                artistNames.Add(filter.Value.Trim());
            }

            return artistNames.OrderBy(q => q, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Following an artist adds an include filter of the "contains" type on the trimmed name.
        /// It returns AddFilter's result, or false for a blank name.
        /// </summary>
        public bool FollowArtist(string artistName)
        {
            if (FollowNameIsValid(artistName))
            {
                // use following artist filter
                var filter = new TrackFilter(FilterKey.TrackArtist, "include", artistName.Trim(), FilterType.OneWhichContains);
                return AddFilter(filter);
            }
            return false;
        }

        /// <summary>
        /// Both the "equals" and the "contains" variant are removed, so a follow is undone
        /// whichever filter type created it.
        /// </summary>
        public void UnFollowArtist(string artistName)
        {
            if (FollowNameIsValid(artistName))
            {
                RemoveFilters(new List<TrackFilter>
                {
                    new TrackFilter(FilterKey.TrackArtist, "include", artistName.Trim(), FilterType.OneWhereEquals),
                    new TrackFilter(FilterKey.TrackArtist, "include", artistName.Trim(), FilterType.OneWhichContains)
                });
            }
        }
        #endregion

        #region Follow Publishing Label
        public List<string> GetFollowedPublishingLabels()
        {
            List<string> publishingLabelNames = new List<string>();
            List<TrackFilter> filters =
                _filterManager.GetIncludeFiltersByKey(FilterKey.TrackPublishingLabel);
            foreach (TrackFilter filter in filters)
            {
                publishingLabelNames.Add(filter.Value.Trim());
            }

            return publishingLabelNames.OrderBy(q => q, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Works the same way as FollowArtist, but on the publishing label key.
        /// </summary>
        public bool FollowPublishingLabel(string publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                // use following publishing filter
                var filter = new TrackFilter(FilterKey.TrackPublishingLabel, "include", publishingLabelName.Trim(), FilterType.OneWhichContains);
                return AddFilter(filter);
            }
            return false;
        }

        /// <summary>
        /// Removes both filter types for the label, as UnFollowArtist does for artists.
        /// </summary>
        public void UnFollowPublishingLabel(string publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                RemoveFilters(new List<TrackFilter>
                {
                    new TrackFilter(FilterKey.TrackPublishingLabel, "include", publishingLabelName.Trim(), FilterType.OneWhereEquals),
                    new TrackFilter(FilterKey.TrackPublishingLabel, "include", publishingLabelName.Trim(), FilterType.OneWhichContains)
                });
            }
        }
        #endregion

        /// <summary>
        /// A name made only of whitespace is invalid. Trim is called before the check, so a null
        /// name throws instead of returning false, and callers must pass a non-null string.
        /// </summary>
        public static bool FollowNameIsValid(string followName)
        {
            return !string.IsNullOrEmpty(followName.Trim());
        }

        public string BuildSeeItOnURL(DLL_TrackSource trackSource)
        {
            return _datasourceManager.BuildSeeItOnURL(trackSource);
        }

        /// <summary>
        /// The Uri constructor throws on a malformed URL before anything else runs. If the
        /// analytics event, which records the URL's host, fails, only a warning is logged and the
        /// browser still opens.
        /// </summary>
        public void OpenSeeItOnUrl(string url)
        {
            var uri = new Uri(url);
            if (!ApiUtils.SendGoogleAnalyticsEvent(ApplicationInstanceId, "Referral", "AppSeeItOn", uri.Host))
            {
                LogWriter.Warn("Failed recording Google Analytics Event");
            }
            NetworkHelper.OpenURLInBrowser(url);
        }

        /// <summary>
        /// Same flow as OpenSeeItOnUrl, except the analytics action names the find-it-on referral.
        /// </summary>
        public void OpenFindItOnUrl(string url)
        {
            var uri = new Uri(url);
            if (!ApiUtils.SendGoogleAnalyticsEvent(ApplicationInstanceId, "Referral", "AppFindItOn", uri.Host))
            {
                LogWriter.Warn("Failed recording Google Analytics Event");
            }
            NetworkHelper.OpenURLInBrowser(url);
        }

        public CustomFindItOnLink[] GetCustomFindItOnLinks()
        {
            // Returns a new array, so callers cannot add to or remove from the stored list.
            return _customFindItOnLinks.ToArray();
        }

        /// <summary>
        /// Refuses to start while another background job is processing. Otherwise it records the
        /// search event and saves the criteria as LastSearch before starting the job. The true flag
        /// selects the search analytics events that BackgroundTrackSearch sends at the end.
        /// </summary>
        public bool SearchForTracks(APICommon.Common.SearchCriteria searchCriteria)
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                return false;
            }

            AppClient.SendEvent(Event.Search);

            _appSettings.LastSearch = searchCriteria;
            SaveApplicationSettings();

            return DoSearchForTracks(searchCriteria, true);
        }

        /// <summary>
        /// Builds a job label such as: Searching for artist "X" title "Y".. Criteria that are empty
        /// are left out. It returns true as soon as the job has been queued, not when the search
        /// finishes.
        /// </summary>
        private bool DoSearchForTracks(APICommon.Common.SearchCriteria searchCriteria, bool isTrueSearch)
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                return false;
            }

            var logString = "";
            if (!string.IsNullOrEmpty(searchCriteria.Artist))
            {
                logString += " artist \"" + searchCriteria.Artist + "\"";
            }
            if (!string.IsNullOrEmpty(searchCriteria.Title))
            {
                logString += " title \"" + searchCriteria.Title + "\"";
            }
            if (!string.IsNullOrEmpty(searchCriteria.Label))
            {
                logString += " label \"" + searchCriteria.Label + "\"";
            }
            LogWriter.Debug("Start TrackSearch()");
            BackgroundJobManager.StartJob(() => BackgroundTrackSearch(searchCriteria, isTrueSearch), $"Searching for{logString}..");
            return true;
        }

        /// <summary>
        /// Warns when the exchange rates for the user's currency are older than the threshold. For
        /// example, with a threshold of 7 days and a last refresh 10 days ago, a warning is shown.
        /// </summary>
        public void StartupChecks()
        {
            if (DataAccessManager.IsInitialised)
            {
                DateTime lastRefreshed = CurrencyManager.ExchangeRatesLastRefreshed(_appSettings.CurrencyCode);
                LogWriter.Info("Exchange Rates Last Refreshed [" + lastRefreshed + "]");
                // DateTime.MinValue means the rates were never refreshed. Adding days to it stays
                // far in the past, so this case always enters the block and gets its own message.
                if (lastRefreshed.AddDays(ExchangeRateStaleThesholdDays) <= DateTime.Now)
                {
                    if (lastRefreshed != DateTime.MinValue)
                    {
                        RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not been refreshed since " + lastRefreshed.ToLongDateString() + " and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n" +
                                "\n" +
                                "If this problem continues please contact support at support@musicapp.example", MessageType.Exclamation, MessageButtons.Ok);
                    }
                    else
                    {
                        RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not yet been refreshed and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n" +
                                "\n" +
                                "If this problem continues please contact support at support@musicapp.example", MessageType.Exclamation, MessageButtons.Ok);
                    }
                }

            }

            LogWriter.Debug("StartupChecks finished");
        }

        #region gui notifications
        internal void RaisePreloadsChangedEvent()
        {
            if (PreloadsChangedEvent != null)
            {
                PreloadsChangedEvent();
            }
        }

        internal void RaiseOpenWebDialogEvent(WebDialogSpec webDialogSpec)
        {
            if (OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(webDialogSpec);
            }
        }

        /// <summary>
        /// The message goes to the cache first, then to any subscriber. Nothing is shown when no
        /// handler is attached, but Important messages are still cached.
        /// </summary>
        internal void RaiseShowNotificationMessageEvent(NotificationMessageType messageType, string message)
        {
            var notificationMessage = new NotificationMessage(messageType, message);
            AddNotificationMessageToCache(notificationMessage);

            ShowNotificationMessageEvent?.Invoke(messageType, message);
        }

        /// <summary>
        /// Only Important messages are cached. The queue is trimmed oldest-first, so with a limit
        /// of 50 a 51st entry drops the oldest one. Each cached message rewrites the whole cache to
        /// the "notifications" file in the application data folder.
        /// </summary>
        private void AddNotificationMessageToCache(NotificationMessage notificationMessage)
        {
            var typesToCache = new List<NotificationMessageType> { NotificationMessageType.Important };
            if (typesToCache == null || typesToCache.Count == 0 || typesToCache.Contains(notificationMessage.MessageType))
            {
                _notificationCache.Enqueue(notificationMessage);
                while (_notificationCache.Count > this.NotificationCacheLimit)
                {
                    _notificationCache.Dequeue();
                }

                Utils.SaveClass(_notificationCache.ToList(), Path.Combine(_envSettings.ApplicationDataPath, "notifications"));
            }
        }

        /// <summary>
        /// Works on a copy, filtered to the given types when any are passed. The copy is reversed
        /// so the newest message comes first, and the stored queue keeps its order.
        /// </summary>
        public List<NotificationMessage> GetNotificationCache(List<NotificationMessageType> types = null)
        {
            var ret = _notificationCache.ToList();
            if (types != null && types.Count > 0)
            {
                ret = ret.Where(m => types.Contains(m.MessageType)).ToList();
            }

            // don't modify the queue, just return it in the correct order
            ret.Reverse();
            return ret;
        }

        /// <summary>
        /// With no subscriber the answer is Cancel, which callers such as ToggleAutoSyncState treat
        /// as the user declining.
        /// </summary>
        internal MessageResult RaiseShowMessageEvent(string title, string message, MessageType messageType,
            MessageButtons messageButtons)
        {
            if (ShowMessageEvent == null)
            {
                return MessageResult.Cancel;
            }

            return ShowMessageEvent(title, message, messageType, messageButtons);
        }


        #endregion


        /// <summary>
        /// Runs inside the background job. For each datasource it searches, keeps only real
        /// matches, removes or marks tracks already in the listening history, trims the results to
        /// the remaining search budget and pushes them to the playlist. It stops early when the
        /// playlist is full, when the budget is reached or when a stop is requested. At the end the
        /// user is notified, the job is finished and a finished or cancelled analytics event is
        /// sent.
        /// </summary>
        private void BackgroundTrackSearch(APICommon.Common.SearchCriteria searchCriteria, bool isTrueSearch)
        {
            bool stoppedPrematurely = false;
            int everythingCount = _datasourceManager.GetRegisteredDatasourcesForSearching().Count;
            var totalTracksFoundCount = 0;
            int totalTracksUpdatedCount = 0;
            int totalTrackAlreadyListenedCount = 0;
            if (everythingCount > 0)
            {
                var progressPercentage = 0.0;
                // Each datasource moves progress forward by an equal share, so 4 datasources give
                // 25% each.
                var progressPercentageStep = 100.0 / everythingCount;

                var datasources = _datasourceManager.GetRegisteredDatasourcesForSearching();
                var iDatasourceCount = 0;
                foreach (TrackDatasource datasource in datasources)
                {
                    iDatasourceCount++;
                    // Checked before each datasource, so a playlist that fills up stops the search
                    // before the next source is queried.
                    if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }

                    List<DLL_Track> searchTracksFound = new List<DLL_Track>();
                    try
                    {
                        // A ContentFetchException from one datasource leaves the result empty and
                        // the loop goes on with the next source. Other exception types are not
                        // caught here.
                        searchTracksFound = datasource.SearchTrackData(searchCriteria);
                    }
                    catch (ContentFetchException)
                    {

                    }
                    // The datasource's own results are checked again with the criteria, and only
                    // tracks that match are kept.
                    var matchingTracks = new List<DLL_Track>();
                    foreach (DLL_Track track in searchTracksFound)
                    {
                        if (TrackComparisonManager.MatchesSearch(searchCriteria, track))
                        {
                            matchingTracks.Add(track);
                        }
                    }

                    searchTracksFound = matchingTracks;

                    ProcessTracksForListeningHistoryResult filterResult = RemoveOrMarkTracksInListeningHistory(searchTracksFound, false);
                    List<DLL_Track> afterFilteringDownTo = filterResult.TracksAfterProcessing;
                    totalTrackAlreadyListenedCount += filterResult.NoOfTracksListened;

                    // Make sure we don't cross the max
                    while (totalTracksFoundCount + afterFilteringDownTo.Count > MaxSearchResults)
                    {
                        afterFilteringDownTo.Remove(afterFilteringDownTo[afterFilteringDownTo.Count - 1]);
                    }
                    if (afterFilteringDownTo.Count > 0)
                    {
                        var pushAnalysis = PushTracksToPlaylist(afterFilteringDownTo);
                        // Only added tracks count toward the maximum, and updated tracks are
                        // tallied on their own.
                        totalTracksFoundCount += pushAnalysis.TracksAdded.Count;
                        totalTracksUpdatedCount += pushAnalysis.TracksUpdated.Count;
                    }
                    if (totalTracksFoundCount >= MaxSearchResults)
                    {
                        // Reaching the maximum asks the job to stop. The StopIsPending check below
                        // then ends the loop after progress has been reported.
                        BackgroundJobManager.MarkToStop();
                    }

                    progressPercentage += progressPercentageStep;
                    RaiseSearchTracksProgressEvent((int)progressPercentage, totalTracksFoundCount);
                    RaiseJobFrameUpdateEvent(null, JobProgressHelper.CalculatePercentCompleteForCurrentTask(datasources.Count(), iDatasourceCount), JobActionResult.Success, true);

                    // A stop caused by reaching the maximum is not counted as premature. Only a
                    // stop with fewer results than the maximum changes the analytics event to a
                    // cancelled one.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        // user has requested search to stop
                        if (totalTracksFoundCount < MaxSearchResults)
                        {
                            // stopped prematurely so don't tell analytics that we finished successfully
                            stoppedPrematurely = true;
                        }
                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }
                }
            }
            else
            {
                // nothing to search against
                RaiseSearchTracksProgressEvent(100, 0);
            }

            // The user is notified and the job is finished before the analytics events below are
            // sent.
            NotifyUserOfTrackFetchResult(totalTracksFoundCount, totalTracksUpdatedCount, totalTrackAlreadyListenedCount, 0, 0);
            FinishBackgroundJob();
            LogWriter.Debug("Finished TrackSearch()");
            // isTrueSearch picks the Search events over the Get events, and stoppedPrematurely
            // picks Cancelled over Finished.
            if (stoppedPrematurely)
            {
                if (isTrueSearch)
                {
                    AppClient.SendEvent(Event.SearchCancelled);
                }
                else
                {
                    AppClient.SendEvent(Event.GetCancelled);
                }
            }
            else
            {
                if (isTrueSearch)
                {
                    AppClient.SendEvent(Event.SearchFinished);
                }
                else
                {
                    AppClient.SendEvent(Event.GetFinished);
                }
            }
        }

        public void RefreshExchangeRates()
        {
            CurrencyManager.RefreshExchangeRates(_appSettings.CurrencyCode, false);
        }

        public void SetupGeoLocation()
        {
            // Set geo location of all datasources so when they work out the URL it is country specific
            _datasourceManager.SetGeoLocationOnDatasources(_appSettings.GeoLocationCountryCode);
        }

        /// <summary>
        /// Applies the configured proxy to both ContentFetcher and ApiUtils, or clears it on both
        /// when proxying is off.
        /// </summary>
        public void SetupProxy()
        {
            if (_appSettings.UseProxy)
            {
                try
                {
                    // The address with the protocol added is written back to _appSettings but not
                    // saved here.
                    _appSettings.ProxyAddress = StringHelper.EnsureUrlHasHttpProtocol(_appSettings.ProxyAddress);
                    var proxy = new WebProxy(new Uri(_appSettings.ProxyAddress), false);

                    LogWriter.Info("Setting proxy URL[" + _appSettings.ProxyAddress + "]");
                    // Credentials are added only for a non-empty username. The log shows the
                    // password as one asterisk per character.
                    if (_appSettings.ProxyUsername != null && !_appSettings.ProxyUsername.Equals(""))
                    {
                        proxy.Credentials = new NetworkCredential(_appSettings.ProxyUsername, _appSettings.ProxyPassword);
                        LogWriter.Info("Adding credentials to proxy Username[" + _appSettings.ProxyUsername + "] Password[" + new string('*', _appSettings.ProxyPassword.Length) + "]");
                    }
                    ContentFetcher.SetProxy(proxy);
                    ApiUtils.SetProxy(proxy);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed setting up proxy for address[" + _appSettings.ProxyAddress + "]"));
                }
            }
            else
            {
                ContentFetcher.SetProxy(null);
                ApiUtils.SetProxy(null);
            }
        }

        /// <summary>
        /// Download an image from the URL in the track, store it locally, then return the local file path
        /// </summary>
        public string DownloadCoverArt(DLL_Track track)
        {
            // A track with no cover URL gives null without touching the disk.
            if (string.IsNullOrEmpty(track.CoverURL))
            {
                return null;
            }

            // download cover art pic
            try
            {
                if (!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    return null;
                }

                var saveFilePath = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));
                // A file with the same base name but a different extension counts as already
                // downloaded, and its path is returned without fetching again.
                var found = Utils.FindCoverArtFileUsingDifferentExtentions(saveFilePath);
                if (!string.IsNullOrEmpty(found))
                {
                    // already found using different extension
                    return found;
                }

                return _datasourceManager.DownloadCoverArt(track, saveFilePath);
            }
            catch (Exception)
            {
                LogWriter.Warn($"Failed downloading cover art for [{track.Artist}][{track.Title}] from [{track.CoverURL}]");
                return null;
            }
        }

        /// <summary>
        /// Ignores the track's CoverURL and fetches from overrideUrl. The file name still comes
        /// from the track, so the result uses the same name as DownloadCoverArt would.
        /// </summary>
        public string DownloadCoverArtFromURL(DLL_Track track, string overrideUrl)
        {
            try
            {
                if (!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    return null;
                }

                var saveFilePath = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));
                return ContentFetcher.DownloadCoverArtFromURL(overrideUrl, saveFilePath);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed downloading cover art from specific URL[" + overrideUrl + "]"));
                return null;
            }
        }

        /// <summary>
        /// Returns the what's-new file text, or an empty string when the file is missing or the
        /// version is not an update. When checkVersion is false the file is always read. Otherwise
        /// it is read only when the app has run before and the stored LastActiveVersion is empty or
        /// older, for example stored "1.2.0" and current 1.3.0.
        /// </summary>
        public string GetWhatsNewText(bool hasApplicationRunBefore, bool checkVersion)
        {
            var whatsNewText = "";
            var currentVersion = GetCodeVersion();
            LogWriter.Debug("Checking whether current version [" + currentVersion + "] is an update");
            // On a first run with version checking on, the result is always empty.
            if (!checkVersion || hasApplicationRunBefore)
            {
                if (!checkVersion || _appSettings.LastActiveVersion == null ||
                    _appSettings.LastActiveVersion.Equals("") || currentVersion.CompareTo(StringHelper.ConvertVersionString(_appSettings.LastActiveVersion)) > 0)
                {
                    if (checkVersion)
                    {
                        LogWriter.Debug("Version is an update so trying to get what news text from file [" + ConfigurationHelper.WhatsNewFilePath + "]");
                    }
                    if (File.Exists(ConfigurationHelper.WhatsNewFilePath))
                    {
                        LogWriter.Debug("File exists so attempting to load");
                        whatsNewText = StringHelper.LoadFileIntoString(ConfigurationHelper.WhatsNewFilePath);
                    }
                    else
                    {
                        LogWriter.Debug("File DOESNT exist so skipping load");
                    }
                }
                else
                {
                    LogWriter.Debug("Version is NOT an update");
                }
            }
            else
            {
                LogWriter.Debug("Application hasn't been run before so cannot be an update");
            }

            // The order matters: PreviousVersion must copy the old value before LastActiveVersion
            // is overwritten. Both are saved on every call, even when no text was returned.
            _appSettings.PreviousVersion = _appSettings.LastActiveVersion;
            _appSettings.LastActiveVersion = currentVersion.ToString();
            SaveApplicationSettings();
            return whatsNewText;
        }

        public string GetCurrentTracklistSortKey()
        {
            return _appSettings.sSortKey;
        }

        public string GetCurrentTracklistSortOrder()
        {
            return _appSettings.sSortOrder;
        }

        public bool StorageMigrationRequired()
        {
            return _storageMigrator.MigrationRequired();
        }

        /// <summary>
        /// Returns silently while another job is processing, so the caller gets no sign that
        /// migration did not start.
        /// </summary>
        public void StartBackgroundMigrateStorage()
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
                return;
            }

            BackgroundJobManager.StartJob(MigrateStorage, "Migrating..");
        }

        private void MigrateStorage()
        {
            // Progress is split evenly across the migration steps, so 4 steps give 25 each.
            _foregoundJobProgressBarStep = 100.0 / _storageMigrator.GetTotalMigrationSteps();

            LogWriter.Debug("Starting storage migration");
            _storageMigrator.MigrateStorage();
            LogWriter.Debug("Finished storage migration");
            FinishBackgroundJob();

            LogWriter.Debug("Reloading settings");
            // The migration changes the stored data, so settings are reloaded first. Datasource
            // state and filters come next, and the tracklists are loaded last from the migrated
            // data.
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            _datasourceManager.ReloadLastFetchTimes();
            _datasourceManager.ReloadSupressedGenres();
            _datasourceManager.ReloadDatasourceSettings();
            _filterManager.ReloadFilters();

            LogWriter.Debug("Reloading tracklists");
            LoadTrackListData();
        }

        /// <summary>
        /// Replaces every filter: all existing ones are removed first, then the new list is added.
        /// </summary>
        public void SetFilters(List<TrackFilter> filters)
        {
            _filterManager.RemoveFilters(true);
            _filterManager.AddFilters(filters, true);
        }

        internal FilterManager GetFilterManager()
        {
            return _filterManager;
        }

        /// <summary>
        /// This should be called after calling SetFilter(), which probably should be called from the front end when
        /// the user has applied new filters. After this is called any new tracks matched will be subject to the
        /// new filters, so should only be called once the back end has finished applying the new filters to the current tracklist
        /// </summary>
        public void PersistFilters()
        {
            _filterManager.Persist();
        }

        /// <summary>
        /// Rebuild the filter list using the supplied list. This will replace the existing list with the one passed in.
        /// </summary>
        public void RebuildFilters(List<TrackFilter> newFilters)
        {
            // Works out the difference using Equals, so filters in both lists stay untouched. For
            // example, existing {A,B} and new {B,C} remove A and add C. Each filter in newFilters
            // that is missing from the existing list is added, including any duplicates within
            // newFilters.
            LogWriter.Debug($"RebuildFilters Count[{newFilters.Count}]");
            List<TrackFilter> removeFilters = new List<TrackFilter>();
            List<TrackFilter> addFilters = new List<TrackFilter>();
            var existingFilters = GetFilters().ToList();

            foreach (var existFilter in existingFilters)
            {
                var existsInNew = false;
                foreach (var newFilter in newFilters)
                {
                    if (existFilter.Equals(newFilter))
                    {
                        existsInNew = true;
                        break;
                    }
                }
                if (!existsInNew)
                {
                    removeFilters.Add(existFilter);
                }
            }

            foreach (var newFilter in newFilters)
            {
                var existsInExist = false;
                foreach (var existFilter in existingFilters)
                {
                    if (existFilter.Equals(newFilter))
                    {
                        existsInExist = true;
                        break;
                    }
                }
                if (!existsInExist)
                {
                    addFilters.Add(newFilter);
                }
            }

            // Removals run before additions.
            if (removeFilters.Count > 0)
            {
                RemoveFilters(removeFilters);
            }

            if (addFilters.Count > 0)
            {
                AddFilters(addFilters);
            }
        }
    }
}
