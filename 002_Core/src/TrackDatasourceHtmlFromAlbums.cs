/*
 * Extracts tracks from album-based listings. A response is parsed as JSON or HTML into an album
 * collection. Each album's drill-down link is then scraped with either the track config or the
 * HTML scrape config. The results are merged: tracks, raw counts, an older-release flag and the
 * latest release date. A next-page URL is then built within a page limit. Configurations that are
 * not album-based go straight to the base HTML extractor. The per-album item is held in shared
 * fields only while that album is processed, and the URL cache is cleared before and after a run.
 * Exceptions are logged, and the tracks gathered so far are still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

using APICommon.Common;

using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;

namespace Core
{
    public class TrackDatasourceHtmlFromAlbums : TrackDatasourceHtml
    {
        #region Protected fields
        /// <summary>
        /// Set only by the configuration constructor; it supplies the album, track-info and
        /// next-page paths for both normal and search fetches.
        /// </summary>
        protected readonly TrackDataAlbumScrapeConfig AlbumScrapeConfig;

        #endregion Protected fields

        #region Constructors

        /// <summary>
        /// Leaves AlbumScrapeConfig null, since only the configuration constructor sets it.
        /// </summary>
        internal TrackDatasourceHtmlFromAlbums()
        {
        }

        #endregion Constructors

        #region Internal constructors

        internal TrackDatasourceHtmlFromAlbums(TrackDatasourceConfig configuration)
            : base(configuration)
        {
            AlbumScrapeConfig = configuration.AlbumScrapeConfig;
        }

        #endregion Internal constructors

        #region Overrides


        #region Track Fetching

        /// <summary>
        /// Returns the merged results of all albums on one listing page plus the next page's URL.
        /// Each album's tracks come from a nested call to the overload that takes a scrape
        /// configuration.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre,bool isSearch)
        {
            string nextPageURL = null;
            var newTracks = new List<DLL_Track>();
            var rawTrackCount = 0;
            var olderRelease = false;
            // Starts at the minimum date, so any album's most recent release date replaces it
            // through the greater-than check below.
            var tracksReleaseDate = DateTime.MinValue;

            // Cleared before each response so cached per-URL values from an earlier page are not
            // reused.
            GetFromUrlCache.Clear(); 


            try
                {
                    TrackDatasource.LogWriter.Debug("Loading JsonValue");

                    APICommon.TrackDatasourceConfig.TrackDataItemConfig navigateViaPath;
                    // Starts as an empty array, so it is never null.
                    System.Json.JsonValue jsonRoot = new System.Json.JsonArray();
                    var htmlDocument = new HtmlDocument();
                    CurrentUrl = sourceUrl;
                    TrackDatasource.LogWriter.Debug("Getting album items");
                    // Non-album configurations skip all of this and return the base class result
                    // directly.
                    if (Configuration.IsAlbumBased)
                    {
                        AlbumCollection albumCollection;
                        TrackDataItemConfig searchAlbumPath;
                        TrackDataItemConfig searchTrackInfoPath;

                        // The search paths are used only when the search albums path is
                        // configured, and all three paths switch together, so a search without it
                        // uses the normal paths.
                        if (isSearch && AlbumScrapeConfig.SearchRootAlbumsArrayPath != null)
                        {
                            searchAlbumPath = AlbumScrapeConfig.SearchRootAlbumsArrayPath;
                            searchTrackInfoPath = AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl;
                            navigateViaPath = AlbumScrapeConfig.SearchRootAlbumsNextPageUrl;
                        }
                        else
                        {
                            searchAlbumPath = AlbumScrapeConfig.RootAlbumsArrayPath;
                            searchTrackInfoPath = AlbumScrapeConfig.AlbumBasedTrackInfoUrl;
                            navigateViaPath = AlbumScrapeConfig.RootAlbumsNextPageUrl;
                        }
                      

                        string source;
                        // The match is exact and case-sensitive: only "json" takes the JSON route;
                        // any other value is parsed as HTML.
                        if (searchAlbumPath.DataType.Equals("json"))
                        {
                            try
                            {
                                // A null response becomes an empty string; that fails to parse and
                                // falls into the catch below.
                                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(oResponseData??"")))
                                {
                                     jsonRoot = System.Json.JsonValue.Load(ms);
                                }
                            }
                            catch (Exception e)
                            {
                                TrackDatasource.LogWriter.Error(
                                    APICommon.Common.ErrorHandler.ExtractExceptionInfo(e,
                                        String.Format("[{0}] Failed loading json value from ResponseLength[{1}] of URL[{2}]",
                                           Name, (oResponseData ?? "").Length,sourceUrl),
                                        includeStackTrace: false));
                                // Falls back to an empty JSON object, so later path lookups and
                                // the next-page lookup still have a root to read from.
                                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes("{}")))
                                {
                                    jsonRoot = System.Json.JsonValue.Load(ms);
                                }
                            }
                            //albums
                            source = GetValueFromConfiguredPath(jsonRoot, searchAlbumPath, "RootTracks");
                            // An empty album source is logged and replaced with an empty object.
                            if (!String.IsNullOrEmpty(source))
                            {
                                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(source ?? "")))
                                {
                                    albumCollection = new AlbumCollection(System.Json.JsonValue.Load(ms) as System.Json.JsonArray);
                                }
                            }
                            else
                            {
                                TrackDatasource.LogWriter.Error(
                                    "Name[" + Name + "] Failed loading json value from albumItemsJsonString");
                                // "{}" is an object, not an array, so the cast with "as" hands
                                // AlbumCollection a null array.
                                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes("{}")))
                                {
                                    albumCollection = new AlbumCollection(System.Json.JsonValue.Load(ms) as System.Json.JsonArray);
                                }
                            }
                        }
                        else
                        {
                            // HtmlAgilityPack's SelectNodes returns null when no node matches, so
                            // the collection may be built from null.
                            htmlDocument.LoadHtml(oResponseData);
                            albumCollection = new AlbumCollection(htmlDocument.DocumentNode.SelectNodes(searchAlbumPath.ElementPath));
                        }
                        // Guards against a null collection as well as an empty one; in both cases
                        // only the next-page step runs.
                        if (albumCollection != null && albumCollection.HasAlbums)
                        {
                           TrackDatasource.LogWriter.Debug(String.Format("Album items extracted [{0}]",albumCollection.Count));
                            try
                            {
                                for (var x = 0; x < albumCollection.Count; x++)
                                {
                                    object albumItem = albumCollection[x];
                                    // The current album is exposed on the instance while it is
                                    // processed, and cleared in the finally block below.
                                    AlbumItem = albumItem;
                                    AlbumItemRewritten = AlbumItem;
                                    // Only the HTML route reads the item type, so JSON albums
                                    // always keep this default and use the HTML scrape config.
                                    string musicItemType = "not specified";

                                    string drillDownLink;
                                    if (searchAlbumPath.DataType.Equals("json"))
                                    {
                                        drillDownLink = GetValueFromConfiguredPath(albumItem as System.Json.JsonValue,
                                            searchTrackInfoPath, "AlbumBasedRootTracks");
                                    }
                                    else
                                    {
                                        drillDownLink = GetValueFromConfiguredPath(albumItem as HtmlNode,
                                            searchTrackInfoPath, "AlbumBasedRootTracks");
                                        if (Configuration != null && Configuration.MusicItemTypeIdentifier != null)
                                        {
                                            musicItemType = GetValueFromConfiguredPath(albumItem as HtmlNode,
                                                Configuration.MusicItemTypeIdentifier,
                                                "MusicItemTypeIdentifier");
                                        }
                                    }

                                    string newSourceURLForDrillDown = sourceUrl;
                                    // When the track-info path takes its value from a URL request,
                                    // the drill-down uses PerRequestUrl as its source URL instead
                                    // of the listing URL.
                                    if (searchTrackInfoPath.GetsValueFromUrlRequest())
                                    {
                                        newSourceURLForDrillDown = PerRequestUrl;
                                    }
                                    TrackFetchResult tracksForAlbum;
                                    // The item type is compared in lowercase, so "Track" or
                                    // "TRACK" also selects the drill-down scrape config;
                                    // everything else uses the HTML scrape config.
                                    if (musicItemType.ToLower().Equals("track"))
                                    {
                                        tracksForAlbum = ExtractTrackDataFromResponse(
                                            Configuration.DrillDownScrapeConfig,
                                            newSourceURLForDrillDown, drillDownLink, 
                                            ignoreGenre, isSearch);
                                    }
                                    else
                                    {
                                        tracksForAlbum = ExtractTrackDataFromResponse(
                                            Configuration.HtmlScrapeConfig,
                                            newSourceURLForDrillDown, drillDownLink, 
                                            ignoreGenre, isSearch);
                                    }
                                    newTracks.AddRange(tracksForAlbum.GetTracksFound());
                                    // Assigned rather than OR-ed, so after the loop the flag
                                    // reflects only the last album processed.
                                    olderRelease = tracksForAlbum.OlderTrackFound();
                                    if (tracksForAlbum.GetMostRecentReleaseDate()> tracksReleaseDate)
                                        tracksReleaseDate = tracksForAlbum.GetMostRecentReleaseDate();
                                    // Raw counts are summed across albums; for example, albums
                                    // with 10 and 12 raw tracks give 22.
                                    rawTrackCount += tracksForAlbum.GetNoOfRawTracksFound();
                                }
                            }
                            finally
                            {
                                // The shared album fields and the collection are released even if
                                // one album's extraction throws.
                                AlbumItem = null;
                                AlbumItemRewritten = null;
                                albumCollection.Dispose();
                            }
                        }
                        string nextPageLink;
                        // JSON sources read from jsonRoot; HTML sources read from the parsed page.
                        if (searchAlbumPath.DataType.Equals("json"))
                        {
                            // For JSON sources the next-page link is read from the listing root;
                            // after a parse failure that root is "{}".
                            nextPageLink = GetValueFromConfiguredPath(jsonRoot, navigateViaPath, "NextPage");
                        }
                        else
                        {
                            nextPageLink = GetValueFromConfiguredPath(htmlDocument.DocumentNode, navigateViaPath, "NextPage");

                        }
                        // Searches use the configuration's own page limit; other fetches use
                        // DefaultMaxPagesToFetch.
                        var maxPagesToAttemptFetching = DefaultMaxPagesToFetch;
                        if (isSearch)
                        {
                            maxPagesToAttemptFetching = Configuration.MaxSearchPagesToFetch;
                        }
                        // The older-release flag and raw track count are passed along with the
                        // link and page limit to build the next URL.
                        nextPageURL = BuildNextPageURL(sourceUrl, nextPageLink, olderRelease, rawTrackCount, maxPagesToAttemptFetching);

                    }
                    else
                    {
                        // This path returns early, so the closing cache clear below does not run
                        // for non-album configurations.
                        return base.ExtractTrackDataFromResponse(sourceUrl, oResponseData, ignoreGenre, isSearch);
                    }
                }
                catch (Exception ex)
                {
                    // Logged without a stack trace; execution falls through to return whatever was
                    // collected, with nextPageURL still null if the failure came before it was
                    // built.
                    TrackDatasource.LogWriter.Error(
                        APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex,
                            String.Format("Source[{0}] Failed extracting album data from response", Name),
                            includeStackTrace: false));
                }
                GetFromUrlCache.Clear();

                return new TrackFetchResult(newTracks, nextPageURL, rawTrackCount, olderRelease, tracksReleaseDate);
        }

        #endregion Track Fetching

        #endregion Overrides
    }
}
