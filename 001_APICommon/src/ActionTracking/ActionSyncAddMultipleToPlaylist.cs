using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: tracks added to the playlist (Data is the List of DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncAddMultipleToPlaylist : Action
    {
        public ActionSyncAddMultipleToPlaylist()
        {
            Code = ActionCode.ActionSyncAddMultipleToPlaylist;
        }

        public ActionSyncAddMultipleToPlaylist(List<DLL_Track> tracks) : base(ActionCode.ActionSyncAddMultipleToPlaylist, tracks)
        {
        }
    }
}
