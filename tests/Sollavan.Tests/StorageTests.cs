/*
 * Tests the storage classes against a real SQLite file in a temporary folder unique to each test
 * instance. Open builds a new DataAccessManager on the same path every time it is called. Data
 * written through one instance and read through another therefore shows it survived a reopen.
 * TrackHistoryManager, FilterManager and the static ActionManager are each given such an instance.
 * Dispose deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.ActionTracking;
using APICommon.Common;
using Core;
using Core.ActionTracking;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// Storage through the real classes on a temporary SQLite file; each test reopens the file to
    /// show the data survives.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per test instance keeps the tests from sharing one database file.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "sollavan-test-" + Guid.NewGuid().ToString("N"), "sollavan.s3db");

        private DataAccessManager Open()
        {
            return new DataAccessManager(_dbPath, "Test");
        }

        private static DLL_Track Track(string artist, string title)
        {
            return new DLL_Track(title, artist, "", "Label", new[] { "House" }, new DateTime(2026, 1, 1), "http://x/" + title + ".mp3", "");
        }

        public void Dispose()
        {
            // If deleting the folder throws an IOException, the folder is simply left behind.
            try { Directory.Delete(Path.GetDirectoryName(_dbPath), true); } catch (IOException) { }
        }

        [Fact]
        public void SettingsAndDatasourceStateAreSavedAndLoadedBack()
        {
            // Starts from the settings a fresh database loads, so only the two changed fields
            // matter.
            var settings = Open().LoadApplicationSettings();
            settings.EmailAddress = "me@example.org";
            settings.iPlayerSkipPercent = 35;
            var first = Open();
            first.SaveApplicationSettings(settings);
            // Last fetch times are stored per datasource name.
            first.SaveLastFetchTimes(new SerializableDictionary<string, DateTime> { { "Store", new DateTime(2026, 2, 3) } });

            var again = Open();
            Assert.Equal("me@example.org", again.LoadApplicationSettings().EmailAddress);
            Assert.Equal(35, again.LoadApplicationSettings().iPlayerSkipPercent);
            Assert.Equal(new DateTime(2026, 2, 3), again.LoadLastFetchTimes()["Store"]);
        }

        [Fact]
        public void ADatabaseThatCannotBeOpenedLeavesStorageUninitialisedButWorking()
        {
            // A folder is created where the database file should be, so the file cannot be opened.
            Directory.CreateDirectory(_dbPath);

            var storage = Open();

            // Initialisation failed, but loading settings and adding tracks still succeed instead
            // of throwing.
            Assert.False(DataAccessManager.IsInitialised);
            Assert.NotNull(storage.LoadApplicationSettings());
            Assert.True(storage.AddTracksToList(new List<DLL_Track> { Track("A", "One") }, TrackListType.Playlist));
        }

        [Fact]
        public void TrackListIsPersistedAndReloadedWithItsListenedState()
        {
            var first = Open();
            var tracks = new List<DLL_Track> { Track("A", "One"), Track("B", "Two"), Track("C", "Three") };
            Assert.True(first.AddTracksToList(tracks, TrackListType.Playlist));
            first.AddTrackToList(Track("D", "Kept"), TrackListType.Shortlist);
            // Two tracks are marked listened. The second is then set back to unlistened and
            // updated, leaving true, false, false in list order.
            Assert.Equal(2, first.MarkTracksListened(tracks.Take(2).ToList(), TrackListType.Playlist, true));
            tracks[1].Listened = false;
            first.UpdateTrackInList(tracks[1], TrackListType.Playlist, "test");

            var again = Open();
            var loaded = new List<DLL_Track>();
            // LoadTrackList also raises TracksLoadedToTracklistEvent with chunks and their list
            // type. This handler keeps only playlist chunks.
            again.TracksLoadedToTracklistEvent += (chunk, list) => { if (list == TrackListType.Playlist) loaded.AddRange(chunk); };
            Assert.Equal(3, again.LoadTrackList(TrackListType.Playlist).Count);
            Assert.Equal(new[] { "One", "Two", "Three" }, loaded.Select(t => t.Title));
            Assert.Equal(new[] { true, false, false }, loaded.Select(t => t.Listened));
            var sorted = new List<DLL_Track>();
            again.TracksLoadedToTracklistEvent += (chunk, list) => sorted.AddRange(chunk);
            // Sorting by Title descending orders "Two", "Three", "One", and the event delivers the
            // tracks in that same order.
            Assert.Equal(new[] { "Two", "Three", "One" }, again.LoadTrackList(TrackListType.Playlist, "Title", "desc", MusicFileTypes.All).Select(t => t.Title));
            Assert.Equal(new[] { "Two", "Three", "One" }, sorted.Select(t => t.Title));
            Assert.Equal(3, again.GetTrackListCount("Playlist"));
            Assert.Equal(1, again.GetTrackListCount("Shortlist"));

            // Only "One" is still listened, so one track is removed. The shortlist entry is
            // untouched.
            Assert.Equal(1, again.RemoveListenedTracksFromPlaylist());
            Assert.Equal(new[] { "Two", "Three" }, Open().GetTrackList(TrackListType.Playlist).Select(t => t.Title));
            Assert.Equal("Kept", Open().GetTrackList(TrackListType.Shortlist).Single().Title);
        }

        [Fact]
        public void HistoryCountsAndCleansUpByDate()
        {
            var history = new TrackHistoryManager(Open());
            Assert.Equal(DateTime.MinValue, history.GetOldestHistoryTrackDate());
            // One day past the retention period, so cleanup must drop it.
            var old = DateTime.Now.AddDays(-TrackHistoryManager.HistoryRetentionDays - 1);
            history.AddTrackToHistory(Track("A", "Old"), old);
            history.AddTrackToHistory(Track("B", "Recent"), DateTime.Now.AddDays(-3));
            history.AddTrackToHistory(Track("B", "Recent"));

            history = new TrackHistoryManager(Open());
            // "Recent" was added twice but counts as one listened track, which gives two in all.
            Assert.Equal(2, history.GetListenedTrackCount());
            Assert.Equal(old.Ticks, history.GetOldestHistoryTrackDate().Ticks);
            Assert.True(history.GetMostRecentHistoryTrackDate() > DateTime.Now.AddMinutes(-1));
            // The lookup ignores case and surrounding spaces in artist and title.
            Assert.True(history.TrackInHistory(Track("a ", "old")));

            Assert.True(history.CleanupTrackHistory());
            Assert.Equal(1, history.GetListenedTrackCount());
            Assert.False(history.TrackInHistory(Track("A", "Old")));
            // A cutoff of tomorrow removes every entry. The earlier history manager sees this
            // through its own connection.
            Assert.True(Open().CleanUpTrackHistory(DateTime.Now.AddDays(1)));
            Assert.Equal(0, history.GetListenedTrackCount());
        }

        [Fact]
        public void FiltersAreSavedAndAppliedByFilterManager()
        {
            var filters = new FilterManager(Open());
            Assert.True(filters.AddFilter(new TrackFilter(FilterKey.TrackArtist, "exclude", "Ignored", FilterType.OneWhereEquals), false));
            // The filter is written only by Persist, which is why a manager reopened without it
            // would find nothing.
            filters.Persist();

            var reloaded = new FilterManager(Open());
            Assert.Single(reloaded.GetFilters());
            // The excluded artist's track is dropped and the other track is kept.
            var kept = reloaded.FilterTracks(new List<DLL_Track> { Track("Ignored", "X"), Track("Liked", "Y") }, FilterMode.Both, false);
            Assert.Equal("Liked", kept.Single().Artist);
        }

        [Fact]
        public void ActionsAreSavedConsumedAndExpired()
        {
            // ActionManager is static, so this test points it at the store before saving. It then
            // points it at a new connection to read the actions back from disk.
            ActionManager.SetDataAccessManager(Open());
            Assert.True(ActionManager.SaveAddToShortlistAction(Track("A", "Liked")));
            Assert.True(ActionManager.SaveRecheckPricesAction());
            Assert.True(ActionManager.SaveRecheckPricesAction());
            Assert.True(ActionManager.SaveSearchAction());
            Assert.True(ActionManager.SaveSyncMarkListenedAction(Track("B", "Heard")));

            ActionManager.SetDataAccessManager(Open());
            Assert.Equal("Liked", ((DLL_Track)ActionManager.GetAddToShortlistActions().Single().Data).Title);
            Assert.True(ActionManager.GetLastRecheckPricesAction() > DateTime.Now.AddMinutes(-1));
            var toSend = ActionManager.GetActionsToConsumeRemotely();
            // Only two actions are offered for remote use: the shortlist action and one custom
            // event, even though two recheck and one search action were saved. Sync actions are
            // not in this list.
            Assert.Equal(new[] { ActionCode.ActionAddToShortlist, ActionCode.ActionCustomEvent }, toSend.Select(a => a.Code).ToArray());
            // After both are marked consumed, nothing is offered any more, yet one custom event
            // still has NotConsumed status at the end.
            Assert.Equal(2, ActionManager.MarkActionsConsumed(toSend));
            Assert.Empty(ActionManager.GetActionsToConsumeRemotely());

            var syncCodes = new List<ActionCode> { ActionCode.ActionSyncMarkListened };
            Assert.Single(ActionManager.GetOldestActionsToConsumeRemotely(syncCodes, 10));
            // An expiry time one minute ahead covers the sync action just saved, so it is no
            // longer offered.
            ActionManager.ExpireActions(syncCodes, DateTime.Now.AddMinutes(1));
            Assert.Empty(ActionManager.GetOldestActionsToConsumeRemotely(syncCodes, 10));

            ActionManager.StartBatchQueue();
            ActionManager.SaveSyncMarkListenedAction(Track("C", "Batched"));
            // While the batch queue runs, saves are held back. PurgeBatchQueue writes them, and
            // only then does the action appear.
            Assert.Empty(ActionManager.GetOldestActionsToConsumeRemotely(syncCodes, 10));
            ActionManager.PurgeBatchQueue();
            Assert.Single(ActionManager.GetOldestActionsToConsumeRemotely(syncCodes, 10));
            Assert.Equal(1, ActionManager.MarkSyncActionsConsumed());
            var store = Open();
            // A consumed sync action is stored with Dead status until CleanDeadActions deletes it.
            Assert.Single(store.GetActions(ActionCode.ActionSyncMarkListened, ActionStatus.Dead));
            ActionManager.CleanDeadActions();
            Assert.Empty(store.GetActions(ActionCode.ActionSyncMarkListened, ActionStatus.Dead));
            Assert.Equal(1, store.GetActions(ActionCode.ActionCustomEvent, ActionStatus.NotConsumed).Count);
        }
    }
}
