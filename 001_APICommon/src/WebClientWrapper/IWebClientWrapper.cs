using System.Net;

namespace APICommon.WebClientWrapper
{
    /// <summary>
    /// The web calls the API client makes, so they can be swapped for another client.
    /// </summary>
    public interface IWebClientWrapper
    {
        WebHeaderCollection Headers { get; set; }

        string ContentType { set; }

        string UserAgent { set; }

        void AddHeader(string key, string value);

        string UploadString(string address, string data);

        string DeleteString(string address, string data);

        string DownloadString(string address);
    }
}
