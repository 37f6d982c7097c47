using APICommon.ActionTracking;
using System;

namespace Core.ActionTracking
{
    /// <summary>
    /// One change to the filters for the other devices: the filter concerned (none with
    /// SyncUpdateFilterActionDeleteAll) and what happened to it.
    /// </summary>
    [Serializable]
    public class SyncUpdateFiltersAction
    {
        public SyncUpdateFilterActionType ActionType { get; set; }

        public TrackFilter Filter { get; set; }
    }
}
