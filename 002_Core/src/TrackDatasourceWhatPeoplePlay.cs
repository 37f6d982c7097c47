using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Core.Generic;
using APICommon.TrackComparison;

namespace Core
{
    /// <summary>
    /// Track datasource that extracts releases, tracks and prices from the WhatPeoplePlay listing pages.
    /// Records the newest release date found so callers can decide how far back to keep extracting.
    /// </summary>
    public class TrackDatasourceWhatPeoplePlay : TrackDatasourceWithConfig
    {
        internal TrackDatasourceWhatPeoplePlay(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Overriden because this site has the catalogue number on the URL, does not use $cart_id
        /// </summary>
        /// <param name="track"></param>
        /// <param name="lossless"></param>
        /// <returns></returns>
        internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless)
        {
            // Only the last matching price wins: if several prices from this datasource share the
            // requested format kind, the one added latest to track.Prices is used.
            DLL_TrackPrice foundTrack = null;
            foreach (DLL_TrackPrice trackPrice in track.Prices)
            {
                //Ensure we find by the right datasource first
                if (trackPrice.Source.Equals(Name))
                    if (trackPrice.Format.Equals("WAV") && lossless || !trackPrice.Format.Equals("WAV") && !lossless)
                    {
                        foundTrack = trackPrice;
                    }
            }

            // No cart link without a catalogue number, because it is the only token substituted
            // into AddToCartURL here.
            if (foundTrack != null && !string.IsNullOrEmpty(foundTrack.CatNumber))
            {
                // For a WAV price the catalogue number already carries the "w" prefix added during
                // extraction, so it goes into the link as stored.
                string url = AddToCartURL.Replace("__CATNO__", foundTrack.CatNumber);
                url = ReplaceFormatToken(url, lossless);
                return AddAffiliateTag(url);
            }

            // Null means no price for this datasource and format, or one with an empty catalogue
            // number.
            return null;
        }

        /// <summary>
        /// Sales and curated chart URLs are matched exactly against the configured lists; either
        /// list may be null.
        /// </summary>
        private bool IsStoreChartsRequest(string url)
        {
            return (Configuration.BaseSalesChartURLs != null && Configuration.BaseSalesChartURLs.Contains(url)) ||
                   (Configuration.BaseCuratedChartURLs != null && Configuration.BaseCuratedChartURLs.Contains(url));
        }

        /// <summary>
        /// Completes track extraction for a given HTML response
        /// </summary>
        /// <param name="sourceUrl">The URL the resulting HTML has been fetched from</param>
        /// <param name="ignoreGenre">Ignore Genres from configuration</param>
        /// <param name="isSearch">TrackDatasource Search</param>
        /// <returns>TrackFetchResult</returns>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData,
                                                                      bool ignoreGenre, bool isSearch)
        {
            HtmlDocument oDoc = new HtmlDocument();
            oDoc.LoadHtml(oResponseData);
            TrackDatasource.LogWriter.Debug("HTML loaded");

            // The URL cache is cleared before and after extraction so fetched data never carries
            // over between pages.
            GetFromUrlCache.Clear();

            List<DLL_Track> tracks = new List<DLL_Track>();
            bool foundOlderTrack = false;
            int trackCount = 0;
            // DateTime.MinValue is kept when no release date is parsed, so callers get that value
            // for a page with no dated tracks.
            DateTime newestTrackDateFound = DateTime.MinValue;

            //Start extraction of tracks from each item on the page
            String trackPath = ".//div[@class='listItem ' or @class='listItem listItem_bgCol']";
            // SelectNodes returns null rather than an empty collection when nothing matches, hence
            // the null check below.
            HtmlNodeCollection tracksHtml = oDoc.DocumentNode.SelectNodes(trackPath);

            //Ensure we have tracks to process
            if (tracksHtml != null)
            {
                foreach (HtmlNode track in tracksHtml)
                {
                    // A pending stop ends the page early; tracks gathered so far are still
                    // returned and pagination is still judged on trackCount.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }
                    string releaseUrl = GetAttributeValue(track, "./div[@class='col_2']/div/p/a", "href");
                    if (releaseUrl != null)
                    {
                        // The href is relative, so the datasource domain is prefixed to form an
                        // absolute release URL.
                        releaseUrl = BaseDatasourceDomain + releaseUrl;
                    }

                    string artist = GetHtmlNodeValue(track, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");
                    string release = GetHtmlNodeValue(track, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[2]");

                    //WhatPeoplePlay genre is in the headline.  Needs parsing out in case its a group eg "Trance,House"?
                    List<string> trackGenres = new List<string>();
                    string genres = GetHtmlNodeValue(track, "./div[@class='headline']/div[@class='headline_3']");
                    // A missing headline becomes "Unspecified", which only survives the genre
                    // filter on non-chart searches or when that genre is active.
                    if (genres == null) genres = "Unspecified";
                    foreach (string genre in genres.Split(','))
                    {
                        // Plain searches keep every genre; chart requests and normal fetches keep
                        // only active genres.
                        if ((isSearch && !IsStoreChartsRequest(sourceUrl)) || ActiveGenres.Contains(genre))
                        {
                            trackGenres.Add(genre);
                        }
                    }

                    //If no matched genres found then for the record, skip the track, the outer loop will take care of going to next track
                    if (trackGenres.Count == 0)
                    {
                        //Record that track has been found, used for ReleaseFrom checking later
                        trackCount++;
                        // Items skipped for genre still count toward trackCount so pagination
                        // continues past a page made up of filtered genres.
                        continue;
                    }

                    //WPP does not have an identified for the track so skip this and fail if track has no name because we have nothing to uniquely identify the track
                    DateTime releaseDate;

                    string rDate = GetHtmlNodeValue(track, "./div[@class='headline']/div[@class='headline_1']");
                    if (rDate != null)
                    {
                        // Only the first 10 characters are parsed, e.g. "15-08-2018 New" becomes
                        // "15-08-2018"; a shorter string skips only this item.
                        if (rDate.Length < 10)
                        {
                            TrackDatasource.LogWriter.Warn("[" + Name + "] Release date too short [" + rDate + "], Jumping to next");
                            continue;
                        }
                        rDate = rDate.Substring(0, 10);
                        // Falls back to "dd-MM-yyyy" when the helper cannot tell the order of the
                        // dash-separated parts.
                        string strFormat = Utils.GetFormatFromDateString(rDate, "-") ?? "dd-MM-yyyy";

                        try
                        {
                            releaseDate = DateTime.ParseExact(rDate, strFormat,
                                                              CultureInfo.InvariantCulture);
                            if (releaseDate > newestTrackDateFound)
                            {
                                newestTrackDateFound = releaseDate;
                            }
                            TrackDatasource.LogWriter.Debug("RDate[" + releaseDate + "]");
                        }
                        catch (Exception exp)
                        {
                            TrackDatasource.LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + rDate + "] using format [" + strFormat +
                                       "], Jumping to next");
                            // An unparseable date skips only this item and does not stop the page.
                            continue;
                        }
                    }
                    else
                    {
                        TrackDatasource.LogWriter.Debug("Jumping to next");
                        continue;
                    }
                    //Do not record track if ReleaseDate extracted less then the threshold
                    if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                    {
                        foundOlderTrack = true;
                        TrackDatasource.LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + releaseDate.Date +
                                   "] FromDate[" + TrackReleaseDateStartThreshold.Date + "]");
                        break;
                    }

                    //image is embedded in an <a> tag, need to extract that
                    TrackDatasource.LogWriter.Debug("Extracting CoverURL");

                    string ImageTag = GetAttributeValue(track, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
                    if (ImageTag != null)
                    {
                        // The "/medium/" path segment is swapped for "/large/" to get the larger
                        // cover image.
                        ImageTag = BaseDatasourceDomain + ImageTag.Replace("/medium/", "/large/");
                    }
                    TrackDatasource.LogWriter.Debug("CoverURL[" + ImageTag + "]");

                    //Catalogue Number extraction
                    string CatNoAttribute = "href";
                    string CatNoPrefix = "javascript:playRelease(";
                    string CatNoSuffix = ");";

                    // Plain search results carry the release id in an onclick with quoted
                    // arguments, while listings and charts use an href with a javascript: call.
                    if (isSearch && !IsStoreChartsRequest(sourceUrl))
                    {
                        CatNoAttribute = "onclick";
                        CatNoPrefix = "playRelease('";
                        CatNoSuffix = "');";
                    }
                    string catNo = GetAttributeValue(track, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", CatNoAttribute);
                    if (catNo != null)
                    {
                        // Any remaining single quotes are stripped so only the bare id is left to
                        // check.
                        catNo = catNo.Replace(CatNoPrefix, "").Replace(CatNoSuffix, "").Replace("'","");
                    }

                    // Items without a numeric id are skipped, because the id is needed to fetch
                    // the release's tracks.
                    if (catNo == null || !StringHelper.StringIsNumber(catNo))
                    {
                        TrackDatasource.LogWriter.Warn("Failed to extract catalogue number");
                        continue;
                    }

                    //Go to the track detail page for the extended track data
                    WPPData extendedTrackDetails = ResolveExtendedTrackData(catNo);

                    if (extendedTrackDetails != null)
                    {
                        // One listing item expands into one track per entry in the release list,
                        // all sharing the item's artist, genres, date, cover and release URL.
                        foreach (WPPReleaseTrack oData in extendedTrackDetails.releaselist)
                        {
                            string trackName = oData.name.Trim();
                            string title = oData.title.Trim();
                            int bpm = oData.bpm;

                            //WPP generate the preview url
                            string previewUrl = BaseDatasourceDomain + oData.path + ".mp3";

                            TrackDatasource.LogWriter.Debug("PreviewURL[" + previewUrl + "]");

                            //Prices need to be determined later
                            List<PriceData> trackPrices = new List<PriceData>();

                            TrackDatasource.LogWriter.Debug("RawPrice[" + oData.price + "]");

                            //WPP just provide a single price for Euros
                            PriceData price = ConvertRawPriceToCurrency("€" + oData.price);
                            price.Format = "320 MP3";
                            // The track id serves as the cart catalogue number for the MP3 format.
                            price.CatNumber = oData.track_id;
                            trackPrices.Add(price);

                            //WAVs are priced higher, so create a copy of the price with the lossless weighting added
                            PriceData price_lossless = new PriceData(price);
                            price_lossless.Format = "WAV";
                            // The WAV price is derived from the MP3 price plus the lossless
                            // weighting, in the same currency.
                            price_lossless.Price = AddLosslessWeighting(price.Price, price.CurrencyCode);
                            
                            //WPP labels have two different artists so it was suffixed to differentiate
                            price_lossless.CatNumber = "w" + price.CatNumber;

                            trackPrices.Add(price_lossless);

                            //Record that track has been found, used for ReleaseFrom checking later
                            trackCount++;

                            //Add to tracks found
                            DLL_Track newTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, trackName, "", artist, trackGenres.ToArray(), releaseDate, previewUrl, ImageTag));

                            //Set the track Prices.  Different to other datasources as the catalogue number is the unique id per format so were recording it on the price object
                            //Record each applicable track price into the track
                            foreach (PriceData price_entry in trackPrices)
                            {
                                newTrack.AddPrice(Name, price_entry);
                            }

                            //Remember where this track is been extracted from
                            newTrack.AddSource(Name, releaseUrl);

                            //Remember the real Release Title so that can be used if this track is synced back to the datasources
                            newTrack.FromReleaseTitle = release;

                            //Store the BPM
                            newTrack.Bpm = bpm;

                            if (IsEnoughTrackData(newTrack))
                            {
                                tracks.Add(newTrack);
                                TrackDatasource.LogWriter.Debug("EXTRACTED " + newTrack.DumpTrackData(true));
                            }
                            else
                            {
                                TrackDatasource.LogWriter.Warn(String.Format("Insufficient extracted track data, Name[{0}] SourceURL[{1}] EXTRACTED: {2}",
                                                             Name, sourceUrl, newTrack.DumpTrackData(true)));
                            }
                        }
                    }
                }
            }
            else
            {
                TrackDatasource.LogWriter.Debug("Missing Info Cells or basic track data");
            }

            //Specific website pagination processing
            string nextPageURL = null;

            TrackDatasource.LogWriter.Debug("More pages? OlderTrackFound[" + foundOlderTrack + "] noOfRawTracks[" + trackCount + "]");
            // A next page is requested only when no older track was met and at least one raw item
            // was counted, including genre-skipped ones.
            if (!foundOlderTrack && trackCount > 0)
            {
                nextPageURL = GetNextPageUrl(sourceUrl, isSearch);
            }

            GetFromUrlCache.Clear();

            return new TrackFetchResult(tracks, nextPageURL, trackCount, foundOlderTrack, newestTrackDateFound);
        }

        /// <summary>
        /// Builds the URL of the next page of results from the current source URL
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="isSearch"></param>
        /// <returns></returns>
        public string GetNextPageUrl(string sourceUrl, bool isSearch)
        {
            // When the URL has no page segment or the number after it does not parse, the current
            // page is taken to be 1.
            int currentPage = 1;
            //sourceUrl look like
            //http://www.whatpeopleplay.com/electronica-techno/requestdate/1533967334/page/1

            string navType = "page";

            if (isSearch)
            {
                // Search results paginate under "showall" rather than "page".
                navType = "showall";
            }

            // The first occurrence of the nav word is used, so a word such as "page" appearing
            // earlier in the URL would be matched instead.
            int startOfPage = sourceUrl.IndexOf(navType, StringComparison.Ordinal);

            if (startOfPage > -1)
            {
                string pageUrlSection = sourceUrl.Substring(startOfPage);

                int page;
                // The text after the first slash following the nav word must be a bare integer,
                // e.g. "page/3" gives 3; "page/3/x" fails and falls back to 1.
                if (int.TryParse(pageUrlSection.Substring(pageUrlSection.IndexOf("/", StringComparison.Ordinal) + 1), out page))
                {
                    currentPage = page;
                }
            }

            TrackDatasource.LogWriter.Debug("Building next page link, current page [" + currentPage + "]");

            currentPage++;

            string nextPageUrl;
            if (startOfPage == -1)
            {
                // Without an existing segment it is appended directly, e.g.
                // ".../requestdate/1533967334/" becomes ".../requestdate/1533967334/page/2"; no
                // slash is inserted.
                nextPageUrl = sourceUrl + navType + "/" + currentPage;
            }
            else
            {
                // Everything from the nav word onward is replaced, e.g. ".../page/3" becomes
                // ".../page/4".
                nextPageUrl = sourceUrl.Substring(0, startOfPage) + navType + "/" + currentPage;
            }

            return nextPageUrl;
        }

        /// <summary>
        /// Returns list of tracks using specified search criteria
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <returns></returns>
        public override List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
        {
            List<DLL_Track> tracksFound = new List<DLL_Track>();

            bool moreSearchPages = true;
            int pageCounter = 0;

            //make sure tracks are always on Pending when searching
            PreSessionActions();

            if (CurrencyNeedsSettingOnSession)
            {
                SetCurrencyOnSession();
            }

            TrackDatasource.LogWriter.Debug("Searching trackdata from [" + Name + "]..");

            // Search is capped at 10 pages and also stops on a background stop request or when a
            // page reports no further page.
            while (moreSearchPages && !BackgroundJobManager.StopIsPending() && pageCounter < 10)
            {
                string trackSearchURL = BuildTrackSearchURL(searchCriteria, pageCounter + 1, false);
                NameValueCollection postParameters = BuildTrackSearchParameters(searchCriteria);
                TrackFetchResult attempt;

                //Extract the matching tracks, defaults to newest first.
                try
                {
                    attempt = GetTracksFromSearchURL(trackSearchURL, postParameters, IgnoreGenreWhenSearching, true);
                }
                catch (ContentFetchException exp)
                {
                    TrackDatasource.LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exp,
                                              GetName() + " Failed extracting tracks from URL during Search", false));
                    // Fetch failures are logged with context and then rethrown, so search gives no
                    // partial results.
                    throw;
                }

                if (attempt != null)
                {
                    // A null result leaves moreSearchPages unchanged, so the loop relies on the
                    // page cap to end.
                    moreSearchPages = attempt.IsAnotherPageToFetch();
                }

                pageCounter++;
                
                if (attempt != null)
                {
                    TrackDatasource.LogWriter.Debug("Page " + pageCounter + " - " + attempt.GetTracksFound().Count + " tracks found on page");
                    //Validate as usual
                    foreach (DLL_Track foundTrack in attempt.GetTracksFound())
                    {
                        if (searchCriteria.LooseMatches(foundTrack))
                        {
                            // Logging reads Prices[0], so every matched track must have at least
                            // one price.
                            TrackDatasource.LogWriter.Info("Track matched Title[" + foundTrack.Title + "] Artist[" +
                                       foundTrack.Artist + "] PriceData[" + foundTrack.Prices[0].Currency + "][" +
                                       foundTrack.Prices[0].Price + "]");
                            tracksFound.Add(foundTrack);
                        }
                    }
                }
            }

            TrackDatasource.LogWriter.Info("[" + tracksFound.Count + "] tracks matched");
            return tracksFound;
        }

        /// <summary>
        /// Searches by the track title and returns the first track that exactly matches the given track
        /// </summary>
        /// <param name="trackToFind"></param>
        /// <param name="useVoteUrl"></param>
        /// <returns>Matching track or null</returns>
        public override DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind, bool useVoteUrl)
        {
            // Only the title is searched; the exact comparison below then picks the first full
            // match in page order.
            foreach (DLL_Track foundTrack in SearchTrackData(new SearchCriteria("", trackToFind.Title)))
            {
                if (TrackComparisonManager.CompareTracks(foundTrack, trackToFind, false))
                {
                    TrackDatasource.LogWriter.Info("Track EXACT matched Title[" + foundTrack.Title + "] Artist[" +
                               foundTrack.Artist + "] PriceData[" + foundTrack.Prices[0].Currency + "][" +
                               foundTrack.Prices[0].Price + "]");
                    return foundTrack;
                }
            }

            TrackDatasource.LogWriter.Info("No EXACT tracks matched");
            return null;
        }

        /// <summary>
        /// Creates track search URL including page number reset
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <param name="page"></param>
        /// <param name="useVoteUrl"></param>
        /// <returns></returns>
        public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
        {
            string url = base.BuildTrackSearchURL(searchCriteria, page, useVoteUrl);
            // Page 1 uses the base URL unchanged; later pages get "/n" appended.
            if (page > 1) url += "/" + page;
            return url;
        }

        /// <summary>
        /// Uses the passed search criteria object to determine what track data to seek for in the current Search URL
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <returns></returns>
        private NameValueCollection BuildTrackSearchParameters(SearchCriteria searchCriteria)
        {
            // Each new collection starts as a copy of FixedSearchParameters.
            NameValueCollection trackSearchParameters = new NameValueCollection { FixedSearchParameters };

            if (!string.IsNullOrEmpty(searchCriteria.Title))
            {
                string title = searchCriteria.Title;

                //Clean up titles that have the (Original Mix) at the end as no datasource results will show
                title = title.Replace("(Original Mix)", "");
                title = title.Replace("(original mix)", "");
                title = title.Replace("(Original mix)", "");
                title = title.Replace("(Original)", "");

                // Title, artist and label are all added under the same "search" key, so
                // NameValueCollection joins them into one comma-separated value.
                trackSearchParameters.Add("search", title.Trim());
            }

            if (!string.IsNullOrEmpty(searchCriteria.Artist))
            {
                trackSearchParameters.Add("search", searchCriteria.Artist.Trim());
            }

            if (!string.IsNullOrEmpty(searchCriteria.Label))
            {
                trackSearchParameters.Add("search", searchCriteria.Label.Trim());
            }

            return trackSearchParameters;
        }

        /// <summary>
        /// Returns extracted tracks found in specifiec search URL
        /// </summary>
        /// <param name="searchURL"></param>
        /// <returns>List of extracted tracks or empty list</returns>
        public TrackFetchResult GetTracksFromSearchURL(string searchUrl, NameValueCollection searchParameters, bool ignoreGenre, bool isSearch)
        {
            TrackDatasource.LogWriter.Info("Getting search track data from [" + Name + "] [" + searchUrl + "]");

            string htmlDoc;
            try
            {
                htmlDoc = ContentFetcher.PostContent(searchUrl, searchParameters);
            }
            catch (ContentFetchException exp)
            {
                TrackDatasource.LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exp, false));
                throw;
            }
            catch (Exception exp)
            {
                TrackDatasource.LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exp, false));
                //Record error for the application
                ErrorsEncountered = true;
                // A non-fetch error becomes a placeholder document, so extraction finds no items
                // and returns an empty result without another page.
                htmlDoc = "<error />";
            }

            // A connect error is flagged for the application even when content came back.
            if (ContentFetcher.ConnectErrorRaised)
            {
                //Record error for the application
                ErrorsEncountered = true;
            }

            return ExtractTrackDataFromResponse(searchUrl, htmlDoc, ignoreGenre, isSearch);
        }

        /// <summary>
        /// Extracts the cleaned up value of a specific node
        /// </summary>
        /// <param name="track"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        protected string GetHtmlNodeValue(HtmlNode track, string xpath)
        {
            // Null is returned when the node is missing or decoding fails; failures are logged,
            // not thrown.
            if (track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    string rVal = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
                    TrackDatasource.LogWriter.Debug("Returning [" + rVal + "]");
                    return rVal;
                }
                catch (Exception exp)
                {
                    TrackDatasource.LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exp, "Failed extracting [" + xpath + "]", false));
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the cleaned up value from a specific node under a specific attribute name
        /// </summary>
        /// <param name="track"></param>
        /// <param name="xpath"></param>
        /// <param name="attributeKey"></param>
        /// <returns></returns>
        protected string GetAttributeValue(HtmlNode track, string xpath, string attributeKey)
        {
            // Null covers a missing node, a missing attribute or a decoding failure.
            if (track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    HtmlAttribute extracted = track.SelectSingleNode(xpath).Attributes[attributeKey];
                    if (extracted != null)
                    {
                        string rVal = StringHelper.DecodeHTMLEntities(extracted.Value).Trim();
                        TrackDatasource.LogWriter.Debug("Returning [" + rVal + "]");
                        return rVal;
                    }
                }
                catch (Exception exp)
                {
                    TrackDatasource.LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(exp, "Failed extracting [" + xpath + "]", false));
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null on any fetch or parse failure, and the caller then skips the item; a parsed
        /// document with a null list would also throw and end up here.
        /// </summary>
        protected WPPData ResolveExtendedTrackData(string catNumber)
        {
            try
            {
                string dataUrl = String.Format("https://www.whatpeopleplay.com/player/getJsonReleaseList/{0}/a/idrn8054", catNumber);
            
                TrackDatasource.LogWriter.Debug("Resolving trackdata from [" + dataUrl + "]");

                var content = ContentFetcher.GetContent(dataUrl, 0);
                TrackDatasource.LogWriter.Debug("RawJSON Length[" + content.Length + "]");
                WPPData oExtendedTrackData = JSONHelper.ParseAndCastJson<WPPData>(content);
                TrackDatasource.LogWriter.Debug("JSON loaded Tracks[" + oExtendedTrackData.releaselist.Count + "]");
                return oExtendedTrackData;
            }
            catch (Exception ex)
            {
                TrackDatasource.LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, false));
            }

            TrackDatasource.LogWriter.Error("[" + Name + "] No extended track data could be resolved");
            return null;
        }
    }
}
