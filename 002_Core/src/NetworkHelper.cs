/*
 * Wraps small machine and network tasks: free disk space on a path's drive, opening web pages in
 * the default browser, finding this machine's public IP address and its country, and fetching text
 * from URLs. All remote reads go through one shared ContentFetcher, so the lookups behave alike.
 * No state is kept between calls, and none of the methods needs another to run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Linq;
using log4net;

namespace Core
{
    public class NetworkHelper
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Built with UTF-8 and shared by every fetch in the class.
        /// </summary>
        private static readonly ContentFetcher ContentFetcher = new ContentFetcher(null, false, Encoding.UTF8);

        public const string WebsiteGatewayPage = "https://www.trackstore.example/ForwardTo";
        public const string WebsiteStoreCartPage = "https://www.trackstore.example/BuyTracks";

        private const string IpInfoDbApiKey =
            "YOUR_IPINFODB_API_KEY";

        public static long GetDiskSpaceFromPathInMB(string path)
        {
            // 1048576 is 1024*1024, and integer division truncates: 5,368,709,120 bytes gives 5120
            // MB, and a 0 from the byte method stays 0.
            return GetDiskSpaceFromPathInBytes(path)/1048576;
        }

        /// <summary>
        /// Returns 0 for a null or empty path or when the drive lookup throws, so callers cannot
        /// tell an error from a full disk.
        /// </summary>
        private static long GetDiskSpaceFromPathInBytes(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                try
                {
                    // Only the root matters, so "C:\\data\\x" is measured as drive "C:\\".
                    DriveInfo d = new DriveInfo(Path.GetPathRoot(path));
                    return d.AvailableFreeSpace;
                }
                catch (Exception ex)
                {
                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex,
                        string.Format("Failed getting diskspace from path [{0}]",path),false));
                }
            }
            return 0;
        }

        public static void OpenURLInBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                LogWriter.Debug("Opening URL[" + url + "] in default browser");
                // Process.Start with a URL relies on the shell's file association to pick the
                // browser, and any failure is ignored.
                Process.Start(url);
            }
            catch (Exception){}
        }

        public static void OpenStoreCartUrlInBrowser(string appInstanceId, string cartId, string storeKey, bool preferredFormatIsLossless)
        {
            try
            {
                LogWriter.Debug("Request to open Store Cart Page cartID[" + cartId + "] storeKey[" + storeKey + "] in default browser");
                // Text values are URL-encoded, but the bool is formatted as "True" or "False".
                OpenURLInBrowser(string.Format("{0}?cartId={1}&storeKey={2}&appId={3}&lossless={4}",
                    WebsiteStoreCartPage,
                    HttpUtility.UrlEncode(cartId),
                    HttpUtility.UrlEncode(storeKey),
                    HttpUtility.UrlEncode(appInstanceId),
                    preferredFormatIsLossless));
            }
            catch (Exception) { }
        }

        public static string GetExternalIpAddress()
        {
            String ip = ContentFetcher.GetContent("http://checkip.dyndns.org", 0);
            if (ip != null && !ip.Equals(""))
            {
                string[] a = ip.Split(':');
                if (a.Length >= 2)
                {
                    string[] a2 = a[1].Substring(1).Split('<');
                    if (a2.Length >= 1)
                    {
                        return a2[0];
                    }
                }
            }
            return null;
        }

        public static string ResolveIpAddressToCountryCode(string externalIpAddress)
        {
            return GetGeoLocationDataFromIpAddress(externalIpAddress).CountryCode;
        }

        private static GeoLocationInfo GetGeoLocationDataFromIpAddress(string externalIpAddress)
        {
            String requestUrl = "http://api.ipinfodb.com/v3/ip-country/?ip={0}&format=xml&key=" + IpInfoDbApiKey;
            requestUrl = String.Format(requestUrl, externalIpAddress);

            var content = ContentFetcher.GetContent(requestUrl, ConfigurationHelper.TimeoutSeconds_GeoLocation);
            // XDocument.Parse throws on null or malformed content, and First throws when no
            // Response element exists. Those exceptions reach ResolveIpAddressToCountryCode's
            // caller.
            var doc = XDocument.Parse(content);

            // A string cast of a missing element gives null, so absent fields end up null rather
            // than throwing.
            return doc.Descendants("Response").Select(x => new GeoLocationInfo()
            {
                StatusCode = (string) x.Element("statusCode"),
                StatusMessage = (string) x.Element("statusMessage"),
                IpAddress = (string) x.Element("ipAddress"),
                CountryCode = (string) x.Element("countryCode"),
                CountryName = (string) x.Element("countryName")
            }).First();
        }

        public static string GetContentFromURL(string url, int timeoutSeconds = 0)
        {
            return ContentFetcher.GetContent(url, timeoutSeconds);
        }
    }
}
