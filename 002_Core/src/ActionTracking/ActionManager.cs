/*
 * Records user and sync activity as typed action objects and reads them back for remote
 * consumption. SetDataAccessManager must run first, because every other member calls through the
 * static DataAccessManager and would throw a NullReferenceException while it is still null. Each
 * Save method wraps its input in an action, passes it to SaveAction, and maps the returned id to a
 * bool. The Get methods collect actions that are NotConsumed. Callers then report them back
 * through MarkActionsConsumed, while ExpireActions and CleanDeadActions handle old entries.
 * StartBatchQueue and PurgeBatchQueue bracket a batch in the data layer and track it with a static
 * flag.
 */
using Core.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core.ActionTracking
{
    using APICommon.ActionTracking;
    using APICommon.Common;
    using log4net;

    public static class ActionManager
    {
        // *****************************************************
        // Private members
        // *****************************************************

        private static DataAccessManager _dataAccessManager;

        /// <summary>
        /// True between StartBatchQueue and PurgeBatchQueue, and touched only by those two methods.
        /// The Save methods never read it, so whether a save is queued during a batch is decided by
        /// the data layer alone.
        /// </summary>
        private static bool _batchingActions = false;

        /// <summary>
        /// log4net logger
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // *****************************************************
        // Public members
        // *****************************************************

        /// <summary>
        /// Sets the data access manager instance used by this class
        /// </summary>
        /// <param name="dataAccessManager"></param>
        public static void SetDataAccessManager(DataAccessManager dataAccessManager)
        {
            // Replaces any earlier instance outright. Every call made after this goes to the new
            // manager.
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// Sets any actions of the specified types older than the supplied threshold as expired / dead
        /// </summary>
        /// <param name="codes"></param>
        /// <param name="threshold"></param>
        public static void ExpireActions(List<ActionCode> codes, DateTime threshold)
        {
            // Only marks matching actions. Removing them is CleanDeadActions' job, so the two are
            // meant to run as a pair.
            _dataAccessManager.ExpireActions(codes, threshold);
        }

        /// <summary>
        /// Calling this twice without a purge in between logs a warning but still starts a new
        /// queue in the data layer.
        /// </summary>
        public static void StartBatchQueue()
        {
            if (_batchingActions)
            {
                LogWriter.Warn("Starting a fresh batch queue, last one will be lost");
            }

            LogWriter.Debug("Starting Batch Queue");

            _dataAccessManager.StartBatchQueue();
            // The flag is set only after the data layer call returns, so an exception thrown there
            // leaves the previous batching state unchanged.
            _batchingActions = true;
        }

        /// <summary>
        /// Throws a plain Exception unless StartBatchQueue has run since the last purge. A second
        /// purge in a row therefore fails.
        /// </summary>
        public static void PurgeBatchQueue()
        {
            if (!_batchingActions)
            {
                throw new Exception("Not batching");
            }

            LogWriter.Debug("Purging Batch Queue");

            // The count is used only for the log line below.
            var purgeCount = _dataAccessManager.PurgeBatchQueue();

            LogWriter.Debug(string.Format("Purged Count[{0}] Actions from Batch Queue", purgeCount));

            // Stop batching
            _batchingActions = false;
        }

        /// <summary>
        /// Saves the sync multi mark listened action.
        /// </summary>
        /// <param name="date">Date - same date for all operations</param>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncMultiMarkListenedAction(DateTime date, List<DLL_Track> tracks)
        {
            // tracks.Count is read before anything is saved, so a null list throws here rather
            // than being saved as empty.
            LogWriter.Debug("Saving SyncMultiMarkListenedAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncMultiMarkListened(date, tracks);

            // SaveAction signals failure with an id below zero. An id of 0 counts as saved and -1
            // does not, and every Save method in this class uses that same test.
            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncMultiMarkListenedAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves the sync remove multi from playlist action.
        /// </summary>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncRemoveMultipleFromPlaylistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SyncRemoveMultipleFromPlaylistAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncRemoveMultipleFromPlaylist(tracks);

            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncRemoveMultipleFromPlaylistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves the sync remove multiple from shortlist action.
        /// </summary>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncRemoveMultipleFromShortlistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SaveSyncRemoveMultipleFromShortlistAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncRemoveMultipleFromShortlist(tracks);

            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SaveSyncRemoveMultipleFromShortlistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves the sync add multiple to playlist action.
        /// </summary>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncAddMultipleToPlaylistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SyncAddMultipleToPlaylistAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncAddMultipleToPlaylist(tracks);
            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncAddMultipleToPlaylistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves the sync update filters action.
        /// </summary>
        /// <param name="filterActions">Filter Actions.</param>
        public static bool SaveSyncUpdateFiltersAction(List<SyncUpdateFiltersAction> filterActions)
        {
            LogWriter.Debug("Saving SyncUpdateFiltersAction for [" + filterActions.Count + "] filter actions");

            var action = new ActionSyncUpdateFilters(filterActions);

            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncUpdateFiltersAction for [" + filterActions.Count + "] filter actions");
            return false;
        }

        /// <summary>
        /// Saves the sync update multiple to shortlist action.
        /// </summary>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncUpdateMultipleToShortlistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SyncUpdateMultipleToShortlistAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncUpdateMultipleToShortlist(tracks);

            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncUpdateMultipleToShortlistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves the sync update multiple to playlist action.
        /// </summary>
        /// <param name="tracks">Tracks.</param>
        public static bool SaveSyncUpdateMultipleToPlaylistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SaveSyncUpdateMultipleToPlaylistAction for [" + tracks.Count + "] tracks");

            var action = new ActionSyncUpdateMultipleToPlaylist(tracks);

            var actionId = _dataAccessManager.SaveAction(action);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SaveSyncUpdateMultipleToPlaylistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Adds a sync add to shortlist action to internal db.
        /// </summary>
        /// <param name="track">the track to save.</param>
        public static bool SaveSyncAddToShortlistAction(DLL_Track track)
        {
            // Artist and Title are read for logging before the save, so a null track throws here.
            LogWriter.Debug("Saving SyncAddToShortlistAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");

            var actionToSave = new ActionSyncAddToShortlist(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncAddToShortlistAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            return false;
        }

        /// <summary>
        /// Adds a sync remove track from playlist action to internal db.
        /// </summary>
        /// <param name="track"></param>
        public static bool SaveSyncRemoveFromPlaylistAction(DLL_Track track)
        {
            // Unlike the logged variants above, this and several methods below return the save
            // result without writing any log lines.
            var actionToSave = new ActionSyncRemoveFromPlaylist(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Adds a sync remove track from shortlist action to the internal db
        /// </summary>
        /// <param name="track"></param>
        public static bool SaveSyncRemoveFromShortlistAction(DLL_Track track)
        {
            var actionToSave = new ActionSyncRemoveFromShortlist(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Adds a sync mark listened action to the internal db
        /// </summary>
        /// <param name="track"></param>
        public static bool SaveSyncMarkListenedAction(DLL_Track track)
        {
            LogWriter.Debug("Saving SyncMarkListenedAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");

            var actionToSave = new ActionSyncMarkListened(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);

            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncMarkListenedAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            return false;
        }

        /// <summary>
        /// Adds a sync mark not listened action to the internal db
        /// </summary>
        /// <param name="track"></param>
        public static bool SaveSyncMarkNotListenedAction(DLL_Track track)
        {
            var actionToSave = new ActionSyncMarkNotListened(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Adds a sync add track history action to the internal db
        /// </summary>
        /// <param name="history"></param>
        public static bool SaveSyncAddHistoryAction(List<TrackHistoryItem> history)
        {
            var actionToSave = new ActionSyncAddHistory(history);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Saves the sync change datasources action to the internal db.
        /// </summary>
        /// <param name="settings"></param>
        public static bool SaveSyncChangeDatasourcesAction(DatasourceUserSettings settings)
        {
            var actionToSave = new ActionSyncChangeSources(settings);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Takes a free-form name string, whereas SaveCustomEventAction and the fixed wrappers
        /// below take a CustomEvent value.
        /// </summary>
        public static bool SaveSyncCustomEventAction(string name)
        {
            var actionToSave = new ActionSyncCustomEvent(name);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Saves the sync last fetch times changed action.
        /// </summary>
        /// <param name="lastFetchTimes"></param>
        public static bool SaveSyncLastFetchTimesChangedAction(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            // The dictionary is wrapped in DatasourceFetchData's LastFetchData rather than saved
            // as it is.
            var actionToSave = new ActionSyncLastFetchTimesChanged(new DatasourceFetchData { LastFetchData = lastFetchTimes });
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveAddToShortlistAction(DLL_Track track)
        {
            var actionToSave = new ActionAddToShortlist(track);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveAddMultiToShortlistAction(List<DLL_Track> tracks)
        {
            var actionToSave = new ActionAddMultiToShortlist(tracks);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Removes existing RecheckPrices actions, found by the enum's ToString name, before adding
        /// a new one. That name is the same string GetActionsToConsumeRemotely compares against.
        /// </summary>
        public static bool SaveRecheckPricesAction()
        {
            // Clean any preexisting non complete actions
            _dataAccessManager.CleanCustomEventActionsWithName(CustomEvent.RecheckPrices.ToString());

            var actionToSave = new ActionCustomEvent(CustomEvent.RecheckPrices);
            var actionId = _dataAccessManager.SaveAction(actionToSave);

            return actionId > -1;
        }

        /// <summary>
        /// General form of the wrappers that follow. Each of them saves an ActionCustomEvent with
        /// one fixed CustomEvent value.
        /// </summary>
        public static bool SaveCustomEventAction(CustomEvent customEvent)
        {
            var actionToSave = new ActionCustomEvent(customEvent);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetStoreChartsAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetStoreCharts);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetLatestAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetLatest);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetFinishedAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetFinished);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetCancelledAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetCancelled);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetLatestFollowedAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetLatestFollowed);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetPopularAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetPopular);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetChartPlaylistAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetChartPlaylist);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetMoreByArtistAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetMoreByArtist);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveGetMoreByLabelAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.GetMoreByPublishingLabel);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveSearchAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.Search);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveSearchFinishedAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.SearchFinished);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveSearchCancelledAction()
        {
            var actionToSave = new ActionCustomEvent(CustomEvent.SearchCancelled);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// DateTime.MinValue stands for "never rechecked", so any elapsed-time check against it
        /// treats a recheck as long overdue.
        /// </summary>
        public static DateTime GetLastRecheckPricesAction()
        {
            var lastRecheckAction = _dataAccessManager.GetLastCustomEventActionWithName(CustomEvent.RecheckPrices);
            if (lastRecheckAction == null)
            {
                return DateTime.MinValue;
            }
            return lastRecheckAction.Date;
        }

        /// <summary>
        /// Saves the same action type as SaveInAppMessageActionTaken, but with the fixed
        /// actionTaken text "no action needed".
        /// </summary>
        public static bool SaveInAppMessageReadAction(InAppMessage message)
        {
            var actionToSave = new ActionInAppMessageRead(message, "no action needed");
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveInAppMessageActionTaken(InAppMessage message, string actionTaken)
        {
            var actionToSave = new ActionInAppMessageRead(message, actionTaken);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Bundles the store name and track list into a single AddToStoreCartData, so one action is
        /// saved for the whole cart.
        /// </summary>
        public static bool SaveAddToStoreCartActions(string storeName, List<DLL_Track> tracks)
        {
            var actionToSave = new ActionAddToStoreCart(new AddToStoreCartData(storeName, tracks));
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        public static bool SaveAddToTrackhunterCartAction(List<DLL_Track> tracks)
        {
            var actionToSave = new ActionAddToTrackhunterCart(tracks);
            var actionId = _dataAccessManager.SaveAction(actionToSave);
            return actionId > -1;
        }

        /// <summary>
        /// Gets all add to shortlist actions to be consumed by the client.
        /// </summary>
        public static List<ActionAddToShortlist> GetAddToShortlistActions()
        {
            // Each result is cast directly to ActionAddToShortlist, so an item of any other type
            // coming back for this code would throw an InvalidCastException.
            var dataAccessActions = _dataAccessManager.GetActions(ActionCode.ActionAddToShortlist, ActionStatus.NotConsumed);
            var actions = new List<ActionAddToShortlist>();
            foreach (var dataAccessAction in dataAccessActions)
            {
                actions.Add((ActionAddToShortlist)dataAccessAction);
            }
            return actions;
        }

        /// <summary>
        /// Gets all actions to be consumed by the client.
        /// </summary>
        public static List<Action> GetActionsToConsumeRemotely()
        {
            // Gathers unconsumed actions for six codes in a fixed order: add to shortlist, add
            // multi to shortlist, store cart, trackhunter cart, analytics events, then custom
            // events.
            LogWriter.Debug("Getting actions to consume remotely");
            var actions = new List<Action>();

            // Now Add To Shortlist Actions
            var dataAccessActions = _dataAccessManager.GetActions(ActionCode.ActionAddToShortlist, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessActions)
            {
                actions.Add(dataAccessAction);
            }

            var dataAccessactionsMulti = _dataAccessManager.GetActions(ActionCode.ActionAddMultiToShortlist, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessactionsMulti)
            {
                actions.Add(dataAccessAction);
            }

            // Now add Analytics Actions
            var dataAccessActions12 = _dataAccessManager.GetActions(ActionCode.ActionSyncAddToStoreCart, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessActions12)
            {
                actions.Add(dataAccessAction);
            }

            // Now add Analytics Actions
            var dataAccessActions13 = _dataAccessManager.GetActions(ActionCode.ActionSyncAddToTrackhunterCart, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessActions13)
            {
                actions.Add(dataAccessAction);
            }

            // Now add Analytics Actions
            var dataAccessActions14 = _dataAccessManager.GetActions(ActionCode.ActionSyncAnalyticsEvent, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessActions14)
            {
                actions.Add(dataAccessAction);
            }

            // Now add custom events, not RecheckPrices as rechecking again wont make any difference
            var dataAccessActions11 = _dataAccessManager.GetActions(ActionCode.ActionCustomEvent, ActionStatus.NotConsumed);
            foreach (var dataAccessAction in dataAccessActions11)
            {
                // Custom events whose Data is null or not a string are skipped, along with
                // RecheckPrices.
                var customEvent = dataAccessAction.Data as string;
                if (customEvent != null && !customEvent.Equals(CustomEvent.RecheckPrices.ToString()))
                {
                    actions.Add(dataAccessAction);
                }
            }

            LogWriter.Debug("Got [" + actions.Count + "] actions");

            // Caps the result at 500 and keeps the earliest items in gathering order, so custom
            // events are dropped first. For example, 450 shortlist actions plus 100 custom events
            // returns the 450 and 50 of the events; the other 50 are not in this list and stay as
            // they are in storage.
            if (actions.Count <= 500)
            {
                return actions;
            }
            else
            {
                return actions.Take(500).ToList();
            }
        }

        /// <summary>
        /// Gets oldest to consume remotely.
        /// </summary>
        /// <param name="actionCodes">Action codes.</param>
        /// <param name="numberToFetch">Number to fetch.</param>
        public static List<Action> GetOldestActionsToConsumeRemotely(List<ActionCode> actionCodes, int numberToFetch)
        {
            LogWriter.Debug("Getting oldest actions to consume remotely");

            // Here the count limit is handed to the data layer together with the code list,
            // instead of being applied afterwards with Take as in GetActionsToConsumeRemotely.
            var actions = _dataAccessManager.GetActions(actionCodes, ActionStatus.NotConsumed, numberToFetch);

            LogWriter.Debug("Got [" + actions.Count + "] oldest actions");

            return actions;
        }

        /// <summary>
        /// Marks the specified actions as consumed
        /// </summary>
        /// <param name="actions"></param>
        public static int MarkActionsConsumed(List<Action> actions)
        {
            // Returns the count reported by the data layer, which can differ from actions.Count if
            // some entries are not updated.
            LogWriter.Debug("Marking actions consumed Count[" + actions.Count + "]");
            var no = _dataAccessManager.MarkActionsConsumed(actions);
            LogWriter.Debug("No of actions marked consumed [" + no + "]");
            return no;
        }

        /// <summary>
        /// Marks the specified actions as consumed
        /// </summary>
        /// <param name="actionIds"></param>
        public static int MarkActionsConsumed(List<long> actionIds)
        {
            // The debug line lists every id, so its length grows with the size of the list.
            LogWriter.Debug("Marking action ids consumed Count[" + actionIds.Count + "] Ids[" + string.Join(",", actionIds) + "]");
            var no = _dataAccessManager.MarkActionsConsumed(actionIds);
            LogWriter.Debug("No of actions marked consumed [" + no + "]");
            return no;
        }

        /// <summary>
        /// Marks the sync actions as consumed
        /// </summary>
        public static int MarkSyncActionsConsumed()
        {
            LogWriter.Debug("Marking sync actions consumed");
            // Takes no arguments, so which actions count as sync actions is decided entirely by
            // the data layer.
            var no = _dataAccessManager.MarkSyncActionsConsumed();
            LogWriter.Debug("No of actions marked consumed [" + no + "]");
            return no;
        }

        /// <summary>
        /// Purges any dead actions
        /// </summary>
        public static void CleanDeadActions()
        {
            // Second step after ExpireActions, which marks old actions as expired or dead.
            _dataAccessManager.CleanDeadActions();
        }
    }
}
