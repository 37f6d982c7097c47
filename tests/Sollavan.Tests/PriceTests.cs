using System;
using System.Collections.Generic;
using System.Linq;
using ApiServer;
using APICommon.Common;
using Core;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// Rechecking the shortlist's prices at the API stand-in's store (started in-process, with its
    /// server-delivered store config and its exchange-rate feed).
    /// </summary>
    [Collection(TestApp.Collection)]
    public class PriceTests : IDisposable
    {
        private readonly StandInApiServer _server = new StandInApiServer();
        private readonly TestApp _app;

        public PriceTests()
        {
            _server.Start(TestApp.FreePort());
            _app = new TestApp(_server.RestRootUrl);
        }

        public void Dispose()
        {
            _app.Dispose();
            _server.Stop();
            ApiUtils.RestServiceRootUrl = ApiUtils.DefaultRestServiceRootUrl;
        }

        [Fact]
        public void RecheckPricesUpdatesAShortlistTracksPriceShownInTheUsersCurrency()
        {
            // The settings dialog's "use when rechecking prices" box for the store, and euros.
            _app.Logic.SetDatasourceUserSettings(
                new SerializableDictionary<string, SerializableDictionary<string, bool>> { { _server.StoreName, new SerializableDictionary<string, bool> { { "UseWhenRecheckingPrices", true } } } },
                _app.Logic.GetSupressedGenresState());
            _app.Logic.GetApplicationSettings().CurrencyCode = "EUR";
            var track = new DLL_Track("Electric Machines (Marla Remix)", "The Lantern Club", "Marla Venn", "Sunday Circuit", new[] { "House" }, DateTime.Today,
                _server.RootUrl + "store/preview/SV1004.wav", "");
            track.AddPrice(new DLL_TrackPrice(_server.StoreName, "GBP", 2.49, "320 MP3", "SV1004"));
            _app.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { track }, false);
            Assert.True(_app.Logic.LikePlaylistTracks(new List<DLL_Track> { track }, false));

            _app.Logic.RecheckPrices();
            TestApp.WaitForJobs();

            var shortlisted = _app.Logic.GetShortlistArray().Single();
            Assert.Equal(1.99, shortlisted.Prices.Single(p => p.Format == "320 MP3").Price);
            // £1.99 at the feed's rate (stubs/ApiServer/rates.json: 0.79 GBP and 0.92 EUR to the dollar).
            Assert.Contains("€2.32", _app.Logic.GetCheapestPriceForTrackAsString(shortlisted));
            _app.Logic.LoadTrackListData();
            TestApp.WaitForJobs();
            Assert.Equal(1.99, _app.Logic.GetShortlistArray().Single().Prices.Single(p => p.Format == "320 MP3").Price);
        }
    }
}
