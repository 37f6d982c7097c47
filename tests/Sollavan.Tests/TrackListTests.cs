/*
 * Tests TrackListManager on its own, without ApplicationLogic, over a database file in a fresh
 * temp folder and the fake player. The constructor wires the player's Ended state to
 * PlayNextTrack, so EndPreview or a skip past the preview's end moves playback on. Each test
 * pushes tracks in order, drives playback or listened marks, and then checks the player's played
 * URLs, the cursor, the listened counts and what a reload from the database returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Core.DataAccess;
using Core.MediaPlayer;
using Xunit;

namespace Sollavan.Tests
{
    public class TrackListTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and an
        /// empty database; Dispose removes the folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tracklist-" + Guid.NewGuid().ToString("N"));
        private readonly FakeMediaPlayer _player = new FakeMediaPlayer();
        private readonly DataAccessManager _data;
        private readonly TrackListManager _playlist;

        public TrackListTests()
        {
            Directory.CreateDirectory(_dir);
            _data = new DataAccessManager(Path.Combine(_dir, "test.s3db"), "TrackListTests");
            _playlist = new TrackListManager(null, _player, null, new TrackHistoryManager(_data), "", TrackListType.Playlist,
                null, _data, Path.Combine(_dir, "preloads"), null);
            // Loads the empty stored list in DateTimeAdded ascending order, the same sort the
            // reload in the first test uses, so reloaded order matches push order.
            _playlist.LoadTrackList("DateTimeAdded", "asc");
            // Handles the end of a preview the way ApplicationLogic does: the next track plays,
            // and the one left is marked listened.
            _player.PlayStateChangedEvent += state =>
            {
                // Play raises Playing too, so only Ended may advance; reacting to every state
                // change would start the next track as soon as one began.
                if (state == MediaPlayerPlayState.Ended)
                {
                    _playlist.PlayNextTrack(false, false, false, false, false, true);
                }
            };
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private static DLL_Track Track(string artist, string title)
        {
            // The preview URL embeds artist and title, so each track's URL is distinct and the
            // player's Played list shows which track played.
            return new DLL_Track(title, artist, "", "Label", new[] { "House" }, DateTime.Today, "http://previews.test/" + artist + "/" + title + ".mp3", "");
        }

        private void Push(params DLL_Track[] tracks)
        {
            var result = _playlist.PushTracksToList(new List<DLL_Track>(tracks), false);
            // Every pushed track must be added, so the cursor positions and counts asserted in the
            // tests follow the push order exactly.
            Assert.Equal(tracks.Length, result.TracksAdded.Count);
        }

        [Fact]
        public void EndedPreviewAdvancesToNextUnlistenedTrackAndMarksTheFirstListened()
        {
            var a = Track("A", "One");
            var b = Track("B", "Two");
            var c = Track("C", "Three");
            Push(a, b, c);
            // "Two" is already listened before playback starts, so the track after "One" that
            // plays must be "Three".
            _playlist.MarkTrackListened(b, false, false, DateTime.Now);

            Assert.True(_playlist.PlayFromCursor(false));
            // The assertions follow immediately, with no wait, so the Ended handler must already
            // have played the next track.
            _player.EndPreview();

            Assert.Equal(new[] { a.PreviewURL, c.PreviewURL }, _player.Played);
            Assert.Same(c, _playlist.GetPlayingTrack());
            Assert.True(a.Listened);
            // "One" and "Two" are listened; "Three" is playing but not yet marked, which leaves 1.
            Assert.Equal(1, _playlist.GetUnlistenedCount());

            // The listened state was stored: a reload brings it back.
            _playlist.ClearMemory();
            // ClearMemory drops the in-memory list, so this reload proves the listened flags were
            // written to the database.
            Assert.True(_playlist.LoadTrackList("DateTimeAdded", "asc"));
            Assert.Equal(new[] { true, true, false }, _playlist.GetTrackList().ConvertAll(t => t.Listened));
        }

        [Fact]
        public void FastListenSkipsPastTheArtistJustHeard()
        {
            var a1 = Track("A", "One");
            Push(a1, Track("A", "Two"), Track("A", "Three"), Track("B", "Four"));

            _playlist.PlayFromCursor(false);
            // With the cursor on "A / One", two more tracks by A follow it ("Two" and "Three").
            Assert.Equal(2, _playlist.GetNoOfTracksFromCursorByCurrentArtist());
            Assert.True(_playlist.PlayNextTrack(true, false, true, false, false, true));

            Assert.Equal("B", _playlist.GetPlayingTrack().Artist);
            // Zero-based position 3 is "B / Four", the first track after the three by A.
            Assert.Equal(3, _playlist.GetCursorPosition());
            // Passed over, not heard: only the track left is marked listened.
            Assert.Equal(3, _playlist.GetUnlistenedCount());
        }

        [Fact]
        public void MarkAllListenedThenClearListenedEmptiesTheStoredList()
        {
            Push(Track("A", "One"), Track("B", "Two"));

            _playlist.MarkAllAsListened(false);
            Assert.Equal(0, _playlist.GetUnlistenedCount());

            // ClearListenedTracks returns the removed tracks; here both are listened, so both go.
            var removed = _playlist.ClearListenedTracks();
            Assert.Equal(2, removed.Count);
            Assert.Empty(_playlist.GetTrackList());
            // The count is read from the database by list name, confirming the removal was stored,
            // not only made in memory.
            Assert.Equal(0, _data.GetTrackListCount("Playlist"));
        }
    }
}
