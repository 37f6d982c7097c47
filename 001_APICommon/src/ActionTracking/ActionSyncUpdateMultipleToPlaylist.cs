using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: playlist tracks whose data changed (Data is the List of DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncUpdateMultipleToPlaylist : Action
    {
        public ActionSyncUpdateMultipleToPlaylist()
        {
            Code = ActionCode.ActionSyncUpdateMultipleToPlaylist;
        }

        public ActionSyncUpdateMultipleToPlaylist(List<DLL_Track> tracks) : base(ActionCode.ActionSyncUpdateMultipleToPlaylist, tracks)
        {
        }
    }
}
