using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a track removed from the playlist (Data is the DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncRemoveFromPlaylist : Action
    {
        public ActionSyncRemoveFromPlaylist()
        {
            Code = ActionCode.ActionSyncRemoveFromPlaylist;
        }

        public ActionSyncRemoveFromPlaylist(DLL_Track track) : base(ActionCode.ActionSyncRemoveFromPlaylist, track)
        {
        }
    }
}
