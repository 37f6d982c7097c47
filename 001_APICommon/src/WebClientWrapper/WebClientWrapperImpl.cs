/*
 * Implements IWebClientWrapper over one WebClientEx created in the constructor. The header,
 * ContentType and UserAgent members forward to that client, where ContentType and UserAgent are
 * staged for the next request only. UploadString and DeleteString log a failure and return null,
 * while DownloadString passes exceptions on to the caller.
 */
using System;
using System.Net;

namespace APICommon.WebClientWrapper
{
    public class WebClientWrapperImpl : IWebClientWrapper
    {
        private WebClientEx _webClient = null;
        public WebHeaderCollection Headers
        {
            get
            {
                return _webClient.Headers;
            }
            set
            {
                _webClient.Headers = value;
            }
        }

        public void AddHeader(string key, string value)
        {
            // Goes on the WebClient's own Headers collection, which stays set across requests,
            // unlike the one-shot values staged in WebClientEx.
            _webClient.Headers.Add(key, value);
        }


        public string ContentType
        {
            set
            {
                _webClient.SetContentType(value);
            }
        }

        public string UserAgent
        {
            set
            {
                _webClient.SetUserAgent(value);
            }
        }

        public WebClientWrapperImpl()
        {
            _webClient = new WebClientEx();
        }

        public string UploadString(string address, string data)
        {
            try
            {
                return _webClient.UploadString(address, data);
            }
            catch (Exception e)
            {
                LogWriter.Error("Failed making webclient request [" + address + "]", e);
            }
            return null;
        }

        /* added so can make DELETE type requests */
        public string DeleteString(string address, string data)
        {
            try
            {
                // Uses the overload that takes a method, so the body is sent with the DELETE verb
                // instead of the default POST.
                return _webClient.UploadString(address, "DELETE", data);
            }
            catch (Exception e)
            {
                LogWriter.Error("Failed making webclient request [" + address + "]", e);
            }
            return null;
        }

        public string DownloadString(string address)
        {
            try
            {
                return _webClient.DownloadString(address);
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so unlike the upload methods a failure
                // here is not turned into null.
                throw;
            }
            
        }

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

    
}
