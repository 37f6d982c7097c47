using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a track marked listened (Data is the DLL_Track).
    /// </summary>
    [Serializable]
    public class ActionSyncMarkListened : Action
    {
        public ActionSyncMarkListened()
        {
            Code = ActionCode.ActionSyncMarkListened;
        }

        public ActionSyncMarkListened(DLL_Track track) : base(ActionCode.ActionSyncMarkListened, track)
        {
        }
    }
}
