using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// One chunk of get-latest from a store: the tracks kept and how many raw items were read.
    /// </summary>
    public class TrackChunk
    {
        public List<DLL_Track> Tracks { get; set; } = new List<DLL_Track>();

        public int RawTrackCount { get; set; }
    }
}
