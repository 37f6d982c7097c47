using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a track added to the shortlist (Data is the DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncAddToShortlist : Action
    {
        public ActionSyncAddToShortlist()
        {
            Code = ActionCode.ActionSyncAddToShortlist;
        }

        public ActionSyncAddToShortlist(DLL_Track track) : base(ActionCode.ActionSyncAddToShortlist, track)
        {
        }
    }
}
