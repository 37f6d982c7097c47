using System;
using System.Globalization;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Small helpers shared by the application logic, the datasources and the GUI.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Longest text a track's title, artist, remixer or label may have to be stored.
        /// </summary>
        public const int MaxTrackFieldLength = 255;

        public static string EmptyIfNull(string text)
        {
            return text ?? "";
        }

        public static string StringArrayToString(string[] values, string separator)
        {
            return StringHelper.StringListToString(values, separator);
        }

        /// <summary>
        /// The time since start as "850ms", "12.3s" or "2m 05s".
        /// </summary>
        public static string FriendlyElapsedTime(DateTime start)
        {
            var elapsed = DateTime.Now - start;
            if (elapsed.TotalSeconds < 1)
            {
                return ((int)elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "ms";
            }
            if (elapsed.TotalMinutes < 1)
            {
                return elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
            }
            return ((int)elapsed.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "m " + elapsed.Seconds.ToString("00", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// True when a track cannot be kept: no title or artist, or a title, artist, remixer or
        /// label longer than MaxTrackFieldLength.
        /// </summary>
        public static bool TrackDataBreaksConstraints(DLL_Track track)
        {
            if (track == null || string.IsNullOrWhiteSpace(track.Title) || string.IsNullOrWhiteSpace(track.Artist))
            {
                return true;
            }

            return track.Title.Length > MaxTrackFieldLength
                || track.Artist.Length > MaxTrackFieldLength
                || (track.Remixer != null && track.Remixer.Length > MaxTrackFieldLength)
                || (track.PublishingLabel != null && track.PublishingLabel.Length > MaxTrackFieldLength);
        }
    }
}
