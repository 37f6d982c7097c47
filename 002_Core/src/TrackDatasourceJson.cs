/*
 * Turns a JSON response from a configured track store into DLL_Track objects, following the paths
 * set in the datasource's scrape configuration. The constructor copies the configuration settings
 * onto the inherited TrackDatasource members. ExtractTrackDataFromResponse then parses the
 * response and walks each track item, reading its fields through GetValueFromConfiguredPath. It
 * drops items that are incomplete, too old or unpriced, and returns the kept tracks together with
 * a next-page URL. A track's more-info HTML page can be cached in _trackMoreInfoDocument for cover
 * art lookup, and GetAddTracksToCartURL builds the add-to-cart link from catalogue numbers and
 * formats.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using APICommon.Common;
using System.Json;
using APICommon;
using APICommon.TrackDatasourceConfig;
using Core;
using HtmlAgilityPack;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    public class TrackDatasourceJson : TrackDatasource
    {
        /// <summary>
        /// Only the configuration constructor sets this, and every field lookup in this class takes
        /// its paths from it.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;
        /// <summary>
        /// Holds the parsed more-info page for the current track. The extraction loop resets it to
        /// null for each item, and CacheMoreInfoPageContent fills it.
        /// </summary>
        protected HtmlNode _trackMoreInfoDocument;

        internal TrackDatasourceJson()
        {
        }

        internal TrackDatasourceJson(TrackDatasourceConfig configuration)
        {
            Configuration = configuration;
            Genres = configuration.AvailableGenres;
            BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            BaseSearchURL = configuration.BaseSearchURL;
            IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            BaseDatasourceDomain = configuration.BaseDatasourceDomain;
            SetNameLabelAndDescription(configuration.Name, configuration.Label, configuration.Description);
            RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            DateFormat = configuration.DateFormat;
            TaxRate = configuration.TaxRate;
            LosslessWeighting = configuration.LosslessWeighting;
            LosslessChargeType = configuration.LosslessChargeType;
            CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            CurrencyDefinitionType = configuration.CurrencyDefinitionType;

            CartRequiresLogin = configuration.CartRequiresLogin;
            CartLoggedInString = configuration.CartLoggedInString;
            CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            CartLoginURL = configuration.CartLoginURL;
            ViewCartURL = configuration.ViewCartURL;
            AddToCartURL = configuration.AddToCartURL;
            AddToCartIsPost = configuration.AddToCartIsPost;
            CartPostContentType = configuration.CartPostContentType;
            AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;
            AddToCartInBrowser = configuration.AddToCartInBrowser;
            AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            AddToCartReferer = configuration.AddToCartReferer;
            SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;

            HTMLScrapeConfig = configuration.HtmlScrapeConfig;

            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;
            UseAffiliateTag = configuration.UseAffiliateTag;

            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;

            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            CanUseShoppingCart = configuration.CanUseShoppingCart;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;

            UserAgent = configuration.UserAgent;
            // The shared content fetcher's user agent changes only when the configuration supplies
            // one, so an empty setting leaves the existing agent in place.
            if (!String.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string responseData, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Debug($"ExtractTrackDataFromResponse SourceURL[{sourceUrl}] responseData.length[{responseData.Length}] ignoreGenre[{ignoreGenre}] isSearch[{isSearch}]");

            string responseHtml = responseData;
            // When this path is configured, the JSON to parse is first pulled out of the raw
            // response by it. Otherwise the whole response is parsed.
            if (HTMLScrapeConfig.EmbeddedSourceData != null)
            {
                LogWriter.Debug("Extracting source from embedded data");
                responseHtml = GetValueFromConfiguredPath(responseData, HTMLScrapeConfig.EmbeddedSourceData, "Embedded Source Data");
            }

            LogWriter.Debug("Loading JsonValue");
            JsonValue jsonValue;
            try
            {
                // A null extraction result is parsed as an empty string, which fails to load and
                // drops into the catch below.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(responseHtml ?? "")))
                {
                    jsonValue = JsonValue.Load(stream);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"[{Name}] Failed loading json value from ResponseLength[{responseHtml?.Length ?? 0}] of URL[{sourceUrl}]"));
                //To stop further errors, set jsonValue to default of {}
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("{}")))
                {
                    jsonValue = JsonValue.Load(stream);
                }
            }

            JsonArray trackItems;
            // With no root path, the response itself must be a JSON array, and any other JSON type
            // leaves trackItems null with no tracks. With a path, the value found there is parsed
            // again as text. The "{}" fallback also yields null, because an object is not a
            // JsonArray.
            if (HTMLScrapeConfig.RootTracksPath == null)
            {
                LogWriter.Debug("Loading Track Items from root data");
                trackItems = jsonValue as JsonArray;
            }
            else
            {
                LogWriter.Debug($"Loading Track Items from extracted path data JsonData[{jsonValue.JsonType}]");
                string trackData = GetValueFromConfiguredPath(jsonValue, HTMLScrapeConfig.RootTracksPath, "RootTracks");

                LogWriter.Debug("Got some track data");
                try
                {
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(trackData ?? "")))
                    {
                        trackItems = JsonValue.Load(stream) as JsonArray;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"[{Name}] Failed loading json value from trackData"));
                    //To stop further errors, set trackItems to default of {}
                    using(MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("{}"))) {
                        trackItems = JsonValue.Load(stream) as JsonArray;
                    }
                }
            }

            // State for this one response. reachedOldTrack and processedTracks are passed to
            // BuildNextPageURL. latestTrackDateOnSource records the newest parsed release date,
            // including dates from items later dropped as too old.
            bool reachedOldTrack = false;
            List<DLL_Track> tracks = new List<DLL_Track>();
            int processedTracks = 0;
            DateTime latestTrackDateOnSource = DateTime.MinValue;

            // The cache is cleared both before and after the loop, so fetched URLs never carry
            // over from one response to the next.
            GetFromUrlCache.Clear();

            LogWriter.Debug("Getting track items");
            if (trackItems != null)
            {
                LogWriter.Debug("Track items extracted [" + trackItems.Count + "]");

                for (int i = 0; i < trackItems.Count; i++)
                {
                    JsonValue item = trackItems[i];
                    // A pending stop request ends the loop, but the next-page URL is still built
                    // from whatever was processed up to that point.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                    // Both per-track caches are emptied here, so values looked up for one item are
                    // never read for the next.
                    _trackMoreInfoDocument = null; //Clear out document cache for each track    
                    TrackDataCache.Clear();
                    // The counter is incremented before any filter runs, so skipped items still
                    // count toward processedTracks.
                    processedTracks++;

                    // If the item matches any stop marker's StopMatch, only this item is skipped
                    // and the loop carries on with the next one.
                    if (HTMLScrapeConfig.StopMarkers != null && HTMLScrapeConfig.StopMarkers.Count > 0)
                    {
                        bool stopHit = false;
                        foreach (TrackDataItemConfig stopMarkerConfig in HTMLScrapeConfig.StopMarkers)
                        {
                            string stopString = GetValueFromConfiguredPath(item, stopMarkerConfig, "StopMarker");
                            if (stopString.Equals(stopMarkerConfig.StopMatch))
                            {
                                stopHit = true;
                                break;
                            }
                        }
                        if (stopHit)
                        {
                            continue;
                        }
                    }

                    // The catalogue number is read early. If it is empty, it is looked up once
                    // more after the artist below, and the item is dropped if it is still empty.
                    string catNo = GetValueFromConfiguredPath(item, HTMLScrapeConfig.CatalogueNumber, "CatNumber");

                    string moreInfoUrl = GetValueFromConfiguredPath(item, HTMLScrapeConfig.MoreInfoUrl, "MoreInfo");

                    IsCompilation = false;
                    // IsCompilation is reset for every item. It is set only when the configured
                    // field, trimmed and lower-cased, is exactly "various artists", "various" or
                    // "v/a".
                    if (HTMLScrapeConfig.VariousArtistsIdentifier != null)
                    {
                        string vaString = GetValueFromConfiguredPath(item, HTMLScrapeConfig.VariousArtistsIdentifier, "VariousArtistsIdentifier") ?? "";
                        if (vaString.Trim().ToLower().Equals("various artists") || vaString.Trim().ToLower().Equals("various")
                            || vaString.Trim().ToLower().Equals("v/a"))
                        {
                            IsCompilation = true;
                        }
                    }

                    LogWriter.Debug($"IsCompilation[{IsCompilation}]");

                    string trackTitle = GetValueFromConfiguredPath(item, HTMLScrapeConfig.Title, "Title");
                    string mixName = GetValueFromConfiguredPath(item, HTMLScrapeConfig.MixName, "MixName");
                    // Parentheses are added only where the mix name lacks them. "Song" with
                    // "Extended Mix" gives "Song (Extended Mix)", and with "(Dub)" gives "Song
                    // (Dub)". An item with no title is skipped.
                    if (!String.IsNullOrEmpty(trackTitle))
                    {
                        if (!String.IsNullOrEmpty(mixName))
                        {
                            trackTitle += " ";
                            if (!mixName.StartsWith("("))
                            {
                                trackTitle += "(";
                            }
                            trackTitle += mixName;
                            if (!mixName.EndsWith(")"))
                            {
                                trackTitle += ")";
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }

                    string artist = GetValueFromConfiguredPath(item, HTMLScrapeConfig.Artist, "Artist");
                    if (String.IsNullOrEmpty(catNo))
                    {
                        catNo = GetValueFromConfiguredPath(item, HTMLScrapeConfig.CatalogueNumber, "CatNumber");
                        if (String.IsNullOrEmpty(catNo))
                        {
                            LogWriter.Error("[" + Name + "] Failed extracting CatNumber on deferred attempt");
                            continue;
                        }
                    }

                    string remixer = GetValueFromConfiguredPath(item, HTMLScrapeConfig.Remixer, "Remixer");
                    string label = GetValueFromConfiguredPath(item, HTMLScrapeConfig.PublishingLabel, "Label");
                    string releaseTitle = GetValueFromConfiguredPath(item, HTMLScrapeConfig.FromReleaseTitle, "ReleaseTitle");
                    string[] genres;
                    // Genres come from the genre currently being fetched when the configuration
                    // asks for that. Otherwise they are read from the item, as several values or
                    // as one.
                    if (Configuration.GetGenreFromCurrent)
                    {
                        genres = new string[] { GetCurrentGenre() };
                    }
                    else if (HTMLScrapeConfig.Genres.MultiValue)
                    {
                        genres = GetValuesFromConfiguredPath(item, HTMLScrapeConfig.Genres, "Genre");
                    }
                    else
                    {
                        genres = new string[] { GetValueFromConfiguredPath(item, HTMLScrapeConfig.Genres, "Genre") };
                    }

                    string rawReleaseDate = GetValueFromConfiguredPath(item, HTMLScrapeConfig.ReleaseDate, "ReleaseDate");
                    // DateTime.MinValue is treated as a failed parse, and the item is skipped.
                    DateTime parsedReleaseDate = StringHelper.ConvertStringToDate(rawReleaseDate);
                    if (parsedReleaseDate.Equals(DateTime.MinValue))
                    {
                        LogWriter.Warn($"[{Name}] Failed parsing extracted ReleaseDate [{rawReleaseDate}] into DateTime object");
                        continue;
                    }

                    if (parsedReleaseDate > latestTrackDateOnSource)
                    {
                        latestTrackDateOnSource = parsedReleaseDate;
                    }

                    //If we are doing a search rather than a fetch, then dates will obviously be all over the place - so we need to ignore the difference   
                    if (!isSearch)
                    {
                        // Applies to fetches only. An item dated before the threshold's date sets
                        // reachedOldTrack and is skipped, but the items after it are still read.
                        if (parsedReleaseDate.Date < TrackReleaseDateStartThreshold.Date)
                        {
                            reachedOldTrack = true;
                            LogWriter.Debug($"Older track found, TrackRDate[{parsedReleaseDate.Date}] FromDate[{TrackReleaseDateStartThreshold.Date}] Artist[{artist}], stopping data extraction for this track");
                            continue;
                        }
                    }

                    string previewUrl = GetValueFromConfiguredPath(item, HTMLScrapeConfig.PreviewUrl, "PreviewURL");

                    int bpm = 0;
                    // BPM stays 0 when it is not configured, is empty, or is not an integer.
                    // int.Parse uses the current culture, and a parse failure is only logged.
                    if (HTMLScrapeConfig.Bpm != null)
                    {
                        try
                        {
                            string bpmString = GetValueFromConfiguredPath(item, HTMLScrapeConfig.Bpm, "BPM");
                            if (!string.IsNullOrEmpty(bpmString))
                            {
                                bpm = int.Parse(bpmString);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting BPM"));
                        }
                    }

                    string rawPriceData = "";
                    PriceData rawPrice = null;
                    try
                    {
                        rawPriceData = GetValueFromConfiguredPath(item, HTMLScrapeConfig.Price, "Price");
                        rawPrice = ConvertRawPriceToCurrency(rawPriceData);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting Price"));
                    }

                    // An item with no price or a negative price is skipped, but a price of exactly
                    // 0 is kept.
                    if (rawPrice == null || rawPrice.Price < 0.0D)
                    {
                        if (rawPrice == null)
                        {
                            LogWriter.Warn($"No price data extracted from RawPriceString[{rawPriceData}] Price[NULL]");
                        }
                        else
                        {
                            LogWriter.Warn($"No price data extracted from RawPriceString[{rawPriceData}] Price[{rawPrice.Price}]");
                        }
                        continue;
                    }

                    List<PriceData> prices = new List<PriceData>();
                    // One price entry is created per configured format.
                    if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0)
                    {
                        // Each configured format adds one entry with its own format key, and a
                        // format listed twice adds two entries. Lossless and lossless-stem prices
                        // go through AddLosslessWeighting, while lossy prices keep the raw amount.
                        foreach (ValidMusicFormat opt in Configuration.AvailableFormats)
                        {
                            if (opt.Equals(ValidMusicFormat.Lossy))
                            {
                                PriceData lossyPrice = new PriceData(rawPrice.Price, rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LossyFormatKey, catNo);
                                prices.Add(lossyPrice);
                            }
                            if (opt.Equals(ValidMusicFormat.Lossless))
                            {
                                PriceData losslessPrice = new PriceData(AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode), rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LosslessFormatKey,
                                    catNo);
                                prices.Add(losslessPrice);
                            }
                            if (opt.Equals(ValidMusicFormat.LossyStem))
                            {
                                PriceData lossyStemPrice = new PriceData(rawPrice.Price, rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LossyStemFormatKey, catNo);
                                prices.Add(lossyStemPrice);
                            }
                            if (opt.Equals(ValidMusicFormat.LosslessStem))
                            {
                                PriceData losslessStemPrice = new PriceData(AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode), rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LosslessStemFormatKey, catNo);
                                prices.Add(losslessStemPrice);
                            }
                        }
                    }
                    else
                    { //Set both if no config
                        PriceData lossyPrice = new PriceData(rawPrice.Price, rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LossyFormatKey, catNo);
                        prices.Add(lossyPrice);
                        PriceData losslessPrice = new PriceData(AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode), rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, Configuration.LosslessFormatKey, catNo);
                        prices.Add(losslessPrice);
                    }
                    string coverUrl = GetValueFromConfiguredPath(item, HTMLScrapeConfig.CoverUrl, "CoverUrl");

                    DLL_Track newTrack = new DLL_Track(trackTitle, artist, remixer, label, genres, parsedReleaseDate, previewUrl, coverUrl);
                    // FromReleaseTitle, the prices, the source and the BPM are set on the object
                    // the transform returns, so none of them pass through the transform.
                    newTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(newTrack);
                    newTrack.FromReleaseTitle = releaseTitle;
                    foreach (PriceData trackPrice in prices)
                    {
                        // Prices and the more-info source are recorded under this datasource's
                        // Name.
                        newTrack.AddPrice(Name, trackPrice);
                    }
                    newTrack.AddSource(Name, moreInfoUrl);
                    newTrack.Bpm = bpm;

                    // A track that fails IsEnoughTrackData is logged and left out of the result,
                    // but it still counts toward processedTracks.
                    if (IsEnoughTrackData(newTrack))
                    {
                        tracks.Add(newTrack);
                        LogWriter.Debug("EXTRACTED " + newTrack.DumpTrackData(true));
                    }
                    else
                    {
                        LogWriter.Warn("Insufficient extracted track data, Name[" + Name + "] SourceURL[" + sourceUrl + "] EXTRACTED: " + newTrack.DumpTrackData(true));
                    }
                }
            }
            else
            {
                LogWriter.Debug("No Relevant Rows Extracted from HTML");
            }

            // The next-page value is read from the whole parsed response, not from a track item.
            // Searches use the configuration's page limit, and fetches use the default.
            string nextPageData = GetValueFromConfiguredPath(jsonValue, HTMLScrapeConfig.NextPageUrl, "NextPage");
            int maxPagesToFetch = DefaultMaxPagesToFetch;
            if (isSearch)
            {
                maxPagesToFetch = Configuration.MaxSearchPagesToFetch;
            }

            string nextPageURL = BuildNextPageURL(sourceUrl, nextPageData, reachedOldTrack, processedTracks, maxPagesToFetch);
            GetFromUrlCache.Clear();

            return new TrackFetchResult(tracks, nextPageURL, processedTracks, reachedOldTrack, latestTrackDateOnSource);
        }

        /// <summary>
        /// Fetches and parses the page, replacing any cached more-info document. The result lasts
        /// until the next item in ExtractTrackDataFromResponse resets it or another call replaces
        /// it.
        /// </summary>
        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            string html = ContentFetcher.GetContent(moreInfoUrl, 0);
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            _trackMoreInfoDocument = doc.DocumentNode;
        }

        /// <summary>
        /// Reads from the page most recently cached by CacheMoreInfoPageContent, so that method
        /// must run first for the current track.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(_trackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }

        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            // A "FETCH:" marker means the stored URL points at a page that holds the cover, not at
            // the image itself. The real image URL is scraped using the cover config's
            // PostScrapeAction and written back onto the track, so later calls download the image
            // directly.
            if (track.CoverURL.Contains("FETCH:"))
            {
                string moreInfoUrl = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(moreInfoUrl);
                track.CoverURL = GetValueFromConfiguredPath(_trackMoreInfoDocument, HTMLScrapeConfig.CoverUrl.PostScrapeAction, "CoverURLFetch");
            }

            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string trackCartURL;
            // A multi-item cart repeats every query parameter of AddToCartURL once per track with
            // an index suffix. __CATNO__ and __FORMAT__ are filled from that track's first price.
            // Example: "base?id=__CATNO__&f=__FORMAT__" with two tracks gives
            // "base?id[0]=A1&f[0]=mp3&id[1]=B2&f[1]=wav".
            if (CartIsMultiItemCapable)
            {
                URLStructure urlStructure = Utils.GetStructureFromURL(AddToCartURL);
                System.Collections.Specialized.NameValueCollection queryCollection = Utils.ParseQueryString(urlStructure.GetQueryString(), true);
                string newQueryString = "";
                for (int i = 0; i < tracks.Count; i++)
                {
                    foreach (string key in queryCollection.AllKeys)
                    {
                        string value = queryCollection[key];
                        value = value.Replace("__CATNO__", tracks[i].Prices[0].CatNumber);
                        value = value.Replace("__FORMAT__", tracks[i].Prices[0].Format);
                        if (!string.IsNullOrEmpty(newQueryString))
                        {
                            newQueryString += "&";
                        }
                        newQueryString += key + "[" + i + "]=" + value;
                    }
                }
                trackCartURL = urlStructure.GetBaseUrl() + "?" + newQueryString;
            }
            else
            {
                // A single-item cart uses AddToCartURL as it is, with no placeholder substitution
                // here.
                trackCartURL = AddToCartURL;
            }
            // The affiliate tag is appended unless the configuration suppresses it for cart links.
            if (AddToCartSuppressAffiliateTag)
            {
                return trackCartURL;
            }
            return AddAffiliateTag(trackCartURL);
        }
    }
}
