using APICommon.ActionTracking;
using System;
using System.Collections.Generic;

namespace Core.ActionTracking
{
    /// <summary>
    /// Sync record: changes to the filters (Data is the List of SyncUpdateFiltersAction).
    /// </summary>
    [Serializable]
    public class ActionSyncUpdateFilters : APICommon.ActionTracking.Action
    {
        public ActionSyncUpdateFilters()
        {
            Code = ActionCode.ActionSyncUpdateFilters;
        }

        public ActionSyncUpdateFilters(List<SyncUpdateFiltersAction> filterActions)
        {
            Code = ActionCode.ActionSyncUpdateFilters;
            Data = filterActions;
        }
    }
}
