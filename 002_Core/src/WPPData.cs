/*
 * Holds the release JSON read by ResolveExtendedTrackData; each WPPReleaseTrack becomes one
 * DLL_Track priced as MP3 and WAV.
 */
using System.Collections.Generic;

namespace Core
{
    public class WPPData
    {
        public List<WPPReleaseTrack> releaselist = new List<WPPReleaseTrack>();

        public WPPData() { }
    }

    public class WPPReleaseTrack
    {
        /// <summary>
        /// Becomes the MP3 catalogue number; the WAV price uses it prefixed with "w".
        /// </summary>
        public string track_id;
        public string name;
        public string title;
        public string price;
        public string path;
        public int bpm;
    }
}
