/*
 * Records this device's track-list, listening, history, filter and datasource changes as sync
 * actions in the local action store and exchanges them with the server on each poll. PollChanges
 * first pushes the oldest queued batch through SendLocalChanges, then pulls, applies and
 * acknowledges the other devices' batches through ApplyRemoteAction. TryStart and Finish share one
 * busy flag, so a poll and a master-list full sync never run at the same time. Initialise must run
 * first: it sets the application logic, the settings and the list of sync action codes that every
 * queue query, count and expiry relies on.
 */
using System;
using APICommon.TrackComparison;
using System.Collections.Generic;
using System.Linq;
using APICommon.ActionTracking;
using APICommon.Common;
using Core.ActionTracking;
using log4net;
using Newtonsoft.Json;
using Action = APICommon.ActionTracking.Action;

namespace Core.AutoSync
{
    /// <summary>
    /// Keeps the devices (app instances) of one profile in step through the product's API.
    /// Changes made here are recorded as sync actions (the local queue, kept by ActionManager);
    /// each poll sends the oldest of them up, then fetches the changes the other devices sent and
    /// applies them here without recording them again. A device can also ask the others for all
    /// their data, and premium profiles can replace or refresh a full copy ("master lists") on the
    /// server.
    /// </summary>
    public static class AutoSyncManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void AutoSyncPollStartedEventHandler();
        public delegate void AutoSyncPollFinishedEventHandler();
        public delegate void AutoSyncPollErrorEventHandler(MessageType type, string message);
        public delegate void LocalQueueChangedEventHandler(int count);
        public delegate void AutoSyncEventHandler();

        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;
        /// <summary>
        /// Raised when a poll, a data request or a full sync fails, with text meant for the user;
        /// polls and data requests report Exclamation and full syncs report Error.
        /// </summary>
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;
        /// <summary>
        /// Raised by RefreshLocalQueueCount only when the count differs from the last one stored,
        /// and it carries the new count.
        /// </summary>
        public static event LocalQueueChangedEventHandler LocalQueueChanged;
        /// <summary>
        /// Raised when the lists are about to be replaced with the master lists from the server.
        /// </summary>
        public static event AutoSyncEventHandler FullResyncStarted;
        /// <summary>
        /// Raised when all local data has been queued for the other devices.
        /// </summary>
        public static event AutoSyncEventHandler CollectFullSyncDataFinished;

        /// <summary>
        /// Links the three naming schemes: the ActionCode ActionSyncAddHistory, the class
        /// ActionSyncAddHistory and the AutoSyncAction AddHistory all differ by this prefix.
        /// </summary>
        private const string SyncActionCodePrefix = "ActionSync";
        /// <summary>
        /// Used for push, poll, acknowledge and data-request calls; master-list transfers get the
        /// longer timeout below because they carry whole lists.
        /// </summary>
        private const int SyncTimeoutSeconds = 60;
        private const int MasterListsTimeoutSeconds = 300;
        /// <summary>
        /// Upper bound of batches fetched in one poll while catching up.
        /// </summary>
        private const int MaxCatchupBatchesPerPoll = 20;

        /// <summary>
        /// Guards _busy so two threads can't both pass TryStart; QueueCountLock separately guards
        /// _localQueueCount.
        /// </summary>
        private static readonly object BusyLock = new object();
        private static readonly object QueueCountLock = new object();

        private static ApplicationLogic _appLogic;
        private static IEnvironmentSettings _envSettings;
        /// <summary>
        /// Empty until Initialise fills it, and an empty list makes Cleanup do nothing and
        /// RefreshLocalQueueCount report 0.
        /// </summary>
        private static List<ActionCode> _syncActionCodes = new List<ActionCode>();
        private static bool _busy;
        /// <summary>
        /// Read again at the end of each poll batch, so turning catchup off during a poll stops it
        /// after the current batch.
        /// </summary>
        private static bool _catchup;
        private static int _localQueueCount;

        /// <summary>
        /// Read without the lock; true from a successful TryStart until the matching Finish in
        /// PollChanges or DoFullSyncWithMasterLists.
        /// </summary>
        public static bool AutoSyncIsBusy
        {
            get { return _busy; }
        }

        /// <summary>
        /// Number of this device's changes not yet sent to the server.
        /// </summary>
        public static int LocalQueueCount
        {
            get { return _localQueueCount; }
        }

        /// <summary>
        /// Set only by PollChanges, in its finally block, so it also holds failed and unlinked
        /// polls.
        /// </summary>
        public static AutoSyncResult LastAutoSyncResult { get; private set; }

        /// <summary>
        /// Must run before recording or polling; calling it again replaces the logic, the settings
        /// and the code list.
        /// </summary>
        public static void Initialise(ApplicationLogic appLogic, IEnvironmentSettings environmentSettings)
        {
            _appLogic = appLogic;
            _envSettings = environmentSettings;

            // The sync action codes are ActionSync + the AutoSyncAction name.
            _syncActionCodes = new List<ActionCode>();
            // Each AutoSyncAction value gets a matching ActionCode by name; a value with no code
            // is logged and left out, so actions of that kind are never queried, counted or
            // expired here.
            foreach (AutoSyncAction syncAction in Enum.GetValues(typeof(AutoSyncAction)))
            {
                ActionCode code;
                // For example, AddToShortlist parses as ActionCode ActionSyncAddToShortlist when
                // that code exists.
                if (Enum.TryParse(SyncActionCodePrefix + syncAction, out code))
                {
                    _syncActionCodes.Add(code);
                }
                else
                {
                    LogWriter.Error("No action code for sync action [" + syncAction + "]");
                }
            }

            // Publishes the count of actions still queued from earlier runs.
            RefreshLocalQueueCount();
        }

        #region catchup
        /// <summary>
        /// With catchup on, a poll keeps fetching batches until the server has no more changes.
        /// </summary>
        public static void Catchup(bool on)
        {
            _catchup = on;
        }

        public static bool CatchupIsOn()
        {
            return _catchup;
        }
        #endregion

        /// <summary>
        /// Expires sync actions older than AutoSyncActionExpiryDays so a long-unsynced queue does not
        /// grow without end.
        /// </summary>
        public static void Cleanup()
        {
            // Before Initialise there are no settings and no codes to expire by.
            if (_envSettings == null || _syncActionCodes.Count == 0)
            {
                return;
            }
            try
            {
                // With AutoSyncActionExpiryDays at 30, sync actions dated earlier than 30 days
                // before now are expired; a failure is only logged.
                ActionManager.ExpireActions(_syncActionCodes, DateTime.Now.AddDays(-_envSettings.AutoSyncActionExpiryDays));
                RefreshLocalQueueCount();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed expiring old sync actions", ex);
            }
        }

        public static void ClearLocalQueue()
        {
            // The queued changes are marked consumed, so they are never sent to the other devices.
            ActionManager.MarkSyncActionsConsumed();
            RefreshLocalQueueCount();
        }

        #region recording local changes
        /// <summary>
        /// Every Record method checks this first, so nothing is queued before Initialise or while
        /// auto sync is off.
        /// </summary>
        private static bool IsRecording
        {
            get { return _appLogic != null && _appLogic.IsAutoSyncActive(); }
        }

        public static void RecordTrackAddedToList(DLL_Track track, TrackListType listType)
        {
            if (!IsRecording || track == null)
            {
                return;
            }
            // Every list type other than Shortlist is treated as the playlist and recorded as a
            // one-track multiple-add.
            if (listType == TrackListType.Shortlist)
            {
                ActionManager.SaveSyncAddToShortlistAction(track);
            }
            else
            {
                ActionManager.SaveSyncAddMultipleToPlaylistAction(new List<DLL_Track> { track });
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType listType)
        {
            if (!IsRecording || tracks == null || tracks.Count == 0)
            {
                return;
            }
            // Shortlist additions are stored one action per track, while playlist additions are
            // grouped into batches.
            if (listType == TrackListType.Shortlist)
            {
                foreach (var track in tracks)
                {
                    ActionManager.SaveSyncAddToShortlistAction(track);
                }
            }
            else
            {
                foreach (var batch in Batches(tracks))
                {
                    ActionManager.SaveSyncAddMultipleToPlaylistAction(batch);
                }
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType listType)
        {
            if (!IsRecording || tracks == null || tracks.Count == 0)
            {
                return;
            }
            // Each batch becomes one action, for example 600 tracks with a batch size of 250 give
            // three actions of 250, 250 and 100.
            foreach (var batch in Batches(tracks))
            {
                if (listType == TrackListType.Shortlist)
                {
                    ActionManager.SaveSyncUpdateMultipleToShortlistAction(batch);
                }
                else
                {
                    ActionManager.SaveSyncUpdateMultipleToPlaylistAction(batch);
                }
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType listType)
        {
            if (!IsRecording || track == null)
            {
                return;
            }
            if (listType == TrackListType.Shortlist)
            {
                ActionManager.SaveSyncRemoveFromShortlistAction(track);
            }
            else
            {
                ActionManager.SaveSyncRemoveFromPlaylistAction(track);
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTracksRemovedFromList(List<DLL_Track> tracks, TrackListType listType)
        {
            if (!IsRecording || tracks == null || tracks.Count == 0)
            {
                return;
            }
            foreach (var batch in Batches(tracks))
            {
                if (listType == TrackListType.Shortlist)
                {
                    ActionManager.SaveSyncRemoveMultipleFromShortlistAction(batch);
                }
                else
                {
                    ActionManager.SaveSyncRemoveMultipleFromPlaylistAction(batch);
                }
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTrackListened(DLL_Track track)
        {
            if (!IsRecording || track == null)
            {
                return;
            }
            ActionManager.SaveSyncMarkListenedAction(track);
            RefreshLocalQueueCount();
        }

        /// <summary>
        /// Every batch carries the same timeListened, so all tracks of the call share one listened
        /// time.
        /// </summary>
        public static void RecordTracksListened(List<DLL_Track> tracks, DateTime timeListened)
        {
            if (!IsRecording || tracks == null || tracks.Count == 0)
            {
                return;
            }
            foreach (var batch in Batches(tracks))
            {
                ActionManager.SaveSyncMultiMarkListenedAction(timeListened, batch);
            }
            RefreshLocalQueueCount();
        }

        public static void RecordTrackNotListened(DLL_Track track)
        {
            if (!IsRecording || track == null)
            {
                return;
            }
            ActionManager.SaveSyncMarkNotListenedAction(track);
            RefreshLocalQueueCount();
        }

        public static void RecordHistoryAdded(List<TrackHistoryItem> history)
        {
            if (!IsRecording || history == null || history.Count == 0)
            {
                return;
            }
            ActionManager.SaveSyncAddHistoryAction(history);
            RefreshLocalQueueCount();
        }

        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings settings)
        {
            if (!IsRecording || settings == null)
            {
                return;
            }
            ActionManager.SaveSyncChangeDatasourcesAction(settings);
            RefreshLocalQueueCount();
        }

        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            if (!IsRecording || lastFetchTimes == null)
            {
                return;
            }
            ActionManager.SaveSyncLastFetchTimesChangedAction(lastFetchTimes);
            RefreshLocalQueueCount();
        }

        public static void RecordCustomEvent(string name)
        {
            if (!IsRecording || string.IsNullOrEmpty(name))
            {
                return;
            }
            ActionManager.SaveSyncCustomEventAction(name);
            RefreshLocalQueueCount();
        }

        public static void RecordUpdateFilters(List<TrackFilter> filters, SyncUpdateFilterActionType actionType)
        {
            if (!IsRecording || filters == null)
            {
                return;
            }
            // All filter changes of one call go into a single action as a list, without batching.
            var filterActions = new List<SyncUpdateFiltersAction>();
            // An empty list still produces one action, with no filter and the given action type;
            // CollectDataToSendToOtherDevices uses it with DeleteAll to clear the filters on the
            // receiving devices.
            if (filters.Count == 0)
            {
                // Delete-all carries no filter.
                filterActions.Add(new SyncUpdateFiltersAction { ActionType = actionType });
            }
            foreach (var filter in filters)
            {
                filterActions.Add(new SyncUpdateFiltersAction { ActionType = actionType, Filter = filter });
            }
            ActionManager.SaveSyncUpdateFiltersAction(filterActions);
            RefreshLocalQueueCount();
        }
        #endregion

        #region polling
        /// <summary>
        /// Sends this device's queued changes, then fetches and applies the other devices' changes.
        /// Changes to the track lists are only fetched while the lists are not showing a filtered
        /// view, and additions stop at the free room given for each list.
        /// </summary>
        public static void PollChanges(int playlistRoom, int shortlistRoom, bool trackListsDisplayingView)
        {
            // A second poll, or a poll during a full sync, returns at once without raising any
            // event.
            if (!TryStart())
            {
                LogWriter.Debug("AutoSync poll already running");
                return;
            }

            // Filled in step by step and stored in LastAutoSyncResult by the finally block,
            // whichever way the poll ends.
            var result = new AutoSyncResult { Started = DateTime.Now };
            RaisePollStarted();
            try
            {
                long profileId;
                // The early return still passes through finally, so the result is stored, the busy
                // flag is cleared and the finished event fires.
                if (!TryGetProfileId(out profileId))
                {
                    result.ErrorMessage = "Not linked to a profile";
                    return;
                }

                // Pushing comes before fetching, and a refused push throws into the catch below,
                // so no remote changes are fetched in that poll.
                result.ActionsSent = SendLocalChanges(profileId);

                // When the lists show a view, all fetching is skipped, data requests from other
                // devices included, and those changes wait on the server.
                if (trackListsDisplayingView)
                {
                    LogWriter.Debug("Track lists are displaying a view, not applying remote changes this poll");
                }
                else
                {
                    // One ListRoom is shared by every batch of this poll, so the room used by
                    // earlier batches is gone for later ones.
                    var room = new ListRoom { Playlist = playlistRoom, Shortlist = shortlistRoom };
                    var batches = 0;
                    PollResponse poll;
                    // The loop repeats only with catchup on, while the server reports remaining
                    // actions, the last batch was not empty and fewer than 20 batches have run;
                    // for example, with 50 actions per batch and 130 waiting, batches of 50, 50
                    // and 30 run and then RemainingCount is 0.
                    do
                    {
                        // A null answer becomes an empty response, which applies nothing and ends
                        // the loop.
                        poll = SendRequest<PollRequest, PollResponse>("/AutoSync/Poll", new PollRequest
                        {
                            ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                            ProfileId = profileId,
                            MaxActions = _envSettings.AutoSyncPollMaxActionsPerBatch
                        }, SyncTimeoutSeconds) ?? new PollResponse();

                        var appliedIds = new List<long>();
                        // The comparison runs on poll.Actions, and a null list is treated as empty
                        // here.
                        foreach (var action in poll.Actions ?? new List<SyncActionMessage>())
                        {
                            result.ActionsReceived++;
                            if (ApplyRemoteAction(action, room))
                            {
                                result.ActionsApplied++;
                            }
                            // An action that can't be applied is still acknowledged, or it would
                            // come back on every poll.
                            appliedIds.Add(action.Id);
                        }

                        // Only this batch's ids are acknowledged; if acknowledging fails, the
                        // exception leaves the loop and the batch can be served again on a later
                        // poll.
                        if (appliedIds.Count > 0)
                        {
                            SendRequest<AcknowledgeRequest, OperationResponse>("/AutoSync/Acknowledge", new AcknowledgeRequest
                            {
                                ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                                ProfileId = profileId,
                                ActionIds = appliedIds
                            }, SyncTimeoutSeconds);
                        }

                        result.ActionsRemaining = poll.RemainingCount;

                        // The flag is handled once for each batch that reports it.
                        if (poll.DataRequested)
                        {
                            LogWriter.Info("Another device asked for this device's data");
                            _appLogic.SendAllAutoSyncDataToOtherDevices();
                        }
                        batches++;
                    } while (_catchup && poll.RemainingCount > 0 && (poll.Actions != null && poll.Actions.Count > 0) && batches < MaxCatchupBatchesPerPoll);
                }

                // A successful poll stamps LastAutoSync; failed or unlinked polls leave it
                // unchanged.
                result.Successful = true;
                _appLogic.GetApplicationSettings().LastAutoSync = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Network and server failures become one user-facing message, and the technical
                // text goes into the result.
                LogWriter.Error("AutoSync poll failed", ex);
                result.Successful = false;
                result.ErrorMessage = ex.Message;
                RaisePollError(MessageType.Exclamation, "AutoSync couldn't reach the Sollavan server, it will try again shortly");
            }
            finally
            {
                // Finish comes before RaisePollFinished, so handlers of the finished event see
                // AutoSyncIsBusy as false and can start another poll.
                result.Finished = DateTime.Now;
                LastAutoSyncResult = result;
                LogWriter.Info(string.Format("AutoSync poll Sent[{0}] Received[{1}] Applied[{2}] Remaining[{3}] Successful[{4}]",
                    result.ActionsSent, result.ActionsReceived, result.ActionsApplied, result.ActionsRemaining, result.Successful));
                Finish();
                RaisePollFinished();
            }
        }

        /// <summary>
        /// Sends the oldest batch of queued sync actions and marks them consumed once the server
        /// has them. Returns how many were sent.
        /// </summary>
        private static int SendLocalChanges(long profileId)
        {
            // Only the oldest batch, up to AutoSyncPollMaxActionsPerBatch, is sent in each poll,
            // and the rest waits for later polls.
            var localActions = ActionManager.GetOldestActionsToConsumeRemotely(_syncActionCodes, _envSettings.AutoSyncPollMaxActionsPerBatch);
            if (localActions == null || localActions.Count == 0)
            {
                return 0;
            }

            // An action that ToMessage can't convert is dropped from the message list but is still
            // marked consumed below, so it is never tried again.
            var messages = new List<SyncActionMessage>();
            foreach (var action in localActions)
            {
                var message = ToMessage(action);
                if (message != null)
                {
                    messages.Add(message);
                }
            }

            // The push happens even when every action was dropped, in which case it carries an
            // empty list.
            var response = SendRequest<PushRequest, OperationResponse>("/AutoSync/Push", new PushRequest
            {
                ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                ProfileId = profileId,
                Actions = messages
            }, SyncTimeoutSeconds);

            // Throwing leaves every action queued, and PollChanges reports the failure.
            if (response == null || !response.Success)
            {
                throw new InvalidOperationException("Server refused sync actions: " + (response != null ? response.Message : "no answer"));
            }

            ActionManager.MarkActionsConsumed(localActions);
            RefreshLocalQueueCount();
            // Counts the messages sent, not the actions consumed: 10 queued actions with 1
            // unconvertible give 9.
            return messages.Count;
        }

        /// <summary>
        /// Asks the other devices of the profile to send all their data to this one.
        /// </summary>
        public static void SendGetDataFromAnotherDeviceRequest()
        {
            // Does nothing when no profile is linked, and doesn't use the busy flag, so it can run
            // during a poll.
            long profileId;
            if (!TryGetProfileId(out profileId))
            {
                return;
            }
            try
            {
                var response = SendRequest<ProfileRequest, OperationResponse>("/AutoSync/RequestData", new ProfileRequest
                {
                    ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                    ProfileId = profileId
                }, SyncTimeoutSeconds);
                // Refusals and exceptions are both reported through AutoSyncPollError instead of
                // being thrown.
                if (response == null || !response.Success)
                {
                    RaisePollError(MessageType.Exclamation, "Couldn't ask your other devices for their data" + (response != null ? ": " + response.Message : ""));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed sending get data request", ex);
                RaisePollError(MessageType.Exclamation, "Couldn't ask your other devices for their data, the Sollavan server couldn't be reached");
            }
        }

        /// <summary>
        /// Queues all of this device's data (playlist, shortlist, listening history, filters, source
        /// settings and fetch times) for the other devices, then raises CollectFullSyncDataFinished.
        /// </summary>
        public static void CollectDataToSendToOtherDevices(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            // The actions are queued here, and sending them is left to the polls that follow.
            if (!IsRecording)
            {
                return;
            }

            // The list is copied once, so the listened subset below comes from the same snapshot.
            var playlist = playlistManager.GetTrackList().ToList();
            RecordTracksAddedToList(playlist, TrackListType.Playlist);
            // Listened tracks get one extra mark stamped with the current time, not with their own
            // listened times.
            var listened = playlist.Where(t => t.Listened).ToList();
            RecordTracksListened(listened, DateTime.Now);

            // The shortlist goes as update batches saved directly through ActionManager, unlike
            // the playlist, which goes as add actions.
            foreach (var batch in Batches(shortlistManager.GetTrackList().ToList()))
            {
                ActionManager.SaveSyncUpdateMultipleToShortlistAction(batch);
            }

            // History is loaded and sent as title items, and a null result is treated as empty.
            var history = _appLogic.GetDataAccessManager().LoadTrackHistoryTitles() ?? new List<TrackHistoryItem>();
            // The chunk size is at least 1, which keeps the loop from stalling on a 0 setting;
            // 1000 items with a setting of 300 give chunks of 300, 300, 300 and 100.
            var historyBatch = Math.Max(1, _envSettings.AutoSyncSendHistoryBatchAmount);
            for (var i = 0; i < history.Count; i += historyBatch)
            {
                ActionManager.SaveSyncAddHistoryAction(history.Skip(i).Take(historyBatch).ToList());
            }

            // Delete-all is queued before the adds, so the receivers apply them in that order and
            // end with exactly this device's filters.
            RecordUpdateFilters(new List<TrackFilter>(), SyncUpdateFilterActionType.SyncUpdateFilterActionDeleteAll);
            var filters = _appLogic.GetFilters();
            if (filters != null && filters.Count > 0)
            {
                RecordUpdateFilters(filters, SyncUpdateFilterActionType.SyncUpdateFilterActionAdd);
            }

            RecordDatasourceUserSettingsChanged(datasourceManager.GetDatasourceUserSettings());
            RecordLastFetchTimesChanged(datasourceManager.GetLastFetchTimes());

            // Needed here because the shortlist and history actions above were saved without a
            // Record method, and those don't refresh the count.
            RefreshLocalQueueCount();
            if (CollectFullSyncDataFinished != null)
            {
                CollectFullSyncDataFinished();
            }
        }
        #endregion

        #region full sync with master lists
        /// <summary>
        /// With pushDataUp, this device's lists become the master lists on the server; otherwise the
        /// master lists on the server replace this device's lists. The server keeps master lists
        /// for premium profiles only. Returns whether it worked.
        /// </summary>
        public static bool DoFullSyncWithMasterLists(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager,
            TrackHistoryManager trackHistoryManager, bool pushDataUp)
        {
            // Returns false without raising any event when a poll or another full sync is running.
            if (!TryStart())
            {
                return false;
            }

            // From here on, every return passes through finally, which clears the busy flag and
            // raises the finished event.
            RaisePollStarted();
            try
            {
                long profileId;
                // An unlinked device returns false without an error event.
                if (!TryGetProfileId(out profileId))
                {
                    return false;
                }

                // In push mode the local lists are sent as they are, and nothing local changes.
                if (pushDataUp)
                {
                    var master = new MasterLists
                    {
                        ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                        ProfileId = profileId,
                        Playlist = playlistManager.GetTrackList().ToList(),
                        Shortlist = shortlistManager.GetTrackList().ToList(),
                        Filters = _appLogic.GetFilters(),
                        DatasourceUserSettings = datasourceManager.GetDatasourceUserSettings(),
                        LastFetchTimes = datasourceManager.GetLastFetchTimes()
                    };
                    var response = SendRequest<MasterLists, OperationResponse>("/AutoSync/MasterLists/Put", master, MasterListsTimeoutSeconds);
                    if (response == null || !response.Success)
                    {
                        RaisePollError(MessageType.Error, "Full sync failed: " + (response != null ? response.Message : "no answer from server"));
                        return false;
                    }
                    return true;
                }

                // The same MasterLists type is both the body sent by Put and the reply read by
                // Get.
                var masterLists = SendRequest<ProfileRequest, MasterLists>("/AutoSync/MasterLists/Get", new ProfileRequest
                {
                    ApplicationInstanceId = ApplicationLogic.ApplicationInstanceId,
                    ProfileId = profileId
                }, MasterListsTimeoutSeconds);
                // A null reply is taken to mean the server has no master lists for the profile.
                if (masterLists == null)
                {
                    RaisePollError(MessageType.Error, "Full sync failed: there is no copy of your lists on the server yet");
                    return false;
                }

                // Raised before anything is changed, so listeners can prepare for the lists being
                // rebuilt.
                if (FullResyncStarted != null)
                {
                    FullResyncStarted();
                }
                ReplaceWithMasterLists(masterLists, datasourceManager, playlistManager, shortlistManager);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Full sync with master lists failed", ex);
                RaisePollError(MessageType.Error, "Full sync failed: " + ex.Message);
                return false;
            }
            finally
            {
                Finish();
                RaisePollFinished();
            }
        }

        /// <summary>
        /// Replaces the local lists with the master lists; a null list counts as empty, so that
        /// list is emptied, while null filters, settings or fetch times leave the local values as
        /// they are.
        /// </summary>
        private static void ReplaceWithMasterLists(MasterLists master, DatasourceManager datasourceManager, TrackListManager playlistManager,
            TrackListManager shortlistManager)
        {
            var masterPlaylist = master.Playlist ?? new List<DLL_Track>();
            var masterShortlist = master.Shortlist ?? new List<DLL_Track>();

            // Playlist tracks missing from the master list, as decided by TrackComparisonManager,
            // are removed first; every master track is then added or updated.
            var playlistToRemove = playlistManager.GetTrackList().Where(t => !TrackComparisonManager.IsTrackInList(masterPlaylist, t)).ToList();
            if (playlistToRemove.Count > 0)
            {
                _appLogic.RemoveTracksFromPlaylist(playlistToRemove, false, false, false);
            }
            if (masterPlaylist.Count > 0)
            {
                _appLogic.AddOrUpdateTracksToPlaylist(masterPlaylist, false);
            }

            var shortlistToRemove = shortlistManager.GetTrackList().Where(t => !TrackComparisonManager.IsTrackInList(masterShortlist, t)).ToList();
            if (shortlistToRemove.Count > 0)
            {
                _appLogic.RemoveTracksFromShortlist(shortlistToRemove, false, false);
            }
            // Recomputed after the removal, and each candidate is checked against the current
            // shortlist, so tracks already present are neither added again nor updated.
            var shortlistToAdd = masterShortlist.Where(t => !TrackComparisonManager.IsTrackInList(shortlistManager.GetTrackList(), t)).ToList();
            if (shortlistToAdd.Count > 0)
            {
                _appLogic.LikePlaylistTracks(shortlistToAdd, false);
            }

            // A non-null list replaces the filters completely, and an empty one clears them; they
            // are persisted once after both steps.
            if (master.Filters != null)
            {
                var filterManager = _appLogic.GetFilterManager();
                filterManager.RemoveFilters(false);
                filterManager.AddFilters(master.Filters, false);
                filterManager.Persist();
            }

            if (master.DatasourceUserSettings != null)
            {
                datasourceManager.SetDatasourceUserSettings(master.DatasourceUserSettings);
            }

            // Fetch times are set in the datasource manager and also saved through the data access
            // manager.
            if (master.LastFetchTimes != null)
            {
                datasourceManager.SetLastFetchTimes(master.LastFetchTimes);
                _appLogic.GetDataAccessManager().SaveLastFetchTimes(master.LastFetchTimes);
            }
        }
        #endregion

        #region applying remote changes
        /// <summary>
        /// A class, not a struct, so TakeRoom can use up its fields through ref while the same
        /// object passes through every action of a poll.
        /// </summary>
        private class ListRoom
        {
            public int Playlist;
            public int Shortlist;
        }

        /// <summary>
        /// Applies one change from another device, without recording it for sync again.
        /// </summary>
        private static bool ApplyRemoteAction(SyncActionMessage message, ListRoom room)
        {
            AutoSyncAction actionType;
            // A type name from the server that this client doesn't know is skipped, and
            // PollChanges acknowledges it anyway.
            if (!Enum.TryParse(message.ActionType, out actionType))
            {
                LogWriter.Warn("Unknown sync action type [" + message.ActionType + "]");
                return false;
            }

            try
            {
                switch (actionType)
                {
                    // Adds and updates to the playlist share one path, and both are limited by the
                    // playlist room.
                    case AutoSyncAction.AddMultipleToPlaylist:
                    case AutoSyncAction.UpdateMultipleToPlaylist:
                    {
                        var tracks = TakeRoom(Payload<List<DLL_Track>>(message), ref room.Playlist);
                        if (tracks.Count > 0)
                        {
                            _appLogic.AddOrUpdateTracksToPlaylist(tracks, false);
                        }
                        return true;
                    }
                    case AutoSyncAction.AddToShortlist:
                    {
                        // A null payload becomes a one-item list holding null, which TakeRoom
                        // filters out, so nothing is added.
                        var tracks = TakeRoom(new List<DLL_Track> { Payload<DLL_Track>(message) }, ref room.Shortlist);
                        if (tracks.Count > 0)
                        {
                            _appLogic.LikePlaylistTracks(tracks, false);
                        }
                        return true;
                    }
                    case AutoSyncAction.UpdateMultipleToShortlist:
                    {
                        var tracks = TakeRoom(Payload<List<DLL_Track>>(message), ref room.Shortlist);
                        if (tracks.Count > 0)
                        {
                            _appLogic.LikePlaylistTracks(tracks, false);
                        }
                        return true;
                    }
                    // Removals are not limited by room and don't give room back.
                    case AutoSyncAction.RemoveFromPlaylist:
                        _appLogic.RemoveTracksFromPlaylist(new List<DLL_Track> { Payload<DLL_Track>(message) }, false, false, false);
                        return true;
                    case AutoSyncAction.RemoveMultipleFromPlaylist:
                        _appLogic.RemoveTracksFromPlaylist(Payload<List<DLL_Track>>(message), false, false, false);
                        return true;
                    case AutoSyncAction.RemoveFromShortlist:
                        _appLogic.RemoveTracksFromShortlist(new List<DLL_Track> { Payload<DLL_Track>(message) }, false, false);
                        return true;
                    case AutoSyncAction.RemoveMultipleFromShortlist:
                        _appLogic.RemoveTracksFromShortlist(Payload<List<DLL_Track>>(message), false, false);
                        return true;
                    case AutoSyncAction.MarkListened:
                        _appLogic.MarkPlaylistTrackAsListened(Payload<DLL_Track>(message), false, message.Date);
                        return true;
                    // A null payload makes the foreach throw, which the catch below turns into
                    // false.
                    case AutoSyncAction.MultiMarkListened:
                        foreach (var track in Payload<List<DLL_Track>>(message))
                        {
                            _appLogic.MarkPlaylistTrackAsListened(track, false, message.Date);
                        }
                        return true;
                    case AutoSyncAction.MarkNotListened:
                        _appLogic.MarkPlaylistTrackAsNotListened(Payload<DLL_Track>(message), false);
                        return true;
                    case AutoSyncAction.AddHistory:
                        _appLogic.GetDataAccessManager().AddTracksToHistory(Payload<List<TrackHistoryItem>>(message));
                        return true;
                    case AutoSyncAction.ChangeSources:
                        _appLogic.GetDatasourceManager().SetDatasourceUserSettings(Payload<DatasourceUserSettings>(message));
                        return true;
                    case AutoSyncAction.LastFetchTimesChanged:
                    {
                        // This payload is read as a DatasourceFetchData, and a missing object or
                        // dictionary is skipped but still counts as applied.
                        var fetchData = Payload<DatasourceFetchData>(message);
                        if (fetchData != null && fetchData.LastFetchData != null)
                        {
                            _appLogic.GetDatasourceManager().SetLastFetchTimes(fetchData.LastFetchData);
                            _appLogic.GetDataAccessManager().SaveLastFetchTimes(fetchData.LastFetchData);
                        }
                        return true;
                    }
                    // Custom events are only logged and change nothing here.
                    case AutoSyncAction.CustomEvent:
                        LogWriter.Info("Custom event from another device [" + Payload<string>(message) + "]");
                        return true;
                    case AutoSyncAction.UpdateFilters:
                        ApplyFilterActions(Payload<List<SyncUpdateFiltersAction>>(message));
                        return true;
                    // AutoSyncAction values without a case here are reported as not applied.
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure inside an action is logged with its id and returns false, so one bad
                // action doesn't stop the rest of the batch.
                LogWriter.Error("Failed applying sync action [" + message.ActionType + "] Id[" + message.Id + "]", ex);
                return false;
            }
        }

        /// <summary>
        /// Applies the changes in list order, so a delete-all followed by adds rebuilds the filter
        /// set; values not handled by a case are skipped.
        /// </summary>
        private static void ApplyFilterActions(List<SyncUpdateFiltersAction> filterActions)
        {
            var filterManager = _appLogic.GetFilterManager();
            foreach (var filterAction in filterActions ?? new List<SyncUpdateFiltersAction>())
            {
                switch (filterAction.ActionType)
                {
                    case SyncUpdateFilterActionType.SyncUpdateFilterActionAdd:
                        if (filterAction.Filter != null)
                        {
                            filterManager.AddFilter(filterAction.Filter, false);
                        }
                        break;
                    case SyncUpdateFilterActionType.SyncUpdateFilterActionDetailChange:
                        if (filterAction.Filter != null)
                        {
                            filterManager.UpdateFilters(new List<TrackFilter> { filterAction.Filter }, false);
                        }
                        break;
                    case SyncUpdateFilterActionType.SyncUpdateFilterActionDelete:
                        if (filterAction.Filter != null)
                        {
                            filterManager.RemoveFilters(new List<TrackFilter> { filterAction.Filter }, false);
                        }
                        break;
                    case SyncUpdateFilterActionType.SyncUpdateFilterActionDeleteAll:
                        filterManager.RemoveFilters(false);
                        break;
                }
            }
            // Persists once after the whole list, even when the list was empty or null.
            filterManager.Persist();
        }

        /// <summary>
        /// Keeps only as many tracks as there is room for, and uses the room up.
        /// </summary>
        private static List<DLL_Track> TakeRoom(List<DLL_Track> tracks, ref int room)
        {
            // Null tracks are removed before counting, so they take no room.
            var list = (tracks ?? new List<DLL_Track>()).Where(t => t != null).ToList();
            // For example, with 5 tracks and room 3, the log reports 2 without room and 3 left, 3
            // tracks are kept and the room ends at 0; a negative room keeps none.
            if (list.Count > room)
            {
                LogWriter.Warn(string.Format("No room for [{0}] synced tracks, list room left [{1}]", list.Count - Math.Max(room, 0), Math.Max(room, 0)));
                list = list.Take(Math.Max(room, 0)).ToList();
            }
            // Only what is kept is subtracted, so a room already at or below zero is left
            // unchanged.
            room -= list.Count;
            return list;
        }

        private static T Payload<T>(SyncActionMessage message)
        {
            // A missing payload is read as the JSON literal null, which gives the default of T
            // instead of an exception.
            return JsonConvert.DeserializeObject<T>(message.Payload ?? "null");
        }
        #endregion

        #region helpers
        /// <summary>
        /// A sync action as it travels: its AutoSyncAction name, when it happened and its data as JSON.
        /// </summary>
        private static SyncActionMessage ToMessage(Action action)
        {
            // The class name decides the action type: ActionSyncChangeSources loses its prefix and
            // parses as ChangeSources; any other class is refused.
            var typeName = action.GetType().Name;
            var name = typeName.StartsWith(SyncActionCodePrefix, StringComparison.Ordinal) ? typeName.Substring(SyncActionCodePrefix.Length) : typeName;
            AutoSyncAction actionType;
            if (!Enum.TryParse(name, out actionType))
            {
                LogWriter.Warn("Not a sync action [" + typeName + "], not sent");
                return null;
            }
            // The server sets Id, so outgoing messages keep the default.
            return new SyncActionMessage
            {
                ActionType = actionType.ToString(),
                Date = action.Date,
                Payload = JsonConvert.SerializeObject(action.Data)
            };
        }

        /// <summary>
        /// Batches are built lazily through yield, with 250 tracks each when the setting is missing
        /// or not positive; 600 tracks give 250, 250 and 100, and an empty list gives none.
        /// </summary>
        private static IEnumerable<List<DLL_Track>> Batches(List<DLL_Track> tracks)
        {
            var size = _envSettings != null && _envSettings.AutoSyncMaxTracksInBatchAmount > 0 ? _envSettings.AutoSyncMaxTracksInBatchAmount : 250;
            for (var i = 0; i < tracks.Count; i += size)
            {
                yield return tracks.Skip(i).Take(size).ToList();
            }
        }

        private static bool TryGetProfileId(out long profileId)
        {
            profileId = -1;
            if (_appLogic == null)
            {
                return false;
            }
            profileId = _appLogic.GetApplicationSettings().ProfileId;
            // A ProfileId of -1 or less means no linked profile, and 0 counts as linked.
            return profileId > -1;
        }

        /// <summary>
        /// Every endpoint is called with POST and the request body through ApiUtils, using the
        /// given timeout.
        /// </summary>
        private static TResponse SendRequest<TRequest, TResponse>(string path, TRequest body, int timeoutSeconds)
        {
            return ApiUtils.SendRestRequest<TRequest, TResponse>(ApiUtils.ApiUrl(path), "POST", body, true, false, timeoutSeconds);
        }

        /// <summary>
        /// Checking and setting under the same lock means only one caller gets true until Finish
        /// runs.
        /// </summary>
        private static bool TryStart()
        {
            lock (BusyLock)
            {
                if (_busy)
                {
                    return false;
                }
                _busy = true;
                return true;
            }
        }

        /// <summary>
        /// Must follow every successful TryStart, which is why both callers run it in finally.
        /// </summary>
        private static void Finish()
        {
            lock (BusyLock)
            {
                _busy = false;
            }
        }

        private static void RefreshLocalQueueCount()
        {
            int count;
            try
            {
                // A failed count is logged and the old count kept, and no event is raised.
                count = _syncActionCodes.Count == 0 ? 0 : _appLogic.GetDataAccessManager().CountActions(_syncActionCodes, ActionStatus.NotConsumed);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed counting queued sync actions", ex);
                return;
            }

            // The comparison and the store happen under the lock, while the event is raised after
            // the lock is released.
            bool changed;
            lock (QueueCountLock)
            {
                changed = count != _localQueueCount;
                _localQueueCount = count;
            }
            if (changed && LocalQueueChanged != null)
            {
                LocalQueueChanged(count);
            }
        }

        private static void RaisePollStarted()
        {
            if (AutoSyncPollStarted != null)
            {
                AutoSyncPollStarted();
            }
        }

        private static void RaisePollFinished()
        {
            if (AutoSyncPollFinished != null)
            {
                AutoSyncPollFinished();
            }
        }

        private static void RaisePollError(MessageType type, string message)
        {
            if (AutoSyncPollError != null)
            {
                AutoSyncPollError(type, message);
            }
        }
        #endregion

        #region messages
        /// <summary>
        /// The wire form of one action in both directions, with Payload holding the action's Data
        /// as JSON.
        /// </summary>
        public class SyncActionMessage
        {
            /// <summary>
            /// Server id, set on actions fetched by a poll.
            /// </summary>
            public long Id { get; set; }
            public string ActionType { get; set; }
            public DateTime Date { get; set; }
            public string Payload { get; set; }
            public string SourceApplicationInstanceId { get; set; }
        }

        /// <summary>
        /// Base of every request, naming the sending app instance and the profile.
        /// </summary>
        public class ProfileRequest
        {
            public string ApplicationInstanceId { get; set; }
            public long ProfileId { get; set; }
        }

        public class PushRequest : ProfileRequest
        {
            public List<SyncActionMessage> Actions { get; set; }
        }

        public class PollRequest : ProfileRequest
        {
            public int MaxActions { get; set; }
        }

        /// <summary>
        /// Defaults to an empty list, so a reply without actions still gives a usable object.
        /// </summary>
        public class PollResponse
        {
            public List<SyncActionMessage> Actions { get; set; } = new List<SyncActionMessage>();
            public int RemainingCount { get; set; }
            /// <summary>
            /// True once after another device of the profile asked for all data.
            /// </summary>
            public bool DataRequested { get; set; }
        }

        public class AcknowledgeRequest : ProfileRequest
        {
            public List<long> ActionIds { get; set; }
        }

        /// <summary>
        /// Each part is replaced locally only when it is present.
        /// </summary>
        public class MasterLists : ProfileRequest
        {
            public List<DLL_Track> Playlist { get; set; }
            public List<DLL_Track> Shortlist { get; set; }
            public List<TrackFilter> Filters { get; set; }
            public DatasourceUserSettings DatasourceUserSettings { get; set; }
            public SerializableDictionary<string, DateTime> LastFetchTimes { get; set; }
        }
        #endregion
    }
}
