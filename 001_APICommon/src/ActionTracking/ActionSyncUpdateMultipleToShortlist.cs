using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: shortlist tracks whose data changed (Data is the List of DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncUpdateMultipleToShortlist : Action
    {
        public ActionSyncUpdateMultipleToShortlist()
        {
            Code = ActionCode.ActionSyncUpdateMultipleToShortlist;
        }

        public ActionSyncUpdateMultipleToShortlist(List<DLL_Track> tracks) : base(ActionCode.ActionSyncUpdateMultipleToShortlist, tracks)
        {
        }
    }
}
