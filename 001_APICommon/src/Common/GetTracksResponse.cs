using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// One page of tracks from the popular or chart track lists. Offset is the position of the
    /// first track of the page in the whole list of TotalTracks.
    /// </summary>
    public class GetTracksResponse
    {
        public int TotalTracks { get; set; }

        public int Offset { get; set; }

        public List<DLL_Track> Tracks { get; set; } = new List<DLL_Track>();
    }
}
