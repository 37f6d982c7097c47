using System;

namespace APICommon.Common
{
    /// <summary>
    /// What the user searches the stores for: any of artist, title and publishing label. An empty
    /// or null part is not searched on. Kept in the settings as the last search.
    /// </summary>
    [Serializable]
    public class SearchCriteria
    {
        public string Artist { get; set; }

        public string Title { get; set; }

        public string Label { get; set; }

        public SearchCriteria()
        {
        }

        public SearchCriteria(string artist, string title)
        {
            Artist = artist;
            Title = title;
        }

        public SearchCriteria(string artist, string title, string label)
            : this(artist, title)
        {
            Label = label;
        }

        /// <summary>
        /// True when every part searched on is found, ignoring case, inside the track's
        /// matching field: the artist in the track's artist or remixer, the title in its title
        /// (with the "(Original Mix)" suffix the stores leave out ignored), the label in its
        /// publishing label. The stores' own search is looser, so their results are checked here.
        /// </summary>
        public bool LooseMatches(DLL_Track track)
        {
            if (track == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(Artist) &&
                !ContainsIgnoringCase(track.Artist, Artist) &&
                !ContainsIgnoringCase(track.Remixer, Artist))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(Title) &&
                !ContainsIgnoringCase(track.Title, RemoveOriginalMix(Title)))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(Label) &&
                !ContainsIgnoringCase(track.PublishingLabel, Label))
            {
                return false;
            }

            return true;
        }

        private static string RemoveOriginalMix(string title)
        {
            var index = title.IndexOf("(Original", StringComparison.OrdinalIgnoreCase);
            return (index > 0 ? title.Substring(0, index) : title).Trim();
        }

        private static bool ContainsIgnoringCase(string field, string part)
        {
            return field != null && field.IndexOf(part.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
