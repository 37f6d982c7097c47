/*
 * Extends WebClient with per-instance cookie storage and one-shot request settings. Callers stage
 * a user agent, content type, Accept value, Referer or extra headers through the Set and Add
 * methods. WebClient calls GetWebRequest when it builds each request; that override copies each
 * staged value onto the HttpWebRequest and then clears it, so a setting applies to the next
 * request only. GetWebResponse only logs. Every instance logs through one static log4net logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace APICommon.WebClientWrapper
{
    public class WebClientEx : WebClient
    {

        /// <summary>
        /// The setter is private: each constructor gives the instance its own container, which
        /// callers can read and fill but not replace.
        /// </summary>
        public CookieContainer CookieContainer { get; private set; }

        private string _userAgent = null;
        private string _contentType = null;
        private string _clientAccepts = null;
        private string _referer = null;
        private string _connection = null;
        /// <summary>
        /// Keyed by header name, so a later AddCustomHeader with the same name replaces the earlier
        /// value; emptied once applied to a request.
        /// </summary>
        private readonly Dictionary<string, string> _customHeaders = new Dictionary<string, string>();

        public WebClientEx()
        {
            CookieContainer = new CookieContainer();
        }

        /// <summary>
        /// Assigns the static LogWriter, so the logger passed here becomes the one every
        /// WebClientEx instance uses from then on, not only this one.
        /// </summary>
        public WebClientEx(log4net.ILog logWriter)
        {
            CookieContainer = new CookieContainer();
            LogWriter = logWriter;
        }

        public void SetUserAgent(string userAgent)
        {
            _userAgent = userAgent;
            LogWriter.Debug("WebClient: Set UserAgent[" + _userAgent + "]");
        }

        public void SetContentType(string contentType)
        {
            _contentType = contentType;
            LogWriter.Debug("WebClient: Set ContentType[" + _contentType + "]");
        }

        public void SetClientAccepts(string accepts)
        {
            _clientAccepts = accepts;
            LogWriter.Debug("WebClient: Set Accepts[" + _clientAccepts + "]");
        }

        public void SetReferer(string referer)
        {
            _referer = referer;
            LogWriter.Debug("WebClient: Set Referrer[" + _referer + "]");
        }

        public void SetConnection(string connection)
        {
            _connection = connection;
            LogWriter.Debug("WebClient: Set Connection[" + _connection + "]");
        }

        /// <summary>
        /// Any staged value under the same key is removed first because Dictionary.Add throws on a
        /// duplicate key; adding X=1 then X=2 stages only X=2. Keys compare case-sensitively, so
        /// "X" and "x" are both kept.
        /// </summary>
        public void AddCustomHeader(string header, string value)
        {
            if (this._customHeaders.ContainsKey(header))
            {
                this._customHeaders.Remove(header);
            }
            this._customHeaders.Add(header, value);
            LogWriter.Debug("WebClient: Added CustomHeader Name[" + header + "] Value[" + value + "]");
        }

        /// <summary>
        /// Adds only debug logging around the base call and returns the response unchanged; the
        /// status, cookie and header lines are written only when debug is on and the response is an
        /// HttpWebResponse.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            LogWriter.Debug("GetHttpWebResponse for RequestUri[" + request.RequestUri + "]");
            WebResponse response = base.GetWebResponse(request);
            if (LogWriter.IsDebugEnabled)
            {
                HttpWebResponse printResponse = response as HttpWebResponse;
                if (printResponse != null)
                {
                    LogWriter.Debug(string.Format("ResponseCode[{0}]", printResponse.StatusCode));
                    for (int i = 0; i < printResponse.Cookies.Count; i++)
                    {
                        Cookie cookie = printResponse.Cookies[i];
                        LogWriter.Debug(string.Format("Cookie Name[{0}] Value[{1}]", cookie.Name, cookie.Value));
                    }
                    LogWriter.Debug(string.Format("Headers[{0}]", printResponse.Headers));
                    LogWriter.Debug(string.Format("StatusDescription[{0}]", printResponse.StatusDescription));
                }
            }
            return response;
        }

        /// <summary>
        /// Staged values are consumed here, so settings made before one download or upload do not
        /// carry into the next.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            LogWriter.Debug("GetHttpWebRequest from URI[" + address + "]");
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                // A null or empty staged value is skipped and the request keeps its default; a
                // non-empty one is applied and then cleared. UserAgent, Accept and Referer below
                // follow the same pattern.
                if (!String.IsNullOrEmpty(_contentType))
                {
                    httpRequest.ContentType = _contentType;
                    LogWriter.Debug("ContentType[" + httpRequest.ContentType + "]");
                    _contentType = null;
                }
                else
                {
                    LogWriter.Debug("No ContentType");
                }
                
                if (!String.IsNullOrEmpty(_userAgent))
                {
                    httpRequest.UserAgent = _userAgent;
                    LogWriter.Debug("UserAgent[" + httpRequest.UserAgent + "]");
                    _userAgent = null;
                }
                else
                {
                    LogWriter.Debug("No UserAgent");
                }

                if (!String.IsNullOrEmpty(_clientAccepts))
                {
                    httpRequest.Accept = _clientAccepts;
                    LogWriter.Debug("Accept[" + httpRequest.Accept + "]");
                    _clientAccepts = null;
                }
                else
                {
                    LogWriter.Debug("No Accept");
                }

                if (!String.IsNullOrEmpty(_referer))
                {
                    httpRequest.Referer = _referer;
                    LogWriter.Debug("Referer[" + httpRequest.Referer + "]");
                    _referer = null;
                }
                else
                {
                    LogWriter.Debug("No Referer");
                }

                if (this._customHeaders.Count > 0)
                {
                    // Restricted headers such as User-Agent, Referer or Content-Type must go
                    // through the Set methods, because Headers.Add on an HttpWebRequest throws
                    // ArgumentException for them.
                    foreach (KeyValuePair<string,string> customHeader in this._customHeaders)
                    {
                        httpRequest.Headers.Add(customHeader.Key, customHeader.Value);
                    }
                    // Cleared after copying, so these headers go out on this request only.
                    this._customHeaders.Clear();
                    // The count logged is of all headers now on the request, not only the custom
                    // ones.
                    LogWriter.Debug("CustomHeaders Count[" + httpRequest.Headers.Count + "]");
                }

                if (LogWriter.IsDebugEnabled)
                {
                    // Each value is logged on its own line, so a header with several values gives
                    // several lines.
                    for (int i = 0; i < request.Headers.Count; i++)
                    {
                        string key = request.Headers.GetKey(i);
                        string[] values = request.Headers.GetValues(key);
                        if (values != null && values.Length != 0)
                        {
                            foreach (string value in values)
                            {
                                LogWriter.Debug(string.Format("Header Key[{0}] Value[{1}]", key, value));
                            }
                        }
                    }
                }


            }
            else
            {
                // A non-HTTP request gets none of the staged values, and they stay staged for the
                // next request.
                LogWriter.Error("Couldn't cast WebRequest to HttpWebRequest");
            }
            
            return request;
        }

        /// <summary>
        /// Static, so one logger is shared by all instances and the logging constructor replaces
        /// it; it is set before any constructor runs.
        /// </summary>
        protected static log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    }
}
