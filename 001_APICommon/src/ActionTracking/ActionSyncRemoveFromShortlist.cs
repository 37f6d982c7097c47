using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a track removed from the shortlist (Data is the DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncRemoveFromShortlist : Action
    {
        public ActionSyncRemoveFromShortlist()
        {
            Code = ActionCode.ActionSyncRemoveFromShortlist;
        }

        public ActionSyncRemoveFromShortlist(DLL_Track track) : base(ActionCode.ActionSyncRemoveFromShortlist, track)
        {
        }
    }
}
