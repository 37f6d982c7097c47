using APICommon.ActionTracking;
using System;
using System.Collections.Generic;

namespace Core.ActionTracking
{
    /// <summary>
    /// Sync record: entries added to the listening history (Data is the List of TrackHistoryItem).
    /// </summary>
    [Serializable]
    public class ActionSyncAddHistory : APICommon.ActionTracking.Action
    {
        public ActionSyncAddHistory()
        {
            Code = ActionCode.ActionSyncAddHistory;
        }

        public ActionSyncAddHistory(List<TrackHistoryItem> history)
        {
            Code = ActionCode.ActionSyncAddHistory;
            Data = history;
        }
    }
}
