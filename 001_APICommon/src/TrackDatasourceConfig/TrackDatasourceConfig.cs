using System;
using System.Collections.Generic;

using System.Linq;
using System.Net;

using System.Xml.Serialization;
using APICommon.Common;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Configuration for datasource sales charts. Does not constitute the full extraction config, but assigns the default sales charts URLs
    /// </summary>
    [Serializable]
    public class TrackDatasourceConfig
    {
        /// <summary>
        /// The kinds of store chart: the sales chart (BaseSalesChartURLs) and the curated chart
        /// (BaseCuratedChartURLs), each fetched per genre.
        /// </summary>
        public enum StoreChartType
        {
            Sales,

            Curated
        }

        /// <summary>
        /// Friendly name of the datasource e.g. "Beatport"
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Friendly label of the datasource e.g. "Beatport.com"
        /// </summary>
        public String Label { get; set; }

        /// <summary>
        /// Friendly description of the datasource e.g. "Datasource description"
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// The version associated with configuration
        /// </summary>
        public Int64 ConfigurationVersion { get; set; }

        /// <summary>
        /// XML version of the code required to track this datasource
        /// </summary>
        public String CodeVersionRequired { get; set; }
        /// <summary>
        /// Throws when CodeVersionRequired is null or not a valid version string such as "1.2.3".
        /// </summary>
        public Version GetCodeVersionRequired()
        {
            return new Version(CodeVersionRequired);
        }

        /// <summary>
        /// Available genres for this datasource, Genre name as string is key, dictionary as (key,value) = (DatasourceCode, GenreName)
        /// </summary>
        public SerializableDictionary<string, string> AvailableGenres { get; set; }

        /// <summary>
        /// List of curated genre names, for grouping in the "New Tracks" cache
        /// </summary>
        public List<string> CuratedGenres { get; set; }

        /// <summary>
        /// True if search is supported
        /// </summary>
        bool _canSearch = true;
        /// <summary>
        /// Defaults to true, so search stays enabled unless the configuration turns it off.
        /// </summary>
        public bool CanSearch
        {
            get { return _canSearch; }
            set { _canSearch = value; }
        }

        /// <summary>
        /// True if price re-checking is supported
        /// </summary>
        bool _canRecheckPrices = true;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CanRecheckPrices
        {
            get { return _canRecheckPrices; }
            set { _canRecheckPrices = value; }
        }

        /// <summary>
        /// True if get latest is supported
        /// </summary>
        bool _canGetLatest = true;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CanGetLatest
        {
            get { return _canGetLatest; }
            set { _canGetLatest = value; }
        }

        /// <summary>
        /// True if curated charts are supported
        /// </summary>
        bool _canGetCuratedCharts = false;
        /// <summary>
        /// Defaults to false, so curated charts must be enabled explicitly.
        /// </summary>
        public bool CanGetCuratedCharts
        {
            get
            {
                return _canGetCuratedCharts;
            }

            set
            {
                _canGetCuratedCharts = value;
            }
        }

        /// <summary>
        /// True if sales charts are supported
        /// </summary>
        bool _canGetSalesCharts = false;
        /// <summary>
        /// Defaults to false, so sales charts must be enabled explicitly.
        /// </summary>
        public bool CanGetSalesCharts
        {
            get
            {
                return _canGetSalesCharts;
            }

            set
            {
                _canGetSalesCharts = value;
            }
        }

        /// <summary>
        /// True if the cart is supported
        /// </summary>
        bool _canUseShoppingCart = true;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CanUseShoppingCart
        {
            get { return _canUseShoppingCart; }
            set { _canUseShoppingCart = value; }
        }

        /// <summary>
        /// True if the site "friendly" towards finding releases e.g. search does a contains search or release date searches
        /// </summary>
        bool _findFriendly = true;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool FindFriendly
        {
            get { return _findFriendly; }
            set { _findFriendly = value; }
        }

        /// <summary>
        /// The maximum number of search result pages to fetch
        /// </summary>
        int _maxSearchPagesToFetch = 15;
        /// <summary>
        /// Defaults to 15 pages when the configuration does not set it.
        /// </summary>
        public int MaxSearchPagesToFetch
        {
            get
            {
                return _maxSearchPagesToFetch;
            }

            set
            {
                _maxSearchPagesToFetch = value;
            }
        }

        /// <summary>
        /// No initializer, so the default is 0 when the configuration does not set it.
        /// </summary>
        int _maxGetLatestPagesToFetch;
        /// <summary>
        /// Maximum number of pages to fetch for a get-latest request.
        /// </summary>
        public int MaxGetLatestPagesToFetch
        {
            get
            {
                return _maxGetLatestPagesToFetch;
            }

            set
            {
                _maxGetLatestPagesToFetch = value;
            }
        }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        bool _stopWhenOlderTrackFound;
        public bool StopWhenOlderTrackFound
        {
            get
            {
                return _stopWhenOlderTrackFound;
            }

            set
            {
                _stopWhenOlderTrackFound = value;
            }
        }

        /// <summary>
        /// Set from the configuration; defaults to false.
        /// </summary>
        public bool StopWhenReleaseDateInFuture { get; set; }

        /// <summary>
        /// The list of base datasource URLs to process, only used when UseDifferentURLsPerGenre = false.
        /// Also see generic descriptor on 'UseDifferentURLsPerGenre'
        /// </summary>
        public List<String> BaseDatasourceURLs { get; set; }

        /// <summary>
        /// A collection of URLs and associated Methods and messge bodies to process.
        /// </summary>
        public List<TrackFetchRequest> BaseDatasourceFetchRequests { get; set; }

        /// <summary>
        /// The list of base sales charts URLs to process, only used when UseDifferentURLsPerGenre = false.
        /// Also see generic descriptor on 'UseDifferentURLsPerGenre'
        /// </summary>
        public List<String> BaseSalesChartURLs { get; set; }

        /// <summary>
        /// The list of base curated charts URLs to process, only used when UseDifferentURLsPerGenre = false.
        /// Also see generic descriptor on 'UseDifferentURLsPerGenre'
        /// </summary>
        public List<String> BaseCuratedChartURLs { get; set; }

        /// <summary>
        /// True if the site requires the vote request to be handled as a POST (datasource defined)
        /// </summary>
        public bool FetchIsPost { get; set; }

        /// <summary>
        /// When true, the URL is built up normally but instead of appending parameters with "&" and/or "?" the URL is concatenated with the tidyURL at the end
        /// </summary>
        public bool IsAlbumBased { get; set; }

        /// <summary>
        /// Additional URL query parameters that will go at the end of the fetch URL
        /// </summary>
        public String FetchUrlQueryParameters { get; set; }

        /// <summary>
        /// The base search URL, the search parameters will be on the end
        /// </summary>
        public String BaseSearchURL { get; set; }

        /// <summary>
        /// The base vote URL (required for Beatport currently)
        /// </summary>
        public String BaseVoteURL { get; set; }

        /// <summary>
        /// Fields that should be deleted when re-checking prices, if we don't delete these then the existing price value will not be updated with the new price value.
        /// Comma seperated list e.g. "Price,PriceType,PriceLabel,SpecialPrices"
        /// </summary>
        public String RecheckPricesFields { get; set; }

        /// <summary>
        /// Many sites genres aren't of the same granularity as the user catagories, so we can only search by artist and title
        /// </summary>
        public bool IgnoreGenreWhenSearching { get; set; }

        /// <summary>
        /// True if we can't do any extra data scrapping for additional track properties (i.e. AlbumName in Beatports case)
        /// </summary>
        public bool FollowRequiredForExtraData { get; set; }

        /// <summary>
        /// True if we should continue going through other URLs when we get no elements back for tracks form the url
        /// </summary>
        public bool ContinueWhenNoRawTracksFound { get; set; }

        /// <summary>
        /// Default is to take the genre from the genre of the current search, if this option is set then the genre will always be taken from current track information
        /// </summary>
        public bool GetGenreFromCurrent { get; set; }

        /// <summary>
        /// True to restrict the set of valid genres that can be added - affects Beatport but not BeatSource where genres are in a select list
        /// </summary>
        public bool ValidateGenres { get; set; }

        /// <summary>
        /// The maximum number of seconds that should be served by the audio sample source
        /// </summary>
        public int MaxPreviewSeconds { get; set; }

        /// <summary>
        /// The preview domain where media resasmples are located.
        /// This is rewritten
        /// </summary>
        public string PreviewDomain { get; set; }

        /// <summary>
        /// If we can't get the Genre when scraping, this is a place where we can set a fallback genre
        /// </summary>
        public string FallbackGenre { get; set; }

        /// <summary>
        /// Collection of fixed cookies that should be added to the session
        /// </summary>
        public List<KeyValuePair<String, String>> FixedCookies { get; set; }

        /// <summary>
        /// Fixed UserAgent to set on the session
        /// </summary>
        public String UserAgent { get; set; }

       

        /// <summary>
        /// Defaults to true, so per-genre URLs are used unless the configuration sets this to
        /// false.
        /// </summary>
        bool _useDifferentURLsPerGenre = true;
        /// <summary>
        /// True to use different URLs for each genre, false to use one set of URLs and apply the genre to the search string (i.e. Traxsource uses the same URL for all genres and then refines by setting 'genreId' in the search string)
        /// </summary>
        public bool UseDifferentURLsPerGenre
        {
            get
            {
                return _useDifferentURLsPerGenre;
            }

            set
            {
                _useDifferentURLsPerGenre = value;
            }
        }

        /// <summary>
        /// Main domain of base datasource (i.e. https://www.beatport.com/)
        /// </summary>
        public string BaseDatasourceDomain { get; set; }

        /// <summary>
        /// True if media sources can be served from any domain
        /// </summary>
        public bool RelaxPreviewMediaRestrictions { get; set; }

        /// <summary>
        /// True if previews are time sensitive (like Trackitdown where it has a URL hash with a timestamp, so the URL can't be cached)
        /// </summary>
        public bool TimeSensitivePreviews { get; set; }

        /// <summary>
        /// Date format string to use with DateTime.TryParseExact
        /// </summary>
        public string DateFormat { get; set; }

        /// <summary>
        /// Tax rate for this datasource (if applicable) - this is just where we store the config.
        /// </summary>
        public double TaxRate { get;set; }

        /// <summary>
        /// Currency codes (e.g. GBP, EUR) that will attract the tax rate if it's set
        /// </summary>
        public List<String> CurrencyCodesForTaxRate { get; set; }

        /// <summary>
        /// If we're available in lossless and lossy then this is the weighting to apply to lossless
        /// </summary>
        public double LosslessWeighting { get; set; }

        /// <summary>
        /// How to charge for a lossless file if in charge mode.
        /// </summary>
        public LosslessChargeType LosslessChargeType { get; set; }

        /// <summary>
        /// Format key for the track's format type if it's lossy
        /// </summary>
        public string LossyFormatKey { get; set; }

        /// <summary>
        /// Format key for the track's format type if it's lossless
        /// </summary>
        public string LosslessFormatKey { get; set; }

        /// <summary>
        /// Format key for the stem's format type if it's lossy
        /// </summary>
        public string LossyStemFormatKey { get; set; }

        /// <summary>
        /// Format key for the stem's format type if it's lossless
        /// </summary>
        public string LosslessStemFormatKey { get; set; }

        /// <summary>
        /// Collection of formats that cover all the formats the datasource supports
        /// </summary>
        public List<ValidMusicFormat> AvailableFormats { get; set; }
        
        /// <summary>
        /// True if we need to set the currency to save doing lots of price checks when fetching from the datasource
        /// </summary>
        public bool CurrencyNeedsSettingOnSession { get; set; }

        /// <summary>
        /// Defines where to get the currency code from (i.e. could be from a fixed value or from a web hit or a download from API)
        /// </summary>
        public CurrencyDefinitionTypes CurrencyDefinitionType { get; set; }

        /// <summary>
        /// If the currency definition type is Fixed, then this is the fixed currency code to use
        /// </summary>
        public string FixedCurrencyCode { get; set; }

        /// <summary>
        /// True if the cart needs a login
        /// </summary>
        public bool CartRequiresLogin { get; set; }

        /// <summary>
        /// True if multiple items can be added to or can already be in the cart
        /// </summary>
        public bool CartIsMultiItemCapable { get; set; }

        /// <summary>
        /// The cart login URL used when cart login is required
        /// </summary>
        public String CartLoginURL { get; set; }

        /// <summary>
        /// URL used to view the user's cart (i.e. to see the total price)
        /// </summary>
        public string ViewCartURL { get; set; }

        /// <summary>
        /// URL used to add an item to the user's cart (mutliple catalogue numbers can be apped to this URL in the form of a query paramter with the name = theJoinParameter
        /// </summary>
        public String AddToCartURL { get; set; }

        /// <summary>
        /// True when IsCartMultiItemCapable and an the datasource cart accepts POST request with multiple catalogueNumbers in a comma seperated, but in the POST body, not in the query parameter
        /// </summary>
        public bool AddToCartIsPost { get; set; }

        /// <summary>
        /// Friendly title for this datasource for use as the sales charts type e.g. "On Sale Now" or "Bubbling" - it gets the datasource name in front of this so just has to be unique within the datasource at the moment.
        /// </summary>
        public string SalesChartTitle { get; set; }

        /// <summary>
        /// Friendly title for this datasource for use as the curated charts type e.g. "On Sale Now" or "Bubbling" - it gets the datasource name in front of this so just has to be unique within the datasource at the moment.
        /// </summary>
        public string CuratedChartTitle { get; set; }

        /// <summary>
        /// The WebClient request when using POST for AddToCart will set the content-type header based on this value
        /// if not set defaults to "application/x-www-form-urlencoded"
        /// </summary>
        public String CartPostContentType { get; set; }

        /// <summary>
        /// Collection of addtional http headers to send as part of the add to cart request
        /// When the data uses the key "ViewState" the 'ViewState' form variable is extracted from the AddToCart response and used in the body of the AddToCart request
        /// </summary>
        public List<String> AddToCartCustomHeaders { get; set; }

        /// <summary>
        /// Defaults to a single page of charts.
        /// </summary>
        int _maxPagesToFetchOnCharts = 1;
        /// <summary>
        /// The maximum number of search result pages to fetch on curated or sales charts
        /// </summary>
        public int MaxPagesToFetchOnCharts
        {
            get
            {
                return _maxPagesToFetchOnCharts;
            }

            set
            {
                _maxPagesToFetchOnCharts = value;
            }
        }

        /// <summary>
        /// True to suppress adding the first part of the transition from add to cart to view cart URL. This is likely used with AddToCartInBrowser and ViewCartURL
        /// </summary>
        bool _supressStampingViewCartURL;
        public bool SupressStampingViewCartURL
        {
            get
            {
                return _supressStampingViewCartURL;
            }

            set
            {
                _supressStampingViewCartURL = value;
            }
        }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        bool _addToCartSuppressAffiliateTag;
        public bool AddToCartSuppressAffiliateTag
        {
            get
            {
                return _addToCartSuppressAffiliateTag;
            }

            set
            {
                _addToCartSuppressAffiliateTag = value;
            }
        }

        string _cartLoggedInString;
        /// <summary>
        /// The collection of content that indicates the request is logged into a datasource cart system
        /// The collection is for when the string contains the word 'logout' and 'login'. Contains is used to do string comparisions
        /// </summary>
        public String CartLoggedInString
        {
            get 
            {
                return _cartLoggedInString;
            }

            set
            {
                _cartLoggedInString = value;
            }
        }

        /// <summary>
        /// Null unless the configuration sets it.
        /// </summary>
        string _addToCartReferer = null;
        /// <summary>
        /// Referer to send with add-to-cart requests.
        /// </summary>
        public string AddToCartReferer
        {
            get
            {
                return _addToCartReferer;
            }

            set
            {
                _addToCartReferer = value;
            }
        }

        /// <summary>
        /// Null unless the configuration sets it.
        /// </summary>
        string _addToCartClientAccepts = null;
        /// <summary>
        /// Accept header value to send with add-to-cart requests.
        /// </summary>
        public string AddToCartClientAccepts
        {
            get
            {
                return _addToCartClientAccepts;
            }

            set
            {
                _addToCartClientAccepts = value;
            }
        }

        /// <summary>
        /// True if we should obey 'AddToCartInBrowser' requests and actually add the browser relevant code, HTML, JAvascript etc to be able to add to the cart inside an embedded browser
        /// </summary>
        public bool AddToCartInBrowser { get; set; }

        /// <summary>
        /// One of these and/or the affiliate tag needs to be appended to every iutbound URL
        /// </summary>
        public string AffiliateId { get; set; }

        /// <summary>
        /// One of these and/or the affiliate tag needs to be appended to every iutbound URL
        /// </summary>
        public string AffiliateTag { get; set; }

        /// <summary>
        /// True if the affiliate tag is to be used, false if the affiliateID should be used
        /// </summary>
        public bool UseAffiliateTag { get; set; }

        /// <summary>
        /// When combined with the DrillDownMatchValue is used as the match the source should be like DrillDownScrapeConfig.MoreInfoUrl.PostProcessing.Find(type = get-attribute-text).Match
        /// The attribute is the attribute that identifies the album within an element but is separate to it. E.g. div id="speaker_1" ... and then other html elements have id="speaker_1_2"... to associate them. In this case the source would be set to 'id' because we're picking up the id value
        /// </summary>
        public TrackDataItemConfig DrillDownMatchSource { get; set; }

        /// <summary>
        /// Used to identify the attribute or other content that identifies a result as supporting drilling down on this content
        /// The attribute is the attribute that identifies the album within an element but is separate to it. E.g. div id="speaker_1" ... and then other html elements have id="speaker_1_2"... to associate them. In this case the value would be speaker_1.
        /// When this is not set all search result pages are processed, when is set all search result pages are processed on the first page but then essentially are drilled into after that and start on the second page until there are no more
        /// </summary>
        public string DrillDownMatchValue { get; set; }

        /// <summary>
        /// True if authentication can be used with this datasource
        /// </summary>
        public bool CanUseAuthentication { get; set; }

        /// <summary>
        /// True if authentication is required
        /// </summary>
        public bool AuthenticationRequired { get; set; }

        /// <summary>
        /// The authentication URL
        /// </summary>
        public string AuthenticationURL { get; set; }

        /// <summary>
        /// Text to find in the page to determine that we've succeeded
        /// </summary>
        public string AuthenticationSuccessCriteria { get; set; }

        /// <summary>
        /// Parameters to send when making the authentication request
        /// </summary>
        public List<SerializableKeyValuePair<string, string>> AuthenticationParameters { get; set; }

        /// <summary>
        /// Headers to send when making the authentication request
        /// </summary>
        public List<SerializableKeyValuePair<string, string>> AuthenticationHeaders { get; set; }

        /// <summary>
        /// The wallet key to look up when retrieving authentication credentials
        /// </summary>
        public string AuthenticationCredentialsWalletKey { get; set; }

        /// <summary>
        /// True if this datasource has offline content rights
        /// </summary>
        public bool HasOfflineContentRights { get; set; }

        /// <summary>
        /// The maximum number of request per minute we can make to this datasource.
        /// </summary>
        public int RequestRateLimitPerMinute { get; set; }

        /// <summary>
        /// The timeout in seconds for each HTTP Request
        /// </summary>
        public int FetchTimeoutSeconds { get; set; }

        /// <summary>
        /// If we're applying the track type and you can find the type in the document itself, store it here
        /// </summary>
        public TrackDataItemConfig MusicItemTypeIdentifier { get; set; }

        /// <summary>
        /// Prefix to append to the url when paginating. Example "&page=" to actually add in &page=2 for example when fetching a second page
        /// </summary>
        public string PaginationParameterIdentifier { get; set; }

        /// <summary>
        /// Defaults to false, so only the first chart page is parsed.
        /// </summary>
        bool _chartsArePaginated;
        /// <summary>
        /// Whether or not we need to parse 'next page' information when parsing the chart query html.
        /// 
        /// On Beatport, for example, we can search for tracks on the basis of just artist, but the sale charts can only search
        /// by artist AND genre. In cases where we only want to retrieve latest tracks for a single artist (without any reference
        /// to a genre) we need to know whether or not the returned charts are "paginated". If so, we have to hit every
        /// page to make sure we pick up all tracks.
        /// 
        /// If we hit every genre, with pagination, both the downloader here, and the UI grouping/sorting will have to figure
        /// out which tracks are new, and which are repeated on paged charts. The approach was deemed to expensive,
        /// and instead we only care about the most recent tracks (page 1) in all the genres.
        /// </summary>
        public bool ChartsArePaginated
        {
            get
            {
                return _chartsArePaginated;
            }

            set
            {
                _chartsArePaginated = value;
            }
        }

        /// <summary>
        /// Config for scraping/querying HTML track data
        /// </summary>
        public TrackDataHtmlScrapeConfig HtmlScrapeConfig { get; set; }

        /// <summary>
        /// Config for scraping/querying HTML track data for drilling into album targetted datasources like Trax Source
        /// </summary>
        public TrackDataHtmlScrapeConfig DrillDownScrapeConfig { get; set; }

        /// <summary>
        /// Config for scraping/querying Album JSON data and retrieving track data from those albums as a kind of API
        /// </summary>
        public TrackDataAlbumScrapeConfig AlbumScrapeConfig { get; set; }
    }
}
