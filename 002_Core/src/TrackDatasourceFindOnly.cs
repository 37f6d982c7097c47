using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// A store used only to find a track there: it has no configuration and no genres, and
    /// fetches no track lists, so it takes no part in get latest, search, charts, price rechecks
    /// or the cart. Its search URL serves the "find it on" links.
    /// </summary>
    public abstract class TrackDatasourceFindOnly : TrackDatasource
    {
        protected TrackDatasourceFindOnly(string name, string searchUrl, string domain)
        {
            SetNameLabelAndDescription(name, name, "Find tracks on " + name);
            Genres = new Dictionary<string, string>();
            BaseSearchURL = searchUrl;
            BaseDatasourceDomain = domain;
            CanSearch = false;
            CanRecheckPrices = false;
            CanGetLatest = false;
            CanUseShoppingCart = false;
            FindFriendly = true;
        }

        /// <summary>
        /// Pages of this store are not read, so no tracks come from them.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(String sourceUrl, String oResponseData,
            bool ignoreGenre, bool isSearch)
        {
            LogWriter.Debug("[" + Name + "] is only used to find tracks, nothing extracted from [" + sourceUrl + "]");
            return new TrackFetchResult(new List<APICommon.Common.DLL_Track>(), null, 0, false, DateTime.MinValue);
        }
    }
}
