/*
 * Drives the main window's playlist and shortlist operations straight through ApplicationLogic on
 * a fresh TestApp for each test, whose fake player records every preview URL it is asked to play.
 * Each test seeds the playlist through Push and performs one user action. It then often calls
 * Reload to show that the change reached storage and not only the in-memory lists. Background work
 * is awaited with TestApp.WaitForJobs, or with WaitUntil on the player, before anything is
 * asserted. Sharing the TestApp collection keeps xUnit from running these tests in parallel with
 * the other classes in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using Core;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// The main window's jobs through ApplicationLogic, as MainGUI calls them.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// TestApp and its own storage, and Dispose tears it down afterwards.
        /// </summary>
        private readonly TestApp _app = new TestApp();

        public void Dispose()
        {
            _app.Dispose();
        }

        /// <summary>
        /// The default preview URL is built from artist and title, so every track in a test has a
        /// distinct URL that the Player.Played assertions can tell apart. A null label passes
        /// straight through to the track.
        /// </summary>
        private static DLL_Track Track(string artist, string title, string label = "Label", string previewUrl = null)
        {
            // The constructor takes the title before the artist, the reverse of this helper's
            // parameter order.
            return new DLL_Track(title, artist, "", label, new[] { "House" }, DateTime.Today,
                previewUrl ?? "http://previews.test/" + artist + "/" + title + ".mp3", "");
        }

        private List<DLL_Track> Push(params DLL_Track[] tracks)
        {
            // Every track must be counted as added, so a duplicate within one call fails the test
            // here instead of in a later, less obvious assertion.
            Assert.Equal(tracks.Length, _app.Logic.AddOrUpdateTracksToPlaylist(tracks.ToList(), true).TracksAdded.Count);
            // Returns the caller's own objects, which the tests hand back to ApplicationLogic to
            // name the rows they act on.
            return tracks.ToList();
        }

        /// <summary>
        /// Loads both lists from storage again, as the Tracks menu's reload does.
        /// </summary>
        private void Reload()
        {
            _app.Logic.LoadTrackListData();
            // Waiting after the load keeps the next assertion from reading a list that is still
            // being filled.
            TestApp.WaitForJobs();
        }

        private List<string> PlaylistTitles()
        {
            // Titles come in the playlist's current order, so the comparisons check order as well
            // as membership.
            return _app.Logic.GetPlaylistArray().Select(t => t.Title).ToList();
        }

        [Fact]
        public void EndedPreviewAutoAdvancesToNextUnlistenedTrackAndMarksTheFirstListened()
        {
            var tracks = Push(Track("A", "One"), Track("B", "Two"), Track("C", "Three"));
            // "Two" is listened before playback starts, so when "One" ends the auto-advance has to
            // jump over it.
            _app.Logic.MarkPlaylistTrackAsListened(tracks[1], false, DateTime.Now);

            _app.Logic.PlayFromPlaylistTrack(tracks[0]);
            // Ending the preview is what triggers the advance, and the next play happens in the
            // background, hence the WaitUntil.
            _app.Player.EndPreview();
            TestApp.WaitUntil(() => _app.Player.Played.Count >= 2);

            // Exactly two URLs: "Two" was never played, and nothing was played twice.
            Assert.Equal(new[] { tracks[0].PreviewURL, tracks[2].PreviewURL }, _app.Player.Played);
            Assert.Equal("Three", _app.Logic.GetPlayingPlaylistTrack().Title);
            // A double-click on another row leaves "Three" listened too.
            _app.Logic.PlayFromPlaylistTrack(tracks[1]);
            // After the reload every track is listened: "Two" from the start, "One" when its
            // preview ended, and "Three" when the double-click left it.
            Reload();
            Assert.Empty(_app.Logic.GetPlaylistArray().Where(t => !t.Listened));
        }

        [Fact]
        public void SkipEndsThePreviewAndNextArtistMovesPastTheArtist()
        {
            var tracks = Push(Track("A", "One"), Track("A", "Two"), Track("A", "Three"), Track("B", "Four"));

            _app.Logic.PlayFromPlaylistTrack(tracks[0]);
            // Played must hold exactly two entries afterwards, which shows the skip started "Two"
            // once and did not also let the ended preview advance a second time.
            _app.Logic.SkipCurrentTrack(100);
            TestApp.WaitUntil(() => _app.Player.Played.Count >= 2);
            Assert.Equal("Two", _app.Logic.GetPlayingPlaylistTrack().Title);
            Assert.Equal(2, _app.Player.Played.Count);

            // From "Two" the next-artist move passes "Three" (also artist A) and lands on "Four".
            // The cursor is its zero-based index, 3.
            _app.Logic.PlayNextArtistPlaylistTrack();
            Assert.Equal("Four", _app.Logic.GetPlayingPlaylistTrack().Title);
            Assert.Equal(3, _app.Logic.GetPlaylistCursor());
        }

        [Fact]
        public void FastListenAdvancesOnItsTimerSkippingTheSameArtist()
        {
            var tracks = Push(Track("A", "One"), Track("A", "Two"), Track("B", "Three"));
            // All fast listen settings are in place before it is enabled, so the timer never runs
            // with the defaults.
            _app.Logic.SetFastListenSkipAmount(50);
            _app.Logic.SetFastListenSkipTracksBySameArtist(true);
            _app.Logic.UpdateFastListenInterval(200);
            _app.Logic.EnableFastListen(true);

            _app.Logic.PlayFromPlaylistTrack(tracks[0]);
            TestApp.WaitUntil(() => _app.Player.Played.Count >= 2);
            // Fast listen is switched off before asserting so that its timer cannot add further
            // plays to the list being compared.
            _app.Logic.EnableFastListen(false);

            // "Two" is skipped because it shares artist A with the track that was playing.
            Assert.Equal(new[] { tracks[0].PreviewURL, tracks[2].PreviewURL }, _app.Player.Played);
        }

        [Fact]
        public void AddToShortlistThenRemove()
        {
            var tracks = Push(Track("A", "One"), Track("B", "Two"));

            // Liking adds the track to the shortlist. The reload shows the shortlist entry was
            // stored.
            Assert.True(_app.Logic.LikePlaylistTracks(new List<DLL_Track> { tracks[1] }, true));
            Reload();
            Assert.Equal(new[] { "Two" }, _app.Logic.GetShortlistArray().Select(t => t.Title));

            // The shortlist is checked both before and after a reload. The playlist count of 2
            // shows that removing a track from the shortlist leaves it on the playlist.
            _app.Logic.RemoveTrackFromShortlist(_app.Logic.GetShortlistArray()[0], false, true);
            Assert.Empty(_app.Logic.GetShortlistArray());
            Reload();
            Assert.Empty(_app.Logic.GetShortlistArray());
            Assert.Equal(2, _app.Logic.GetPlaylistTrackCount());
        }

        [Fact]
        public void BulkRemoveByLabelRemovesOnlyThatLabel()
        {
            // A track with no label is neither counted nor removed.
            Push(Track("A", "One", "Red"), Track("B", "Two", "Blue"), Track("C", "Three", "Red"), Track("D", "Four", null));
            // The keys come in first-seen order, and the unlabelled "Four" has no key.
            Assert.Equal(new[] { "Red", "Blue" }, _app.Logic.GetPlaylistLabelCounts().Select(pair => pair.Key));

            _app.Logic.RemoveTracksFromPlaylistByLabel("Red");
            TestApp.WaitForJobs();

            // "Four" survives because it has no label, and the remaining tracks keep their order.
            Assert.Equal(new[] { "Two", "Four" }, PlaylistTitles());
            Reload();
            Assert.Equal(new[] { "Two", "Four" }, PlaylistTitles());
        }

        [Fact]
        public void MarkAllListenedThenClearListened()
        {
            Push(Track("A", "One"), Track("B", "Two"));

            Assert.True(_app.Logic.MarkAllPlaylistListened(true));
            Assert.Equal(0, _app.Logic.GetPlaylistUnlistenedTrackCount());
            // Every track was just marked listened, so clearing listened tracks empties the
            // playlist.
            Assert.True(_app.Logic.ClearListenedPlaylistTracks());

            Assert.Empty(_app.Logic.GetPlaylistArray());
            Reload();
            Assert.Empty(_app.Logic.GetPlaylistArray());
        }

        [Fact]
        public void SortByArtistDescending()
        {
            Push(Track("B", "One"), Track("A", "Two"), Track("C", "Three"));

            // The sort field and the order are set separately, and each one re-sorts in the
            // background, so both are awaited.
            _app.Logic.SortTracklistsBy("Artist");
            TestApp.WaitForJobs();
            _app.Logic.SortTracklistsByOrder("desc");
            TestApp.WaitForJobs();

            Assert.Equal(new[] { "C", "B", "A" }, _app.Logic.GetPlaylistArray().Select(t => t.Artist));
        }

        [Fact]
        public void PreloadThenClearPreloads()
        {
            // The server answers every request with these same bytes, so each preloaded file can
            // be compared against them.
            var audio = new byte[] { 0xFF, 0xFB, 0x90, 0x00, 1, 2, 3, 4 };
            using (var server = new TestHttpServer(request => audio))
            {
                var tracks = Push(Track("A", "One", previewUrl: server.BaseUrl + "a.mp3"), Track("B", "Two", previewUrl: server.BaseUrl + "b.mp3"));

                _app.Logic.PreloadTracks(TrackListType.Playlist);
                TestApp.WaitForJobs();

                // Two hits means one download per track.
                Assert.Equal(2, server.Hits);
                Assert.All(tracks, t => Assert.Equal(audio, File.ReadAllBytes(t.PreloadedPreviewURL)));
                // Each track's preloaded path points to a file under the environment's preload
                // directory.
                Assert.All(tracks, t => Assert.StartsWith(_app.Env.PreloadDirectory, t.PreloadedPreviewURL));
                Reload();
                Assert.All(_app.Logic.GetPlaylistArray(), t => Assert.True(t.IsPreloaded()));

                // The paths are captured now because clearing the preloads drops them from the
                // tracks.
                var files = _app.Logic.GetPlaylistArray().Select(t => t.PreloadedPreviewURL).ToList();
                _app.Logic.ClearPlaylistPreloads();

                // Clearing only unlinks the tracks from their files, so both tracks count as not
                // preloaded while the files are still on disk.
                Assert.Equal(2, _app.Logic.GetPlaylistNonPreloadedTracksCount());
                Reload();
                Assert.All(_app.Logic.GetPlaylistArray(), t => Assert.False(t.IsPreloaded()));
                // The files themselves go at the next housekeeping (its timer), unreferenced now.
                _app.Logic.Housekeeping();
                Assert.All(files, f => Assert.False(File.Exists(f)));
            }
        }

        [Fact]
        public void ExitPurgesListenedTracks()
        {
            var tracks = Push(Track("A", "One"), Track("B", "Two"), Track("C", "Three"));
            _app.Logic.MarkPlaylistTrackAsListened(tracks[0], false, DateTime.Now);
            _app.Logic.MarkPlaylistTrackAsListened(tracks[2], false, DateTime.Now);
            // First run: decline the feedback prompt, confirm the exit.
            _app.Answer = title => title == "Feedback" ? MessageResult.No : MessageResult.Yes;

            // The callback answers by dialog title, so the same function serves both prompts that
            // closing raises.
            Assert.True(_app.Logic.CloseApplication());

            Assert.Contains("Confirm: Are you sure you want to exit?", _app.Messages);
            // The next start finds only the unlistened track.
            using (var restarted = new TestApp(root: _app.Root))
            {
                Assert.Equal(new[] { "Two" }, restarted.Logic.GetPlaylistArray().Select(t => t.Title));
                Assert.True(restarted.Logic.HasApplicationRunBefore());
            }
        }
    }
}
