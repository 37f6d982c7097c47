using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a track marked not listened (Data is the DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncMarkNotListened : Action
    {
        public ActionSyncMarkNotListened()
        {
            Code = ActionCode.ActionSyncMarkNotListened;
        }

        public ActionSyncMarkNotListened(DLL_Track track) : base(ActionCode.ActionSyncMarkNotListened, track)
        {
        }
    }
}
