using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: tracks removed from the shortlist (Data is the List of DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncRemoveMultipleFromShortlist : Action
    {
        public ActionSyncRemoveMultipleFromShortlist()
        {
            Code = ActionCode.ActionSyncRemoveMultipleFromShortlist;
        }

        public ActionSyncRemoveMultipleFromShortlist(List<DLL_Track> tracks) : base(ActionCode.ActionSyncRemoveMultipleFromShortlist, tracks)
        {
        }
    }
}
