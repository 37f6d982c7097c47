/*
 * Wraps one shared WebClientEx per instance to fetch text over HTTP by GET or POST, optionally
 * serving and storing responses through a DataCache keyed by URL, plus the body for posts.
 * Constructors pick the cache directory, caching mode, encoding or login target, and apply the
 * static proxy and process-wide TLS settings. Authentication posts stored form values to a login
 * URL through the same client that later requests use, and cookie helpers read or expire that
 * client's cookies for the last or a given URL. Failures surface as ContentFetchException carrying
 * the URL, and ConnectErrorRaised records whether the latest network call failed.
 */
using System;
using APICommon.WebClientWrapper;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Collections.Specialized;
using System.Reflection;
using System.Text;
using log4net;
using System.Threading;
using APICommon.Common;
using Core.Generic;

namespace Core
{
    public class ContentFetcher
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null when no app path is given; every cache read and write checks for null, so
        /// such an instance always goes to the network.
        /// </summary>
        private readonly DataCache _dataCache;
        /// <summary>
        /// Login target and form values used only by StartAuthenticatedSession; both must be
        /// non-null for it to send anything.
        /// </summary>
        private string _loginURL;
        private NameValueCollection _specialLoginParams;
        private readonly WebClientEx _webClient = new WebClientEx(LogWriter);
        private const int DefaultCacheLifetime = 100;
        private bool _warnOnConnectError = true;
        /// <summary>
        /// Public and also swapped temporarily by the overloads that take bOverrideCacheSetting, so
        /// its value during a call may differ from the one set at construction.
        /// </summary>
        public bool UseCache = true;
        /// <summary>
        /// Timeout in seconds shared by every instance, because it is static; SetTimeout rewrites
        /// it, and IsURLValid multiplies it by 1000 for milliseconds.
        /// </summary>
        internal static int ConnectionTimeout = 10;
        /// <summary>
        /// Read only inside the constructors, so SetProxy affects instances created after it is
        /// called, not existing ones.
        /// </summary>
        private static WebProxy _webProxy;
        /// <summary>
        /// Set at the start of each GetContent and PostContent call; the cookie helpers without a
        /// uri use it, so before any fetch it is null.
        /// </summary>
        public string LastURL;
        public bool IsDownloading { get; private set; }

        /// <summary>
        /// Set true when a fetch, post or login fails with a network error and reset to false after
        /// any successful request.
        /// </summary>
        public bool ConnectErrorRaised;

        public ContentFetcher(string sAppPath, bool sNewUseCache)
        {
            if (sAppPath != null)
                _dataCache = new DataCache(sAppPath, DefaultCacheLifetime);

            UseCache = sNewUseCache;

            LogWriter.Debug("Initialising content fetcher AppPath[" + sAppPath + "] UseCache[" + UseCache + "]");

            // ServicePointManager settings are process-wide, so each construction changes them for
            // every HTTP call in the process, enabling TLS 1.0, 1.1 and 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;

            if (_webProxy != null)
                _webClient.Proxy = _webProxy;
        }

        /// <summary>
        /// Caches fetched content under the given path (none when it is null), as UseCache's default says.
        /// </summary>
        public ContentFetcher(string sAppPath)
            : this(sAppPath, true)
        {
        }

        /// <summary>
        /// Builds a network-only fetcher: no DataCache is created and caching is switched off.
        /// </summary>
        public ContentFetcher()
        {
            UseCache = false;
            LogWriter.Debug("Initialising content fetcher UseCache[false]");

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;

            if (_webProxy != null) _webClient.Proxy = _webProxy;
        }

        public ContentFetcher(string sAppPath, bool sNewUseCache, Encoding setEncoding)
        {
            if (sAppPath != null) _dataCache = new DataCache(sAppPath, DefaultCacheLifetime);
            UseCache = sNewUseCache;

            // Only this constructor changes the client's text encoding; DownloadString and
            // UploadString use it, while UploadValues responses are always decoded as UTF-8 below.
            _webClient.Encoding = setEncoding;

            LogWriter.Debug("Initialising content fetcher AppPath[" + sAppPath + "] UseCache[" + UseCache + "]");

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            if (_webProxy != null) _webClient.Proxy = _webProxy;
        }

        /// <summary>
        /// Unlike the other constructors, this one leaves UseCache at its default of true and does
        /// not touch the ServicePointManager settings.
        /// </summary>
        public ContentFetcher(string sNewLoginURL, NameValueCollection oNewSpecialParameters, string sAppPath)
        {
            if(sAppPath!=null) _dataCache=new DataCache(sAppPath, DefaultCacheLifetime);
            _loginURL = sNewLoginURL;
            _specialLoginParams = oNewSpecialParameters;

            LogWriter.Debug("Initialising content fetcher LoginURL[" + _loginURL + "] AppPath[" + sAppPath + "] UseCache[" + UseCache + "]");

            if (_webProxy != null) _webClient.Proxy = _webProxy;

        }

        /// <summary>
        /// Stores the login target for later reuse and posts to it at once, returning the decoded
        /// response or an empty string on failure.
        /// </summary>
        public string Authenticate(string authenticationURL, NameValueCollection authenticationParameters)
        {
            _loginURL = authenticationURL;
            _specialLoginParams = authenticationParameters;

            return StartAuthenticatedSession();
        }

        /// <summary>
        /// After this, StartAuthenticatedSession sends nothing and returns an empty string until
        /// Authenticate sets new values.
        /// </summary>
        public void ClearAuthentication()
        {
            _loginURL = null;
            _specialLoginParams = null;
        }


        public static void SetProxy(WebProxy proxy)
        {
            _webProxy = proxy;
        }

        public void AddCookie(Cookie cookie)
        {
            _webClient.CookieContainer.Add(cookie);
        }

        public CookieContainer GetCookieContainer()
        {
            return (_webClient.CookieContainer);
        }

        public string GetCookiesString()
        {
            // Joins pairs with "; " as in a Cookie header, so ["a=1", "b=2"] becomes "a=1; b=2";
            // before any fetch LastURL is null and the result is empty.
            return string.Join("; ", GetCookiesStringList().ToArray());
        }

        public string GetCookiesString(string uri)
        {
            return string.Join("; ", GetCookiesStringList(uri).ToArray());
        }

        /// <summary>
        /// Lists name=value for each cookie the container would send to uri; a null uri gives an
        /// empty list, while a non-absolute uri throws from the Uri constructor.
        /// </summary>
        public List<string> GetCookiesStringList(string uri)
        {
            var cookies = new List<string>();
            if (uri != null)
            {
                var cookieContainer = GetCookieContainer();
                var webCookies = cookieContainer.GetCookies(new Uri(uri));

                foreach (Cookie cookie in webCookies)
                {
                    cookies.Add(cookie.Name + "=" + cookie.Value);
                }
            }

            return cookies;
        }

        public List<string> GetCookiesStringList()
        {
            return GetCookiesStringList(LastURL);
        }

        /// <summary>
        /// Expires the host's cookies by backdating them a day and flagging them expired; host must
        /// be an absolute URI string such as a scheme plus host name.
        /// </summary>
        public void ClearCookies(string host)
        {
            CookieContainer cookieContainer = _webClient.CookieContainer;
            var cookies = cookieContainer.GetCookies(new Uri(host));

            foreach (Cookie cookie in cookies)
            {
                cookie.Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1));
                cookie.Expired = true;
            }
        }

        public void SetWarnOnConnectError(bool warnOnError)
        {
            _warnOnConnectError = warnOnError;
        }

        /// <summary>
        /// Any failure, including a non-success HTTP status or a timeout, is caught and gives
        /// false; only a malformed url throws, from the Uri constructor before the try.
        /// </summary>
        public static bool IsURLValid(string url, bool useHeadRequest)
        {
            WebRequest request = HttpWebRequest.Create(new Uri(url));
            request.Timeout = ConnectionTimeout * 1000;
            request.Method = useHeadRequest ? "HEAD" : "GET";

            try
            {
                request.GetResponse().Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowNotConnectedMessage()
        {
            if (ConnectErrorRaised) return;
        }

        /// <summary>
        /// Posts the stored form values once; returns the UTF-8 text of the reply, or an empty
        /// string when nothing is configured, the reply is null, or the post fails, in which case
        /// the error is logged rather than thrown.
        /// </summary>
        public string StartAuthenticatedSession()
        {
            string content = string.Empty;

            if (_loginURL != null && _specialLoginParams != null)
            {
                using (_webClient)
                {
                    byte[] response;

                    LogWriter.Debug("Authenticating at [" + _loginURL + "]");

                    try
                    {
                        response = _webClient.UploadValues(_loginURL, _specialLoginParams);

                        if (response != null)
                        {
                            content = Encoding.UTF8.GetString(response);

                            if (LogWriter.IsDebugEnabled) LogWriter.Debug("Response " + StringHelper.LargeStringDebugSnippet(string.Empty, content));

                            ConnectErrorRaised = false;
                        }

                        LogWriter.Debug("Finished trying to start authenticated session");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Start authenticated session failed, Exception[" + APICommon.ErrorHandling.ExtractExceptionInfo(ex) + "]");
                        ShowNotConnectedMessage();
                        ConnectErrorRaised = true;
                    }
                }
            }

            return content;
        }

        /// <summary>
        /// Runs the normal GetContent with UseCache replaced by the given flag, then puts the
        /// previous value back.
        /// </summary>
        public string GetContent(string sContentURL, bool bOverrideCacheSetting)
        {
            var useCache = UseCache;            //If the user wanted to get a new file instead of fetching trackhunter cached data
            UseCache = bOverrideCacheSetting;
            var content = GetContent(sContentURL);
            UseCache = useCache;

            return content;
        }

        public void SetTimeout(int seconds)
        {
            // Non-positive input falls back to 10 seconds: SetTimeout(0) gives 10, SetTimeout(25)
            // gives 25.
            ConnectionTimeout = seconds > 0 ? seconds : 10;
        }

        /// <summary>
        /// Because timeoutSeconds defaults to 0, a call without it resets the shared
        /// ConnectionTimeout to 10 seconds for all instances.
        /// </summary>
        public string GetContent(string sContentURL, int timeoutSeconds=0)
        {
            // Cleared in the finally block, so it reads true only while this call is in progress.
            IsDownloading = true;
            using (_webClient)
            {
                try
                {
                    SetTimeout(timeoutSeconds);
                    LogWriter.Debug("Getting content from [" + sContentURL + "]..");
                    if (_webClient.Proxy != null) LogWriter.Debug("Using proxy URI["+_webClient.Proxy.GetProxy(new Uri(sContentURL)) +"]");
                    
                    string content = null;
                    bool bCached = true;

                    LastURL = sContentURL;

                    // A null result from the cache means missing or expired and falls through to a
                    // download.
                    if (UseCache && _dataCache != null)
                    {
                        LogWriter.Debug("Attempting to get it from cache");
                        content = _dataCache.GetCachedData(sContentURL);
                    }

                    if (content == null)
                    {
                        bCached = false;
                        LogWriter.Debug("Not in the cache (or cache expired) so fetching it");

                        //You are not allowed to call a successive download while another is in progress so wait upto 30sec before giving up
                        int waited = 0;
                        // Waits at most 30 one-second rounds, then continues to the download
                        // attempts even if the client is still busy.
                        while (_webClient.IsBusy == true && waited < 30)
                        {
                            waited++;
                            LogWriter.Warn("Webclient is busy [" + waited + "], sleeping for 1 second");
                            Thread.Sleep(1000);
                        }

                        bool fetched = false;
                        waited = 0;
                        // Retries only NotSupportedException, up to 30 attempts a second apart;
                        // other exceptions escape at once to the handlers below.
                        while (!fetched && waited < 30)
                        {
                            try
                            {
                                LogWriter.Debug("Getting content using DownloadString from URL[" + sContentURL + "]");
                                content = _webClient.DownloadString(sContentURL);
                                LogWriter.Debug("Completed Cookies[" + StringHelper.DumpCookieContainerToString(_webClient.CookieContainer, Utils.GetStructureFromURL(sContentURL).GetDocrootUrl()) + "]");

                                ConnectErrorRaised = false;
                                fetched = true;
                            }
                            catch (NotSupportedException)//The 'System.Net.WebClient' instance has previously been used to send an asynchronous request. The 'System.Net.WebClient' does not support concurrent I/O operations.
                            //Note: Retrying seems to fix it, currently retrying up to 30 times
                            {
                                LogWriter.Warn("Concurrency Exception Raised, waiting to try again");
                                Thread.Sleep(1000);
                                waited++;
                            }
                        }

                        // After 30 failed attempts the caller gets a ContentFetchException instead
                        // of null content.
                        if (!fetched) throw new ContentFetchException("Fetched failed due to WebClient concurrency problems", sContentURL);
                    }

                    // Stores only freshly downloaded content, so a cache hit does not renew its
                    // entry.
                    if (UseCache && !bCached && _dataCache != null)
                    {
                        _dataCache.PutCachedData(sContentURL, content);
                    }

                    return content;
                }
                catch (WebException ex)
                {
                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed getting content from URL[" + sContentURL + "]", false));
                    if (!ex.Message.Contains("(500) Internal Server Error")) //To allow users to authenticate with key sites using their HOME connection when offline
                    {
                        ShowNotConnectedMessage();
                        ConnectErrorRaised = true;
                    }
                    // Every WebException, including a 500, reaches the caller as
                    // ContentFetchException carrying the message and URL.
                    throw new ContentFetchException(ex.Message, sContentURL);
                }
                catch (UriFormatException ex)
                {
                    LogWriter.Error("EXCEPTION RAISED [" + ex.Message + "]");
                    throw new ContentFetchException(ex.Message, sContentURL);
                }
                finally
                {
                    IsDownloading = false;
                }
            }
        }

        /// <summary>
        /// Same temporary UseCache swap as the GetContent overload, for form posts.
        /// </summary>
        public string PostContent(string sContentURL, NameValueCollection oParameters, bool bOverrideCacheSetting)
        {
            var useCache = UseCache;            //If the user wanted to get a new file instead of fetching trackhunter cached data
            UseCache = bOverrideCacheSetting;
            var content = PostContent(sContentURL, oParameters);
            UseCache = useCache;

            return content;
        }


        public void SetUserAgent(string userAgent)
        {
            _webClient.SetUserAgent(userAgent);
        }

        public void SetContentType(string contentType)
        {
            _webClient.SetContentType(contentType);
        }

        public void SetClientAccepts(string accepts)
        {
            _webClient.SetClientAccepts(accepts);
        }

        public void SetReferer(string referer)
        {
            _webClient.SetReferer(referer);
        }

        public void SetConnection(string connection)
        {
            _webClient.SetConnection(connection);
        }

        public void AddCustomHeader(string header, string headerValue)
        {
            _webClient.AddCustomHeader(header, headerValue);
        }

        /// <summary>
        /// Key matching ignores case, so "Accept" and "content-type" go to their dedicated setters;
        /// any other key becomes a custom header with its original casing.
        /// </summary>
        public void AddHeaders(List<SerializableKeyValuePair<string, string>> headers)
        {
            foreach (var pair in headers)
            {
                switch (pair.Key.ToLower())
                {
                    case "accept":
                        SetClientAccepts(pair.Value); 
                        break;
                    case "content-type":
                        SetContentType(pair.Value);
                        break;
                    default:
                        AddCustomHeader(pair.Key, pair.Value); 
                        break;
                }
            }
        }

        /// <summary>
        /// Turns the URL's query parameters into form fields and posts them to the URL without its
        /// query, e.g. "/p?a=1&amp;b=2" posts a=1 and b=2 to "/p".
        /// </summary>
        public string PostContentAsParameters(string sContentURL)
        {
            URLStructure contentURLStructure = Utils.GetStructureFromURL(sContentURL);

            var postParameters = new NameValueCollection();
            foreach (var pair in contentURLStructure.Parameters)
                postParameters.Add(pair.Key, pair.Value);

            return PostContent(contentURLStructure.GetBaseUrl(), postParameters);
        }

        /// <summary>
        /// Posts the query string as the raw request body to the base URL, rather than as separate
        /// form fields.
        /// </summary>
        public string PostContentAsString(string sContentURL)
        {
            var httpUrl = new URLStructure(sContentURL);
            return PostContent(httpUrl.GetBaseUrl(), httpUrl.GetQueryString());
        }

        /// <summary>
        /// Posts a raw string body; caching uses the URL and body joined by "|" as the key, so "/p"
        /// with "a=1" is cached under "/p|a=1".
        /// </summary>
        public string PostContent(string sContentURL, string data)
        {
            using (_webClient)
            {
                try
                {
                    LogWriter.Debug("Posting for content from [" + sContentURL + "]..");

                    string content = null;
                    bool bCached = true;

                    LastURL = sContentURL;

                    if (UseCache && _dataCache != null)
                    {
                        LogWriter.Debug("Attempting to get it from cache");
                        // The same URL with different bodies gets separate cache entries.
                        content = _dataCache.GetCachedData(sContentURL + "|" + data);
                    }

                    if (content == null)
                    {
                        bCached = false;

                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("Not in the cache (or cache expired) so fetching it");
                            LogWriter.Debug("Getting content using UploadString from URL[" + sContentURL + "] Data[" + data + "]");
                        }
                        content = _webClient.UploadString(sContentURL, "POST", data); //Dev Note: for some reason it doesnt seem to work is 'post' is lowercase (probably due to case sensitive coding)

                        LogWriter.Debug("Completed Cookies[" + StringHelper.DumpCookieContainerToString(_webClient.CookieContainer, Utils.GetStructureFromURL(sContentURL).GetDocrootUrl()) + "]");

                        ConnectErrorRaised = false;
                    }

                    if (UseCache && !bCached && _dataCache != null)
                    {
                        _dataCache.PutCachedData(sContentURL + "|" + data, content);
                    }

                    return content;
                }
                catch (WebException ex)
                {
                    ShowNotConnectedMessage();
                    ConnectErrorRaised = true;
                    throw new ContentFetchException(ex.Message, sContentURL);
                }
            }
        }

        /// <summary>
        /// Posts form values and decodes the reply as UTF-8; the cache key is the URL, "|" and the
        /// text DumpNameValueCollectionToString produces for the parameters.
        /// </summary>
        public string PostContent(string sContentURL, NameValueCollection oParameters)
        {
            using (_webClient)
            {
                try
                {
                    LogWriter.Debug("Posting for content from [" + sContentURL + "]..");

                    string content = null;
                    bool bCached = true;

                    LastURL = sContentURL;

                    if (UseCache && _dataCache != null)
                    {
                        LogWriter.Debug("Attempting to get it from cache");
                        content = _dataCache.GetCachedData(sContentURL + "|" + StringHelper.DumpNameValueCollectionToString(oParameters));
                    }

                    if (content == null)
                    {
                        bCached = false;

                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("Not in the cache (or cache expired) so fetching it");
                            LogWriter.Debug("Getting content using UploadValues from URL[" + sContentURL + "]" +
                                            " Parameters[" + StringHelper.DumpNameValueCollectionToString(oParameters) + "]"
                            );
                        }

                        var results = _webClient.UploadValues(sContentURL, oParameters);

                        LogWriter.Debug("Completed Cookies[" + StringHelper.DumpCookieContainerToString(_webClient.CookieContainer, Utils.GetStructureFromURL(sContentURL).GetDocrootUrl()) + "]");

                        content = Encoding.UTF8.GetString(results);

                        ConnectErrorRaised = false;
                    }

                    if (UseCache && !bCached && _dataCache != null)
                    {
                        _dataCache.PutCachedData(sContentURL + "|" + StringHelper.DumpNameValueCollectionToString(oParameters), content);
                    }

                    return content;
                }
                catch (WebException ex)
                {
                    ShowNotConnectedMessage();
                    ConnectErrorRaised = true;
                    throw new ContentFetchException(ex.Message, sContentURL);
                }
            }
        }

        /// <summary>
        /// Static and independent of any instance: a fresh WebClient without proxy, cookies or
        /// custom headers, except the fixed User-Agent below.
        /// </summary>
        public static bool DownloadFile(string sRemoteURL, string sLocalFilePath)
        {
            // Empty or null URL or path skips the download and returns false.
            if (!String.IsNullOrEmpty(sRemoteURL) && !String.IsNullOrEmpty(sLocalFilePath))
            {
                LogWriter.Debug("Downloading [" + sRemoteURL + "] to [" + sLocalFilePath + "]");

                var client = new WebClient();
                client.Headers["User-Agent"] = "Windows-Media-Player 11.0.5721.5145";
                
                try
                {
                    client.DownloadFile(sRemoteURL, sLocalFilePath);
                    return true;
                }
                catch (Exception e)
                {
                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(e, "Download [" + sRemoteURL + "] FAILED", false));
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the saved file's path or null; the extension comes from the final URL, e.g.
        /// target "covers/a" with a URL ending ".png" becomes "covers/a.png".
        /// </summary>
        public static string DownloadCoverArtFromURL(string url, string targetPath)
        {
            try
            {
                string convertedUrl;

                // Some URLs need a session; DatasourceManager rewrites them first, and the
                // extension is then taken from the rewritten URL.
                if (DatasourceManager.UrlNeedsSession(url))
                {
                    LogWriter.Debug("CoverURL needs session ["+url+"]");
                    convertedUrl = DatasourceManager.GetSessionPreviewUrl(url);
                    LogWriter.Debug("CoverURL with session [" + convertedUrl + "]");
                }
                else
                {
                    convertedUrl = url;
                }

                string ext = StringHelper.GetFileExtentionFromURL(convertedUrl);
                // An empty extension becomes jpg, so "covers/a" is saved as "covers/a.jpg".
                if (ext.Equals("")) ext = "jpg";//Some are missing an extension so default it
                
                string localFilePath = targetPath + "." + ext;

                LogWriter.Debug("Downloading to [" + localFilePath + "]");

                return (DownloadFile(convertedUrl, localFilePath) ? localFilePath : null);
            }
            catch (Exception ex)
            {
                LogWriter.Debug(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex,"Failed downloading [" + url + "]", false));
                return null;
            }
        }
    }


    /// <summary>
    /// Raised by the fetch and post methods so callers get the failing URL alongside the message.
    /// </summary>
    public class ContentFetchException : Exception
    {
        public string URL { get; set; }
        public ContentFetchException() { }
        public ContentFetchException(string message, string url)
            : base(message)
        {
            URL = url;
        }
    }
}
