/*
 * Extracts track listings from scraped HTML pages for several datasources and builds add-to-cart
 * URLs for stem formats. TrackDatasourceHtmlFromJsonBlob reads a page's album list from an
 * embedded JSON blob or from HTML nodes. It hands each album's parameter to a config-taking
 * extraction overload, then merges the results and paging state into one TrackFetchResult. The
 * stems subclasses pick prices by their stem-lossy or stem-lossless format when building cart
 * URLs. The second stems subclass also parses listing rows itself and expands each release into
 * tracks through extended data looked up by catalogue number. Both extraction methods clear
 * GetFromUrlCache before parsing a page.
 */
using HtmlAgilityPack;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Json;
using System.Linq;
using System.Text;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    #region "TrackDatasourceHtmlFromJsonBlob"

    /// <summary>
    /// Datasource for pages whose album list is embedded either as a JSON blob inside the HTML or
    /// as repeated HTML nodes. Configurations that are not album-based fall back to the base HTML
    /// extraction.
    /// </summary>
    public class TrackDatasourceHtmlFromJsonBlob : TrackDatasourceHtml
    {
        #region "vars & props"

        /// <summary>
        /// Album scrape paths for the blob location, album array, per-album track info and
        /// next-page link, each with a separate search variant. It is assigned only by the
        /// configuration constructor.
        /// </summary>
        protected readonly TrackDataAlbumScrapeConfig AlbumScrapeConfig;

        #endregion "vars & props"

        #region "ctors"

        internal TrackDatasourceHtmlFromJsonBlob()
            : base()
        {
        }

        internal TrackDatasourceHtmlFromJsonBlob(TrackDatasourceConfig configuration)
            : base(configuration)
        {
            this.AlbumScrapeConfig = configuration.AlbumScrapeConfig;
        }

        #endregion "ctors"

        #region "methods"

        /// <summary>
        /// Parses one fetched page and returns its tracks, the raw track count, whether a track
        /// older than the threshold was seen, the newest release date and the next page URL. Errors
        /// are logged and swallowed, so a failure partway still returns the tracks merged so far.
        /// </summary>
        public override Core.TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            string nextPageUrl = null;
            var trackItems = new List<DLL_Track>();
            var noOfRawTracks = 0;

            var olderTrackFound = false;
            var mostRecentReleaseDate = DateTime.MinValue;
            // The URL lookup cache is emptied per page so that values fetched while handling an
            // earlier page are not carried over.
            this.GetFromUrlCache.Clear();

            try
            {
                //create a working model of the page we are extracting track data from
                HtmlDocument doc1 = new HtmlDocument();
                doc1.LoadHtml(oResponseData);
                LogWriter.Debug("HTML loaded");
                this.CurrentUrl = sourceUrl;

                LogWriter.Debug("Getting track items");

                #region "get album items list"

                TrackDataItemConfig nextPageConfig;

                string jsonBlobSource = null;
                // Search requests prefer the search blob path. If none is configured, the regular
                // blob path serves both kinds of request.
                if (isSearch && AlbumScrapeConfig.SearchRootAlbumsJsonBlob != null)
                {
                    jsonBlobSource = GetValueFromConfiguredPath(doc1.DocumentNode, AlbumScrapeConfig.SearchRootAlbumsJsonBlob, "Blob");
                }
                else if (AlbumScrapeConfig.RootAlbumsJsonBlob != null)
                {
                    jsonBlobSource = GetValueFromConfiguredPath(doc1.DocumentNode, AlbumScrapeConfig.RootAlbumsJsonBlob, "Blob");
                }

                JsonValue jsonBlobRoot = null;
                // An empty or missing blob leaves jsonBlobRoot null. Only the JSON album path
                // below reads it.
                if (!String.IsNullOrEmpty(jsonBlobSource))
                {
                    using (MemoryStream blobStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonBlobSource)))
                    {
                        jsonBlobRoot = JsonValue.Load(blobStream);
                    }
                }
                else
                {
                    LogWriter.Debug("No Relevant Blob Data Extracted from HTML");
                }

                if (Configuration.IsAlbumBased)
                {
                    object albumItems;
                    int albumItemCount = 0;
                    TrackDataItemConfig rootAlbumsArrayPath;
                    TrackDataItemConfig albumBasedTrackInfoUrlPara;
                    // All three album settings switch together. The search variants apply only
                    // when this is a search and a search album array path exists; otherwise the
                    // regular ones are used even for searches.
                    if (!isSearch || AlbumScrapeConfig.SearchRootAlbumsArrayPath == null)
                    {
                        rootAlbumsArrayPath = AlbumScrapeConfig.RootAlbumsArrayPath;
                        albumBasedTrackInfoUrlPara = AlbumScrapeConfig.AlbumBasedTrackInfoUrl;
                        nextPageConfig = AlbumScrapeConfig.RootAlbumsNextPageUrl;
                    }
                    else
                    {
                        rootAlbumsArrayPath = AlbumScrapeConfig.SearchRootAlbumsArrayPath;
                        albumBasedTrackInfoUrlPara = AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl;
                        nextPageConfig = AlbumScrapeConfig.SearchRootAlbumsNextPageUrl;
                    }

                    // The array path's DataType decides whether albums come from the parsed blob
                    // or from an XPath query over the page HTML.
                    if (rootAlbumsArrayPath.DataType.Equals("json"))
                    {
                        // The configured path yields the album array as JSON text, which is parsed
                        // again. A result that is not a JsonArray leaves albumItems null, so no
                        // albums are processed and the count stays 0.
                        string rootAlbumsSource = GetValueFromConfiguredPath(jsonBlobRoot, rootAlbumsArrayPath, "RootAlbums");
                        using (MemoryStream rootAlbumsStream = new MemoryStream(Encoding.UTF8.GetBytes(rootAlbumsSource ?? "")))
                        {
                            albumItems = JsonValue.Load(rootAlbumsStream) as JsonArray;
                        }
                        if (albumItems != null)
                        {
                            albumItemCount = (albumItems as JsonArray).Count;
                        }
                    }
                    else
                    {
                        //try gathering data from HTML collection, for the rootAlbums
                        if (isSearch && AlbumScrapeConfig.SearchRootAlbumsArrayPath != null)
                        {
                            // This makes the same search or regular choice as above, applied to
                            // the XPath element path. SelectNodes gives null when nothing matches,
                            // which skips the album loop.
                            albumItems = doc1.DocumentNode.SelectNodes(AlbumScrapeConfig.SearchRootAlbumsArrayPath.ElementPath);
                        }
                        else
                        {
                            albumItems = doc1.DocumentNode.SelectNodes(AlbumScrapeConfig.RootAlbumsArrayPath.ElementPath);
                        }
                        if (albumItems != null)
                        {
                            albumItemCount = (albumItems as HtmlNodeCollection).Count;
                        }
                    }

                    if (albumItems != null)
                    {
                        LogWriter.Debug("Album items extracted [" + albumItemCount + "]");

                        try
                        {
                            for (int i = 0; i < albumItemCount; i++)
                            {
                                // TrackDataCache is emptied per album so that cached track data
                                // from one album does not leak into the next.
                                this.TrackDataCache.Clear();

                                // A pending stop ends the album loop. The albums processed so far
                                // are still returned, and the next page is still computed.
                                if (BackgroundJobManager.StopIsPending())
                                {
                                    LogWriter.Warn("Name[" + this.Name + "] Background job cancel is pending so cancelled extraction");
                                    break;
                                }

                                var albumOrWebpage = "toplevel";

                                // AlbumItemType is taken from the array path for every album. It
                                // is stored on the instance beside AlbumItem and drives the JSON
                                // or HTML branch below.
                                AlbumItemType = rootAlbumsArrayPath.DataType;

                                //unless there's a drilldown match we will use the main scrape config
                                var scrapeConfig = this.Configuration.HtmlScrapeConfig;

                                //extract required info from selected fragment
                                string albumBasedTracksInfoPara;
                                // For JSON albums, AlbumItem holds the array element and the
                                // track-info parameter is read from it. Drilldown matching happens
                                // only for HTML albums.
                                if (AlbumItemType.Equals("json"))
                                {
                                    JsonValue albumItemJson = (albumItems as JsonArray)[i];
                                    this.AlbumItem = albumItemJson;
                                    albumBasedTracksInfoPara =
                                        GetValueFromConfiguredPath(albumItemJson, albumBasedTrackInfoUrlPara,
                                            "AlbumBasedRootTracks");
                                }
                                else
                                {
                                    HtmlNode albumItemNode = (albumItems as HtmlNodeCollection)[i];
                                    this.AlbumItem = albumItemNode;

                                    //convert selected fragment to a seperate HTMLDocument - to remove xpath absolute path
                                    string albumItemHtml = albumItemNode.WriteTo();
                                    // The copy makes the album fragment its own document root, so
                                    // XPath in per-album configs can address it without the page's
                                    // absolute path. AlbumItemRewritten exposes the copy, while
                                    // AlbumItem keeps the original node.
                                    HtmlDocument albumItemDoc = new HtmlDocument();
                                    albumItemDoc.LoadHtml(albumItemHtml);
                                    this.AlbumItemRewritten = albumItemDoc.DocumentNode;

                                    albumBasedTracksInfoPara =
                                        GetValueFromConfiguredPath(albumItemNode, albumBasedTrackInfoUrlPara,
                                            "AlbumBasedRootTracks");

                                    // Drilldown needs all three drilldown settings and an exact
                                    // match between the value read from the album node and
                                    // DrillDownMatchValue. Otherwise the main HtmlScrapeConfig is
                                    // used.
                                    if (Configuration.DrillDownMatchSource != null &&
                                        Configuration.DrillDownScrapeConfig != null && Configuration.DrillDownMatchValue != null  &&
                                        object.Equals(GetValueFromConfiguredPath(albumItemNode, Configuration.DrillDownMatchSource, "DrillDownTest"),
                                            Configuration.DrillDownMatchValue))
                                    {
                                        albumOrWebpage = "drilldown";
                                    }
                                }

                                var sourceUrlPara = sourceUrl;
                                // When the track-info setting takes its value from a URL request,
                                // the per-album extraction gets PerRequestUrl as its source URL
                                // instead of the page URL.
                                if (albumBasedTrackInfoUrlPara.GetsValueFromUrlRequest())
                                {
                                    sourceUrlPara = PerRequestUrl;
                                }

                                TrackFetchResult subResults;
                                // The chosen scrape config, source URL and album parameter go to
                                // the config-taking overload. Its result is merged into this
                                // page's totals below.
                                if (albumOrWebpage.Equals("drilldown"))
                                {
                                    subResults = ExtractTrackDataFromResponse(Configuration.DrillDownScrapeConfig,
                                        sourceUrlPara, albumBasedTracksInfoPara, ignoreGenre, isSearch);
                                }
                                else
                                {
                                    subResults = ExtractTrackDataFromResponse(
                                        scrapeConfig,
                                        sourceUrlPara, albumBasedTracksInfoPara, ignoreGenre, isSearch);
                                }

                                trackItems.AddRange(subResults.GetTracksFound());

                                // olderTrackFound only ever moves to true. One album that hits an
                                // older track marks the whole page, even if later albums have
                                // none.
                                if (subResults.OlderTrackFound())
                                {
                                    olderTrackFound = subResults.OlderTrackFound();
                                }

                                // Raw counts are summed across albums. The newest release date is
                                // kept as a running maximum: for example, albums whose newest
                                // tracks are 10 and 3 days old leave the 3-days-old date.
                                noOfRawTracks += subResults.GetNoOfRawTracksFound();

                                if (subResults.GetMostRecentReleaseDate() > mostRecentReleaseDate)
                                {
                                    mostRecentReleaseDate = subResults.GetMostRecentReleaseDate();
                                }
                            }
                        }
                        finally
                        {
                            // Cleared in finally so that later calls never see a stale album, even
                            // after an exception inside the loop.
                            this.AlbumItem = null;
                            this.AlbumItemRewritten = null;
                        }
                    }
                }
                else
                {
                    // Non-album sources use the base extraction on the page response. In
                    // that case the blob parsed above goes unused.
                    return base.ExtractTrackDataFromResponse(sourceUrl, oResponseData, ignoreGenre, isSearch);
                }
                #endregion "get album items list"

                #region "determine next page"

                //now determine the next page URL
                string nextPage = GetValueFromConfiguredPath(doc1.DocumentNode, nextPageConfig, "NextPage");

                // Searches use the configured search page limit, and other fetches use the
                // default. The limit, the older-track flag and the summed raw count all go to
                // BuildNextPageURL.
                var maxPages = this.DefaultMaxPagesToFetch;
                if (isSearch)
                {
                    maxPages = this.Configuration.MaxSearchPagesToFetch;
                }

                // The next-page value was read from the whole page HTML using the config picked
                // with the album paths, so searches follow the search next-page link when one is
                // configured.
                nextPageUrl = this.BuildNextPageURL(sourceUrl, nextPage, olderTrackFound, noOfRawTracks, maxPages);

                #endregion "determine next page"


            }
            catch (Exception ex)
            {
                // nextPageUrl is set only as the last step of the try block. Any exception
                // therefore leaves it null, and paging stops after a failed page.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, String.Format("Source[{0}] Failed extracting trackdata from response", Name), false));
            }

            this.GetFromUrlCache.Clear();

            return new Core.TrackFetchResult(trackItems, nextPageUrl, noOfRawTracks, olderTrackFound, mostRecentReleaseDate);
        }

        #endregion "methods"


    }

    #endregion "TrackDatasourceHtmlFromJsonBlob"

    #region "beatportstem"

    /// <summary>
    /// Stems variant whose cart URL lists every selected track as a stem item in one JSON query.
    /// </summary>
    public class TrackDatasourceBeatportStems : TrackDatasourceBeatport
    {
        #region "Methods"

        internal TrackDatasourceBeatportStems(TrackDatasourceConfig config)
            : base(config)
        {
        }

        /// <summary>
        /// Returns AddToCartURL, then "?", then a JSON object. For tracks with catalogue numbers 11
        /// and 22 this is {"items":[{"type":"stem","id":11},{"type":"stem","id":22}]}. Tracks
        /// without a price in the requested stem format are left out, and an empty list yields
        /// {"items":[]}.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<APICommon.Common.DLL_Track> tracks, bool lossless)
        {
            string formedJson = "{\"items\":[";
            for (int i = 0; i < tracks.Count; i++)
            {
                // get the catalog id
                String stemCatNumber="";
                // The first price whose format contains stem-lossless (when lossless) or
                // stem-lossy (otherwise) supplies the catalogue number. Because && binds before
                // ||, the condition reads as these two alternatives. Prices are not filtered by
                // source here.
                foreach (APICommon.Common.DLL_TrackPrice dlTrackPrice in tracks[i].Prices)
                {
                    if (!lossless && dlTrackPrice.Format.Contains("stem-lossy") || lossless && dlTrackPrice.Format.Contains("stem-lossless")) {
                        stemCatNumber = dlTrackPrice.CatNumber;
                        break;
                    }
                }

                if (!String.IsNullOrEmpty(stemCatNumber)) {
                    // The catalogue number is written into the JSON unquoted, exactly as stored.
                    formedJson += "{\"type\":\"stem\",\"id\":"+stemCatNumber+"}";

                    // A comma follows each included track except the last in the list. If trailing
                    // tracks are skipped, TrimEnd removes the leftover comma: tracks 11, 22 and
                    // one without a stem price give "...22}," and then "...22}]}".
                    if (i + 1 < tracks.Count)
                    {
                        formedJson += ",";
                    }
                }
            }
            formedJson = formedJson.TrimEnd(',') + "]}";
            return AddToCartURL + "?" + formedJson;
        }


        #endregion

    }

    #endregion

    #region "whatpeopleplaystems"

    /// <summary>
    /// Stems variant that scrapes listing rows directly and expands each release into its
    /// individual tracks through extended track data.
    /// </summary>
    public class TrackDatasourceWhatPeoplePlayStems : TrackDatasourceWhatPeoplePlay
    {
        #region "methods"

        internal TrackDatasourceWhatPeoplePlayStems(TrackDatasourceConfig config)
            : base(config)
        {
        }

        /// <summary>
        /// Returns the cart URL for this datasource's price in the requested stem format. It
        /// returns null when no such price with a catalogue number exists.
        /// </summary>
        internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless)
        {
            DLL_TrackPrice cartPrice = null;
            // Only prices from this datasource count, and the loop does not stop early, so when
            // several match the last one wins. Any format other than stem-lossless counts as
            // lossy.
            foreach (DLL_TrackPrice p in track.Prices)
            {
                if (p.Source.Equals(Name))
                {
                    // Ensure the correct format is used (lossy or lossless)
                    var checkLossless = p.Format.Equals("stem-lossless");
                    if (checkLossless && lossless || !checkLossless && !lossless)
                    {
                        cartPrice = p;
                    }
                }
            }
            if (cartPrice != null && !String.IsNullOrEmpty(cartPrice.CatNumber))
            {
                // The catalogue number replaces the __CATNO__ token. The format token and then the
                // affiliate tag are applied to that result, in that order.
                var result = AddToCartURL.Replace("__CATNO__", cartPrice.CatNumber);
                result = this.ReplaceFormatToken(result, lossless);
                result = AddAffiliateTag(result);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Walks the listing rows of one page and returns the found tracks with paging state. Rows
        /// are skipped when they lack an active genre, a usable release date or a numeric catalogue
        /// number. Only date parsing is wrapped in a try/catch here.
        /// </summary>
        public override Core.TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            //create a working model of the page we are extracting track data from
            HtmlDocument doc1 = new HtmlDocument();
            doc1.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");
            this.GetFromUrlCache.Clear();

            var trackItems = new List<DLL_Track>();
            var olderTrackFound = false;
            var noOfRawTracks = 0;
            var mostRecentReleaseDate = DateTime.MinValue;
            // Rows are matched by exact class values, including the trailing space in "listItem ".
            // A page with no rows gives no tracks, and since noOfRawTracks stays 0, no next page.
            HtmlNodeCollection resultCells = doc1.DocumentNode.SelectNodes(".//div[@class='listItem ' or @class='listItem listItem_bgCol']");
            if (resultCells != null)
            {
                foreach (HtmlNode cell in resultCells)
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                    string datasourceUrl = GetAttributeValue(cell, "./div[@class='col_2']/div/p/a", "href");

                    if (datasourceUrl != null)
                    {
                        // The row link is relative, so the datasource domain is prefixed. A
                        // missing link stays null.
                        datasourceUrl = BaseDatasourceDomain + datasourceUrl;
                    }

                    string trackLabel = GetHtmlNodeValue(cell, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");

                    var trackGenre = new List<string>();

                    // A missing genre cell becomes "Unspecified". The text is split on commas, and
                    // each part is kept for searches, or otherwise only when listed in
                    // ActiveGenres. For example, "House,Techno" with only House active keeps
                    // House.
                    foreach (var gen in (GetHtmlNodeValue(cell, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified").Split(','))
                    {
                        if (isSearch || this.ActiveGenres.Contains(gen))
                        {
                            trackGenre.Add(gen);
                        }
                    }

                    // Rows with no kept genre still count as raw tracks, so they keep paging
                    // alive, but they produce no tracks.
                    if (trackGenre.Count == 0)
                    {
                        noOfRawTracks++;
                        continue;
                    }

                    string sReleaseDate = GetHtmlNodeValue(cell, "./div[@class='headline']/div[@class='headline_1']");

                    if(sReleaseDate != null && sReleaseDate.Length >= 10)
                    {
                        // Only the first 10 characters are kept, which is enough for a date such
                        // as "01-02-2024". A shorter or missing value skips this item.
                        sReleaseDate = sReleaseDate.Substring(0, 10);
                    }
                    else
                    {
                        LogWriter.Debug("Jumping to next");
                        continue;
                    }

                    // The format is inferred from the dash-separated date text, falling back to
                    // dd-MM-yyyy when Utils returns null.
                    var parseReleaseDateFormat = Utils.GetFormatFromDateString(sReleaseDate, @"-") ?? "dd-MM-yyyy";

                    DateTime releaseDate;

                    try
                    {
                        releaseDate = DateTime.ParseExact(sReleaseDate, parseReleaseDateFormat, CultureInfo.InvariantCulture);
                        // The newest date is updated before the threshold check, so a row that
                        // ends the page still counts toward it.
                        if (releaseDate > mostRecentReleaseDate)
                        {
                            mostRecentReleaseDate = releaseDate;
                        }
                    }
                    catch (Exception)
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + sReleaseDate + "] using format [" + parseReleaseDateFormat + "], Jumping to next");
                        continue;
                    }

                    LogWriter.Debug("RDate[" + releaseDate + "]");

                    // Outside searches, the first row older than TrackReleaseDateStartThreshold
                    // ends the whole page. Later rows are not read, and the flag also blocks the
                    // next page below.
                    if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                    {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + releaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "]");
                        break;
                    }
                    LogWriter.Debug("Extracting CoverURL");
                    string albumArtUrl = GetAttributeValue(cell, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");

                    if (albumArtUrl != null)
                    {
                        // Cover paths are relative and point at a medium image. The domain is
                        // prefixed and /medium/ is swapped for /large/.
                        albumArtUrl = BaseDatasourceDomain + albumArtUrl.Replace("/medium/", "/large/");
                    }

                    LogWriter.Debug("CoverURL[" + albumArtUrl + "]");

                    //the release's catalogue number is held in the play link
                    string playAttribute = "href";
                    string playPrefix = "javascript:playRelease(";
                    string playSuffix = ");";
                    // Listing pages carry the number in href as javascript:playRelease(123); and
                    // search pages carry it in onclick as playRelease('123');. Stripping the
                    // prefix and suffix leaves 123 in both cases.
                    if (isSearch)
                    {
                        playAttribute = "onclick";
                        playPrefix = "playRelease('";
                        playSuffix = "');";
                    }

                    string catNo = GetAttributeValue(cell, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", playAttribute);
                    if (catNo != null)
                    {
                        catNo = catNo.Replace(playPrefix, "").Replace(playSuffix, "");
                    }

                    // Only a numeric catalogue number is accepted. Anything else skips the row
                    // without counting it as raw.
                    if (catNo == null || !StringHelper.StringIsNumber(catNo))
                    {
                        LogWriter.Warn("Failed to extract catalogue number");
                        continue;
                    }

                    // Process tracks with their extended data
                    // This function returns the relevant info on the tracks for the selected catalogue id
                    WPPData trackData = ResolveExtendedTrackData(catNo);
                    // A null result skips the row without a log entry. Otherwise each release
                    // track becomes one DLL_Track that shares the row's label, genres, date, cover
                    // and source link.
                    if (trackData != null)
                    {
                        foreach (WPPReleaseTrack wppTrack in trackData.releaselist)
                        {
                            // Track Artists, Name and remixers
                            String artist = wppTrack.name.Trim();
                            // The "(plus STEM)" marker is removed from titles before trimming.
                            string trackName = wppTrack.title.Replace("(plus STEM)","").Trim();

                            // BPM
                            int trackBpm = wppTrack.bpm;

                            // MP3 Preview URL
                            string sTempMp3Url = (BaseDatasourceDomain + wppTrack.path + "_000.00_000.45.mp3").Replace("/tracks/", "/trax/");
                            // The preview URL appends a fixed clip suffix to the track path and
                            // swaps /tracks/ for /trax/ in the full URL.
                            LogWriter.Debug("PreviewURL[" + sTempMp3Url + "]");

                            //build track data object
                            //need to get raw item price for converting to other currencies
                            List<PriceData> trackPrices = new List<PriceData>();
                            // The raw price is read as euros by prefixing the euro sign. A
                            // successful conversion adds two prices: stem-lossy with the track id
                            // as catalogue number, and stem-lossless with the lossless weighting
                            // and the id prefixed by "w". A failed conversion leaves the track
                            // without prices.
                            PriceData rawPrice = ConvertRawPriceToCurrency("\x20AC" + wppTrack.price);
                            if (rawPrice != null)
                            {
                                var stemPrice = new PriceData(rawPrice.Price, rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, "stem-lossy", wppTrack.track_id);
                                trackPrices.Add(stemPrice);

                                stemPrice = new PriceData(AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode), rawPrice.CurrencyIndicator, rawPrice.CurrencyCode, "stem-lossless", "w" + wppTrack.track_id);
                                trackPrices.Add(stemPrice);
                            }

                            // Every release track counts as raw, whether or not it later passes
                            // IsEnoughTrackData.
                            noOfRawTracks++;

                            // TrackComparisonManager normalises the raw track before prices, the
                            // source link and BPM are attached to the normalised object.
                            DLL_Track extractedTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(trackName, artist, "", trackLabel, trackGenre.ToArray(), releaseDate, sTempMp3Url, albumArtUrl));
                            foreach (PriceData p in trackPrices)
                            {
                                extractedTrack.AddPrice(Name, p);
                            }
                            extractedTrack.AddSource(Name, datasourceUrl);

                            extractedTrack.Bpm = trackBpm;

                            // Tracks lacking required data are logged with their dump and dropped
                            // from the result.
                            if (IsEnoughTrackData(extractedTrack))
                            {
                                trackItems.Add(extractedTrack);
                                LogWriter.Debug("EXTRACTED " + extractedTrack.DumpTrackData(true));
                            }
                            else
                            {
                                LogWriter.Warn(String.Format(
                                        "Insufficient extracted track data, Name[{0}] SourceURL[{1}] EXTRACTED: {2}",
                                        Name, sourceUrl, extractedTrack.DumpTrackData(true)));
                            }
                        }
                    }
                }
            }
            else
            {
                LogWriter.Debug("Missing Info Cells or basic track data");
            }

            String nextPageUrl = null;

            LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] noOfRawTracks[" + noOfRawTracks + "]");

            // Paging continues only when no older track was met and this page yielded at least one
            // raw row or track.
            if (!olderTrackFound && noOfRawTracks > 0)
            {
                nextPageUrl = GetNextPageUrl(sourceUrl, isSearch);
            }

            this.GetFromUrlCache.Clear();
            return new Core.TrackFetchResult(trackItems, nextPageUrl, noOfRawTracks, olderTrackFound, mostRecentReleaseDate);
        }

        #endregion
    }

    #endregion
}
