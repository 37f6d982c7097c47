// Stand-in for the product's web API: the one music store it serves as a JSON feed from its
// catalogue, and the server-delivered datasource configuration that points the program's
// TrackDatasourceJson fetch and parse code at that feed. Not the real service or store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class StoreFeed
    {
        /// <summary>
        /// Configuration version handed out; above every built-in default, so the program takes it.
        /// </summary>
        public const long ConfigurationVersion = 1000;

        /// <summary>
        /// Feed items per page.
        /// </summary>
        public const int PageSize = 20;

        private readonly Catalogue _catalogue;

        public StoreFeed(Catalogue catalogue)
        {
            _catalogue = catalogue;
        }

        /// <summary>
        /// Answers POST /TrackDatasourceConfig: the store's config when the caller holds an older
        /// version of it (or none), else nothing.
        /// </summary>
        public List<TrackDatasourceConfig> GetNewerConfigs(LocalTrackDatasourceConfigInfo local, string serverRoot)
        {
            var result = new List<TrackDatasourceConfig>();
            long localVersion;
            if (local == null || local.ConfigVersions == null || !local.ConfigVersions.TryGetValue(_catalogue.StoreName, out localVersion) ||
                localVersion < ConfigurationVersion)
            {
                result.Add(CreateConfig(serverRoot));
            }
            return result;
        }

        /// <summary>
        /// A TrackDatasourceJson configuration for the feed served under serverRoot + "store/".
        /// </summary>
        public TrackDatasourceConfig CreateConfig(string serverRoot)
        {
            string store = serverRoot + "store/";
            var config = new TrackDatasourceConfig
            {
                Name = _catalogue.StoreName,
                Label = _catalogue.StoreName,
                Description = "Tracks from the local API stand-in's store",
                ConfigurationVersion = ConfigurationVersion,
                CodeVersionRequired = "1.0.0.0",
                AvailableGenres = new SerializableDictionary<string, string>(),
                CuratedGenres = _catalogue.Genres.Keys.ToList(),
                UseDifferentURLsPerGenre = true,
                BaseDatasourceURLs = new List<string> { store + "tracks?genre=__GenreValue__&from=__FromDate__&to=__ToDate__&page=1" },
                BaseSalesChartURLs = new List<string> { store + "charts/sales?genre=__GenreValue__&page=1" },
                BaseCuratedChartURLs = new List<string> { store + "charts/curated?genre=__GenreValue__&page=1" },
                BaseSearchURL = store + "search?q=__LOOSETERM__&artist=__ARTIST__&title=__TITLE__&label=__LABEL__&page=1",
                BaseDatasourceDomain = serverRoot.TrimEnd('/'),
                PreviewDomain = new Uri(serverRoot).Host,
                RelaxPreviewMediaRestrictions = true,
                DateFormat = "yyyy-MM-dd",
                IgnoreGenreWhenSearching = true,
                CanSearch = true,
                CanRecheckPrices = true,
                CanGetLatest = true,
                CanGetSalesCharts = true,
                SalesChartTitle = "Top Sellers",
                CanGetCuratedCharts = true,
                CuratedChartTitle = "DJ Picks",
                StopWhenOlderTrackFound = true,
                MaxSearchPagesToFetch = 5,
                MaxGetLatestPagesToFetch = 10,
                LossyFormatKey = "320 MP3",
                LosslessFormatKey = "WAV",
                LosslessWeighting = 0.5,
                LosslessChargeType = LosslessChargeType.PERCENTAGE,
                CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue,
                FixedCurrencyCode = _catalogue.Currency,
                CanUseShoppingCart = true,
                CartIsMultiItemCapable = false,
                ViewCartURL = store + "cart",
                AddToCartURL = store + "cart/add?id=__CATNO__&format=__FORMAT__",
                AddToCartInBrowser = true
            };
            foreach (var genre in _catalogue.Genres)
            {
                config.AvailableGenres.Add(genre.Key, genre.Value);
            }

            var scrape = new TrackDataHtmlScrapeConfig
            {
                RootTracksPath = JsonItem("RootNode", "tracks"),
                NextPageUrl = new TrackDataItemConfig { Type = "FixedValue", AttributeName = "currentpage:parameter=page" },
                Title = JsonItem("RootNode", "name"),
                MixName = JsonItem("RootNode", "mix"),
                FromReleaseTitle = JsonItem("Path", "release.name"),
                MoreInfoUrl = JsonItem("RootNode", "url"),
                Artist = JsonItem("RootNodeArray", "artists", "name"),
                Remixer = JsonItem("RootNodeArray", "remixers", "name"),
                PublishingLabel = JsonItem("Path", "label.name"),
                Genres = JsonItem("RootNode", "genre"),
                ReleaseDate = JsonItem("Path", "date.published"),
                CatalogueNumber = JsonItem("RootNode", "id"),
                PreviewUrl = JsonItem("Path", "preview.url"),
                Price = JsonItem("Path", "price.display"),
                CoverUrl = JsonItem("Path", "images.cover"),
                Bpm = JsonItem("RootNode", "bpm")
            };
            scrape.Artist.MultiValueSeparator = ", ";
            scrape.Remixer.MultiValueSeparator = ", ";
            config.HtmlScrapeConfig = scrape;
            return config;
        }

        private static TrackDataItemConfig JsonItem(string type, string path, string attribute = null)
        {
            return new TrackDataItemConfig
            {
                DataType = "json",
                Type = type,
                ElementPath = path,
                AttributeName = attribute
            };
        }

        /// <summary>
        /// GET store/tracks: tracks of the genres released between from and to (inclusive), newest first.
        /// </summary>
        public JObject GetLatest(NameValueCollection query, string serverRoot)
        {
            var genres = _catalogue.ResolveGenres(SplitList(query["genre"]));
            DateTime from = ParseDate(query["from"], DateTime.MinValue);
            DateTime to = ParseDate(query["to"], DateTime.MaxValue);
            var tracks = _catalogue.Tracks
                .Where(t => genres.Count == 0 || genres.Contains(t.Genre))
                .Where(t => t.ReleaseDate.Date >= from.Date && t.ReleaseDate.Date <= to.Date)
                .OrderByDescending(t => t.ReleaseDate).ThenBy(t => t.Id);
            return Page(tracks, query, serverRoot);
        }

        /// <summary>
        /// GET store/search: tracks holding every word of q (in title, mix, artists, remixers,
        /// label or release) and the artist, title and label given; unfilled placeholders are ignored.
        /// </summary>
        public JObject Search(NameValueCollection query, string serverRoot)
        {
            var words = Words(Term(query["q"]));
            string artist = Term(query["artist"]);
            string title = Term(query["title"]);
            string label = Term(query["label"]);
            var tracks = _catalogue.Tracks.Where(t =>
            {
                var all = Words(string.Join(" ", new[] { t.Title, t.Mix, t.Label, t.Release }.Concat(t.Artists).Concat(t.Remixers)));
                return words.All(w => all.Contains(w, StringComparer.OrdinalIgnoreCase)) &&
                    (artist.Length == 0 || t.Artists.Concat(t.Remixers).Any(a => Contains(a, artist) || Contains(artist, a))) &&
                    (title.Length == 0 || Contains(t.FullTitle, title) || Contains(title, t.Title)) &&
                    (label.Length == 0 || Contains(t.Label, label));
            }).OrderByDescending(t => t.ReleaseDate).ThenBy(t => t.Id);
            return Page(tracks, query, serverRoot);
        }

        /// <summary>
        /// GET store/charts/sales (genre's tracks by sales) and store/charts/curated (genre's
        /// tracks on the DJ charts, in chart order).
        /// </summary>
        public JObject Chart(string kind, NameValueCollection query, string serverRoot)
        {
            var genres = _catalogue.ResolveGenres(SplitList(query["genre"]));
            IEnumerable<CatalogueTrack> tracks;
            if (kind == "curated")
            {
                tracks = _catalogue.Charts.SelectMany(c => c.Tracks).Distinct().Select(_catalogue.FindTrack).Where(t => t != null);
            }
            else
            {
                tracks = _catalogue.Tracks.OrderByDescending(t => t.Sales).ThenBy(t => t.Id);
            }
            return Page(tracks.Where(t => genres.Count == 0 || genres.Contains(t.Genre)), query, serverRoot);
        }

        private JObject Page(IEnumerable<CatalogueTrack> tracks, NameValueCollection query, string serverRoot)
        {
            int page;
            if (!int.TryParse(query["page"], out page) || page < 1)
            {
                page = 1;
            }
            var all = tracks.ToList();
            return new JObject
            {
                ["page"] = page,
                ["total"] = all.Count,
                ["tracks"] = new JArray(all.Skip((page - 1) * PageSize).Take(PageSize).Select(t => _catalogue.ToFeedItem(t, serverRoot)))
            };
        }

        private static IEnumerable<string> SplitList(string value)
        {
            return (value ?? "").Split(',');
        }

        /// <summary>
        /// A query value with a placeholder the client left unfilled taken as empty.
        /// </summary>
        private static string Term(string value)
        {
            value = (value ?? "").Trim();
            return value.StartsWith("__") && value.EndsWith("__") ? "" : value;
        }

        /// <summary>
        /// The words of a text, split on every character that is not a letter or digit, as a store's search reads them.
        /// </summary>
        private static string[] Words(string text)
        {
            return System.Text.RegularExpressions.Regex.Split(text ?? "", @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
        }

        private static bool Contains(string text, string part)
        {
            return (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static DateTime ParseDate(string value, DateTime fallback)
        {
            DateTime parsed;
            if (DateTime.TryParseExact(value ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return parsed;
            }
            return fallback;
        }
    }
}
