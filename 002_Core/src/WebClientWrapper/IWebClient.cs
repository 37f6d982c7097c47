/*
 * Wraps a web client behind an interface. It offers string upload, download, delete and put calls
 * plus file download, with settable request headers and the headers of an error response.
 */
using System.Net;

namespace Core.WebClientWrapper
{
    public interface IWebClient
    {
        WebHeaderCollection Headers { get; set; }

        WebHeaderCollection ErrorResponseHeaders { get; }

        string UploadString(string address, string data);

        string DownloadString(string address);

        string DownloadStringAsUTF8(string address);

        string DeleteString(string address, string data);

        string PutString(string address, string data);

        void DownloadFile(string address, string filePath);
    }
}
