/*
 * Checks that a sync package sent through SyncHelper and then received with Overwrite brings back
 * the playlist, shortlist and filters exactly as they were when sent. Each transfer method gets
 * its own run. Changes made after sending are dropped. The receive runs as a background job, and
 * the test reads its result only after TestApp.WaitForJobs reports the job manager idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon.Common;
using Core;
using Core.SyncLogic;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// Joins the shared collection because ApplicationLogic keeps static state, so this test must
    /// not run alongside other tests that start one.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class SyncTests
    {
        /// <summary>
        /// Every track shares "Artist One", so the artist filter added below matches each of them;
        /// only the title and preview URL differ.
        /// </summary>
        private static DLL_Track Track(string title)
        {
            return new DLL_Track(title, "Artist One", "Remixer", "Store", new[] { "House" }, new DateTime(2020, 1, 2), "http://x/" + title + ".mp3", "http://x/c.jpg");
        }

        /// <summary>
        /// SyncGUI's Send, then its Receive with Overwrite run as a background job, as the window runs it.
        /// </summary>
        [Theory]
        [InlineData(SyncTransferMethod.SerializedZip)]
        [InlineData(SyncTransferMethod.DatabaseFile)]
        public void SentSyncPackageIsReceivedWithItsListsAndFilters(SyncTransferMethod method)
        {
            using (var app = new TestApp())
            {
                var one = Track("Title One");
                app.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { one, Track("Title Two") }, false);
                // Liking "Title One" is what the shortlist assertion later expects to find, so the
                // sent shortlist holds only that track.
                app.Logic.LikePlaylistTracks(new List<DLL_Track> { one }, false);
                app.Logic.AddFilters(new List<TrackFilter> { new TrackFilter(FilterKey.TrackArtist, "include", "Artist One", FilterType.OneWhereEquals) });
                var package = Path.Combine(app.Root, "package");
                // History is requested here, yet the received list asserted below holds only
                // Playlist, Shortlist and Filters.
                Assert.True(SyncHelper.SendSyncPackage(package, method,
                    new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters, SyncDataType.History }));

                // "Title Three" is added and liked after the package was written, so Overwrite
                // must remove it from both lists.
                var three = Track("Title Three");
                app.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { three }, false);
                app.Logic.LikePlaylistTracks(new List<DLL_Track> { three }, false);
                List<SyncDataType> received = null;
                // The job body ends by calling FinishJob itself, and WaitForJobs only returns once
                // the manager stops reporting a job as processing.
                BackgroundJobManager.StartJob(() =>
                {
                    received = SyncHelper.ReceiveSyncPackage(package, method, SynchWriteAction.Overwrite);
                    BackgroundJobManager.FinishJob();
                }, "Receiving sync package..");
                // received is assigned on the job's thread, so it is read only after this wait.
                TestApp.WaitForJobs();

                Assert.Equal(new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters }, received);
                Assert.Equal(new[] { "Title One", "Title Two" }, app.Logic.GetPlaylistArray().Select(t => t.Title));
                Assert.Equal(new[] { "Title One" }, app.Logic.GetShortlistArray().Select(t => t.Title));
                Assert.Equal("Artist One", app.Logic.GetFilters().Single().Value);
                Assert.Empty(app.Messages);
                // A package path that does not exist yields null with Merge as well, rather than
                // an exception.
                Assert.Null(SyncHelper.ReceiveSyncPackage(Path.Combine(app.Root, "missing"), method, SynchWriteAction.Merge));
            }
        }
    }
}
