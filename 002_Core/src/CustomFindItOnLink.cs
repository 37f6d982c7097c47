using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A "Find it on" link to a site that is not one of the stores: the site's search URL and a
    /// search term template in which __ARTIST__ and __TITLE__ stand for the track's.
    /// </summary>
    public class CustomFindItOnLink
    {
        public string Label { get; private set; }

        public string BaseURL { get; private set; }

        public string SearchTermTemplate { get; private set; }

        public CustomFindItOnLink(string label, string baseURL, string searchTermTemplate)
        {
            Label = label;
            BaseURL = baseURL;
            SearchTermTemplate = searchTermTemplate;
        }

        /// <summary>
        /// The search URL for the track: the template filled with its artist and title, URL-encoded,
        /// after the base URL.
        /// </summary>
        public string GetURL(DLL_Track track)
        {
            var searchTerm = SearchTermTemplate
                .Replace("__ARTIST__", track.Artist ?? "")
                .Replace("__TITLE__", track.Title ?? "")
                .Trim();
            return BaseURL + Uri.EscapeDataString(searchTerm);
        }
    }
}
