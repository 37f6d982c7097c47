using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Core
{
    /// <summary>
    /// A URL taken apart: protocol, host (with port), path, query parameters and fragment. The
    /// parameters are held decoded, in their original order, and encoded again when the URL is
    /// rebuilt. A string without "://" is read as a path and query alone.
    /// </summary>
    public class URLStructure
    {
        public string Protocol { get; private set; }

        /// <summary>
        /// The host name, without port.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// ":8080" when the URL names a port, otherwise empty.
        /// </summary>
        public string Port { get; private set; }

        public string Path { get; private set; }

        public string Fragment { get; private set; }

        public Dictionary<string, string> Parameters { get; private set; }

        public URLStructure(string url)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            Protocol = "";
            Host = "";
            Port = "";
            Fragment = "";
            Parameters = new Dictionary<string, string>();

            var rest = url.Trim();

            var hashIndex = rest.IndexOf('#');
            if (hashIndex >= 0)
            {
                Fragment = rest.Substring(hashIndex + 1);
                rest = rest.Substring(0, hashIndex);
            }

            var query = "";
            var questionIndex = rest.IndexOf('?');
            if (questionIndex >= 0)
            {
                query = rest.Substring(questionIndex + 1);
                rest = rest.Substring(0, questionIndex);
            }

            var protocolIndex = rest.IndexOf("://", StringComparison.Ordinal);
            if (protocolIndex >= 0)
            {
                Protocol = rest.Substring(0, protocolIndex);
                rest = rest.Substring(protocolIndex + 3);

                var slashIndex = rest.IndexOf('/');
                var authority = slashIndex >= 0 ? rest.Substring(0, slashIndex) : rest;
                rest = slashIndex >= 0 ? rest.Substring(slashIndex) : "";

                var colonIndex = authority.LastIndexOf(':');
                if (colonIndex >= 0 && authority.Substring(colonIndex + 1).All(char.IsDigit))
                {
                    Port = authority.Substring(colonIndex);
                    authority = authority.Substring(0, colonIndex);
                }
                Host = authority;
            }
            Path = rest;

            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equalsIndex = pair.IndexOf('=');
                var name = HttpUtility.UrlDecode(equalsIndex >= 0 ? pair.Substring(0, equalsIndex) : pair);
                var value = HttpUtility.UrlDecode(equalsIndex >= 0 ? pair.Substring(equalsIndex + 1) : "");
                // A repeated parameter keeps its last value.
                Parameters[name] = value;
            }
        }

        /// <summary>
        /// "https://host:port", or "" for a URL without protocol.
        /// </summary>
        public string GetDomainUrl()
        {
            return Protocol.Length > 0 ? Protocol + "://" + Host + Port : "";
        }

        /// <summary>
        /// The root of the site: "https://host:port/".
        /// </summary>
        public string GetDocrootUrl()
        {
            return GetDomainUrl() + "/";
        }

        /// <summary>
        /// The URL without query string and fragment: "https://host:port/path".
        /// </summary>
        public string GetBaseUrl()
        {
            return GetDomainUrl() + Path;
        }

        /// <summary>
        /// The parameters as "a=1&amp;b=2" (no leading "?"), values encoded.
        /// </summary>
        public string GetQueryString()
        {
            return string.Join("&", Parameters.Select(pair => HttpUtility.UrlEncode(pair.Key) + "=" + HttpUtility.UrlEncode(pair.Value ?? "")));
        }

        /// <summary>
        /// The whole URL rebuilt from its parts.
        /// </summary>
        public string GetUrl()
        {
            var url = GetBaseUrl();
            if (Parameters.Count > 0)
            {
                url += "?" + GetQueryString();
            }
            if (Fragment.Length > 0)
            {
                url += "#" + Fragment;
            }
            return url;
        }

        /// <summary>
        /// Sets a parameter, adding it when the URL does not have it yet.
        /// </summary>
        public void UpdateParameter(string name, string value)
        {
            Parameters[name] = value;
        }

        /// <summary>
        /// The page number held in the given parameter; 1 when the URL has no such number.
        /// </summary>
        public int GetCurrentPaginationPage(string parameterName)
        {
            int page;
            if (!string.IsNullOrEmpty(parameterName) && Parameters.ContainsKey(parameterName) && int.TryParse(Parameters[parameterName], out page))
            {
                return page;
            }
            return 1;
        }

        public override string ToString()
        {
            return GetUrl();
        }
    }
}
