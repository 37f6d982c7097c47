using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiServer;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Core.TrackDatasourceConfiguration;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// The jobs of the Get Music, Search, Who I Follow and Filters windows and the shortlist's
    /// Recheck Prices, through the ApplicationLogic calls those windows make, against the API
    /// stand-in, its store feed (catalogue: stubs/ApiServer/catalogue.json) and its exchange-rate feed.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class FindMusicTests : IDisposable
    {
        private readonly StandInApiServer _server = new StandInApiServer();
        private readonly TestApp _app;

        public FindMusicTests()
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

        /// <summary>
        /// As the configuration wizard does: only the stand-in store, in the given genres (so no
        /// other store is fetched or searched).
        /// </summary>
        private ApplicationLogic WithGenres(params string[] genres)
        {
            _app.Logic.SetPreferredDatasourceGenres(new List<string> { _server.StoreName }, genres.ToList());
            return _app.Logic;
        }

        private string[] PlaylistArtists()
        {
            return _app.Logic.GetPlaylistArray().Select(t => t.Artist).OrderBy(a => a).ToArray();
        }

        [Fact]
        public void GetLatestForAPeriodAddsTheStoresTracksInTheWindowAndGenre()
        {
            WithGenres("House").GetLatestTracks(7);
            TestApp.WaitForJobs();

            // House releases of the last 7 days; older ones and other genres stay out.
            Assert.Equal(new[] { "Juno Reyes", "Marla Venn", "Otis Crane", "Pia Morrow, Marla Venn", "The Lantern Club" }, PlaylistArtists());
        }

        [Fact]
        public void GetLatestFollowedKeepsOnlyFollowedArtistsAndLabels()
        {
            var logic = WithGenres("House", "Techno");
            Assert.True(logic.FollowArtist("Marla Venn"));
            Assert.True(logic.FollowPublishingLabel("Iron Meadow"));

            logic.GetLatestFollowedTracks(30);
            TestApp.WaitForJobs();

            // Marla Venn's House tracks and the Techno label Iron Meadow's (as Grid Theory and Kessler Arc).
            Assert.Equal(new[] { "Grid Theory", "Kessler Arc", "Marla Venn", "Marla Venn", "Pia Morrow, Marla Venn" }, PlaylistArtists());
        }

        [Fact]
        public void SearchAddsTheMatchingTracksAndIsRememberedForNextTime()
        {
            var logic = WithGenres("House");

            Assert.True(logic.SearchForTracks(new SearchCriteria("Otis Crane", "")));
            TestApp.WaitForJobs();

            // Both of the artist's tracks, whatever their genre or age.
            Assert.Equal(new[] { "Otis Crane", "Otis Crane" }, PlaylistArtists());
            Assert.Equal("Otis Crane", logic.LastSearch.Artist);
            // The context menu's Find it on lists only stores that build a search URL for the track.
            Assert.All(logic.GetFindFriendlyDatasources(), d => Assert.False(string.IsNullOrEmpty(d.BuildFindItOnURL(logic.GetPlaylistArray()[0])), d.GetName()));
        }

        [Fact]
        public void StoreChartsPopularTracksAndDJChartsAddTracks()
        {
            var logic = WithGenres("Drum & Bass");
            logic.GetStoreCharts(new List<StoreChartGetRequest> { new StoreChartGetRequest { StoreName = _server.StoreName, ChartType = TrackDatasourceConfig.StoreChartType.Sales } });
            TestApp.WaitForJobs();
            var chart = logic.GetPlaylistArray().Count;
            Assert.True(chart > 0);
            Assert.All(logic.GetPlaylistArray(), t => Assert.Contains("Drum & Bass", t.Genres));

            logic.GetPopularTracks(new List<string> { "Techno" });
            TestApp.WaitForJobs();
            var popular = logic.GetPlaylistArray().Count - chart;
            Assert.True(popular > 0);

            // Asked by the genre name the Get Music window offers ("Drum and Bass"), not the store's.
            var djChart = Assert.Single(logic.GetDJChartOptions(new List<string> { GenreManager.GetNormalisedGenreKey("Drum & Bass") }));
            Assert.Equal("DJ Lyra Quinn Rollers", djChart);
            logic.GetTracksFromCharts(new List<string> { (string)djChart });
            TestApp.WaitForJobs();
            Assert.Contains(logic.GetPlaylistArray(), t => t.Artist == "Subtext");
        }

        [Fact]
        public void FollowAndUnfollowAreSaved()
        {
            var logic = _app.Logic;
            Assert.False(logic.FollowArtist("   "));
            Assert.True(logic.FollowArtist(" Marla Venn "));
            Assert.True(logic.FollowPublishingLabel("Harbour Lights"));
            Assert.True(logic.FollowArtist("Ferro"));
            logic.UnFollowArtist("Ferro");

            Assert.Equal(new[] { "Marla Venn" }, logic.GetFollowedArtists());
            Assert.Equal(new[] { "Harbour Lights" }, logic.GetFollowedPublishingLabels());
            var saved = new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath, "sollavan.s3db"), "FindMusicTests").LoadFilters();
            Assert.Equal(new[] { "Harbour Lights", "Marla Venn" }, saved.Where(f => f.IsInclude()).Select(f => f.Value).OrderBy(v => v));
        }

        [Fact]
        public void AFilterKeepsItsTracksOffThePlaylist()
        {
            var logic = WithGenres("House");
            var ignore = new TrackFilter(FilterKey.TrackArtist, "exclude", "Otis Crane", FilterType.OneWhereEquals);
            logic.AddFilters(new List<TrackFilter> { ignore });

            logic.GetLatestTracks(30);
            TestApp.WaitForJobs();

            Assert.Equal(new[] { "Juno Reyes", "Juno Reyes", "Marla Venn", "Marla Venn", "Pia Morrow, Marla Venn", "The Lantern Club" }, PlaylistArtists());
            Assert.Equal(0, FilterManager.TestFilter(ignore, logic.GetPlaylistArray()));
            logic.RemoveFilters(new List<TrackFilter> { ignore });
            Assert.Empty(logic.GetFilters());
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
