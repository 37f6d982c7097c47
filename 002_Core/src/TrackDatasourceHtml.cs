/*
 * Scrapes track listings out of HTML pages for one configured datasource and builds the
 * add-to-cart URL for that datasource. A configuration object is copied into inherited settings
 * when the datasource is constructed. Extraction parses a page and selects one node per track row.
 * For each row it reads fields through configured paths, filters by genre and release date, and
 * turns the price into formats. It then returns the accepted tracks, a next-page URL, a count and
 * a cut-off flag. Shared instance state such as the current page, the row counter and two caches
 * is reset during each call.
 */
using System;
using System.Collections.Generic;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System.Collections.Specialized;
using log4net;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    public class TrackDatasourceHtml : TrackDatasource 
    {

        /// <summary>
        /// Scrape paths used by the one-argument-config extraction overload and by cover-art
        /// fetching; assigned only in the configuration constructor and readonly afterwards.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;

		internal TrackDatasourceHtml()
		{
            //used for reconstruction
        }

        /// <summary>
        /// Copies every datasource setting from the configuration onto the instance, so later calls
        /// read the instance and not the configuration (except where they use Configuration
        /// directly).
        /// </summary>
        internal TrackDatasourceHtml(TrackDatasourceConfig configuration) {

            this.Configuration = configuration;

            this.Genres = configuration.AvailableGenres;
            // AddRange appends to the existing list rather than replacing it.
            this.BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            this.BaseSearchURL = configuration.BaseSearchURL;
            this.IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            this.BaseDatasourceDomain = configuration.BaseDatasourceDomain;
            this.SetNameLabelAndDescription(configuration.Name, configuration.Label, configuration.Description);
            this.RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            this.DateFormat = configuration.DateFormat;
            this.TaxRate = configuration.TaxRate;
            this.LosslessWeighting = configuration.LosslessWeighting;
            this.LosslessChargeType = configuration.LosslessChargeType;
            this.CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            this.CurrencyDefinitionType = configuration.CurrencyDefinitionType;
            this.CartRequiresLogin = configuration.CartRequiresLogin;
            this.CartLoggedInString = configuration.CartLoggedInString;
            this.CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            this.CartLoginURL = configuration.CartLoginURL;
            this.ViewCartURL = configuration.ViewCartURL;
            this.AddToCartURL = configuration.AddToCartURL;
            this.AddToCartIsPost = configuration.AddToCartIsPost;
            this.CartPostContentType = configuration.CartPostContentType;
            this.AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;
            this.AddToCartInBrowser = configuration.AddToCartInBrowser;
            this.AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            this.AddToCartReferer = configuration.AddToCartReferer;
            this.SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            this.AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;
            this.HTMLScrapeConfig = configuration.HtmlScrapeConfig;
            this.AffiliateId = configuration.AffiliateId;
            this.AffiliateTag = configuration.AffiliateTag;
            this.UseAffiliateTag = configuration.UseAffiliateTag;
            this.FixedCurrencyCode = configuration.FixedCurrencyCode;
            this.UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            this.CanSearch = configuration.CanSearch;
            this.CanRecheckPrices = configuration.CanRecheckPrices;
            this.CanGetLatest = configuration.CanGetLatest;
            this.FindFriendly = configuration.FindFriendly;
            this.MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            this.UserAgent = configuration.UserAgent;
            this.FollowRequiredForExtraData = configuration.FollowRequiredForExtraData;
            
            // A custom user agent is pushed into the content fetcher only when one is configured;
            // otherwise the fetcher keeps whatever default it already has.
            if(!string.IsNullOrEmpty(configuration.UserAgent)) {
                this.ContentFetcher.SetUserAgent(configuration.UserAgent);
            }

        }
        /// <summary>
        /// Delegates to the overload below using the scrape configuration captured at construction.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl,string oResponseData, bool ignoreGenre, bool isSearch)
        {
            return this.ExtractTrackDataFromResponse(this.HTMLScrapeConfig,sourceUrl,oResponseData, ignoreGenre, isSearch);
        }

		/// <summary>
		/// Overload that accepts any scrape configuration, so the same extraction loop can be run
		/// with paths other than the datasource's own.
		/// </summary>
		public TrackFetchResult ExtractTrackDataFromResponse(TrackDataHtmlScrapeConfig scrapeConfig, string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch) 
        {
            // The raw page and its URL are kept on the instance while this call runs, making the
            // page being parsed visible to other members.
            this.CurrentRawPageSource = oResponseData;
            this.CurrentUrl = sourceUrl;

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(oResponseData);
            TrackDatasource.LogWriter.Debug("HTML loaded");

            // Set once any row older than the start threshold is seen; passed on to build the
            // next-page URL and to the result.
            bool cutOff = false;

            List<DLL_Track> extractedTracks = new List<DLL_Track>();
            int tracksExtracted = 0;

            // Tracks the newest parsable release date, including dates of rows later skipped as
            // future-dated.
            DateTime mostRecentReleaseDateExtracted = DateTime.MinValue;

            // Cleared before and after extraction so content fetched for one page is never reused
            // for another.
            GetFromUrlCache.Clear();

            TrackDatasource.LogWriter.Debug("Getting track items");
            // With no root XPath configured, "." selects the document node itself, so the whole
            // page is treated as a single row. HtmlAgilityPack's SelectNodes returns null rather
            // than an empty collection when nothing matches, which the null check handles.
            HtmlNodeCollection htmlTrackRows = doc.DocumentNode.SelectNodes(!string.IsNullOrEmpty(scrapeConfig.RootTracksElementXPath)? scrapeConfig.RootTracksElementXPath : ".");
            if(htmlTrackRows != null) 
            {
                List<string> activeGenres = GetActiveGenres();
                
                TrackDatasource.LogWriter.Debug(String.Format("Track items extracted [{0}]",htmlTrackRows.Count));

                // CurrentTrackNumber counts every row visited, including rows later skipped, and
                // TracksThisBatch holds the row total, so the pair reports progress through this
                // page.
                CurrentTrackNumber = 0;
                TracksThisBatch = htmlTrackRows.Count;
                foreach(HtmlNode trackNode in htmlTrackRows) 
                {

                    // A pending stop ends the loop early, but tracks already collected are still
                    // returned and the next-page URL is still built.
                    if(BackgroundJobManager.StopIsPending()) {
                        TrackDatasource.LogWriter.Warn("Name["+this.Name+"] Background job cancel is pending so cancelled extraction");
                        break;
                    }

                    CurrentTrackNumber += 1;

                    TrackDatasource.LogWriter.Debug(String.Format("Extracting track number [{0}]",CurrentTrackNumber));
                    
                    
                    if(BackgroundJobManager.StopIsPending()) {
                        break;
                    }

                    // Per-track cache is emptied at the start of each row so values from the
                    // previous row cannot leak into this one.
                    TrackDataCache.Clear();

                    string moreInfoUrl = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.MoreInfoUrl,"MoreInfo");
                    TrackDatasource.LogWriter.Debug("moreInfoUrl["+moreInfoUrl+"]");
                    // IsCompilation is instance state and is reset for every row before the
                    // various-artists check can set it.
                    this.IsCompilation = false;




					if(scrapeConfig.VariousArtistsIdentifier != null) 
                    {
						// A null result becomes an empty string so the comparisons below cannot
						// throw. The value is trimmed and lower-cased, so "Various Artists", "
						// VARIOUS " and "V/A" all mark the row as a compilation.
						string va_check = GetValueFromConfiguredPath (trackNode, scrapeConfig.VariousArtistsIdentifier,"VariousArtistsIdentifier") ?? "";
						if(va_check.Trim().ToLower().Equals("various artists") || va_check.Trim().ToLower().Equals("various") || va_check.Trim().ToLower().Equals("v/a")) {
							this.IsCompilation = true;
						}
					}

                    TrackDatasource.LogWriter.Debug(String.Format("IsCompilation[{0}]",this.IsCompilation));

                    string trackTitle = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.Title,"Title");
                    TrackDatasource.LogWriter.Debug("trackTitle[" +trackTitle+"]");

                    string trackMixname = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.MixName,"MixName");
                    TrackDatasource.LogWriter.Debug("trackMixname["+trackMixname+"]");

                    // A row without a title is skipped entirely and is not counted as extracted.
                    if(!string.IsNullOrEmpty(trackTitle)) 
                    {
                        if(!string.IsNullOrEmpty(trackMixname)) 
                        {
                            // The mix name is appended in parentheses, e.g. title "Song" and mix
                            // "Extended Mix" give "Song (Extended Mix)", and the combined form is
                            // stored under the "Title" key.
                            trackTitle += "" + " (" + trackMixname + ")";
                            this.SetOtherValue("Title",trackTitle);
                        }

                    } else {
                        TrackDatasource.LogWriter.Warn("["+this.Name+"] Failed extracting Title");
                        continue;
                    }

                    string trackArtist = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.Artist,"Artist");
                    TrackDatasource.LogWriter.Debug("trackArtist["+trackArtist+"]");

                    // Re-reads the title from the "Title" other-value store, which holds the
                    // combined title whenever a mix name was found above.
                    trackTitle = this.GetValueFromOtherValue("Title");

                    string trackRemixer = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.Remixer,"Remixer");

                    TrackDatasource.LogWriter.Debug("trackRemixer["+trackRemixer+"]");
                    string trackPublishingLabel = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.PublishingLabel,"Label");
                    TrackDatasource.LogWriter.Debug("trackPublishingLabel["+trackPublishingLabel+"]");

                    string releaseTitle = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.FromReleaseTitle,"ReleaseTitle");
                    TrackDatasource.LogWriter.Debug("releaseTitle["+releaseTitle+"]");

                    string[] trackGenres = new string[]{};

                    string current = this.GetCurrentGenre();

                    // When the configuration says so, the genre being browsed replaces any genre
                    // scraped from the row.
                    if(this.Configuration.GetGenreFromCurrent && !string.IsNullOrEmpty(current)) 
                    {
                        trackGenres = new string[]{current};

                        if(TrackDatasource.LogWriter.IsDebugEnabled)
                        {
                            TrackDatasource.LogWriter.Debug("Built genres from Current["+current+"] Genres["+CommonHelper.StringArrayToString(trackGenres,",")+"]");
                        }

                    } else {
                        string rawGenres = GetValueFromConfiguredPath(trackNode,scrapeConfig.Genres,"Genre");
                        
                        if(!string.IsNullOrEmpty(rawGenres)) {
                            // Split on commas only, without trimming, so "House, Techno" yields
                            // "House" and " Techno".
                            trackGenres = rawGenres.Split(',');
                        }

                        if(TrackDatasource.LogWriter.IsDebugEnabled)
                        {
                            TrackDatasource.LogWriter.Debug("Built genres from configured path rawGenres["+rawGenres+"] Genres["+CommonHelper.StringArrayToString(trackGenres,",")+"]");
                        }
                    }
                 
                    // Genre filtering only happens when the row produced genres. Because & binds
                    // tighter than ||, the filter runs when ignoreGenre is false, or when this is
                    // a search and the datasource does not ignore genre when searching. For
                    // example, ignoreGenre true with isSearch true and IgnoreGenreWhenSearching
                    // false still filters.
                    if(trackGenres.Length > 0) 
                    {
                        if(!ignoreGenre || !this.IgnoreGenreWhenSearching & isSearch) 
                        {
                            if(!StringHelper.AnyStringMatchesInArrays(trackGenres,activeGenres.ToArray(),true))
                            {
                                TrackDatasource.LogWriter.Debug(string.Format("None of the Genres[{0}] are Active[{1}] so stopped extraction",trackGenres,activeGenres));
                                continue;
                            }
                        }
                    }

                    // Validation may remove genres, which is why the empty check follows it.
                    if(this.Configuration.ValidateGenres) 
                    {

                        trackGenres = ValidateGenres(trackGenres);
                        TrackDatasource.LogWriter.Debug("Validated Genres [" + CommonHelper.StringArrayToString(trackGenres,",") +"]");
                    }

                    if(trackGenres.Length == 0) 
                    {

                        // Rows never end with an empty genre list: the configured fallback genre
                        // is used if set, otherwise "Unspecified".
                        trackGenres = (!string.IsNullOrEmpty(this.Configuration.FallbackGenre)) ? new string[1]{this.Configuration.FallbackGenre} : new string[1]{"Unspecified"};
                        TrackDatasource.LogWriter.Debug("No genres so fell back to Genres[" + CommonHelper.StringArrayToString(trackGenres,",") +"]");
                    }

                    string rawReleaseDate = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.ReleaseDate,"ReleaseDate");
                    string dateFormat = this.DateFormat;

                    // A date format on the release-date field overrides the datasource-wide
                    // format. The release-date path object is dereferenced here, so it must be
                    // configured.
                    if(!string.IsNullOrEmpty(scrapeConfig.ReleaseDate.DateFormat)) 
                    {
                        dateFormat = scrapeConfig.ReleaseDate.DateFormat;
                    }

                    DateTime trackReleaseDate = (!string.IsNullOrEmpty(dateFormat)) ? StringHelper.ConvertStringToDateUsingFormat(rawReleaseDate,dateFormat) : StringHelper.ConvertStringToDate(rawReleaseDate);

                    // DateTime.MinValue is treated as a failed parse. Such a row is logged and
                    // dropped without being counted.
                    if(trackReleaseDate.Equals(DateTime.MinValue)) 
                    {

                        TrackDatasource.LogWriter.Warn("[" + this.Name + "] Failed parsing extracted ReleaseDate ["+rawReleaseDate+"] into DateTime object");
                        
                    } else {
                        
                        // With a "MMMM yyyy" format the parsed day carries no meaning, so today's
                        // day of month is used. For a month shorter than today's day, the month's
                        // last day is used instead, e.g. parsing "February 2021" on the 30th gives February 28.
                        if(!string.IsNullOrEmpty(dateFormat) && dateFormat.Equals("MMMM yyyy")) {

                            if(trackReleaseDate>DateTime.MinValue) 
                            {
                                trackReleaseDate = new DateTime(trackReleaseDate.Year,trackReleaseDate.Month,Math.Min(DateTime.Now.Day,DateTime.DaysInMonth(trackReleaseDate.Year,trackReleaseDate.Month)));
                            }

                        }

                        // Updated before the future-date check, so a future-dated row can still
                        // become the most recent date reported.
                        if(trackReleaseDate > mostRecentReleaseDateExtracted) {
                            mostRecentReleaseDateExtracted = trackReleaseDate;
                        }

                        // Future-dated rows are skipped but not counted when the configuration
                        // asks to stop on them.
                        if(this.Configuration.StopWhenReleaseDateInFuture && trackReleaseDate.Date > DateTime.Today) 
                        {
                            TrackDatasource.LogWriter.Debug(string.Format("Release date in the future, TrackRDate[{0}] Today[{1}] Artist[{2}], stopping data extraction for this track",trackReleaseDate.Date,DateTime.Today,trackArtist));


                        } else if(!isSearch && trackReleaseDate.Date < this.TrackReleaseDateStartThreshold.Date) {

                            cutOff = true;

                            TrackDatasource.LogWriter.Debug(string.Format("Older track found, TrackRDate[{0}] FromDate[{1}] Artist[{2}], stopping data extraction for this track",trackReleaseDate.Date,TrackReleaseDateStartThreshold.Date,trackArtist));

                            tracksExtracted += 1;

                        } else {


                            
                            string catNumber =this.GetValueFromConfiguredPath(trackNode,scrapeConfig.CatalogueNumber,"CatNumber");
                            TrackDatasource.LogWriter.Debug("catNumber["+catNumber+"]");

                            // Only a null catalogue number rejects the row; an empty string passes
                            // through to the price and format steps.
                            if(catNumber == null) {
                                TrackDatasource.LogWriter.Error("["+this.Name+"] Failed extracting CatNumber for track Title[" + trackTitle + "] Artist[" + trackArtist + "]");
                            } else {

                                string previewUrl = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.PreviewUrl,"PreviewURL");

                                TrackDatasource.LogWriter.Debug("previewUrl["+previewUrl+"]");

                                int bpm = 0;

                                // A BPM that fails int.Parse, such as "128.5", is logged and left
                                // at 0, and the track is still kept.
                                if(scrapeConfig.Bpm!=null) {
                                    try{
                                        string _bpm = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.Bpm,"BPM");
                                        if(!string.IsNullOrEmpty(_bpm)) {
                                            bpm = int.Parse(_bpm);
                                        }
                                    } catch(Exception e) {
                                        TrackDatasource.LogWriter.Error("["+this.Name+"] Failed extracting BPM",e);
                                    }
                                }

                                TrackDatasource.LogWriter.Debug(String.Format("bpm[{0}]",bpm));

                                string rawPriceString = "";
                                PriceData trackPrice = null;

                                // Extraction or conversion failures leave trackPrice null, which
                                // the check below treats the same as a missing price.
                                try{
                                    rawPriceString = GetValueFromConfiguredPath(trackNode,scrapeConfig.Price,"Price");
                                    trackPrice = this.ConvertRawPriceToCurrency(rawPriceString);

                                } catch(Exception e) {
                                    TrackDatasource.LogWriter.Error("["+this.Name+"] Failed extracting Price",e);
                                }

                                
                                // A null or negative price drops the row without counting it.
                                if(trackPrice == null || trackPrice.Price < 0) 
                                {
                                    if(trackPrice == null )
                                        TrackDatasource.LogWriter.Warn("No price data extracted from RawPriceString[" + rawPriceString + "] Price[NULL]");
                                    else
                                        TrackDatasource.LogWriter.Warn(String.Format("No price data extracted from RawPriceString[{0}] Price[{1}]",rawPriceString,trackPrice.Price));

                                } else {

                                    // The single scraped price is expanded into the list of
                                    // purchasable formats tied to the catalogue number; each is
                                    // attached below under this datasource's name.
                                    List<PriceData> formats = this.CreateFormats(trackPrice, catNumber);

                                    string coverUrl = this.GetValueFromConfiguredPath(trackNode,scrapeConfig.CoverUrl,"CoverUrl");

                                    TrackDatasource.LogWriter.Debug("coverUrl["+coverUrl+"]");

                                    // The raw fields are normalised into the standard track shape
                                    // before release title, prices, source and BPM are attached.
                                    DLL_Track track = TrackComparisonManager.TransformRawTrackToStandardFormat(
                                        new DLL_Track(
                                            trackTitle,
                                            trackArtist, 
                                            trackRemixer,
                                            trackPublishingLabel,
                                            trackGenres,
                                            trackReleaseDate,
                                            previewUrl,
                                            coverUrl
                                            ));

                                    track.FromReleaseTitle = releaseTitle;

                                    foreach (PriceData priceData in formats)
                                    {
                                        track.AddPrice(this.Name,priceData);
                                    }

                                    track.AddSource(this.Name,moreInfoUrl);
                                    track.Bpm = bpm;

                                    // Only tracks that pass IsEnoughTrackData are returned and
                                    // counted; the rest are logged with the source URL.
                                    if(this.IsEnoughTrackData(track)) 
                                    {
                                        extractedTracks.Add(track);

                                        TrackDatasource.LogWriter.Debug("EXTRACTED "+track.DumpTrackData(true));

                                        tracksExtracted += 1;
                                    }

                                    else {
                                        TrackDatasource.LogWriter.Warn("Insufficient extracted track data, Name[" + this.Name + "] SourceURL["+sourceUrl + "] EXTRACTED: "+track.DumpTrackData(true));
                                    }

                                }
                            }
                        }
                    }
                }
            } else {
                TrackDatasource.LogWriter.Debug("No Relevant Rows Extracted from HTML");
            }

            // The next-page link is read from the whole document, not from a row.
            string nextPageUrl = this.GetValueFromConfiguredPath(doc.DocumentNode,scrapeConfig.NextPageUrl,"NextPage");

            // A positive search limit wins for searches. Otherwise a positive get-latest limit
            // applies, even to a search whose own limit is 0. If neither applies, the default is
            // used.
            int maxPagesToFetch = DefaultMaxPagesToFetch;
            
            if(isSearch && Configuration.MaxSearchPagesToFetch>0) {
                maxPagesToFetch = Configuration.MaxSearchPagesToFetch;
            } else if(Configuration.MaxGetLatestPagesToFetch>0) {
                maxPagesToFetch = Configuration.MaxGetLatestPagesToFetch;
            }

            string nextUrl = this.BuildNextPageURL(sourceUrl, nextPageUrl, cutOff, tracksExtracted,maxPagesToFetch);



            GetFromUrlCache.Clear();

            return new TrackFetchResult(extractedTracks,nextUrl,tracksExtracted,cutOff,mostRecentReleaseDateExtracted);
        }


        /// <summary>
        /// Fetches and parses the given page on every call and returns its root node; nothing is
        /// stored between calls.
        /// </summary>
        private HtmlNode CacheMoreInfoPageContent(string moreInfoUrl) {
            string  content = this.ContentFetcher.GetContent(moreInfoUrl, 0);

            HtmlDocument doc = new HtmlDocument();

            doc.LoadHtml(content);

            return doc.DocumentNode;
        }

       
        /// <summary>
        /// A cover URL containing "FETCH:" marks cover art that must be found on another page. The
        /// marker is removed, that page is parsed, and the cover URL's post-scrape path is applied
        /// to it. For example "FETCH:/release/42" fetches "/release/42". The resolved URL
        /// overwrites track.CoverURL, so a later call downloads directly.
        /// </summary>
        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            if(track.CoverURL.Contains("FETCH:")) {
                string url = track.CoverURL.Replace("FETCH:","");
                HtmlNode node = CacheMoreInfoPageContent(url);

                track.CoverURL = this.GetValueFromConfiguredPath(node,HTMLScrapeConfig.CoverUrl.PostScrapeAction,"CoverURLFetch");
            }

            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }
        
        /// <summary>
        /// For multi-item carts, each query parameter of the add-to-cart URL is repeated once per
        /// track with an indexed key. __CATNO__ and __FORMAT__ are replaced from that track's first
        /// price.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            
            string url = "";
            if(this.CartIsMultiItemCapable) {
                
                // The base URL is kept and only the query string is rebuilt.
                URLStructure currentAddToCartStructure = Utils.GetStructureFromURL(this.AddToCartURL);
                NameValueCollection queryParams = Utils.ParseQueryString(currentAddToCartStructure.GetQueryString(), true);
                
                string newParams ="";

                // Example: query "id=__CATNO__&f=__FORMAT__" with tracks A1 and B2, both in format
                // mp3, gives "id[0]=A1&f[0]=mp3&id[1]=B2&f[1]=mp3". Every track needs at least one
                // price, since Prices[0] is read.
                for (int t=0; t<tracks.Count; t++)
                {

                    foreach(string key in queryParams.AllKeys) {
                        string value = queryParams[key];

                        value = value.Replace("__CATNO__", tracks[t].Prices[0].CatNumber);
                        value = value.Replace("__FORMAT__", tracks[t].Prices[0].Format);

                        if(!string.IsNullOrEmpty(newParams)) {
                            newParams += "&";
                        }
                        newParams = newParams + key + "[" + t.ToString() + "]=" + value;
                    }

                }

                url = currentAddToCartStructure.GetBaseUrl() + "?" + newParams;

            } else {
                // Single-item carts use the configured URL unchanged, with no placeholder
                // substitution here.
                url = this.AddToCartURL;
            }

            // The affiliate tag is appended unless the datasource is configured to suppress it for
            // cart URLs.
            if(this.AddToCartSuppressAffiliateTag) {
                return url;
            } else {
				return AddAffiliateTag(url);
            }
        }
    }
}
