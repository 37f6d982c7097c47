using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.Net;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net;
using System.Json;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    /// <summary>
    /// Subclasses supply ExtractTrackDataFromResponse and may override the virtual hooks for search
    /// URLs, sessions, currency, tax and chunk counting; the rest is per-instance state that these
    /// methods read and write.
    /// </summary>
    public abstract class TrackDatasource
    {
        /// <summary>
        /// Raised through RaiseAuthenticationError with the datasource Label, not Name, when
        /// authentication fails in GetTracksFromURL and either authentication is required or
        /// credentials were found.
        /// </summary>
        internal delegate void AuthenticationErrorEventHandler(string sourceLabel);
		internal event AuthenticationErrorEventHandler AuthenticationError;

        public string Name { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Index into DatasourceEndpoints, DatasourceFetchRequests and ActiveGenres.
        /// GetTrackDataChunk moves it on once a chunk has no further page,
        /// CancelFetchingFromCurrentGenre skips ahead by one, and ResetCursor puts it back to 0;
        /// Initialise leaves it alone.
        /// </summary>
        protected int ChunkCursor;
        /// <summary>
        /// Set to true by GetTracksFromURL on any fetch failure or recorded connect error; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool ErrorsEncountered;
        public TrackDatasourceConfig Configuration;

        /// <summary>
        /// Substituted for __TRACKNUMBER__, and minus one for __ZEROBASEDTRACKNUMBER__, in
        /// post-processing steps, so it holds the 1-based position of the track being parsed before
        /// its fields are extracted.
        /// </summary>
        internal int CurrentTrackNumber;
        /// <summary>
        /// Substituted for __BATCHTRACKCOUNT__ in post-processing steps.
        /// </summary>
        internal int TracksThisBatch;
        /// <summary>
        /// Read by the "if-various-artists" post-processing step; when false, that step ends the
        /// chain for the field.
        /// </summary>
        internal bool IsCompilation;
        /// <summary>
        /// Raw page text that a "scrape-html" step parses when its Match is anything other than
        /// "context".
        /// </summary>
        internal string CurrentRawPageSource;
        /// <summary>
        /// Overwritten by every HTML GetValueFromConfiguredPath call with the content of the node
        /// it was given, before any parent or full-document switch. During an HTML field's
        /// post-processing it is therefore that field's own node.
        /// </summary>
        internal string CurrentRawContextSource;
        /// <summary>
        /// Cast to HtmlAgilityPack.HtmlNode when a config sets UseParentAlbumItemSource or
        /// UseRewrittenParentAlbumItemSource, so it must hold an HtmlNode whenever such a config is
        /// extracted.
        /// </summary>
        internal object AlbumItem;
        internal object AlbumItemRewritten;
        /// <summary>
        /// PerformGetFromMoreInfoURL fetches the URL of this track's source whose name matches
        /// Name. With no track or no matching source, that step returns an empty string.
        /// </summary>
        internal DLL_Track ActivePreviewTrack;
        /// <summary>
        /// Continuation for the current chunk. When non-empty, the next GetTrackDataChunk fetches
        /// this URL instead of the chunk's own and clears it; GenreMoreRawBody does the same for
        /// the request body.
        /// </summary>
        internal string GenreMoreURL = "";
        internal string GenreMoreRawBody = "";
        /// <summary>
        /// Set by the get-from-url and get-from-moreinfourl steps to the URL they fetched and to
        /// its domain. They are read by the PerRequestURL value type and by
        /// CompleteAsPerRequestUrl, and keep their values until another such step runs.
        /// </summary>
        internal string PerRequestDomain = "";
        internal string PerRequestUrl = "";
        /// <summary>
        /// Read by the CurrentURL value type and by CompleteAsCurrentPageUrl; while it is empty,
        /// CurrentURL yields an empty value and CompleteAsCurrentPageUrl leaves values unchanged.
        /// </summary>
        internal string CurrentUrl = "";
        internal string AlbumItemType = "";

        /// <summary>
        /// When true and AffiliateTag is non-empty, AddAffiliateTag sets the AffiliateTag parameter
        /// to AffiliateId on cart, search and configured URLs.
        /// </summary>
        public bool UseAffiliateTag;
        /// <summary>
        /// ZERO means lossless is not offered: SupportsLosslessFormat returns false and lossless
        /// prices become the 999999 sentinel. PERCENTAGE, FIXED and WAVONLY choose how
        /// AddLosslessWeighting treats a price.
        /// </summary>
        protected LosslessChargeType LosslessChargeType;
        /// <summary>
        /// Both arrays are filled by Initialise and indexed by ChunkCursor. GetTrackDataChunk uses
        /// DatasourceFetchRequests when it has entries and otherwise builds a GET request from the
        /// endpoint. GetTotalDataChunks always counts DatasourceEndpoints.
        /// </summary>
        protected string[] DatasourceEndpoints;
        protected TrackFetchRequest[] DatasourceFetchRequests;
        /// <summary>
        /// Returned by FollowRequired; when true, IsEnoughTrackData skips the preview media check.
        /// </summary>
        protected bool FollowRequiredForExtraData;
        /// <summary>
        /// Passed as ignoreGenre to every search page fetch in SearchRecheckPricesTrackData and
        /// SearchTrackData.
        /// </summary>
        protected bool IgnoreGenreWhenSearching;
        /// <summary>
        /// Overwritten with the from-date at the start of each GetTrackDataChunk call.
        /// </summary>
        protected DateTime TrackReleaseDateStartThreshold = DateTime.MinValue;
        /// <summary>
        /// When true, SetCurrencyOnSession runs on the first chunk (cursor 0) and before every
        /// search; a failure on the chunk path ends all chunk fetching.
        /// </summary>
        protected bool CurrencyNeedsSettingOnSession;
        /// <summary>
        /// One fetcher carries cookies and authentication for the requests of this instance. Field
        /// initialisers run before the constructor body, so it already exists there for
        /// SetUserAgent.
        /// </summary>
        protected ContentFetcher ContentFetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath);
        /// <summary>
        /// Maps a data type name to its last finished value. It is written by SetOtherValue and
        /// read by the OtherValue type and by the get-from-othervalue, add-from-othervalue and
        /// clean-title-artist steps. Nothing here clears it, so a field not extracted for a track
        /// still returns the previous track's value.
        /// </summary>
        protected Dictionary<string, string> TrackDataCache = new Dictionary<string, string>();
        /// <summary>
        /// Response bodies of get-from-url steps, keyed by URL. An empty body counts as a miss and
        /// is fetched again, and entries are never removed here.
        /// </summary>
        protected Dictionary<string, string> GetFromUrlCache = new Dictionary<string, string>();
        /// <summary>
        /// Chooses which of FixedCurrencyCode, UserDefinedCurrencyCode or the geolocated code
        /// GetCurrencyCode returns.
        /// </summary>
        protected CurrencyDefinitionTypes CurrencyDefinitionType = CurrencyDefinitionTypes.FixedValue;
        protected string FixedCurrencyCode;
        protected string UserDefinedCurrencyCode;
        protected string GeoLocationCountryCode;
        protected string DefaultCurrencyCode;
        /// <summary>
        /// When true, IsEnoughTrackData skips the check that the preview URL points at valid
        /// preview media.
        /// </summary>
        protected bool RelaxPreviewMediaRestrictions;
        protected String ViewCartURL;
        /// <summary>
        /// May contain __CATNO__ and __FORMAT__. GetAddTrackToCartURL replaces them with a price's
        /// catalogue number and with "wav" or "mp3".
        /// </summary>
        internal String AddToCartURL;
        internal bool AddToCartIsPost;
        internal bool AddToCartSuppressAffiliateTag;
        internal List<string> AddToCartCustomHeaders;
        internal string AddToCartReferer = ApplicationLogic.RefererString;
        internal string AddToCartClientAccepts;
        internal string CartPostContentType = "application/x-www-form-urlencoded; charset=UTF-8";
        protected string CartLoginURL;
        internal bool CartRequiresLogin;
        internal string CartLoggedInString;
        internal bool CartIsMultiItemCapable;
        internal bool AddToCartInBrowser;
        internal bool SupressStampingViewCartURL;
        /// <summary>
        /// Makes ParseTokensIntoURL put "wav" instead of "mp3_192" in place of __FORMAT__ in fetch
        /// URLs and bodies.
        /// </summary>
        protected bool PreferredFormatIsLossless = false;
        protected bool StopWhenOlderTrackFound;

        /// <summary>
        /// UserAgent is a field initialiser and is set before this body runs. A subclass
        /// constructor runs after it, so a UserAgent value assigned there does not reach the
        /// fetcher through this call.
        /// </summary>
        protected TrackDatasource()
        {
            if (!String.IsNullOrEmpty(UserAgent))
                ContentFetcher.SetUserAgent(UserAgent);
        }

        /// <summary>
        /// Field for the external users of the datasource to use.
        /// </summary>
        public bool CanSearch = true;
        /// <summary>
        /// CanSearch and CanRecheckPrices cap the matching Use flags in the setters and getters
        /// below, so a datasource that cannot search never reports itself as usable for searching.
        /// </summary>
        public bool CanRecheckPrices = true;
        /// <summary>
        /// When false, GetTotalDataChunks returns 0, so ChunksToFetch is false and no latest-track
        /// chunks are fetched.
        /// </summary>
        public bool CanGetLatest = true;
        /// <summary>
        /// When true, CanPurchase returns true even without cart URLs.
        /// </summary>
        public bool CanUseShoppingCart = true;
        public bool FindFriendly = true;
        /// <summary>
        /// AffiliateTag is the query parameter name and AffiliateId its value; for example "ref"
        /// and "abc" give ref=abc.
        /// </summary>
        public String AffiliateTag = "";
        public String AffiliateId = "";

        protected bool UseWhenSearching = true;
        protected bool UseWhenRecheckingPrices = true;
        /// <summary>
        /// Templates that may hold the __GenreString__, __GenreKey__, __GenreValue__ and
        /// __SplitGenreValue1__/2__ tokens; Initialise expands them into DatasourceEndpoints.
        /// </summary>
        protected List<string> BaseDatasourceURLs = new List<string>();
        protected string Description = "";
        /// <summary>
        /// Maps a genre's display key to the value the site uses; that value is what the genre
        /// tokens receive.
        /// </summary>
        protected Dictionary<string, string> Genres = new Dictionary<string, string>();
        /// <summary>
        /// A key mapped to true is suppressed; a missing key or a false value leaves the genre
        /// active.
        /// </summary>
        protected Dictionary<string, bool> SupressedGenres = new Dictionary<string, bool>();
        // This is updated by Initialise()
        protected List<string> ActiveGenres = new List<string>();
        /// <summary>
        /// Template for search URLs with __TITLE__, __ARTIST__, __LABEL__ and __LOOSETERM__ tokens;
        /// when it is empty, BuildTrackSearchURL returns "".
        /// </summary>
        protected string BaseSearchURL = "";
        /// <summary>
        /// Prefix that EnsureURLIsComplete puts on relative URLs; when empty, URLs are left as they
        /// are.
        /// </summary>
        internal string BaseDatasourceDomain = "";
        protected string UserAgent = ApplicationLogic.UserAgentString;
        /// <summary>
        /// Upper bound on the pages read by each search loop.
        /// </summary>
        protected int MaxSearchPagesToFetch = 15;
        /// <summary>
        /// True gives one endpoint per active genre and base URL; false gives one endpoint per base
        /// URL, with all genre values joined.
        /// </summary>
        protected bool UseDifferentURLsPerGenre = true;
        /// <summary>
        /// Ceiling for the "page" number in JSON request bodies that BuildNextPageRequest advances.
        /// </summary>
        protected int DefaultMaxPagesToFetch = 200;
        /// <summary>
        /// Percentage added by AddTax; 20.0 turns 1.00 into 1.20.
        /// </summary>
        public double TaxRate = 20.0;
        /// <summary>
        /// Returned by GetLosslessWeighting. Under PERCENTAGE it is added to the price and under
        /// FIXED it replaces it, so 1.0 makes a 1.29 price either 2.29 or 1.0.
        /// </summary>
        public double LosslessWeighting = 1.0;
        protected NameValueCollection FixedSearchParameters = new NameValueCollection();
        /// <summary>
        /// When non-empty, GetTrackDataChunk formats its from and to dates with it in the invariant
        /// culture and puts them in place of __FromDate__ and __ToDate__ in the URL.
        /// </summary>
        public string DateFormat = "";
        /// <summary>
        /// When true, IsEnoughTrackData rejects a track whose preview URL is empty.
        /// </summary>
        protected bool PreviewUrlRequired = true;
        /// <summary>
        /// Static, so all datasources share one logger. GetCurrentMethod inside this field
        /// initialiser has TrackDatasource as its declaring type, so the logger is named after the
        /// base class, not the subclass.
        /// </summary>
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// GetTracksFromURL calls methods on the returned result without a null check, and after a
        /// failed fetch it passes "&lt;error /&gt;" as the response. Implementations therefore
        /// return a result object in that case too.
        /// </summary>
        public abstract TrackFetchResult ExtractTrackDataFromResponse(String sourceUrl, String oResponseData,
            bool ignoreGenre, bool isSearch);

        /// <summary>
        /// Each genre token is replaced only when its argument is non-null and the token is
        /// present. __GenreKey__ gets the key with "/" turned into "-" and spaces dropped, so "Drum
        /// &amp; Bass/Jungle" becomes "Drum&amp;Bass-Jungle". A value such as "12|45" fills
        /// __SplitGenreValue1__ with "12" and __SplitGenreValue2__ with "45". A value without "|"
        /// fills only the first and leaves the second token in the text.
        /// </summary>
        private string ParseGenreValuesIntoUrlString(string rawGenreKey, string rawGenreValue, string genreString, string sourceString)
        {
            var updatedString = sourceString;

            if (genreString != null && updatedString.Contains("__GenreString__"))
                updatedString = updatedString.Replace("__GenreString__", genreString);

            if (rawGenreKey != null && updatedString.Contains("__GenreKey__"))
            {
                var encodedGenreName = rawGenreKey.Replace("/", "-").Replace(" ", "");
                updatedString = updatedString.Replace("__GenreKey__", encodedGenreName);
            }

            if (rawGenreValue != null && updatedString.Contains("__GenreValue__"))
                updatedString = updatedString.Replace("__GenreValue__", rawGenreValue);

            // The partial token name makes this one test cover both numbered split tokens.
            if (rawGenreValue != null && updatedString.Contains("__SplitGenreValue"))
            {
                var splitGenreValues = rawGenreValue.Split('|');

                if (updatedString.Contains("__SplitGenreValue1__") && splitGenreValues.Length >= 1)
                    updatedString = updatedString.Replace("__SplitGenreValue1__", splitGenreValues[0]);

                if (updatedString.Contains("__SplitGenreValue2__") && splitGenreValues.Length >= 2)
                    updatedString = updatedString.Replace("__SplitGenreValue2__", splitGenreValues[1]);
            }

            return updatedString;
        }

        /// <summary>
        /// Initialise uses this to decide whether a shared base URL or request needs the joined
        /// genre string; the partial last token covers both split tokens.
        /// </summary>
        private bool StringContainsToken(string stringToTest)
        {
            return stringToTest.Contains("__GenreString__") ||
                stringToTest.Contains("__GenreKey__") ||
                stringToTest.Contains("__GenreValue__") ||
                stringToTest.Contains("__SplitGenreValue");
        }
        
        /// <summary>
        /// Sales uses the sales chart list and every other chart type uses the curated list, so
        /// Configuration must be set. For each base URL, every unsuppressed genre gets its own
        /// expanded URL.
        /// </summary>
        internal List<KeyValuePair<string, string>> GetChartURLs(TrackDatasourceConfig.StoreChartType chartType)
        {
            var urlsToGet = new List<KeyValuePair<string, string>>();

            var sourceUrls = chartType == TrackDatasourceConfig.StoreChartType.Sales
                ? Configuration.BaseSalesChartURLs
                : Configuration.BaseCuratedChartURLs;

            foreach (var url in sourceUrls)
            {
                foreach (var genre in GetUnsupressedGenres())
                {
                    // The genre value is passed both as the value and as the genre string, so
                    // __GenreString__ and __GenreValue__ both become this one genre's value.
                    var chartUrl = ParseGenreValuesIntoUrlString(genre.Key, genre.Value, genre.Value, url);
                    // Each pair is a genre key and its chart URL, so with more than one base URL
                    // a genre is listed once for each.
                    urlsToGet.Add(new KeyValuePair<string, string>(genre.Key, chartUrl));
                }
            }

            return urlsToGet;
        }

        /// <summary>
        /// True once any configured curated genre key equals, case-sensitively, the key of an
        /// unsuppressed genre; false when there is no configuration or no curated genres.
        /// </summary>
        internal bool HasActiveCuratedGenres()
        {
            if (Configuration != null && Configuration.CuratedGenres.Count > 0)
                foreach (var configGenre in Configuration.CuratedGenres)
                    foreach(var genre in GetUnsupressedGenres())
                        if (configGenre.Equals(genre.Key))
                            return true;

            return false;
        }

        /// <summary>
        /// Fetches a chart page, adds its tracks and follows next-page URLs until there is none, a
        /// stop is pending or MaxPagesToFetchOnCharts pages have been read. With a maximum of 3 the
        /// loop reads pages 1 to 3 and stops when fetchCount reaches 3. The first page is always
        /// fetched, and an exception ends the loop but keeps the tracks already gathered.
        /// </summary>
        internal List<DLL_Track> GetChartTracks(TrackDatasourceConfig.StoreChartType chartType, string genre, string url)
        {
            var results = new List<DLL_Track>();

            try
            {
                var fetchCount = 0; 
                while(!string.IsNullOrEmpty(url))
                {
                    var pageString = "";
                    // fetchCount counts the pages already read, so the label reads "page 2" on the
                    // second pass and shows no page on the first.
                    if(fetchCount > 0)
                        pageString = ", page " + (fetchCount + 1);

                    var chartTypString = chartType.Equals(TrackDatasourceConfig.StoreChartType.Curated)
                                    ? "curated"
                                    : "sales";
                    ApplicationLogic.RaiseUpdateJobLabelEvent("Getting " + chartTypString + " charts for " + genre + " from " + Name + pageString + "..");

                    // The string overload wraps the URL in a GET request; chart pages are fetched
                    // with ignoreGenre false and isSearch true.
                    var fetchResult = GetTracksFromURL(url, false, true);
                    if (fetchResult != null && fetchResult.GetTracksFound().Count > 0)
                        results.AddRange(fetchResult.GetTracksFound());

                    fetchCount++;

                    // Paging needs ChartsArePaginated; without it url becomes null and the loop
                    // ends after one page.
                    if (fetchResult != null && Configuration.ChartsArePaginated && !string.IsNullOrEmpty(fetchResult.GetNextPageUrl())
                        && !BackgroundJobManager.StopIsPending()
                        && fetchCount < Configuration.MaxPagesToFetchOnCharts)
                        url = fetchResult.GetNextPageUrl();
                    else
                        url = null;
                }
            }
            catch (Exception ex)
            {
                // Logs the URL being fetched when the failure happened, which after paging is a
                // next-page URL.
                LogWriter.Error("["+Name+"] URL["+url+"] " + ErrorHandler.ExtractExceptionInfo(ex, false));
            }

            return results;
        }

        /// <summary>
        /// Matches each requested genre case-insensitively against the known keys and returns the
        /// known key's spelling, so "HOUSE" becomes "House" when that key exists. Unknown names are
        /// dropped, a name asked for twice appears twice, and null input gives an empty array.
        /// </summary>
        internal string[] ValidateGenres(string[] genres)
        {
            var validGenres = new List<string>();
            if (genres != null)
            {
                foreach (var selectedGenre in genres)
                {
                    foreach (var availableGenre in Genres.Keys)
                    {
                        if (availableGenre.ToLower().Equals(selectedGenre.ToLower()))
                        {
                            validGenres.Add(availableGenre);
                            break;
                        }
                    }
                }
            }

            return validGenres.ToArray();
        }

        /// <summary>
        /// Get active genres
        /// </summary>
        /// <returns></returns>
        public List<string> GetActiveGenres()
        {
            // Recomputed on each call from Genres and SupressedGenres, unlike the ActiveGenres
            // field, which holds the list from the last Initialise.
            var results = new List<string>();
            foreach (var genre in Genres)
                if (!SupressedGenres.ContainsKey(genre.Key) || SupressedGenres.ContainsKey(genre.Key) && !SupressedGenres[genre.Key])
                    results.Add(genre.Key);

            return results;
        }

        /// <summary>
        /// Reads a value from HTML as the config directs, then hands it to the string overload for
        /// finishing and caching. The parent, rewritten-parent and full-document flags are applied
        /// in that order, so a later flag wins. RawSource gives node content, Node its text
        /// (matches comma-joined when MultiValue), Attribute an attribute, and MultiPath the values
        /// of comma-separated paths. Other types leave "" for the string overload to fill. A null
        /// config gives "" and caches nothing.
        /// </summary>
        public string GetValueFromConfiguredPath(HtmlAgilityPack.HtmlNode htmlNode, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug("GetValueFromConfiguredPath:HtmlNode dataTypeName["+dataTypeName+"]");
            string returnValue = "";
            // Set from the node as passed in, before the source switches below.
            CurrentRawContextSource = htmlNode.WriteContentTo();
            if (config != null)
            {
                try
                {
                    if (config.UseParentAlbumItemSource)
                        htmlNode = ((HtmlAgilityPack.HtmlNode)AlbumItem);
                    if (config.UseRewrittenParentAlbumItemSource)
                        htmlNode = ((HtmlAgilityPack.HtmlNode)AlbumItemRewritten);
                    if (config.UseFullDocumentSource)
                        htmlNode = htmlNode.OwnerDocument.DocumentNode;

                    if (config.Type.Equals("RawSource"))
                        returnValue = htmlNode.WriteContentTo();
                    if (config.Type.Equals("Node"))
                        returnValue = config.MultiValue
                            ? GetValuesFromHtmlNode(htmlNode, config.ElementPath, dataTypeName)
                            : GetValueFromHtmlNode(htmlNode, config.ElementPath, dataTypeName);
                    if (config.Type.Equals("Attribute"))
                        returnValue = GetValueFromHtmlNodeAttribute(htmlNode, config.ElementPath, config.AttributeName, dataTypeName);
                    // The else pairs only with this MultiPath test, so every other type gets the
                    // mask once, and only when its value is non-empty. A MultiPath mask gets one
                    // argument per path: ElementPath "//b,//a" with Mask "{1} - {0}" puts the
                    // second path's value first.
                    if (config.Type.Equals("MultiPath"))
                    {
                        var returnValues = new List<string>();
                        foreach (var path in config.ElementPath.Split(','))
                            returnValues.Add(GetValueFromHtmlNode(htmlNode, path, dataTypeName));

                        returnValue = !string.IsNullOrEmpty(config.Mask)
                            ? string.Format(config.Mask, returnValues.ToArray())
                            : string.Join("", returnValues);
                    }
                    else
                        if (!string.IsNullOrEmpty(config.Mask) && !string.IsNullOrEmpty(returnValue))
                            returnValue = string.Format(config.Mask, returnValue);

                    // If anything above throws, this call is skipped, so the partial value is
                    // returned without prefix, suffix, post-processing or caching.
                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);
                }
                catch (ContentFetchException cfEx)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cfEx, cfEx.URL, true));
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, false));
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns several values from JSON by splitting on MultiValueSeparator. Each character of
        /// the separator is its own delimiter, so ", " splits on both comma and space, and empty
        /// pieces are kept. With MultiValueInput the element path is split the same way and each
        /// part is read through a cloned config, so the caller's config keeps its path. Every inner
        /// read caches under the same dataTypeName, so the cache ends with the last part's value. A
        /// missing separator throws.
        /// </summary>
        public string[] GetValuesFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName)
        {
            if (!string.IsNullOrEmpty(config.MultiValueSeparator))
            {
                if (config.MultiValueInput)
                {
                    var values = new List<string>();

                    foreach (var path in config.ElementPath.Split(config.MultiValueSeparator.ToCharArray()))
                    {
                        var clonedConfig = ObjectCopier.Clone(config);
                        clonedConfig.ElementPath = path;
                        var returnValue = GetValueFromConfiguredPath(jsonData, clonedConfig, dataTypeName);
                        values.AddRange(returnValue.Split(config.MultiValueSeparator.ToCharArray()));
                    }

                    return values.ToArray();
                }
                else
                    return GetValueFromConfiguredPath(jsonData, config, dataTypeName)
                        .Split(config.MultiValueSeparator.ToCharArray());
            }
            else
                throw new Exception("Missing MultiValueSeparator to use in conversion");
        }

        /// <summary>
        /// JSON counterpart of the HTML overload. RootNode reads a top-level key, RootNodeArray
        /// joins one field of every element of a top-level array using AttributeName and
        /// MultiValueSeparator, Path walks a dotted path, and MultiPath reads comma-separated
        /// paths. Unlike the HTML overload, the mask also applies to an empty non-MultiPath value,
        /// so Mask "x{0}" turns a missing value into "x". Failures log the config and return the
        /// value reached so far, uncached.
        /// </summary>
        public string GetValueFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug(string.Format("GetValueFromConfiguredPath:JsonValue dataTypeName[{0}]", dataTypeName));
            string returnValue = "";
            if (config != null)
            {
                try
                {
                    if (config.Type.Equals("RootNode"))
                    {
                        LogWriter.Debug("RootNode");
                        returnValue = GetValueFromJsonRootNode(jsonData, config.ElementPath, dataTypeName);
                    }
                    if (config.Type.Equals("RootNodeArray"))
                    {
                        LogWriter.Debug("RootNodeArray");
                        returnValue = GetValueFromJsonRootNodeArray(jsonData, config.ElementPath, config.AttributeName, config.MultiValueSeparator, dataTypeName);
                    }
                    if (config.Type.Equals("Path"))
                    {
                        LogWriter.Debug("Path");
                        returnValue = GetValueFromJsonPath(jsonData, config.ElementPath, dataTypeName);
                    }
                    if (config.Type.Equals("MultiPath"))
                    {
                        LogWriter.Debug("MultiPath");
                        var returnValues = new List<string>();
                        foreach (var path in config.ElementPath.Split(','))
                            returnValues.Add(GetValueFromJsonPath(jsonData, path, dataTypeName));

                        returnValue = !string.IsNullOrEmpty(config.Mask)
                            ? string.Format(config.Mask, returnValues.ToArray())
                            : string.Join("", returnValues);
                    }
                    else if (!string.IsNullOrEmpty(config.Mask))
                    {
                            LogWriter.Debug("NOT MultiPath with a Mask");
                            returnValue = string.Format(config.Mask, returnValue);
                    }

                    LogWriter.Debug("Process the rest");
                    // The same finishing steps as the HTML overload, which also store the result
                    // under dataTypeName.
                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);
                }
                catch (ContentFetchException cfEx)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cfEx, cfEx.URL, true));
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed getting value from JSON data in configured path", false));
                    LogWriter.Error(
                        string.Format("Type[{0}] ElementPath[{1}] dataTypeName[{2}] AttributeName[{3}] MultiValueSeparator[{4}] Mask[{5}]",
                            config.Type, config.ElementPath, dataTypeName, config.AttributeName, config.MultiValueSeparator, config.Mask));
                }
            }
            LogWriter.Debug(string.Format("Return [{0}]", returnValue));
            return returnValue;
        }

        /// <summary>
        /// Shared finishing pipeline. FixedValue, OtherValue, CurrentURL and PerRequestURL replace
        /// the incoming value outright. Prefix, suffix, affiliate tag, name switching, entity
        /// decoding, post-processing, URL completion, trimming and fallback then run in that order.
        /// The tag comes after prefix and suffix so it lands on the whole URL, completion follows
        /// post-processing so relative results get completed, and the fallback applies only when
        /// the trimmed value is empty. A null config passes the value through, still cached.
        /// </summary>
        internal string GetValueFromConfiguredPath(string returnValue, TrackDataItemConfig config, string dataTypeName)
        {
            LogWriter.Debug("GetValueFromConfiguredPath:string dataTypeName[" + dataTypeName + "]");
            if (config != null)
            {
                try
                {
                    if (config.Type.Equals("FixedValue"))
                        returnValue = GetValueFromFixedValue(config.AttributeName);
                    if (config.Type.Equals("OtherValue"))
                        returnValue = GetValueFromOtherValue(config.AttributeName);
                    if (config.Type.Equals("CurrentURL"))
                        returnValue = CurrentUrl;
                    if (config.Type.Equals("PerRequestURL"))
                        returnValue = PerRequestUrl;

                    if (!string.IsNullOrEmpty(config.Prefix))
                        returnValue = config.Prefix + returnValue;

                    if (!string.IsNullOrEmpty(config.Suffix))
                        returnValue = returnValue + config.Suffix;

                    if (config.AddAffiliateTag)
                        returnValue = AddAffiliateTag(returnValue);

                    if (config.SwitchCommaSeparatedNameParts)
                        returnValue = SwitchNameParts(returnValue);

                    if (config.DecodeHtmlEntities)
                        returnValue = StringHelper.DecodeHTMLEntities(returnValue);

                    if(config.PostProcessing != null && config.PostProcessing.Count > 0)
                        returnValue = this.PerformPostProcessing(returnValue, config.PostProcessing);

                    // With Prefix "/track/" on "123" and CompleteAsUrl set, the value reaches here
                    // as "/track/123" and gets BaseDatasourceDomain in front.
                    if (config.CompleteAsUrl)
                        returnValue = EnsureURLIsComplete(returnValue);
                    if (config.CompleteAsPerRequestUrl)
                        returnValue = EnsureURLIsCompleteFromPerRequest(returnValue);
                    if (config.CompleteAsCurrentPageUrl)
                        returnValue = EnsureURLIsCompleteFromCurrentURL(returnValue);

                    returnValue = returnValue.Trim();

                    if (!string.IsNullOrEmpty(config.FallbackValue) && string.IsNullOrEmpty(returnValue))
                        returnValue = config.FallbackValue;
                }
                catch (ContentFetchException cfEx)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cfEx, cfEx.URL, true));
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, false));
                }
            }

            // Runs even after a failure, caching the value as far as it got; the last value
            // written for a name wins.
            SetOtherValue(dataTypeName, returnValue);

            return returnValue;
        }

        /// <summary>
        /// Public so subclasses can seed values for later OtherValue lookups and othervalue steps;
        /// it adds or overwrites, the same as an indexer assignment.
        /// </summary>
        public void SetOtherValue(string key, string value)
        {
            if (!TrackDataCache.ContainsKey(key))
                TrackDataCache.Add(key, value);
            else
                TrackDataCache[key] = value;
        }

        /// <summary>
        /// Runs each step in list order on the running value. Before a step, the track tokens in
        /// its Match, its Value and the running value are replaced, so with CurrentTrackNumber 3
        /// and TracksThisBatch 10, "__ZEROBASEDTRACKNUMBER__" becomes "2", "__TRACKNUMBER__"
        /// becomes "3" and "__BATCHTRACKCOUNT__" becomes "10". The step type is compared in lower
        /// case, while Match and Value are used as given. An unknown type is logged and skipped.
        /// </summary>
        protected string PerformPostProcessing(string source, List<PostProcess> processes)
        {
            bool stopProcessing = false;

            foreach (var process in processes)
            {
                // Track Number triggers
                var subtractedTrackNumber = CurrentTrackNumber - 1;
                var MatchValue = process.Match.Replace("__ZEROBASEDTRACKNUMBER__", subtractedTrackNumber.ToString(CultureInfo.InvariantCulture));
                MatchValue = MatchValue.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
                MatchValue = MatchValue.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));

                var ReplaceValue = process.Value.Replace("__ZEROBASEDTRACKNUMBER__", subtractedTrackNumber.ToString(CultureInfo.InvariantCulture));
                ReplaceValue = ReplaceValue.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
                ReplaceValue = ReplaceValue.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));
                
                source = source.Replace("__ZEROBASEDTRACKNUMBER__", subtractedTrackNumber.ToString(CultureInfo.InvariantCulture));
                source = source.Replace("__TRACKNUMBER__", CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));
                source = source.Replace("__BATCHTRACKCOUNT__", TracksThisBatch.ToString(CultureInfo.InvariantCulture));

                switch (process.Type.ToLower())
                {
                    case "capitalise":
                        source = StringHelper.Capitalise(source, false);
                        break;
                    case "remove-parameters-from-url":
                        source = new URLStructure(source).GetBaseUrl();
                        break;
                    case "replace":
                        source = source.Replace(MatchValue, ReplaceValue);
                        break;
                    // Keeps the text before the first match, and Value "include" keeps the match
                    // too. "Artist - Title" with Match " - " gives "Artist", or "Artist - " with
                    // include. No match leaves the value unchanged.
                    case "takebefore":
                        var beforeIdx = source.IndexOf(MatchValue, StringComparison.Ordinal);
                        if (beforeIdx > -1)
                        {
                            var incLength = beforeIdx;
                            if (!string.IsNullOrEmpty(ReplaceValue) && ReplaceValue.Equals("include"))
                                incLength = incLength + MatchValue.Length;
                            source = source.Substring(0, incLength);
                        }
                        break;
                    // Same as takebefore but from the last match, so "a/b/c" with "/" gives "a/b".
                    case "takebeforelast":
                        var beforeLastIdx = source.LastIndexOf(MatchValue, StringComparison.Ordinal);
                        if (beforeLastIdx > -1)
                        {
                            var incLength = beforeLastIdx;
                            if (!string.IsNullOrEmpty(ReplaceValue) && ReplaceValue.Equals("include"))
                                incLength = incLength + MatchValue.Length;
                            source = source.Substring(0, incLength);
                        }
                        break;
                    // Keeps the text after the first match, or from the match itself with
                    // "include": "Artist - Title" with " - " gives "Title" or " - Title".
                    case "takeafter":
                        var afterIdx = source.IndexOf(MatchValue, StringComparison.Ordinal);

                        if (afterIdx > -1)
                        {
                            var incLength = afterIdx + MatchValue.Length;

                            if (!string.IsNullOrEmpty(ReplaceValue) && ReplaceValue.Equals("include"))
                                incLength = incLength - MatchValue.Length;

                            source = source.Substring(incLength);
                        }
                        break;
                    // Uses the last match, so "a/b/c" with "/" gives "c".
                    case "takeafterlast":
                        var afterLastIdx = source.LastIndexOf(MatchValue, StringComparison.Ordinal);

                        if (afterLastIdx > -1)
                        {
                            var incLength = afterLastIdx + MatchValue.Length;

                            if (!string.IsNullOrEmpty(ReplaceValue) && ReplaceValue.Equals("include"))
                                incLength = incLength - MatchValue.Length;

                            source = source.Substring(incLength);
                        }
                        break;
                    // Match is the input format and Value the output format for
                    // PerformTimespanConversion.
                    case "convert-timespan":
                        source = PerformTimespanConversion(MatchValue, ReplaceValue, source);
                        break;
                    // Treats the running value as a URL to fetch. Match chooses the parser and
                    // Value gives the path or pattern, while ScrapeConfig is used by parse-html.
                    case "get-from-url":
                        source = this.PerformGetFromURL(MatchValue, ReplaceValue, source, process.ScrapeConfig);
                        break;
                    case "get-from-moreinfourl":
                        source = this.PerformGetFromMoreInfoURL(MatchValue, ReplaceValue, source, process.ScrapeConfig);
                        break;
                    case "math":
                        source = PerformMathsConversion(MatchValue, ReplaceValue, source);
                        break;
                    case "decode-url":
                        source = PerformDecodeUrl(source);
                        break;
                    case "parse-json":
                        source = PerformParseJson(source, MatchValue);
                        break;
                    // Value "if-not-empty" skips the prefix when the running value is empty; any
                    // other Value always adds it. add-suffix follows the same rule.
                    case "add-prefix":
                        if (ReplaceValue.Equals("if-not-empty") && string.IsNullOrEmpty(source))
                            break;
                        source = MatchValue + source;
                        break;
                    case "add-suffix":
                        if (ReplaceValue.Equals("if-not-empty") && string.IsNullOrEmpty(source))
                            break;
                        source = source + MatchValue;
                        break;
                    // Steps after this one run only for compilations; otherwise the value is
                    // returned as it stands.
                    case "if-various-artists":
                        if (IsCompilation)
                            break;
                        stopProcessing = true;
                        break;
                    //
                    // Operations on other parts of the track being parsed
                    //
                    case "get-from-othervalue":
                        // Replaces the running value with another field's cached value, or with ""
                        // if that field has none, so the field named in Match must already have
                        // been extracted for this track.
                        source = GetValueFromOtherValue(MatchValue);
                        break;
                    case "add-from-othervalue":
                        source = source + GetValueFromOtherValue(MatchValue);
                        break;
                    case "add-string":
                        source = source + MatchValue;
                        break;
                    // Parses the raw page, or with Match "context" the last extraction node's
                    // content, and runs a nested HTML extraction with ScrapeConfig, cached under
                    // "PostProcessScrapeHtml". That nested call also resets
                    // CurrentRawContextSource to the whole parsed document.
                    case "scrape-html":
                        var htmlDoc = new HtmlAgilityPack.HtmlDocument();
                        htmlDoc.LoadHtml(MatchValue.Equals("context") ? CurrentRawContextSource : CurrentRawPageSource);
                        source = GetValueFromConfiguredPath(htmlDoc.DocumentNode, process.ScrapeConfig, "PostProcessScrapeHtml");
                        break;
                    case "complete-as-url":
                        source = EnsureURLIsComplete(source);
                        break;
                    case "take-just-numbers":
                        source = StringHelper.ExtractNumbersFromString(source, MatchValue);
                        break;
                    case "clean-title-artist":
                        source = CleanupTitleAndArtist(source, MatchValue);
                        break;
                    // Does nothing more, since the token replacement at the top of the loop has
                    // already been applied to the value.
                    case "parse-tokens":
                        break;
                    default:
                        LogWriter.Error("Unknown PostProcessingType[" + process.Type + "]");
                        break;
                }

                // A break inside the switch only leaves the switch, so this flag is what ends the
                // loop.
                if (stopProcessing)
                    break;
            }
            return source;
        }

        /// <summary>
        /// Acts only for field "artist" and always returns the artist unchanged; its effect is on
        /// the cached Title. When the title has exactly one " - " and the text before it and the
        /// artist contain one another, the cached title becomes the text from two characters past
        /// the start of " - ". Title "Foo - Bar" with artist "Foo" therefore caches " Bar". Title
        /// must be extracted before Artist for this to see it.
        /// </summary>
        protected string CleanupTitleAndArtist(string source, string field)
        {
            if (field.Equals("artist"))
            {
                var artist = source;
                var title = GetValueFromOtherValue("Title");

                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(source)
                    && Regex.Matches(title, " - ").Count == 1)
                {
                    var titleArtist = title.Substring(0, title.IndexOf(" - "));

                    if ( titleArtist.Contains(artist) || artist.Contains(titleArtist))
                    {
                        var cleanedTitle = title.Substring(title.IndexOf(" - ")+2);
                        SetOtherValue("Title", cleanedTitle);
                    }
                }
            }

            return source;
        }

        protected string PerformDecodeUrl(string sourceToDecode)
        {
            return StringHelper.URLDecode(sourceToDecode);
        }

        /// <summary>
        /// Parses the source into a TimeSpan and then into an output. "seconds" reads a whole
        /// number of seconds; "int-then-unit" reads "&lt;n&gt; &lt;unit&gt;" in days, weeks (7
        /// days) or months (31 days), so "2 months" is 62 days. The only output,
        /// "now-backwards-to-date", subtracts the span from local now and formats it invariantly as
        /// MM/dd/yyyy HH:mm:ss. Other outputs, unknown inputs and unparsable int-then-unit text
        /// return "", while bad "seconds" text throws from int.Parse.
        /// </summary>
        protected string PerformTimespanConversion(string inputFormat, string outputFormat, string sourceToConvert)
        {
            LogWriter.Debug(string.Format("Converting InputFormat[{0}] OutputFormat[{1}] SourceToConvert[{2}]", inputFormat, outputFormat, sourceToConvert));

            var returnValue = "";
            TimeSpan conversionSeconds;
            switch(inputFormat.ToLower())
            {
                case "seconds":
                    conversionSeconds = new TimeSpan(0, 0, 0, int.Parse(sourceToConvert));
                    break;
                case "int-then-unit":
                    // A postprocess must be supplied that makes a decision about what to do given the existence of a tailing 's' or not
                    var splitSource = sourceToConvert.ToLower().Split(' ');
                    // Only text with exactly one space splits into two parts: "2 weeks" works,
                    // while "2  weeks" with two spaces or "2weeks" returns "".
                    if (splitSource.Length != 2)
                    {
                        LogWriter.Error(string.Format("Failed parsing [int-then-unit] values out of Source[{0}]", sourceToConvert));
                        return returnValue;
                    }
                    var valueString = splitSource[0];
                    var unitString = splitSource[1];
                    int valueInt;
                    if (!int.TryParse(valueString, out valueInt))
                    {
                        LogWriter.Error(string.Format("Failed parsing [int-then-unit] INT out of ValueString[{0}]", valueString));
                        return returnValue;
                    }
                    switch(unitString)
                    {
                        case "days":
                            conversionSeconds = new TimeSpan(valueInt, 0, 0, 0);
                            break;
                        case "weeks":
                            conversionSeconds = new TimeSpan(valueInt * 7, 0, 0, 0);
                            break;
                        case "months":
                            conversionSeconds = new TimeSpan(valueInt * 31, 0, 0, 0);
                            break;
                        default:
                            LogWriter.Error(string.Format("Unknown source timespan unit[{0}] in TimeSpan Conversion", unitString));
                            return returnValue;
                    }
                    break;
                default:
                    LogWriter.Error("Unknown PostProcessingConversion InputFormat[" + inputFormat + "]");
                    return returnValue;
            }
                    
            switch (outputFormat.ToLower())
            {
                case "now-backwards-to-date":
                    var theDate = DateTime.Now;
                    theDate = theDate.Subtract(conversionSeconds);
                    returnValue = theDate.ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    break;
            }
            
            LogWriter.Debug(string.Format("ConversionResult[{0}]", returnValue));

            return returnValue;
        }

        /// <summary>
        /// "divide" divides decimals parsed in the current culture, so "150" over "100" gives
        /// "1.5". "currency-divide" divides only a positive parsed price and keeps its symbol in
        /// front, so a price parsed as "£" and 2.5, divided by "2", gives "£1.25"; otherwise it
        /// returns "". Unknown functions return "".
        /// </summary>
        protected string PerformMathsConversion(string functionToPerform, string valueString, string sourceToConvert)
        {
            LogWriter.Debug(string.Format("Maths Conversion Function[{0}] SourceToConvert[{1}]", functionToPerform, sourceToConvert));

            var returnValue = "";
            switch (functionToPerform.ToLower())
            {
                case "divide":
                    var divResult = decimal.Parse(sourceToConvert) / decimal.Parse(valueString);
                    returnValue = divResult.ToString(CultureInfo.InvariantCulture);
                    break;
                case "currency-divide":
                    var priceData = ConvertRawPriceToCurrency(sourceToConvert);
                    if (priceData != null && priceData.Price > 0.0)
                    {
                        var divResultDouble = priceData.Price / double.Parse(valueString);
                        returnValue = priceData.CurrencyIndicator + divResultDouble.ToString(CultureInfo.InvariantCulture);
                    }
                    break;
                default:
                    LogWriter.Error("Unknown PostProcessingMaths functionToPerform[" + functionToPerform + "]");
                    return returnValue;
            }

            LogWriter.Debug(string.Format("ConversionResult[{0}]", returnValue));

            return returnValue;
        }

        /// <summary>
        /// Loads the running value as JSON. A path with a dot is walked with GetValueFromJsonPath
        /// and anything else is read as a top-level key, so "tracks[0]" without a dot is looked up
        /// as a key of that exact name. Invalid JSON is logged and gives "".
        /// </summary>
        protected string PerformParseJson(string sourceData, string dataElementPath)
        {
            try
            {
                using (var sampleDataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sourceData ?? "")))
                {
                    var downloadData = JsonValue.Load(sampleDataStream);

                    if (dataElementPath.Contains("."))
                        return this.GetValueFromJsonPath(downloadData, dataElementPath, "ParseJson" + dataElementPath);
                    else
                        return this.GetValueFromJsonRootNode(downloadData, dataElementPath, "ParseJson" + dataElementPath);
                }
            }
            catch(Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, string.Format("Failed parsing from JSON string [{0}] path [{1}]", sourceData, dataElementPath), false));
                return "";
            }
        }

        /// <summary>
        /// Fetches sourceURL, the running value, reusing a cached non-empty body, then extracts
        /// with inputFormat. The formats are parse-json (by path or key, as in PerformParseJson),
        /// parse-html with scrapeConfig, parse-string by regex with the whole body as fallback when
        /// it yields null, and raw-response. While the shared fetcher reports IsDownloading, a new
        /// ContentFetcher is used. An empty URL returns "" without fetching.
        /// </summary>
        protected string PerformGetFromURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig)
        {
            if (!string.IsNullOrEmpty(sourceURL))
            {
                LogWriter.Debug(string.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceUL[{2}]", inputFormat, dataElementPath, sourceURL));
                string sourceData;
                if (GetFromUrlCache.ContainsKey(sourceURL) && !string.IsNullOrEmpty(GetFromUrlCache[sourceURL]))
                    sourceData = GetFromUrlCache[sourceURL];
                else
                {
                    sourceData = this.ContentFetcher.IsDownloading
                        ? new ContentFetcher().GetContent(sourceURL)
                        : this.ContentFetcher.GetContent(sourceURL);
                    GetFromUrlCache[sourceURL] = sourceData;
                }
                // Set after the fetch and before extraction, so a later CompleteAsPerRequestUrl in
                // the same field completes against this URL's domain.
                this.PerRequestUrl = sourceURL;
                this.PerRequestDomain = new URLStructure(sourceURL).GetDomainUrl();
                var returnValue = "";

                switch (inputFormat.ToLower())
                {
                    case "parse-json":
                        using (var sampleDataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sourceData ?? "")))
                        {
                            var downloadData = JsonValue.Load(sampleDataStream);

                            if (dataElementPath.Contains("."))
                                returnValue = this.GetValueFromJsonPath(downloadData, dataElementPath, "GetFromURL" + sourceURL);
                            else
                                returnValue = this.GetValueFromJsonRootNode(downloadData, dataElementPath, "GetFromURL" + sourceURL);
                        }
                        break;
                    case "parse-html":
                        var htmlDoc = new HtmlAgilityPack.HtmlDocument();
                        htmlDoc.LoadHtml(sourceData);
                        returnValue = GetValueFromConfiguredPath(htmlDoc.DocumentNode, scrapeConfig, "GetFromURL" + sourceURL);
                        break;
                    case "parse-string":
                        returnValue = StringHelper.ExtractFromStringUsingRegex(sourceData, dataElementPath) ?? sourceData;
                        break;
                    case "raw-response":
                        returnValue = sourceData;
                        break;
                    default:
                        LogWriter.Error("Unknown PostProcessingGetFromURL InputFormat[" + inputFormat + "]");
                        break;
                }
                LogWriter.Debug(string.Format("GetFromURL Result Length[{0}]", returnValue.Length));
                return returnValue;
            }
            else
                return "";
        }

        /// <summary>
        /// Uses sourceURL only in the log. It fetches the more-info URL of ActivePreviewTrack for
        /// this datasource instead, without caching. Only "replace-params-in-source" extracts, by
        /// regex with the whole body as fallback; other formats log an error and return "".
        /// </summary>
        protected string PerformGetFromMoreInfoURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig)
        {
            string moreInfoUrl = string.Empty;

            if (ActivePreviewTrack != null)
            {
                var source = ActivePreviewTrack.GetSourceForSourceName(Name);
                if (source != null)
                {
                    moreInfoUrl = source.URL;
                }
            }
            
            if (!string.IsNullOrEmpty(moreInfoUrl))
            {
                LogWriter.Debug(string.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceURL[{2}]  MoreInfoURL[{3}]", inputFormat, dataElementPath, sourceURL, moreInfoUrl));
                var sourceData = this.ContentFetcher.IsDownloading
                    ? new ContentFetcher().GetContent(moreInfoUrl)
                    : this.ContentFetcher.GetContent(moreInfoUrl);
                this.PerRequestUrl = moreInfoUrl;
                this.PerRequestDomain = new URLStructure(moreInfoUrl).GetDomainUrl();    
                var returnValue = "";

                switch (inputFormat.ToLower())
                {
                    case "replace-params-in-source":
                        returnValue = StringHelper.ExtractFromStringUsingRegex(sourceData, dataElementPath) ?? sourceData;
                        break;
                    default:
                        LogWriter.Error("Unknown PostProcessingGetFromMoreInfoURL InputFormat[" + inputFormat + "]");
                        break;
                }
                LogWriter.Debug(string.Format("GetFromMoreInfoURL Result Length[{0}]", returnValue.Length));
                return returnValue;
            }
            else
                return "";
        }

        /// <summary>
        /// Swaps "Last, First" to "First Last": "Smith, John" becomes "John Smith" after trimming.
        /// Names with no comma or with more than one comma are returned unchanged.
        /// </summary>
        protected string SwitchNameParts(string name)
        {
            if (name.IndexOf(",", StringComparison.Ordinal) > -1)
            {
                LogWriter.Debug("Switching name parts in [" + name + "]");
                string[] nameParts = name.Split(',');
                if (nameParts.Length == 2)
                {
                    name = nameParts[1] + " " + nameParts[0];
                    name = name.Trim();
                    LogWriter.Debug("Switched name parts to [" + name + "]");
                }
            }
            return name;
        }

        /// <summary>
        /// Returns "" both when the key is missing and when its cached value is empty.
        /// </summary>
        public string GetValueFromOtherValue(string otherValueKey)
        {
            if(this.TrackDataCache.ContainsKey(otherValueKey) && !string.IsNullOrEmpty(this.TrackDataCache[otherValueKey]))
                return this.TrackDataCache[otherValueKey];
            else
                return "";
        }

        /// <summary>
        /// The FixedValue type uses this to return the config's AttributeName as a literal value.
        /// </summary>
        public string GetValueFromFixedValue(string fixedValue)
        {
            return fixedValue;
        }

        /// <summary>
        /// Reads a top-level key and strips JSON quoting with CleanJsonValue; a null value gives
        /// "", and a lookup that throws is logged and gives "" too.
        /// </summary>
        public string GetValueFromJsonRootNode(JsonValue jsonData, string nodeName, string dataTypeName)
        {
            try
            {
                if (jsonData[nodeName] != null)
                {
                    return CleanJsonValue(jsonData[nodeName].ToString());
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting value for [" + dataTypeName + "] from JsonRootNode[" + nodeName + "]", false));
            }
            return "";
        }

        private static string CleanJsonValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // JsonValue.ToString yields JSON text, so escaped slashes are undone and one
                // surrounding quote pair is removed. For example, "\"a\\/b\"" becomes "a/b". In a
                // string, escaped quotes and backslashes are undone too, so 12\" reads 12"; the
                // JSON text of an array or object keeps its escapes.
                value = value.Replace("\\/", "/");
                value = value.Trim();
                var isString = value.StartsWith("\"");
                if (isString)
                    value = value.Substring(1);
                if (value.EndsWith("\""))
                    value = value.Substring(0, value.Length - 1);
                return isString ? value.Replace("\\\"", "\"").Replace("\\\\", "\\") : value;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Joins one field from each element of a top-level array. For example
        /// {"artists":[{"name":"A"},{"name":"B"}]} with dataName "name" and separator ", " gives
        /// "A, B". Elements whose field is null or empty are skipped. Each element is cast to
        /// JsonObject, so an array holding anything else throws and the whole result is "".
        /// </summary>
        public string GetValueFromJsonRootNodeArray(JsonValue jsonData, string arrayName, string dataName, string separator, 
            string dataTypeName)
        {
            LogWriter.Debug("GetValueFromJsonRootNodeArray arrayName[" + arrayName + "] dataName[" + dataName + "] separator[" + separator + "] dataTypeName[" + dataTypeName + "]");
            try
            {
                if (jsonData.ContainsKey(arrayName) && jsonData[arrayName] != null)
                {
                    var values = new List<string>();
                    foreach (JsonObject jsonObject in jsonData[arrayName])
                    {
                        if (jsonObject[dataName] != null && !string.IsNullOrEmpty(CleanJsonValue(jsonObject[dataName].ToString())))
                            values.Add(CleanJsonValue(jsonObject[dataName].ToString()));
                    }
                    return string.Join(separator, values);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] Failed extracting values for [" + dataTypeName + "] from JsonRootNodeArray[" + arrayName + "]", ex);
            }
            return "";
        }

        /// <summary>
        /// Returns the value at a dotted path, cleaned with CleanJsonValue, or "" when a step is
        /// missing or the walk throws.
        /// </summary>
        public string GetValueFromJsonPath(JsonValue jsonData, string path, string dataTypeName)
        {
            var jsonValue = jsonData;
            try
            {
                // A path such as "data.tracks[2].name" or "data.2.name" walks objects and arrays.
                // A missing key ends the walk, so the value is empty.
                foreach (var nodeToProcess in path.Split('.'))
                {
                    var arrayIndex = -1;
                    string arrayName = null;
                    if (nodeToProcess.Contains("["))
                    {
                        var splitNodeToProcess = nodeToProcess.Split('[');
                        arrayName = splitNodeToProcess[0];
                        // On a non-numeric index TryParse sets arrayIndex to 0, so "tracks[x]"
                        // reads the first element.
                        int.TryParse(splitNodeToProcess[1].Replace("]", ""), out arrayIndex);
                    }
                    else
                    {
                        int indexAsInt;
                        // A bare number, as in "data.2.name", indexes the current value as an
                        // array.
                        if(int.TryParse(nodeToProcess, out indexAsInt))
                            arrayIndex = indexAsInt;
                    }

                    if (arrayIndex > -1)
                    {
                        if (!string.IsNullOrEmpty(arrayName))
                        {
                            if (jsonValue != null && jsonValue.ContainsKey(arrayName))
                                jsonValue = jsonValue[arrayName][arrayIndex];
                            else
                                jsonValue = null;
                        }
                        else
                        {
                            if (jsonValue != null)
                                jsonValue = jsonValue[arrayIndex];
                        }
                    }
                    else
                    {
                        if (jsonValue != null && jsonValue.ContainsKey(nodeToProcess))
                            jsonValue = jsonValue[nodeToProcess];
                        else
                            jsonValue = null;
                    }
                }

                var returnValue = "";
                if (jsonValue != null)
                    returnValue = CleanJsonValue(jsonValue.ToString());

                return returnValue;
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] Failed extracting NodeValue for [" + dataTypeName + "] from Path[" + path + "]", ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins the inner text of every match that has text with commas, without entity decoding.
        /// If no match has text, it falls back to the first match's decoded inner text, and no
        /// match at all gives "".
        /// </summary>
        public string GetValuesFromHtmlNode(HtmlAgilityPack.HtmlNode htmlNode, string xPath, string dataTypeName)
        {
            try
            {
                if (htmlNode.SelectNodes(xPath) != null)
                {

                    var returnValues = new List<string>();
                    foreach (var nodeValue in htmlNode.SelectNodes(xPath))
                    {
                        if(!string.IsNullOrEmpty(nodeValue.InnerText))
                            returnValues.Add(nodeValue.InnerText);
                    }

                    if (returnValues.Count > 0)
                        return string.Join(",", returnValues.ToArray());
                }

                if (htmlNode.SelectSingleNode(xPath) != null)
                    return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]", false));
            }

            return "";
        }

        /// <summary>
        /// Uses the decoded text of the first child when that child is not a comment, and the
        /// node's inner HTML otherwise, so "&lt;span&gt;1.99&lt;em&gt;x&lt;/em&gt;&lt;/span&gt;"
        /// gives "1.99". No match gives "".
        /// </summary>
        public string GetValueFromHtmlNode(HtmlAgilityPack.HtmlNode htmlNode, string xPath, string dataTypeName)
        {
            try
            {
                if (htmlNode.SelectSingleNode(xPath) != null)
                {
                    var nodeToUse = htmlNode.SelectSingleNode(xPath);
                    return StringHelper.DecodeHTMLEntities(nodeToUse.FirstChild != null && !nodeToUse.FirstChild.Name.Equals("#comment")
                        ? nodeToUse.FirstChild.InnerText
                        : nodeToUse.InnerHtml);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]", false));
            }
            return "";
        }

        /// <summary>
        /// attributeName may list alternatives separated by "|", tried in order on the first
        /// matching node; "data-src|src" returns data-src when it is non-empty, and src otherwise.
        /// Values are entity-decoded, and none found gives "".
        /// </summary>
        public string GetValueFromHtmlNodeAttribute(HtmlAgilityPack.HtmlNode htmlNode, string xPath, string attributeName, string dataTypeName)
        {
            var attributesToInspect = new List<string>();
            if (attributeName.IndexOf("|", StringComparison.Ordinal) > -1)
                attributesToInspect = attributeName.Split('|').ToList();
            else
                attributesToInspect.Add(attributeName);

            try
            {
                if (htmlNode.SelectSingleNode(xPath) != null)
                {
                    foreach (var currAttributeName in attributesToInspect)
                    {
                        var valueItem = htmlNode.SelectSingleNode(xPath).Attributes[currAttributeName];
                        if (valueItem != null && !string.IsNullOrEmpty(valueItem.Value))
                            return StringHelper.DecodeHTMLEntities(valueItem.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting AttributeValue for [" + dataTypeName +
                                                                    "] from XPath[" + xPath + "] AttName[" + attributeName + "]", false));
            }
            return "";
        }

        /// <summary>
        /// Returns null when ViewCartURL is null, because AddAffiliateTag passes null through.
        /// </summary>
        public string GetViewCartURL()
        {
            return AddAffiliateTag(ViewCartURL);
        }

        public string GetCartLoginURL()
        {
            return AddAffiliateTag(CartLoginURL);
        }

        /// <summary>
        /// Acts only when UseAffiliateTag is set and AffiliateTag is non-empty; otherwise the URL
        /// comes back unchanged, null included. The parameter named AffiliateTag is set to
        /// AffiliateId on the parsed URL.
        /// </summary>
        public string AddAffiliateTag(string url)
        {
            if (url != null && UseAffiliateTag && !String.IsNullOrEmpty(AffiliateTag))
            {
                var builtURL = Utils.GetStructureFromURL(url);
                builtURL.UpdateParameter(AffiliateTag, AffiliateId);
                return builtURL.GetUrl();
            }
            return url;
        }

        /// <summary>
        /// True when both cart URLs are set, or whenever CanUseShoppingCart is true.
        /// </summary>
        public bool CanPurchase()
        {
            return (!String.IsNullOrEmpty(ViewCartURL) &&
                   !String.IsNullOrEmpty(AddToCartURL)) || CanUseShoppingCart;
        }

        /// <summary>
        /// Uses the last price whose Source equals Name, whatever its format, puts its catalogue
        /// number and the format word into AddToCartURL, and adds the affiliate tag unless that is
        /// suppressed. Returns null when no such price has a catalogue number.
        /// </summary>
        virtual internal string GetAddTrackToCartURL(DLL_Track track, bool lossless)
        {
            DLL_TrackPrice priceData = null;

            foreach (DLL_TrackPrice price in track.Prices)
            {
                if (price.Source.Equals(Name))
                {
                    priceData = price;
                }
            }

            if (priceData != null && !string.IsNullOrEmpty(priceData.CatNumber))
            {
                var updatedURL = AddToCartURL.Replace("__CATNO__", priceData.CatNumber);
                updatedURL = ReplaceFormatToken(updatedURL, lossless);

                if (AddToCartSuppressAffiliateTag)
                    return updatedURL;

                return AddAffiliateTag(updatedURL);
            }
            return null;
        }

        /// <summary>
        /// "wav" for lossless and "mp3" otherwise; fetch URLs use ParseTokensIntoURL instead.
        /// </summary>
        virtual internal string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", lossless ? "wav" : "mp3");
        }
        
        /// <summary>
        /// For each track, takes the last price from this source whose format matches the lossless
        /// choice. Tracks with no such price are left out, so the list can be shorter than the
        /// input.
        /// </summary>
        virtual internal List<string> GetAddTracksToCartCatNumberList(List<DLL_Track> tracks, bool lossless)
        {
            var catNumberList = new List<string>();
            foreach (var track in tracks)
            {
                DLL_TrackPrice priceData = null;

                foreach (var price in track.Prices)
                {
                    if (price.Source.Equals(Name) &&
                        Utils.TrackFormatMatches(price.Format, lossless, true))
                    {
                        priceData = price;
                    }
                }

                if(priceData != null)
                    catNumberList.Add(priceData.CatNumber);
            }

            return catNumberList;
        }

        /// <summary>
        /// The base class has no multi-item cart URL and returns null.
        /// </summary>
        virtual internal string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            return null;
        }

        /// <summary>
        /// False only for LosslessChargeType ZERO.
        /// </summary>
        public bool SupportsLosslessFormat()
        {
            return (!LosslessChargeType.Equals(LosslessChargeType.ZERO));
        }

        public string GetCurrentGenre()
        {
            // This lines up with the endpoint at the same cursor only when each genre contributes
            // exactly one endpoint, as with per-genre URLs and a single base URL. Past the end it
            // returns null.
            if (ChunkCursor < ActiveGenres.Count)
                return ActiveGenres[ChunkCursor];
            else
                return null;
        }

        /// <summary>
        /// Stores the AND of the request and CanSearch, so searching cannot be turned on for a
        /// datasource that cannot search.
        /// </summary>
        public void SetUseWhenSearching(bool useWhenSearching)
        {
            UseWhenSearching = CanSearch && useWhenSearching;
        }

        public bool UseForSearching()
        {
            // CanSearch is checked again so that a later change to it takes effect.
            return (CanSearch && UseWhenSearching);
        }

        public void SetUseWhenRecheckingPrices(bool useWhenRecheckingPrices)
        {
            // The same rule as SetUseWhenSearching, applied to price rechecks.
            UseWhenRecheckingPrices = CanRecheckPrices && useWhenRecheckingPrices;
        }

        public bool UseForRecheckingPrices()
        {
            return (CanRecheckPrices && UseWhenRecheckingPrices);
        }

        /// <summary>
        /// Keeps the caller's dictionary itself, so the caller's later edits show here.
        /// GetUnsupressedGenres sees a change at once, but DatasourceEndpoints and ActiveGenres
        /// change only when Initialise runs again.
        /// </summary>
        public void SetSupressedGenres(Dictionary<string, bool> setSupressedGenres)
        {
            SupressedGenres = setSupressedGenres;
            LogWriter.Debug(SupressedGenres.Count + "/" + Genres.Count + " supressed genres set");
        }

        public bool FollowRequired()
        {
            return FollowRequiredForExtraData;
        }

        public string GetName()
        {
            return Name;
        }

        /// <summary>
        /// A URL already starting with BaseDatasourceDomain is returned as is. Any other non-empty
        /// URL, relative or absolute, gets the domain put in front, so "/t/1" becomes the domain
        /// followed by "/t/1".
        /// </summary>
        public string EnsureURLIsComplete(string sURL)
        {
            if (string.IsNullOrEmpty(sURL) || BaseDatasourceDomain.Equals(""))
                return sURL;
            
            if (sURL.StartsWith(BaseDatasourceDomain))
                return sURL;

            return BaseDatasourceDomain + sURL;
        }

        /// <summary>
        /// Same rule using the domain of the last get-from-url or get-from-moreinfourl fetch; the
        /// domain is empty until such a step has run.
        /// </summary>
        public string EnsureURLIsCompleteFromPerRequest(string sURL)
        {
            if (string.IsNullOrEmpty(sURL) || string.IsNullOrEmpty(this.PerRequestDomain))
                return sURL;

            if (sURL.StartsWith(this.PerRequestDomain))
                return sURL;

            return this.PerRequestDomain + sURL;
        }

        /// <summary>
        /// Prefixes with the base of CurrentUrl as returned by URLStructure.GetBaseUrl, the same
        /// call the remove-parameters-from-url step uses.
        /// </summary>
        public string EnsureURLIsCompleteFromCurrentURL(string sURL)
        {
            if (string.IsNullOrEmpty(sURL) || string.IsNullOrEmpty(this.CurrentUrl))
                return sURL;

            if (sURL.StartsWith(this.CurrentUrl))
                return sURL;

            var url = new URLStructure(this.CurrentUrl);

            return url.GetBaseUrl() + sURL;
        }

        /// <summary>
        /// Rebuilds DatasourceEndpoints, DatasourceFetchRequests and ActiveGenres from the
        /// unsuppressed genres, so it must run after genres or suppression change and before chunks
        /// are fetched. In per-genre mode the list is genre-major: genres G1 and G2 with base URLs
        /// U1 and U2 give G1U1, G1U2, G2U1, G2U2. In shared mode each base URL or request appears
        /// once. ChunkCursor is left alone, so ResetCursor is needed to start from the first chunk.
        /// </summary>
        public void Initialise()
        {
            var datasourceUrls = new List<string>();
            var requestsToRegister = new List<TrackFetchRequest>();

            ActiveGenres.Clear();
            // Update BaseDatasourceUrls based upon which genres are supressed
            var activeGenres = GetUnsupressedGenres();
            foreach (var genre in activeGenres)
            {
                // If we fetch based upon different parameters for each genre
                if (UseDifferentURLsPerGenre)
                {
                    foreach (var sourceUrl in BaseDatasourceURLs)
                    {
                        var activeUrl = ParseGenreValuesIntoUrlString(genre.Key, genre.Value, genre.Value, sourceUrl);
                        datasourceUrls.Add(activeUrl);
                        LogWriter.Debug("Added datasource URL for genre [" + genre + "]");
                    }

                    if (Configuration != null && Configuration.BaseDatasourceFetchRequests != null
                        && Configuration.BaseDatasourceFetchRequests.Count > 0)
                    {
                        foreach (var requestToRegister in Configuration.BaseDatasourceFetchRequests)
                        {
                            // Cloned so that the configured templates keep their tokens for the
                            // next Initialise call.
                            var clonedRequest = ObjectCopier.Clone(requestToRegister);

                            clonedRequest.URL = this.ParseGenreValuesIntoUrlString(genre.Key, genre.Value, genre.Value, clonedRequest.URL);
                            if(!string.IsNullOrEmpty(requestToRegister.RawBody))
                                clonedRequest.RawBody = this.ParseGenreValuesIntoUrlString(genre.Key, genre.Value, genre.Value, requestToRegister.RawBody);

                            requestsToRegister.Add(clonedRequest);

                            LogWriter.Debug("Added FetchRequest for genre [" + genre + "]");
                        }
                    }
                }

                // Added in both modes, one entry per active genre, in the order
                // GetUnsupressedGenres yields them.
                ActiveGenres.Add(genre.Key);
            }

            if (!UseDifferentURLsPerGenre)
            {
                foreach (var url in BaseDatasourceURLs)
                {
                    var urlToRegister = url;
                    // Only URLs holding a token get the joined genre values. Key and value are
                    // passed as null, so __GenreKey__, __GenreValue__ and the split tokens stay in
                    // the text and only __GenreString__ is filled.
                    if (StringContainsToken(urlToRegister))
                    {
                        var genreFilters = activeGenres.Values.ToList();
                        var genreFilterString = StringHelper.StringListToString(genreFilters, ",");
                        LogWriter.Debug("Adding GenreFilterString[" + genreFilterString + "] to Base URL[" + urlToRegister + "]");
                        urlToRegister = ParseGenreValuesIntoUrlString(null, null, genreFilterString, urlToRegister);
                    }

                    datasourceUrls.Add(urlToRegister);
                    LogWriter.Debug("Not using different URLs per genre so added base datasource URL[" + urlToRegister + "]");
                }

                if (Configuration != null && Configuration.BaseDatasourceFetchRequests != null 
                    && Configuration.BaseDatasourceFetchRequests.Count > 0)
                {
                    foreach (var request in Configuration.BaseDatasourceFetchRequests)
                    {
                        // A copy is changed so that the configured request keeps its tokens.
                        var requestToRegister = ObjectCopier.Clone(request);
                        if (StringContainsToken(requestToRegister.URL))
                        {
                            var genreFilters = activeGenres.Values.ToList();
                            var genreFilterString = StringHelper.StringListToString(genreFilters, ",");
                            LogWriter.Debug("Adding GenreFilterString[" + genreFilterString + $"] to BaseRequest URL[{requestToRegister.URL}]");
                            requestToRegister.URL = ParseGenreValuesIntoUrlString(null, null, genreFilterString, requestToRegister.URL);
                        }
                        if (!string.IsNullOrEmpty(requestToRegister.RawBody) && StringContainsToken(requestToRegister.RawBody))
                        {
                            var genreFilters = activeGenres.Values.ToList();
                            var genreFilterString = StringHelper.StringListToString(genreFilters, ",");
                            LogWriter.Debug("Adding GenreFilterString[" + genreFilterString + $"] to BaseRequest RawBody[{requestToRegister.RawBody}]");
                            requestToRegister.RawBody = ParseGenreValuesIntoUrlString(null, null, genreFilterString, requestToRegister.RawBody);
                        }

                        requestsToRegister.Add(requestToRegister);
                        LogWriter.Debug("Not using different URLs per genre so added base datasource request URL[" + requestToRegister.URL + "] RawBody[" + requestToRegister.RawBody + "]");
                    }
                }

            }

            // Replaces the arrays outright, so earlier endpoints, including any added with
            // AddDatasourceUrl, are dropped.
            SetDatasourceUrls(datasourceUrls.ToArray());
            SetDatasourceFetchRequests(requestsToRegister.ToArray());
            // Clears any continuation left from before, which GetTrackDataChunk would otherwise
            // fetch instead of the rebuilt chunk.
            GenreMoreURL = "";
        }

        public Dictionary<string, bool> GetSupressedGenres()
        {
            // Returns the live dictionary, not a copy, so edits made by the caller change
            // suppression.
            return SupressedGenres;
        }

        /// <summary>
        /// Get all genres
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetAllGenres()
        {
            // Returns the live Genres dictionary, not a copy.
            return Genres;
        }

        /// <summary>
        /// Get allowed genres
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetUnsupressedGenres()
        {
            // Builds a new dictionary on each call, in the enumeration order of Genres, holding
            // the genres not marked true in SupressedGenres.
            var activeGenres = new Dictionary<string, string>();
            foreach (var genre in Genres)
                if (!SupressedGenres.ContainsKey(genre.Key) ||
                    SupressedGenres.ContainsKey(genre.Key) && !SupressedGenres[genre.Key])
                    activeGenres.Add(genre.Key, genre.Value);

            LogWriter.Debug(activeGenres.Count + "/" + Genres.Count + " unsupressed genres returned");
            return activeGenres;
        }

        public bool GenreHasMore()
        {
            // True while a continuation URL is pending for the current chunk.
            if (!String.IsNullOrEmpty(GenreMoreURL))
                return true;
            return false;
        }

        public bool CancelFetchingFromCurrentGenre()
        {
            // Drops the pending continuation URL and moves to the next chunk; it always returns
            // true.
            GenreMoreURL = null;
            ChunkCursor++;
            return true;
        }

        public string GetLabel()
        {
            return Label;
        }

        public string GetDescription()
        {
            return Description;
        }

        public void SetNameLabelAndDescription(string sNewName, string sNewLabel, string sNewDescription)
        {
            Name = sNewName;
            Label = sNewLabel;
            Description = sNewDescription;
        }

        public void SetDatasourceUrls(string[] newDatasourceUrls)
        {
            DatasourceEndpoints = newDatasourceUrls;
        }

        public void SetDatasourceFetchRequests(TrackFetchRequest[] newDatasourceFetchRequests)
        {
            DatasourceFetchRequests = newDatasourceFetchRequests;
        }

        /// <summary>
        /// Appends one chunk. DatasourceEndpoints must already be set, by Initialise or
        /// SetDatasourceUrls, because AddRange throws on null.
        /// </summary>
        public void AddDatasourceUrl(string datasourceUrl)
        {
            var newDatasourceUrls = new List<string>();
            newDatasourceUrls.AddRange(DatasourceEndpoints);
            newDatasourceUrls.Add(datasourceUrl);
            this.SetDatasourceUrls(newDatasourceUrls.ToArray());
        }

        /// <summary>
        /// Starts chunk fetching again from the first endpoint with no pending continuation.
        /// </summary>
        public void ResetCursor()
        {
            ChunkCursor = 0;
            GenreMoreURL = "";
            GenreMoreRawBody = "";
        }

        public string[] DatasourceURLs()
        {
            return DatasourceEndpoints;
        }

        /// <summary>
        /// Checks every required field and collects the names of all missing ones without
        /// separators, for example "ArtistPreviewURL", before logging one warning. A price of 0
        /// passes; only a negative price fails. The media check is skipped when restrictions are
        /// relaxed or a follow is required, and priceData must not be null.
        /// </summary>
        protected bool IsEnoughTrackData(string title, string artist, DLL_TrackPrice priceData, String previewURL, string moreInfoURL)
        {
            var strippedTitle = StringHelper.RemoveMixFromTrackName(title).Trim();
            bool notEnoughData = false;
            string details = "";

            if (strippedTitle.Equals(""))
            {
                notEnoughData = true;
                details += "Title";
            }

            if (artist == null || string.IsNullOrEmpty(artist))
            {
                notEnoughData = true;
                details += "Artist";
            }

            if(string.IsNullOrEmpty(priceData.Currency))
            {
                notEnoughData = true;
                details += "Currency";
            }

            if(priceData.Price < 0.0)
            {
                notEnoughData = true;
                details += "Price";
            }

            if (PreviewUrlRequired && string.IsNullOrEmpty(previewURL))
            {
                notEnoughData = true;
                details += "PreviewURL";
            }

            if (!RelaxPreviewMediaRestrictions && !FollowRequired() && !StringHelper.MediaIsValidPreview(previewURL))
            {
                notEnoughData = true;
                details += "InvalidMediaInPreviewURL";
            }

            if (string.IsNullOrEmpty(moreInfoURL))
            {
                notEnoughData = true;
                details += "MoreInfoURL";
            }

            if (notEnoughData)
            {
                LogWriter.Warn("Critical data missing [" + this.GetName() + "][" + details + "]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null to stop paging when StopWhenOlderTrackFound is configured and an older
        /// track was seen, or when the page had no raw tracks; otherwise it builds the next URL
        /// from nextPageUrl. With PaginationParameterIdentifier configured, a URL whose page is
        /// above maxPagesToFetch is dropped: identifier "page" with a maximum of 10 turns page=11
        /// into null. A URL that cannot be parsed also gives null.
        /// </summary>
        protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, bool olderTrackFound, int noOfRawTracksFound, int maxPagesToFetch)
        {
            string returnValue = null;
            if (Configuration.StopWhenOlderTrackFound & olderTrackFound)
                return null;
            if (noOfRawTracksFound <= 0)
                return null;
            if (noOfRawTracksFound > 0 && !string.IsNullOrEmpty(nextPageUrl))
                returnValue = this.BuildNextPageURL(sourceUrl, nextPageUrl, maxPagesToFetch);
            if(!string.IsNullOrWhiteSpace(returnValue) && Configuration != null && !string.IsNullOrWhiteSpace(Configuration.PaginationParameterIdentifier))
            {
                var pageNavigationUrl = Utils.GetStructureFromURL(returnValue);
                if (pageNavigationUrl != null)
                {
                    if (pageNavigationUrl.GetCurrentPaginationPage(Configuration.PaginationParameterIdentifier) > maxPagesToFetch)
                    {
                        returnValue = null;
                    }
                }
                else
                {
                    returnValue = null;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// nextPageUrl is either a real URL or an instruction. "currentpage:parameterWithValue=p|3"
        /// sets p to 3 on the current URL and gives null when the part after "|" is not a number.
        /// "currentpage:parameter=p" raises p by one, and "currentpage:pattern=..." takes
        /// everything after the first "=" as a pattern. "currentrequest:" values pass through
        /// unchanged for GetTrackDataChunk to handle. A real URL gets the configured
        /// FetchUrlQueryParameters added.
        /// </summary>
        protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, int maxPagesToFetch)
        {
            string returnValue;
            if (nextPageUrl.StartsWith("currentpage:parameterWithValue="))
            {
                int parameterStart = nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1;
                int parameterValueStart = nextPageUrl.LastIndexOf("|", StringComparison.Ordinal) + 1;
                // Tracing "currentpage:parameterWithValue=p|3": parameterStart points just after
                // the last "=", parameterValueStart just after "|", and the name is the text
                // between them without the "|", here "p".
                string parameterName = nextPageUrl.Substring(parameterStart, parameterValueStart - parameterStart - 1);
                int nextPage;
                if (int.TryParse(nextPageUrl.Substring(parameterValueStart, nextPageUrl.Length - parameterValueStart), out nextPage))
                    return this.BuildNextPageURLUsingParameter(sourceUrl, parameterName, maxPagesToFetch, nextPage);
                return null;
            }

            if (nextPageUrl.StartsWith("currentpage:parameter="))
            {
                string parameterName = nextPageUrl.Substring(nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.LastIndexOf("=", StringComparison.Ordinal)+1));
                return this.BuildNextPageURLUsingParameter(sourceUrl, parameterName, maxPagesToFetch);
            }

            if (nextPageUrl.StartsWith("currentpage:pattern="))
            {
                string pattern = nextPageUrl.Substring(nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1));
                return this.BuildNextPageURLUsingPattern(sourceUrl, pattern, maxPagesToFetch);
            }

            if (nextPageUrl.StartsWith("currentrequest:"))
            {
                return nextPageUrl;
            }

            returnValue = StringHelper.AddQueryParametersToUrl(nextPageUrl, Configuration.FetchUrlQueryParameters);

            LogWriter.Debug("Extracted NextPageURL [" + returnValue + "]");

            return returnValue;
        }

        /// <summary>
        /// Reads the current value of parameterName, writes nextPage (or the current page plus one)
        /// and returns the URL; maxPage 0 means no limit. The limit is judged on the current page,
        /// so with maxPage 10 a URL at page 10 still gives page 11, while one at page 11 gives
        /// null.
        /// </summary>
        protected string BuildNextPageURLUsingParameter(string url, string parameterName, int maxPage, int nextPage = -1)
        {
            string returnValue = null;
            
            var builtURL = Utils.GetStructureFromURL(url);
            var pageNumber = builtURL.GetCurrentPaginationPage(parameterName);

            if (nextPage == -1)
                nextPage = pageNumber + 1;

            if (maxPage == 0 || pageNumber <= maxPage)
            {
                builtURL.UpdateParameter(parameterName, nextPage.ToString(CultureInfo.InvariantCulture));
                returnValue = builtURL.GetUrl();
                LogWriter.Debug("Built NextPageURL [" + returnValue + "]");
            }
            
            return returnValue;
        }

        protected string BuildNextPageURLUsingPattern(string url, string pattern, int maxPage)
        {
            string returnValue = null;

            // __PAGENUMBER__ becomes a digit capture group. For example, "page-__PAGENUMBER__"
            // matches "page-4" and is rewritten to "page-5". If nothing matches, pageNumber stays
            // at -1 and no next page is built.
            var matchPattern = pattern.Replace("__PAGENUMBER__", "(\\d+)");

            int pageNumber = -1;

            var thisRegex = new Regex(matchPattern, RegexOptions.IgnoreCase);
            var match = thisRegex.Match(url);
            if (match.Groups.Count > 0)
            {
                var captures = match.Groups[match.Groups.Count - 1].Captures;
                if (captures.Count > 0)
                {
                    pageNumber = int.Parse(captures[0].ToString());
                }
            }

            // The cap is checked against the page found, before the increment, and maxPage 0 means
            // no cap. The replacement writes the pattern back with the new number at every match
            // in the URL.
            if (pageNumber > -1 && (maxPage == 0 || pageNumber <= maxPage))
            {
                pageNumber++;

                returnValue = thisRegex.Replace(url, pattern.Replace("__PAGENUMBER__", pageNumber.ToString(CultureInfo.InvariantCulture)));
                LogWriter.Debug("Built NextPageURL [" + returnValue + "]");
            }

            return returnValue;
        }

        /// <summary>
        /// Rejects tracks that break the shared data constraints. It then requires at least one
        /// price and checks the first price and the first source's URL, so Sources must not be
        /// empty whenever a price exists.
        /// </summary>
        protected bool IsEnoughTrackData(DLL_Track track)
        {
            if (CommonHelper.TrackDataBreaksConstraints(track))
            {
                LogWriter.Warn("[" + Name + "] Track breaks data constraints [" + track.DumpTrackData(true) + "]");
                return false;
            }
            return track.Prices.Count > 0 && IsEnoughTrackData(track.Title, track.Artist, track.Prices[0], track.PreviewURL, track.Sources[0].URL);
        }

        public string GetCurrentChunkFetchURL()
        {
            // Gives null once every chunk has been used.
            if (ChunkCursor < DatasourceEndpoints.Length)
                return DatasourceEndpoints[ChunkCursor];
            return null;
        }

        /// <summary>
        /// When RecheckPricesFields is set, artist and title are kept only if the field text
        /// contains "artist" or "title", so "title" alone searches by title only.
        /// </summary>
        public string BuildTrackSearchURL(DLL_Track oTrackToFind, int page, bool useVoteUrl)
        {
            string artist = oTrackToFind.Artist;
            string title = oTrackToFind.Title;

            //Check for an optional restricted list of fields to use for searching through these may be removed if unrequired.
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.RecheckPricesFields))
            {
                if(!Configuration.RecheckPricesFields.Contains("artist"))
                    artist = null;
                if (!Configuration.RecheckPricesFields.Contains("title"))
                    title = null;
            }

            return BuildTrackSearchURL(new SearchCriteria(artist, title), page, useVoteUrl);
        }

        /// <summary>
        /// Fetches one page for the chunk at ChunkCursor and decides whether the next call
        /// continues this chunk or moves on. A pending continuation URL or body replaces the
        /// chunk's own, date tokens and fixed cookies are applied, and PreSessionActions runs;
        /// failures there are logged and the fetch still goes ahead. If setting the currency fails,
        /// the cursor jumps to the end so ChunksToFetch turns false. The returned chunk is empty
        /// when the fetch gave no result.
        /// </summary>
        public TrackChunk GetTrackDataChunk(DateTime dtFromDate, DateTime dtToDate)
        {
            LogWriter.Debug("GetTrackDataChunk()");

            TrackFetchRequest requestToUse;
            if (DatasourceFetchRequests == null || DatasourceFetchRequests.Length == 0)
            {
                // Without fetch requests, the endpoint becomes a plain GET with no body.
                requestToUse = new TrackFetchRequest()
                {
                    URL = ObjectCopier.Clone(DatasourceEndpoints[ChunkCursor]),
                    Method = "GET",
                    RawBody = string.Empty
                };
            }
            else
            {
                requestToUse = DatasourceFetchRequests[ChunkCursor];
            }

            requestToUse.URL = ParseTokensIntoURL(requestToUse.URL);
            requestToUse.RawBody = ParseTokensIntoURL(requestToUse.RawBody);

            try
            {
                // A continuation replaces the URL and is cleared at once, so it is used for
                // exactly one fetch.
                if (!string.IsNullOrEmpty(GenreMoreURL))
                {
                    requestToUse.URL = GenreMoreURL;
                    GenreMoreURL = "";
                }

                if (!string.IsNullOrEmpty(GenreMoreRawBody))
                {
                    requestToUse.RawBody = GenreMoreRawBody;
                    GenreMoreRawBody = "";
                }

                // Runs after the continuation swap, so a continuation URL that carries the date
                // tokens is filled in as well.
                if (!string.IsNullOrEmpty(DateFormat))
                {
                    requestToUse.URL = requestToUse.URL.Replace("__FromDate__", dtFromDate.ToString(DateFormat, CultureInfo.InvariantCulture));
                    requestToUse.URL = requestToUse.URL.Replace("__ToDate__", dtToDate.ToString(DateFormat, CultureInfo.InvariantCulture));
                }
                       
                TrackReleaseDateStartThreshold = dtFromDate;
                // Each fixed cookie is URL-encoded and added on every chunk for the host of
                // BaseDatasourceDomain with path "/"; a cookie that fails to add is logged and the
                // rest are still added.
                if (Configuration != null && Configuration.FixedCookies != null && Configuration.FixedCookies.Count > 0)
                {
                    var cookieContainer = this.ContentFetcher.GetCookieContainer();
                    foreach(var cookie in Configuration.FixedCookies)
                    {
                        var cookieName = cookie.Key;
                        var cookieValue = HttpUtility.UrlEncode(cookie.Value);
                        var cookieDomain = new Uri(Configuration.BaseDatasourceDomain).Host;
                        try
                        {
                            cookieContainer.Add(new Cookie(cookieName, cookieValue, "/", cookieDomain));
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, 
                                string.Format("Failed adding fixed cookie Name[{0}] Value[{1}] Path[{2}] Domain[{3}]", cookieName, cookieValue, "/", cookieDomain), false));
                        }
                    }

                }

                PreSessionActions();
            }
            catch(Exception ex)
            {
                LogWriter.Error("[" + this.GetName() + "] URL[" + requestToUse.URL + "] Failed in block1: " + ErrorHandler.ExtractExceptionInfo(ex, false));
            }
            
            bool datasourcePrepared;
            // The cursor test limits this to the first chunk, and it runs on every page of that
            // chunk, since continuation pages keep cursor 0.
            if (CurrencyNeedsSettingOnSession && ChunkCursor < 1)
            {
                try
                {
                    SetCurrencyOnSession();
                    datasourcePrepared = true;
                }
                catch (Exception)
                {
                    datasourcePrepared = false;
                }
            }
            else
            {
                datasourcePrepared = true;
            }

            TrackFetchResult result = null;
            if (datasourcePrepared)
            {
                try
                {
                    // If this throws, result stays null, the paging test below fails and the
                    // cursor moves on to the next chunk.
                    result = this.GetTracksFromURL(requestToUse, false, false);
                    LogWriter.Info(string.Format("Tracks Found [{0}]", result.NoOfTracksFound()));
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + this.GetName() + "] URL[" + requestToUse.URL + "] Failed in block2: " + ErrorHandler.ExtractExceptionInfo(ex, false));
                }

                try
                {
                    if (result != null && result.IsAnotherPageToFetch() && result.GetNoOfRawTracksFound() == 0)
                    {
                        LogWriter.Error("[" + Name + "] Another page to fetch yet there were no tracks found on this page, next page is [" + result.GetNextPageUrl() + "]");
                    }
                    // The chunk continues only while the page reports another page, had raw
                    // tracks, and has a newest release date later than three months before
                    // dtFromDate. Otherwise the continuation is cleared and the cursor moves to
                    // the next chunk.
                    if (result != null
                         && result.IsAnotherPageToFetch()
                         && result.GetNoOfRawTracksFound() > 0
                         && result.GetMostRecentReleaseDate() > dtFromDate.AddMonths(-3))
                    {
                        // "currentrequest:" continuations page through the JSON body of the same
                        // request; the others are URLs completed against BaseDatasourceDomain.
                        if (result.GetNextPageUrl().StartsWith("currentrequest:"))
                            BuildNextPageRequest(requestToUse, result.GetNextPageUrl());
                        else
                            GenreMoreURL = EnsureURLIsComplete(result.GetNextPageUrl());
                    }
                    else
                    {
                        GenreMoreURL = "";
                        ChunkCursor++;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + this.GetName() + "] URL[" + requestToUse.URL + "] Failed in block3: " + ErrorHandler.ExtractExceptionInfo(ex, false));
                }
            }
            else
            {
                GenreMoreURL = "";
                // Moving the cursor to the chunk count makes ChunksToFetch false.
                ChunkCursor = GetTotalDataChunks();
            }

            var returnValue = new TrackChunk();
            if (result != null)
            {
                returnValue.RawTrackCount = result.GetNoOfRawTracksFound();
                returnValue.Tracks = result.GetTracksFound();
            }
            return returnValue;
        }

        /// <summary>
        /// Only a continuation ending in ":rawbodyAsJson=page" is handled. The body's "page" number
        /// goes up by one while it is below DefaultMaxPagesToFetch, so a body at page 2 is
        /// rewritten at page 3, and the same URL is stored as the continuation. A body that is not
        /// JSON throws from Parse, outside this try, and GetTrackDataChunk's block3 handler logs
        /// it.
        /// </summary>
        private void BuildNextPageRequest(TrackFetchRequest currentFetchRequest, string nextPageUrl)
        {
            if (nextPageUrl.EndsWith(":rawbodyAsJson=page"))
            {
                var bodyToInspect = JsonValue.Parse(currentFetchRequest.RawBody);
                try
                {
                    var currPage = (int)bodyToInspect["page"]; ;
                    if (currPage < this.DefaultMaxPagesToFetch)
                        bodyToInspect["page"] = currPage + 1;
                    this.GenreMoreRawBody = bodyToInspect.ToString();
                    this.GenreMoreURL = currentFetchRequest.URL;
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting page from json RawBody request", false));
                }
            }
        }

        /// <summary>
        /// Returns a figure for comparing prices across sources: the base price, plus lossless
        /// weighting when lossless is wanted and the price has no format, plus tax, converted to
        /// targetCurrency. For example 1.00 with PERCENTAGE weighting 1.0 and 20% tax becomes 2.00,
        /// then 2.40 before conversion. A null price, or lossless from a ZERO datasource, gives
        /// 999999 so it compares as the dearest.
        /// </summary>
        public double BuildAccuratePrice(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
        {
            LogWriter.Debug("BuildAccuratePrice() : Lossless[" + lossless + "]");

            if (trackPrice == null)
                return 999999;

            double accuratePrice = trackPrice.Price;

            LogWriter.Debug("BasePrice[" + accuratePrice + "]");

            if (lossless && string.IsNullOrEmpty(trackPrice.Format))
            {
                if (LosslessChargeType != LosslessChargeType.ZERO)
                    accuratePrice = AddLosslessWeighting(accuratePrice, trackPrice.Currency);
                else
                    return 999999;
            }

            accuratePrice = AddTax(accuratePrice, trackPrice.Currency);

            if (!trackPrice.Currency.Equals(targetCurrency))
            {
                accuratePrice = CurrencyManager.ConvertPriceToCurrency(accuratePrice, trackPrice.Currency, targetCurrency);
            }

            return accuratePrice;
        }

        public string BuildAccuratePriceString(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency)
        {
            var accuratePrice = BuildAccuratePrice(trackPrice, lossless, targetCurrency);
            // Gives the source, a comma and the symbol with the price to two decimals in the
            // current culture, or the source followed by ", Free" when the figure is 0 or below.
            return trackPrice.Source + "," + (accuratePrice > 0.0 ? CurrencyManager.GetCurrencySymbol(targetCurrency) + accuratePrice.ToString("F2") : " Free");
        }

        public string GetCurrencyCode()
        {
            // Returns the fixed code for both fixed types, the user's code, or the code for the
            // stored geolocation country; any other type gives null.
            switch (CurrencyDefinitionType)
            {
                case CurrencyDefinitionTypes.FixedValue:
                case CurrencyDefinitionTypes.FixedValueConvertedForTax:
                    return FixedCurrencyCode;
                case CurrencyDefinitionTypes.UserDefined:
                    return UserDefinedCurrencyCode;
                case CurrencyDefinitionTypes.Geolocation:
                    return CurrencyCodeFromGeoLocation(GeoLocationCountryCode);
                default:
                    return null;
            }
        }

        public void SetGeoLocation(string geoLocationCountryCode)
        {
            GeoLocationCountryCode = geoLocationCountryCode;
        }

        /// <summary>
        /// Adds the percentage from GetTaxRate, so 1.00 at 20 gives 1.20; a rate of 0 or below
        /// returns the price unchanged.
        /// </summary>
        public double AddTax(double price, string currencyCode)
        {
            double taxRate = GetTaxRate(currencyCode);

            if(taxRate > 0.0)
            {
                var taxAmount = price * (taxRate / 100.0);

                LogWriter.Debug("TaxToAdd[" + taxAmount + "]");

                double withTax = price + taxAmount;

                LogWriter.Debug("AccuratePrice[" + withTax + "]");

                return withTax;
            }

            return price;
        }

        /// <summary>
        /// WAVONLY leaves the price alone, PERCENTAGE adds the weighting, FIXED replaces the price
        /// with the weighting, and ZERO turns it into the 999999 sentinel. With a 1.29 price and
        /// weighting 1.0 these give 1.29, 2.29, 1.0 and 999999.
        /// </summary>
        public double AddLosslessWeighting(double price, string currencyCode)
        {
            if (!this.LosslessChargeType.Equals(LosslessChargeType.WAVONLY))
            {
                double weighting = GetLosslessWeighting(currencyCode, price);

                if (LosslessChargeType.Equals(LosslessChargeType.PERCENTAGE))
                    price = price + weighting;

                if (LosslessChargeType.Equals(LosslessChargeType.FIXED))
                    price = weighting;

                if (LosslessChargeType.Equals(LosslessChargeType.ZERO))
                    price = 999999;

                LogWriter.Debug("WithLosslessWeighting[" + price + "]");
            }
                        
            return price;
        }

        /// <summary>
        /// Finds the genre keys a string refers to, joined with ", ", or null when none match. For
        /// one fixed datasource name, the string is read as a URL after dropping "Exclude" and
        /// "Include", and its genreFilter parameter is split on commas and matched exactly against
        /// genre values. When the configuration uses one shared URL, every active genre is named
        /// whatever the string says. Otherwise a genre matches when its value appears in the
        /// string, ignoring case, so "house" also matches within "tech-house".
        /// </summary>
        virtual internal string GetGenreNameFromValueContainedInString(string stringToInspect)
        {
            var genreNames = new List<string>();
            foreach (var genre in this.GetAllGenres())
            {
                if (Name == "Soundeo")
                {
                    var searchFromBrowserQueryParams = new URLStructure(stringToInspect.Replace("Exclude","").Replace("Include",""));
                    var urlToInspect = searchFromBrowserQueryParams.Parameters["genreFilter"]; 
                    var genres = urlToInspect.Split(',');
                    foreach (var genreToMatch in genres)
                    {
                        if (genreToMatch.Equals(genre.Value))
                            genreNames.Add(genre.Key);
                    }
                }
                else if (Configuration != null && !Configuration.UseDifferentURLsPerGenre)
                {
                    if (this.GetActiveGenres().Contains(genre.Key))
                        genreNames.Add(genre.Key);
                }
                else if (stringToInspect.ToLower().IndexOf(genre.Value.ToLower(), StringComparison.Ordinal) > -1)
                    genreNames.Add(genre.Key);
            }

            return genreNames.Count > 0 ? string.Join(", ", genreNames) : null;
        }

        /// <summary>
        /// This applies a range of datasource specific parameters to the url rather than the url being pre-processed
        /// as this won't be unique per request when vote urls are used.
        /// </summary>
        public virtual string ParseTokensIntoURL(string url)
        {
            // Virtual so that subclasses can replace further tokens; the base replaces only
            // __FORMAT__.
            var audioFormatParameter = "mp3_192";
            if(PreferredFormatIsLossless)
                audioFormatParameter = "wav";

            return url.Replace("__FORMAT__", audioFormatParameter);
        }

        private void RaiseAuthenticationError(string sourceName)
        {
            // Copies the delegate before testing it, so a handler removed between the test and the
            // call cannot cause a call on null.
            var handler = AuthenticationError;
            if (handler != null) handler(sourceName);
        }
        /// <summary>
        /// Fetches one request and passes the body to ExtractTrackDataFromResponse. When
        /// authentication is configured, it runs before every fetch with credentials from
        /// CredentialsManager under the configured wallet key. Any fetch or authentication failure
        /// is logged, sets ErrorsEncountered and substitutes "&lt;error /&gt;" as the body, so
        /// extraction still runs and the fetch failure does not escape as an exception.
        /// </summary>
        public virtual TrackFetchResult GetTracksFromURL(TrackFetchRequest request, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Info("Getting [" + this.Name + "] track data from URL[" + request.URL + "] Method["+request.Method+"] RawBody["+request.RawBody+"]");

            string source;
            try
            {
                // Authentication request should be processed before a source request 
                if (Configuration != null && Configuration.CanUseAuthentication && !string.IsNullOrEmpty(Configuration.AuthenticationURL)) 
                {
                    bool authenticated = false;

                    // Find retrieve credentials
                    CredentialsModel credentialsModel = null;
                    if (!string.IsNullOrEmpty(Configuration.AuthenticationCredentialsWalletKey))
                    {
                        credentialsModel = CredentialsManager.GetCredentials(Configuration.AuthenticationCredentialsWalletKey);
                    }

                    // Authenticate if credentials have been retrieved.
                    if (credentialsModel != null && credentialsModel.HasCredentials())
                    {
                        authenticated = AuthenticationManager.Authenticate(
                            ContentFetcher, 
                            Configuration.AuthenticationURL,
                            Configuration.AuthenticationHeaders, 
                            Configuration.AuthenticationParameters,
                            credentialsModel, 
                            Configuration.AuthenticationSuccessCriteria);
                    }

                    // If the authentication process failed
                    if (!authenticated)
                    {
                        // Deal with authentication failure
                        if (Configuration.AuthenticationRequired || (credentialsModel != null && credentialsModel.HasCredentials()))
                        {
                            // Reported only when authentication is required or credentials
                            // existed, so a datasource with neither fetches without authentication
                            // and raises no event.
                            LogWriter.Warn("[" + this.Name + "] URL[" + Configuration.AuthenticationURL + "] Authentication failed");
                            this.RaiseAuthenticationError(this.Label);
                        }

                        // If authentication is required we should abort.
                        if (Configuration.AuthenticationRequired)
                        {
                            // Caught below like any fetch failure, so the extractor receives
                            // "<error />".
                            throw new ContentFetchException("Required authentication failed", Configuration.AuthenticationURL);
                        }
                    }
                }

                // Chooses in order: a POST with a non-empty body sends that body, FetchIsPost
                // posts the URL as parameters, a positive FetchTimeoutSeconds sets a timeout, and
                // otherwise a plain GET runs. Method is compared case-sensitively, and a POST with
                // an empty body falls through to the later choices.
                if (Configuration != null && request.Method.Equals("POST") && !string.IsNullOrEmpty(request.RawBody))
                    source = ContentFetcher.PostContent(request.URL, request.RawBody);
                else if (Configuration != null && Configuration.FetchIsPost) // By default we create a Get request - However, beatport requires a POST request
                    source = ContentFetcher.PostContentAsParameters(request.URL);
                else if (Configuration != null && Configuration.FetchTimeoutSeconds > 0)
                    source = ContentFetcher.GetContent(request.URL, Configuration.FetchTimeoutSeconds);
                else
                    source = ContentFetcher.GetContent(request.URL);

            }
            catch (ContentFetchException cEx)
            {
                LogWriter.Error("[" + this.Name + "] URL[" + request.URL + "] " + ErrorHandler.ExtractExceptionInfo(cEx, false));
                ErrorsEncountered = true;
                source = "<error />";
            }
            catch (Exception ex)
            {
                LogWriter.Error("[" + this.Name + "] URL[" + request.URL + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
                ErrorsEncountered = true;
                source = "<error />";
            }

            // Flags an error even when the fetch returned normally, if the fetcher recorded a
            // connect error.
            if (ContentFetcher.ConnectErrorRaised)
            {
                ErrorsEncountered = true;
            }

            LogWriter.Debug("About to extract track data from response");
            var returnValue = ExtractTrackDataFromResponse(request.URL, source, ignoreGenre, isSearch);

            LogWriter.Info(string.Format("Extracted TrackCount[{0}] RawTrackCount[{1}]", returnValue.NoOfTracksFound(), returnValue.GetNoOfRawTracksFound()));

            return returnValue;
        }

        /// <summary>
        /// This implementation is here to maintain backwards comcpatibility for the moment.
        /// </summary>
        public virtual TrackFetchResult GetTracksFromURL(string sourceUrl, bool ignoreGenre, bool isSearch)
        {
            // Wraps the URL in a GET request with no body and goes through the request overload.
            LogWriter.Info("Getting [" + this.Name + "] track data from [" + sourceUrl + "]");

            var request = new TrackFetchRequest()
            {
                URL = sourceUrl,
                Method = "GET",
                RawBody = string.Empty
            };

            return GetTracksFromURL(request, ignoreGenre, isSearch);
        }

        public virtual String BuildFindItOnURL(DLL_Track trackToFind)
        {
            // A first-page, non-vote search for the track.
            return BuildTrackSearchURL(trackToFind, 1, false);
        }

        public virtual String BuildSeeItOnURL(string url)
        {
            return AddAffiliateTag(url);
        }

        /// <summary>
        /// Fills BaseSearchURL, or BaseVoteURL when it is asked for and configured, with
        /// URL-encoded search terms. __TITLE__ is always replaced, with "" when there is no title,
        /// while __ARTIST__ and __LABEL__ are replaced only when present and otherwise stay in the
        /// URL. __LOOSETERM__ gets title, artist and label joined with single spaces, so title
        /// "Strings" and artist "A" give "Strings A" before encoding. The result carries the
        /// affiliate tag; with no BaseSearchURL it is "".
        /// </summary>
        public virtual string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
        {
            var title = "";
            if (!string.IsNullOrEmpty(searchCriteria.Title))
            {
                title = searchCriteria.Title;
                title = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title);
            }

            if (!string.IsNullOrEmpty(BaseSearchURL))
            {
                string searchURL = BaseSearchURL;
                if (Configuration != null && !string.IsNullOrEmpty(Configuration.BaseVoteURL) && useVoteUrl)
                    searchURL = Configuration.BaseVoteURL;

                searchURL = searchURL.Replace("__TITLE__", StringHelper.URLEncode(title)).Trim();

                if (!string.IsNullOrEmpty(searchCriteria.Artist))
                    searchURL = searchURL.Replace("__ARTIST__", StringHelper.URLEncode(searchCriteria.Artist)).Trim();

                if (!string.IsNullOrEmpty(searchCriteria.Label))
                    searchURL = searchURL.Replace("__LABEL__", StringHelper.URLEncode(searchCriteria.Label)).Trim();

                string looseTerm = "";
                if (!string.IsNullOrEmpty(title))
                    looseTerm += title;
                if (!string.IsNullOrEmpty(searchCriteria.Artist))
                {
                    if (looseTerm.Length > 0)
                        looseTerm += " ";
                    looseTerm += searchCriteria.Artist;
                }
                if (!string.IsNullOrEmpty(searchCriteria.Label))
                {
                    if (looseTerm.Length > 0)
                        looseTerm += " ";
                    looseTerm += searchCriteria.Label;
                }
                searchURL = searchURL.Replace("__LOOSETERM__", StringHelper.URLEncode(looseTerm)).Trim();

                return AddAffiliateTag(searchURL);
            }
            return "";
        }

        public virtual string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            // Downloads from the track's CoverURL into targetPath through the shared fetcher.
            return ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        /// <summary>
        /// If CurrencyCodesForTaxRate lists codes, only those currencies are taxed: with "GBP" and
        /// "EUR" listed, a USD price gets rate 0. With no list, every currency gets TaxRate.
        /// </summary>
        public virtual double GetTaxRate(string currencyCode)
        {
            if (Configuration != null && Configuration.CurrencyCodesForTaxRate != null && Configuration.CurrencyCodesForTaxRate.Count > 0)
            {
                if (!Configuration.CurrencyCodesForTaxRate.Contains(currencyCode))
                    return 0.0;
                return TaxRate;
            }

            return TaxRate;
        }

        /// <summary>
        /// The base ignores both arguments and returns LosslessWeighting.
        /// </summary>
        public virtual double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            return LosslessWeighting;
        }

        public virtual bool ResolveExtendedTrackData(DLL_Track oTrackToResolve)
        {
            // true = have found all extended data or dont require
            // false = failed to find but passes for use
            return true;
        }

        /// <summary>
        /// Hook with no base behaviour. It runs on the first chunk, where an exception stops chunk
        /// fetching, and before each search, where an exception reaches the caller.
        /// </summary>
        public virtual void SetCurrencyOnSession()
        {
        }

        /// <summary>
        /// Hook with no base behaviour. It runs before every chunk, where exceptions are logged,
        /// and before each search, where they reach the caller.
        /// </summary>
        public virtual void PreSessionActions()
        {
        }

        public virtual string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            // Maps the country code through CurrencyManager; this serves the Geolocation currency
            // type.
            return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
        }

        /// <summary>
        /// Returns 0 when the datasource does not fetch latest tracks; otherwise
        /// DatasourceEndpoints must already be set.
        /// </summary>
        public virtual int GetTotalDataChunks()
        {
            if (!CanGetLatest)
                return 0;

            return DatasourceEndpoints.Length;
        }

        public virtual bool ChunksToFetch()
        {
            LogWriter.Debug("ChunkCursor[" + ChunkCursor + "] TotalChunks[" + GetTotalDataChunks() + "]");
            
            // Also false when every genre is suppressed, even if endpoints remain.
            if (ChunkCursor < GetTotalDataChunks() && GetUnsupressedGenres().Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Reads search pages until a track matches under TrackComparisonManager.CompareTracks, no
        /// page is left, a stop is pending or MaxSearchPagesToFetch pages have been read. It
        /// returns the first match or null, and a ContentFetchException is logged and rethrown. The
        /// match log reads Prices[0], so matched tracks need at least one price.
        /// </summary>
        public virtual DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind, bool useVoteUrl)
        {
            bool bHasMore = true;
            int iPageCursor = 0; 

            var searchUrl = BuildTrackSearchURL(trackToFind, 1, useVoteUrl);

            PreSessionActions();

            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            LogWriter.Debug(string.Format("Searching trackdata for Title[{0}] Artist[{1}] from [{2}]..", trackToFind.Title, trackToFind.Artist, searchUrl));

            while (bHasMore && !BackgroundJobManager.StopIsPending() && iPageCursor < MaxSearchPagesToFetch)
            {
                TrackFetchResult iTfr;
                try
                {
                    iTfr = GetTracksFromURL(searchUrl, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException cEx)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cEx, this.GetName() + " Failed extracting tracks from URL during Search", false));
                    throw;
                }
                
                if (iTfr != null)
                {
                    // The next page URL replaces the search URL only when a result exists.
                    bHasMore = iTfr.IsAnotherPageToFetch();
                    searchUrl = iTfr.GetNextPageUrl();
                }

                iPageCursor++;

                if (iTfr != null)
                {
                    LogWriter.Debug("Page " + iPageCursor + " - " + iTfr.GetTracksFound().Count + " tracks found on page");

                    foreach (var oDt in iTfr.GetTracksFound())
                    {
                        if (TrackComparisonManager.CompareTracks(oDt, trackToFind, true))
                        {
                            LogWriter.Info("Track matched Title[" + oDt.Title + "] Artist[" + oDt.Artist + "] PriceData[" +
                                   oDt.Prices[0].Currency + "][" + oDt.Prices[0].Price + "]");
                            return oDt;
                        }
                    }
                }

                LogWriter.Info("No tracks matched this page");
            }

            LogWriter.Info("No tracks matched at all");
            return null;
        }

        /// <summary>
        /// Works like SearchRecheckPricesTrackData but collects every loosely matching track across
        /// all pages read, and logs a ContentFetchException instead of rethrowing it.
        /// </summary>
        public virtual List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
        {
            List<DLL_Track> targetTracks = new List<DLL_Track>();

            bool bHasMore = true;
            int iPageCursor = 0;

            var searchUrl = BuildTrackSearchURL(searchCriteria, 1, false);

            PreSessionActions();

            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            LogWriter.Debug("Searching trackdata from [" + searchUrl + "]..");

            while (bHasMore && !BackgroundJobManager.StopIsPending() && iPageCursor < MaxSearchPagesToFetch)
            {
                TrackFetchResult iTfr = null;

                try
                {
                    iTfr = GetTracksFromURL(searchUrl, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException cEx)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(cEx, this.GetName() + " Failed extracting tracks from URL during Search", false));
                }
                
                if (iTfr != null)
                {
                    bHasMore = iTfr.IsAnotherPageToFetch();
                    searchUrl = iTfr.GetNextPageUrl();
                }
                
                iPageCursor++;

                if (iTfr != null)
                {
                    LogWriter.Debug("Page " + iPageCursor + " - " + iTfr.GetTracksFound().Count + " tracks found on page");

                    foreach (var oDt in iTfr.GetTracksFound())
                    {
                        if (searchCriteria.LooseMatches(oDt))
                        {
                            targetTracks.Add(oDt);
                        }
                    }
                }
            }

            LogWriter.Info("[" + targetTracks.Count + "] tracks matched");
            return targetTracks;
        }

        /// <summary>
        /// Parses a price string and resolves its currency. A symbol found in the string gives the
        /// code from CurrencyManager; when there is no symbol, or the symbol maps to nothing, the
        /// datasource's own code from GetCurrencyCode is used.
        /// </summary>
        public virtual PriceData ConvertRawPriceToCurrency(string rawPrice)
        {
            LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");

            var returnValue = StringHelper.ParsePriceDataFromString(rawPrice);
            if (!string.IsNullOrEmpty(returnValue.CurrencyIndicator))
            {
                returnValue.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(returnValue.CurrencyIndicator);
            }
            if (string.IsNullOrEmpty(returnValue.CurrencyCode))
                returnValue.CurrencyCode = GetCurrencyCode();

            LogWriter.Debug("Extracted Price[" + returnValue.Price + "] CurrencyIndicator[" + returnValue.CurrencyIndicator + "] CurrencyCode[" + returnValue.CurrencyCode + "]");

            return returnValue;
        }

        /// <summary>
        /// Builds one PriceData per format the configuration advertises, passing lossless and
        /// lossless stem prices through AddLosslessWeighting and tagging each entry with its
        /// configured format key. A format listed twice gives two entries. With no advertised
        /// formats it creates one lossy and one lossless entry. With a 1.29 price and PERCENTAGE
        /// weighting 1.0, the lossy entry is 1.29 and the lossless 2.29. Configuration must be set.
        /// </summary>
        public virtual List<PriceData> CreateFormats(PriceData rawPriceData, string catNumber)
        {
            var returnValues = new List<PriceData>();

            // As we dont really know what the data contains we have to risk creating two pricedatas one for lossy the other for lossless
            if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0)
            {
                foreach (var format in Configuration.AvailableFormats)
                {
                    if(format.Equals(ValidMusicFormat.Lossy))
                    {
                        var lossyData = new PriceData(
                            rawPriceData.Price,
                            rawPriceData.CurrencyIndicator,
                            rawPriceData.CurrencyCode,
                            Configuration.LossyFormatKey,
                            catNumber);
                        returnValues.Add(lossyData);
                    }
                    if(format.Equals(ValidMusicFormat.Lossless))
                    {
                        var losslessData = new PriceData(
                            AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode),
                            rawPriceData.CurrencyIndicator,
                            rawPriceData.CurrencyCode,
                            Configuration.LosslessFormatKey,
                            catNumber);
                        returnValues.Add(losslessData);
                    }
                    if(format.Equals(ValidMusicFormat.LossyStem))
                    {
                        var lossyData = new PriceData(
                            rawPriceData.Price,
                            rawPriceData.CurrencyIndicator,
                            rawPriceData.CurrencyCode,
                            Configuration.LossyStemFormatKey,
                            catNumber);
                        returnValues.Add(lossyData);
                    }
                    if (format.Equals(ValidMusicFormat.LosslessStem))
                    {
                        var losslessData = new PriceData(
                            AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode),
                            rawPriceData.CurrencyIndicator,
                            rawPriceData.CurrencyCode,
                            Configuration.LosslessStemFormatKey,
                            catNumber);
                        returnValues.Add(losslessData);
                    }
                }
            }
            else
            { // Default behaviour if the datasource doesnt advertise specific formats is to create both lossy and lossless format with provided price
                var lossyData = new PriceData(
                    rawPriceData.Price,
                    rawPriceData.CurrencyIndicator,
                    rawPriceData.CurrencyCode,
                    Configuration.LossyFormatKey,
                    catNumber);
                returnValues.Add(lossyData);

                var losslessData = new PriceData(
                    AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode),
                    rawPriceData.CurrencyIndicator,
                    rawPriceData.CurrencyCode,
                    Configuration.LosslessFormatKey,
                    catNumber);
                returnValues.Add(losslessData);
            }

            return returnValues;
        }
    }
}
