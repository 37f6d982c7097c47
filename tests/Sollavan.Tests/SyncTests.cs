using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Core.SyncLogic;
using Xunit;

namespace Sollavan.Tests
{
    public class SyncTests
    {
        [Theory]
        [InlineData(SyncTransferMethod.SerializedZip)]
        [InlineData(SyncTransferMethod.DatabaseFile)]
        public void SentSyncPackageIsReceivedWithItsListsAndFilters(SyncTransferMethod method)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var manager = new SyncManager(folder, new[] { method });
            var track = new DLL_Track("Title One", "Artist One", "Remixer", "Store", new[] { "House" }, new DateTime(2020, 1, 2), "http://x/p.mp3", "http://x/c.jpg");
            var archive = new SynchArchive
            {
                DataTypes = new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters, SyncDataType.History },
                Playlist = new List<DLL_Track> { track },
                Shortlist = new List<DLL_Track> { track, track },
                Filters = new List<TrackFilter> { new TrackFilter(FilterKey.TrackArtist, "include", "Artist One", FilterType.OneWhereEquals) }
            };
            var package = Path.Combine(folder, "package");

            Assert.True(manager.Send(archive, method, package));
            var received = manager.Receive(method, package);

            Assert.Equal(new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Filters }, received.DataTypes);
            Assert.Equal("Title One", received.Playlist[0].Title);
            Assert.Equal(2, received.Shortlist.Count);
            Assert.Equal("Artist One", received.Filters[0].Value);
            Assert.Null(manager.Receive(method, Path.Combine(folder, "missing")));
            Directory.Delete(folder, true);
        }
    }
}
