/*
 * Runs track datasource configurations against pages that a loopback TestHttpServer serves from
 * the in-memory _pages map, then checks the parsed tracks, prices, paging, search URLs, currency
 * conversion and POST handling. Each test gets its own server and its own configuration folder,
 * set in the constructor and undone in Dispose. The HTML helpers build a configuration whose XPath
 * expressions match the markup that HtmlTrack and HtmlPage emit. A test seeds _pages with the
 * paths the datasource should request, creates the datasource through Create, and reads _requested
 * to prove which URLs were or were not fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Core;
using Xunit;

namespace Sollavan.Tests
{
    /// <summary>
    /// Datasources built from a configuration, fetching pages the test serves on a loopback
    /// TestHttpServer.
    /// </summary>
    public class DatasourceTests : IDisposable
    {
        private readonly TestHttpServer _server;
        private readonly Dictionary<string, string> _pages = new Dictionary<string, string>();
        private readonly List<string> _requested = new List<string>();
        private readonly string _root;
        /// <summary>
        /// Saved so Dispose can put back the process-wide configuration path that the constructor
        /// replaces.
        /// </summary>
        private readonly string _configurationPath = ConfigurationHelper.sConfigurationPath;

        public DatasourceTests()
        {
            _server = new TestHttpServer(request =>
            {
                // Keyed by path plus query, so "/latest/house?page=1" and "/latest/house?page=2"
                // are different pages.
                var key = request.Url.PathAndQuery;
                string page;
                // Every request is logged, even one for a path with no page, so a test can assert
                // that a URL was never fetched; both collections are touched here under one lock.
                lock (_pages) { _requested.Add(key); _pages.TryGetValue(key, out page); }
                return page == null ? null : Encoding.UTF8.GetBytes(page);
            });
            _root = _server.BaseUrl;
            // A static setting shared by the whole process; naming the folder after the server's
            // port keeps folders apart for servers that are live at the same time.
            ConfigurationHelper.sConfigurationPath = Path.Combine(Path.GetTempPath(), "sollavan-tests-" + new Uri(_root).Port);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Without this, later tests would keep using the temporary folder.
            ConfigurationHelper.sConfigurationPath = _configurationPath;
        }

        private static T Create<T>(TrackDatasourceConfig config) where T : TrackDatasource
        {
            // NonPublic is in the binding flags, so a datasource whose constructor is not public
            // can still be built; the config is the single constructor argument.
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { config }, null);
        }

        private static TrackDataItemConfig Item(string dataType, string type, string path, string attribute = null)
        {
            return new TrackDataItemConfig { DataType = dataType, Type = type, ElementPath = path, AttributeName = attribute };
        }

        private TrackDatasourceConfig HtmlConfig()
        {
            // The __GenreValue__ placeholder is filled from AvailableGenres, so the House genre
            // makes the datasource request "/latest/house?page=1", which the paging test relies
            // on.
            return new TrackDatasourceConfig
            {
                Name = "TestHtml", Label = "Test Html", Description = "HTML store",
                AvailableGenres = new SerializableDictionary<string, string> { { "House", "house" } },
                BaseDatasourceURLs = new List<string> { _root + "latest/__GenreValue__?page=1" },
                BaseSearchURL = _root + "search?q=__LOOSETERM__&artist=__ARTIST__",
                BaseDatasourceDomain = _root,
                DateFormat = "yyyy-MM-dd",
                StopWhenOlderTrackFound = true,
                RelaxPreviewMediaRestrictions = true,
                CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue, FixedCurrencyCode = "EUR",
                LosslessChargeType = LosslessChargeType.WAVONLY,
                AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.Lossy, ValidMusicFormat.Lossless },
                LossyFormatKey = "mp3", LosslessFormatKey = "wav",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='track']",
                    Title = Item("html", "Node", ".//span[@class='title']"),
                    Artist = Item("html", "Node", ".//span[@class='artist']"),
                    PublishingLabel = Item("html", "Node", ".//span[@class='label']"),
                    ReleaseDate = Item("html", "Node", ".//span[@class='date']"),
                    CatalogueNumber = Item("html", "Node", ".//span[@class='cat']"),
                    Price = Item("html", "Node", ".//span[@class='price']"),
                    PreviewUrl = Item("html", "Attribute", ".//a[@class='play']", "href"),
                    MoreInfoUrl = Item("html", "Attribute", ".//a[@class='info']", "href"),
                    NextPageUrl = Item("html", "Attribute", "//a[@class='next']", "href")
                }
            };
        }

        private string HtmlTrack(string title, string artist, DateTime date, string price)
        {
            // The catalogue number is "DL-" plus the title length, and the preview and info links
            // drop spaces, so "Blue Hour" links to "t/BlueHour".
            return "<div class='track'><span class='title'>" + title + "</span><span class='artist'>" + artist +
                   "</span><span class='label'>Deep Lab</span><span class='date'>" + date.ToString("yyyy-MM-dd") +
                   "</span><span class='cat'>DL-" + title.Length + "</span><span class='price'>" + price +
                   "</span><a class='play' href='" + _root + "p/" + title.Replace(" ", "") + ".mp3'>play</a><a class='info' href='" +
                   _root + "t/" + title.Replace(" ", "") + "'>info</a></div>";
        }

        private string HtmlPage(string nextPage, params string[] tracks)
        {
            // The next link is left out when nextPage is null, so the last page gives no
            // NextPageUrl match.
            return "<html><body>" + string.Join("", tracks) + (nextPage == null ? "" : "<a class='next' href='" + _root + nextPage + "'>next</a>") + "</body></html>";
        }

        [Fact]
        public void JsonConfigTurnsAFeedIntoTracksWithPricesAndSources()
        {
            // The C# escapes put \" in the JSON, which the parser must turn back into a plain
            // quote.
            _pages["/feed"] = "{\"tracks\":[{\"title\":\"Night Drive (12\\\" Mix)\",\"artist\":\"Ana Vox\",\"label\":\"Deep Lab\",\"genre\":\"House\"," +
                              "\"date\":\"2026-12-01\",\"catno\":\"DL001\",\"preview\":\"" + _root + "p/1.mp3\",\"url\":\"" + _root + "t/1\",\"price\":\"£1.49\"}],\"next\":\"\"}";
            var config = new TrackDatasourceConfig
            {
                Name = "TestJson", Label = "Test Json", Description = "JSON store",
                AvailableGenres = new SerializableDictionary<string, string> { { "House", "house" } },
                BaseDatasourceURLs = new List<string>(),
                RelaxPreviewMediaRestrictions = true,
                CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue, FixedCurrencyCode = "USD",
                LosslessChargeType = LosslessChargeType.PERCENTAGE, LosslessWeighting = 0.5,
                AvailableFormats = new List<ValidMusicFormat> { ValidMusicFormat.Lossy, ValidMusicFormat.Lossless },
                LossyFormatKey = "mp3", LosslessFormatKey = "wav",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksPath = Item("json", "RootNode", "tracks"),
                    Title = Item("json", "RootNode", "title"),
                    Artist = Item("json", "RootNode", "artist"),
                    PublishingLabel = Item("json", "RootNode", "label"),
                    // The feed has no release object, so the track is not on one.
                    FromReleaseTitle = Item("json", "Path", "release.name"),
                    Genres = Item("json", "RootNode", "genre"),
                    ReleaseDate = Item("json", "RootNode", "date"),
                    CatalogueNumber = Item("json", "RootNode", "catno"),
                    PreviewUrl = Item("json", "RootNode", "preview"),
                    MoreInfoUrl = Item("json", "RootNode", "url"),
                    Price = Item("json", "RootNode", "price"),
                    NextPageUrl = Item("json", "RootNode", "next")
                }
            };

            // Both flags are passed as true here and in the HTML test.
            var result = Create<TrackDatasourceJson>(config).GetTracksFromURL(_root + "feed", true, true);

            var track = Assert.Single(result.GetTracksFound());
            Assert.Equal("Night Drive (12\" Mix)", track.Title);
            Assert.Equal("Ana Vox", track.Artist);
            Assert.Equal(new DateTime(2026, 12, 1), track.ReleaseDate.Date);
            // The FromReleaseTitle path points at a release object the feed lacks, so the field
            // stays empty.
            Assert.True(string.IsNullOrEmpty(track.FromReleaseTitle));
            // The pound sign decides the currency over the store's fixed one; lossless adds the weighting.
            Assert.Equal(new[] { "mp3 GBP 1.49 DL001", "wav GBP 1.99 DL001" },
                track.Prices.Select(p => p.Format + " " + p.Currency + " " + p.Price.ToString("F2") + " " + p.CatNumber).OrderBy(s => s));
            Assert.All(track.Prices, p => Assert.Equal("TestJson", p.Source));
            Assert.Equal(_root + "t/1", track.GetSourceForSourceName("TestJson").URL);
            // The feed's "next" is an empty string, which must come back as no next page.
            Assert.Null(result.GetNextPageUrl());
        }

        [Fact]
        public void HtmlConfigTurnsAPageIntoTracksWithPricesAndSources()
        {
            _pages["/search?q=x"] = HtmlPage(null, HtmlTrack("Night Drive", "Ana Vox", DateTime.Today, "1.29"),
                HtmlTrack("Blue Hour", "Kim Sol", DateTime.Today, "0.99"));

            var config = HtmlConfig();
            // A paging pattern that the search URL does not hold gives no next page.
            config.HtmlScrapeConfig.NextPageUrl = new TrackDataItemConfig { Type = "FixedValue", AttributeName = "currentpage:pattern=/page/__PAGENUMBER__" };

            // The URL is fetched directly, without any base datasource URL.
            var result = Create<TrackDatasourceHtml>(config).GetTracksFromURL(_root + "search?q=x", true, true);

            var tracks = result.GetTracksFound();
            Assert.Equal(new[] { "Ana Vox - Night Drive", "Kim Sol - Blue Hour" }, tracks.Select(t => t.Artist + " - " + t.Title));
            Assert.Equal("Deep Lab", tracks[0].PublishingLabel);
            // No symbol on the page, so the store's fixed currency; WAVONLY keeps the lossless price.
            Assert.Equal(new[] { "mp3 EUR 1.29", "wav EUR 1.29" },
                tracks[0].Prices.Select(p => p.Format + " " + p.Currency + " " + p.Price.ToString("F2")).OrderBy(s => s));
            // Only the second track's link is checked, via the space-stripping rule in HtmlTrack.
            Assert.Equal(_root + "t/BlueHour", tracks[1].GetSourceForSourceName("TestHtml").URL);
            Assert.Null(result.GetNextPageUrl());
        }

        [Fact]
        public void GetLatestFollowsTheNextPageAndStopsAtAnOlderTrack()
        {
            // The window runs from seven days ago to today; "Four" is dated ten days back, so it
            // falls outside it.
            var from = DateTime.Today.AddDays(-7);
            _pages["/latest/house?page=1"] = HtmlPage("latest/house?page=2",
                HtmlTrack("One", "A", DateTime.Today, "1.00"), HtmlTrack("Two", "B", DateTime.Today.AddDays(-1), "1.00"));
            _pages["/latest/house?page=2"] = HtmlPage("latest/house?page=3",
                HtmlTrack("Three", "C", DateTime.Today.AddDays(-2), "1.00"), HtmlTrack("Four", "D", from.AddDays(-3), "1.00"));
            // "Five" is in range, so its absence from both chunks shows that page 3 was never
            // read.
            _pages["/latest/house?page=3"] = HtmlPage(null, HtmlTrack("Five", "E", DateTime.Today, "1.00"));
            var datasource = Create<TrackDatasourceHtml>(HtmlConfig());
            // Called before the first chunk is requested.
            datasource.Initialise();

            // The first chunk reads page 1, where both tracks are in range, and leaves more pages
            // to read.
            var first = datasource.GetTrackDataChunk(from, DateTime.Today);
            Assert.True(datasource.GenreHasMore());
            // The second chunk reads page 2 and hits "Four", which is older than from;
            // StopWhenOlderTrackFound then ends the genre, dropping "Four" and ignoring the page 3
            // link.
            var second = datasource.GetTrackDataChunk(from, DateTime.Today);

            Assert.Equal(new[] { "One", "Two" }, first.Tracks.Select(t => t.Title));
            Assert.Equal(new[] { "Three" }, second.Tracks.Select(t => t.Title));
            Assert.False(datasource.GenreHasMore());
            Assert.DoesNotContain("/latest/house?page=3", _requested);
        }

        [Fact]
        public void SearchUrlCarriesTheLooseTermAndTheArtist()
        {
            var datasource = Create<TrackDatasourceHtml>(HtmlConfig());

            // The assertion shows the bracketed "(Original Mix)" is dropped from the loose term,
            // the artist is appended, and spaces become '+'.
            var url = datasource.BuildTrackSearchURL(new SearchCriteria("Ana Vox", "Night Drive (Original Mix)"), 1, false);

            Assert.Equal(_root + "search?q=Night+Drive+Ana+Vox&artist=Ana+Vox", url);
        }

        [Fact]
        public void PriceIsConvertedWithTheRatesKeptFromTheLastRefresh()
        {
            // The per-test folder from the constructor, so the rates file does not touch the real
            // configuration.
            var folder = ConfigurationHelper.sConfigurationPath;
            Directory.CreateDirectory(folder);
            // One US dollar buys 0.8 euro, refreshed today, so no fetch is needed.
            File.WriteAllText(Path.Combine(folder, "exchangerates.json"),
                "{\"USD\":{\"LastRefreshed\":\"" + DateTime.Now.ToString("s") + "\",\"Rates\":{\"EUR\":0.8}}}");
            CurrencyManager.Setup(folder);

            // Converting 10 EUR to USD divides by the USD-to-EUR rate: 10 / 0.8 = 12.5.
            Assert.Equal(12.5, CurrencyManager.ConvertPriceToCurrency(10.0, "EUR", "USD"), 6);
            // The other way multiplies: 10 USD * 0.8 = 8.0 EUR; both checks compare to six decimal
            // places.
            Assert.Equal(8.0, CurrencyManager.ConvertPriceToCurrency(10.0, "USD", "EUR"), 6);
            Assert.Equal(DateTime.Today, CurrencyManager.ExchangeRatesLastRefreshed("USD").Date);
            Assert.Equal("EUR", CurrencyManager.GetCurrencyCodeFromSymbol("€"));
        }

        [Fact]
        public void PostsOfOtherPagesToTheSameUrlAreNotAnsweredFromTheCache()
        {
            // The echo server answers each request with its own body, so every response shows
            // exactly what was posted.
            using (var echo = new TestHttpServer(request => Encoding.UTF8.GetBytes(new StreamReader(request.InputStream).ReadToEnd())))
            {
                // Built on the per-test configuration folder, which keeps anything it stores apart
                // from other tests.
                var fetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath);

                // A store's fetch request with a raw body, then one posted as form parameters.
                Assert.Equal("{\"page\":1}", fetcher.PostContent(echo.BaseUrl + "more", "{\"page\":1}"));
                // Same URL as the line above with another body; a cache keyed on the URL alone
                // would wrongly return the page 1 body.
                Assert.Equal("{\"page\":2}", fetcher.PostContent(echo.BaseUrl + "more", "{\"page\":2}"));
                // The query string of the URL is sent as the form body, so the echo returns
                // "page=1" rather than the full URL.
                Assert.Equal("page=1", fetcher.PostContentAsParameters(echo.BaseUrl + "tracks?page=1"));
                Assert.Equal("page=2", fetcher.PostContentAsParameters(echo.BaseUrl + "tracks?page=2"));
            }
        }
    }
}
