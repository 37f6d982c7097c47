using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: tracks removed from the playlist (Data is the List of DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncRemoveMultipleFromPlaylist : Action
    {
        public ActionSyncRemoveMultipleFromPlaylist()
        {
            Code = ActionCode.ActionSyncRemoveMultipleFromPlaylist;
        }

        public ActionSyncRemoveMultipleFromPlaylist(List<DLL_Track> tracks) : base(ActionCode.ActionSyncRemoveMultipleFromPlaylist, tracks)
        {
        }
    }
}
