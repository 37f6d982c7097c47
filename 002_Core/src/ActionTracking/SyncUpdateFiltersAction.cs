using APICommon.ActionTracking;
using System;
using System.Collections.Generic;

namespace Core.ActionTracking
{
    /// <summary>
    /// One change to the filters for the other devices: the filters concerned and what happened to
    /// them (an empty list with SyncUpdateFilterActionDeleteAll).
    /// </summary>
    [Serializable]
    public class SyncUpdateFiltersAction
    {
        public SyncUpdateFilterActionType ActionType { get; set; }

        public List<TrackFilter> Filters { get; set; }

        public SyncUpdateFiltersAction()
        {
            Filters = new List<TrackFilter>();
        }

        public SyncUpdateFiltersAction(List<TrackFilter> filters, SyncUpdateFilterActionType actionType)
        {
            Filters = filters;
            ActionType = actionType;
        }
    }
}
