using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A rule the user set on tracks: follow (include) or ignore (exclude) tracks whose artist,
    /// remixer, publishing label or genre equals or contains Value. Comparisons ignore case and
    /// surrounding spaces. Stored with the filters and sent to the user's other devices.
    /// </summary>
    [Serializable]
    public class TrackFilter
    {
        public FilterKey Key { get; set; }

        public string Value { get; set; }

        public FilterType Type { get; set; }

        /// <summary>
        /// True for an include (follow) filter, false for an exclude (ignore) filter.
        /// </summary>
        public bool Inclusive { get; set; }

        public TrackFilter()
        {
        }

        /// <summary>
        /// action is "include" or "exclude" (any case).
        /// </summary>
        public TrackFilter(FilterKey key, string action, string value, FilterType type)
        {
            Key = key;
            Inclusive = string.Equals(action, "include", StringComparison.OrdinalIgnoreCase);
            Value = value;
            Type = type;
        }

        public bool IsInclude()
        {
            return Inclusive;
        }

        public bool IsExclude()
        {
            return !Inclusive;
        }

        /// <summary>
        /// "Include" or "Exclude", the names of FilterMode.
        /// </summary>
        public string GetActionString()
        {
            return Inclusive ? FilterMode.Include.ToString() : FilterMode.Exclude.ToString();
        }

        public bool HasKey(FilterKey key)
        {
            return Key.Equals(key);
        }

        /// <summary>
        /// True when this filter is on the same field and value (ignoring case).
        /// </summary>
        public bool Equals(FilterKey key, string value)
        {
            return Key.Equals(key) && string.Equals(Value, value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when this filter is on the same field and value (ignoring case) with the same type.
        /// </summary>
        public bool Equals(FilterKey key, string value, FilterType type)
        {
            return Equals(key, value) && Type.Equals(type);
        }

        /// <summary>
        /// True when the track's field (for genres, any one of them) matches Value, whether this
        /// filter includes or excludes.
        /// </summary>
        public bool Matches(DLL_Track track)
        {
            if (track == null || string.IsNullOrWhiteSpace(Value))
            {
                return false;
            }

            switch (Key)
            {
                case FilterKey.TrackArtist:
                    return FieldMatches(track.Artist);
                case FilterKey.TrackRemixer:
                    return FieldMatches(track.Remixer);
                case FilterKey.TrackPublishingLabel:
                    return FieldMatches(track.PublishingLabel);
                case FilterKey.TrackGenre:
                    if (track.Genres != null)
                    {
                        foreach (var genre in track.Genres)
                        {
                            if (FieldMatches(genre))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when this filter alone would keep the track out: an exclude filter that matches it,
        /// or an include filter that does not.
        /// </summary>
        public bool ShouldExclude(DLL_Track track)
        {
            return Inclusive ? !Matches(track) : Matches(track);
        }

        private bool FieldMatches(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return false;
            }

            var fieldValue = field.Trim();
            var filterValue = Value.Trim();
            if (Type == FilterType.OneWhichContains)
            {
                return fieldValue.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return string.Equals(fieldValue, filterValue, StringComparison.OrdinalIgnoreCase);
        }
    }
}
