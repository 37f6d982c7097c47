using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using APICommon.WebClientWrapper;
using log4net;

namespace Core.WebClientWrapper
{
    /// <summary>
    /// IWebClient over APICommon's WebClientEx. A reply with an error status does not throw: its
    /// body is returned (the third-party APIs put their error object there) and its headers are
    /// kept in ErrorResponseHeaders. A failure with no reply throws its WebException.
    /// </summary>
    public class WebClientExImpl : IWebClient
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly WebClientEx _webClient = new WebClientEx();

        public WebHeaderCollection Headers
        {
            get { return _webClient.Headers; }
            set { _webClient.Headers = value; }
        }

        public WebHeaderCollection ErrorResponseHeaders { get; private set; }

        public string UploadString(string address, string data)
        {
            return Send(address, () => _webClient.UploadString(address, data));
        }

        public string DownloadString(string address)
        {
            return Send(address, () => _webClient.DownloadString(address));
        }

        public string DownloadStringAsUTF8(string address)
        {
            return Send(address, () => Encoding.UTF8.GetString(_webClient.DownloadData(address)));
        }

        public string DeleteString(string address, string data)
        {
            return Send(address, () => _webClient.UploadString(address, "DELETE", data));
        }

        public string PutString(string address, string data)
        {
            return Send(address, () => _webClient.UploadString(address, "PUT", data));
        }

        /// <summary>
        /// Throws when the download fails, so the caller knows the file is not there.
        /// </summary>
        public void DownloadFile(string address, string filePath)
        {
            _webClient.DownloadFile(address, filePath);
        }

        private string Send(string address, Func<string> request)
        {
            ErrorResponseHeaders = null;
            try
            {
                return request();
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    LogWriter.Error("Failed making webclient request [" + address + "] Status[" + e.Status + "]");
                    throw;
                }

                ErrorResponseHeaders = response.Headers;
                LogWriter.Warn("Webclient request [" + address + "] returned Status[" + (int)response.StatusCode + "]");
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                        return null;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
