using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;
using APICommon.WebClientWrapper;
using log4net;
using Newtonsoft.Json;

namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Class that provides functionality to the fetch function on the static Datasource Configuration (v2 version)
    /// </summary>
    public static class TrackDatasourceConfigManager
    {
        /// <summary>
        /// Logger named after this class.
        /// </summary>
        static readonly ILog LogWriter =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Path built on the shared REST root, so it changes when ApiUtils.RestServiceRootUrl
        /// changes.
        /// </summary>
        private static string TrackDatasourceConfigEndpoint
        {
            get
            {
                return ApiUtils.RestServiceRootUrl + "/TrackDatasourceConfig";
            }
        }

        /// <summary>
        /// Queries remote server for new datasource configurations
        /// </summary>
        /// <param name="localConfigInfo">This contains info about the local config</param>
        /// <returns>List of new Track Datasource Configurations</returns>
        public static List<TrackDatasourceConfig> GetNewTrackDatasourceConfigurations(LocalTrackDatasourceConfigInfo localConfigInfo, int timeoutSeconds)
        {
            LogWriter.Debug("Fetching new datasource configurations from API");

            List<TrackDatasourceConfig> retList = new List<TrackDatasourceConfig>();

            try
            {
                // Sends the local config info as a POST and reads back a list of the configs the
                // server has that are newer.
                retList = ApiUtils.SendRestRequest<LocalTrackDatasourceConfigInfo, List<TrackDatasourceConfig>>(TrackDatasourceConfigEndpoint, "POST", localConfigInfo, false, false, timeoutSeconds);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get an empty list instead of an
                // exception.
                LogWriter.Error("Error fetching new datasource configurations from API", ex);
            }

            // retList is null here if SendRestRequest returns null without throwing, and Count
            // would then throw.
            LogWriter.Debug(string.Format("Returning [{0}] new configurations from API", retList.Count));
            return retList;
        }

        /// <summary>
        /// Takes a raw store name and a comma seperated catalogue number list and attempts to produce a
        /// URL to take the user to their cart that contains the entries that they just added.
        /// </summary>
        /// <param name="storeName">The raw store name. This is either just a sotre (datasource) name or it's "store:datasourcename"</param>
        /// <param name="catalogueNumbersString">And ampersand (&) delimited string of all items the user just added, all of which belong to the same datasource</param>
        /// <returns>If supported a URL to take the user to their cart of the added items</returns>
        public static string GetCartForwardURL(string storeName, string catalogueNumbersString)
        {
            if (!String.IsNullOrEmpty(storeName))
            {
                // Normalise the name to be just the datasource name
                storeName = storeName.Replace("store:", "");
            }
            else
            {
                LogWriter.Warn("Empty storeName in GetCartForwardURL Request");
                return null;
            }

            // Catalogue numbers split from the input string in their original order.
            List<string> lstCatalogueNumbers = new List<string>();

            if (!String.IsNullOrEmpty(catalogueNumbersString))
            {
                // An input of "a&b" gives ["a", "b"]; empty segments such as those in "a&&b" are
                // kept.
                lstCatalogueNumbers.AddRange(catalogueNumbersString.Split('&'));
            }
            else
            {
                LogWriter.Warn("Empty catalogueNumbersString in GetCartForwardURL Request");
            }

            // With no catalogue numbers no link is built, and the method returns null.
            if (lstCatalogueNumbers.Count > 0)
            {
                // The store name match is case-sensitive, and every other store returns null.
                if (storeName.Equals("Dubseed"))
                {
                    // They use release uids, so we just forward to the release uid in the cart but only for the first item
                    // The first one should be the one they have just added
                    return String.Format("https://www.dubseed.com/project/{0}", lstCatalogueNumbers[0]);
                }
            }

            return null;
        }
    }
}
