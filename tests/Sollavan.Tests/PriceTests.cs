using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Newtonsoft.Json;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// Rechecking the shortlist's prices against a small store the test serves: its API answers the
    /// datasource-config request with a JSON store config for "Beatport" whose search page is served
    /// here too.
    /// </summary>
    [Collection(TestApp.Collection)]
    public class PriceTests : IDisposable
    {
        private readonly TestHttpServer _server;
        private readonly TestApp _app;

        public PriceTests()
        {
            _server = new TestHttpServer(request =>
            {
                string body = null;
                if (request.Url.AbsolutePath.EndsWith("TrackDatasourceConfig"))
                {
                    body = JsonConvert.SerializeObject(new List<TrackDatasourceConfig> { StoreConfig() });
                }
                else if (request.Url.AbsolutePath.EndsWith("/store/search"))
                {
                    body = "{\"tracks\":[{\"id\":\"CAT1\",\"name\":\"One\",\"mix\":\"Original Mix\",\"artists\":[{\"name\":\"Artist A\"}]," +
                           "\"label\":{\"name\":\"Red\"},\"genre\":\"House\",\"date\":{\"published\":\"2026-01-02\"}," +
                           "\"price\":{\"display\":\"£0.99\"},\"url\":\"" + _server.BaseUrl + "store/track/CAT1\"," +
                           "\"preview\":{\"url\":\"" + _server.BaseUrl + "store/preview/CAT1.mp3\"}}]}";
                }
                return body == null ? null : Encoding.UTF8.GetBytes(body);
            });
            _app = new TestApp(_server.BaseUrl + "api");
        }

        public void Dispose()
        {
            _app.Dispose();
            _server.Dispose();
        }

        private TrackDatasourceConfig StoreConfig()
        {
            var store = _server.BaseUrl + "store/";
            return new TrackDatasourceConfig
            {
                Name = "Beatport",
                Label = "Beatport",
                ConfigurationVersion = long.MaxValue,
                CodeVersionRequired = "1.0.0.0",
                AvailableGenres = new SerializableDictionary<string, string> { { "House", "house" } },
                BaseDatasourceURLs = new List<string> { store + "tracks?genre=__GenreValue__&page=1" },
                BaseSearchURL = store + "search?q=__LOOSETERM__&artist=__ARTIST__&title=__TITLE__",
                BaseDatasourceDomain = _server.BaseUrl.TrimEnd('/'),
                PreviewDomain = "127.0.0.1",
                DateFormat = "yyyy-MM-dd",
                IgnoreGenreWhenSearching = true,
                CanSearch = true,
                CanRecheckPrices = true,
                MaxSearchPagesToFetch = 1,
                LossyFormatKey = "320 MP3",
                LosslessFormatKey = "WAV",
                CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue,
                FixedCurrencyCode = "GBP",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksPath = Item("RootNode", "tracks"),
                    NextPageUrl = new TrackDataItemConfig { Type = "FixedValue", AttributeName = "currentpage:parameter=page" },
                    Title = Item("RootNode", "name"),
                    MixName = Item("RootNode", "mix"),
                    MoreInfoUrl = Item("RootNode", "url"),
                    Artist = Item("RootNodeArray", "artists", "name"),
                    PublishingLabel = Item("Path", "label.name"),
                    Genres = Item("RootNode", "genre"),
                    ReleaseDate = Item("Path", "date.published"),
                    CatalogueNumber = Item("RootNode", "id"),
                    PreviewUrl = Item("Path", "preview.url"),
                    Price = Item("Path", "price.display")
                }
            };
        }

        private static TrackDataItemConfig Item(string type, string path, string attribute = null)
        {
            return new TrackDataItemConfig { DataType = "json", Type = type, ElementPath = path, AttributeName = attribute };
        }

        [Fact]
        public void RecheckPricesUpdatesAShortlistTracksPrice()
        {
            // The settings dialog's "use when rechecking prices" box for the store.
            _app.Logic.SetDatasourceUserSettings(
                new SerializableDictionary<string, SerializableDictionary<string, bool>> { { "Beatport", new SerializableDictionary<string, bool> { { "UseWhenRecheckingPrices", true } } } },
                _app.Logic.GetSupressedGenresState());
            var track = new DLL_Track("One", "Artist A", "", "Red", new[] { "House" }, DateTime.Today, _server.BaseUrl + "store/preview/CAT1.mp3", "");
            track.AddPrice(new DLL_TrackPrice("Beatport", "GBP", 1.99, "320 MP3", "CAT1"));
            _app.Logic.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { track }, false);
            Assert.True(_app.Logic.LikePlaylistTracks(new List<DLL_Track> { track }, false));

            _app.Logic.RecheckPrices();
            TestApp.WaitForJobs();

            var shortlisted = _app.Logic.GetShortlistArray().Single();
            Assert.Equal(0.99, shortlisted.Prices.Single(p => p.Format == "320 MP3").Price);
            Assert.Contains("0.99", _app.Logic.GetCheapestPriceForTrackAsString(shortlisted));
            _app.Logic.LoadTrackListData();
            TestApp.WaitForJobs();
            Assert.Equal(0.99, _app.Logic.GetShortlistArray().Single().Prices.Single(p => p.Format == "320 MP3").Price);
        }
    }
}
