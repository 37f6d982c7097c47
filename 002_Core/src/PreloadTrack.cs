/*
 * Pairs a track with the track-list types it belongs to; both fields start out null.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    public class PreloadTrack
    {
        public DLL_Track Track;
        public List<TrackListType> TrackListTypes;

        public PreloadTrack()
        {
        }
    }
}
