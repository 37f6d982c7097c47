using System;

namespace APICommon.Common
{
    /// <summary>
    /// Where a track was found: the datasource name and the page of the track on it.
    /// </summary>
    [Serializable]
    public class DLL_TrackSource
    {
        public string Source { get; set; }

        public string URL { get; set; }

        public DLL_TrackSource()
        {
        }

        public DLL_TrackSource(string source, string url)
        {
            Source = source;
            URL = url;
        }
    }
}
