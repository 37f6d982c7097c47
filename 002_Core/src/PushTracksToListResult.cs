using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// What pushing tracks to a track list did: the tracks that were new to it and the tracks
    /// already on it that were updated.
    /// </summary>
    public class PushTracksToListResult
    {
        public List<DLL_Track> TracksAdded { get; set; } = new List<DLL_Track>();

        public List<DLL_Track> TracksUpdated { get; set; } = new List<DLL_Track>();
    }
}
