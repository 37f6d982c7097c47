using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: tracks marked listened in one go (Data is the List of DLL_Track). The action's
    /// Date is the date given for all of them.
    /// </summary>
    [Serializable]
    public class ActionSyncMultiMarkListened : Action
    {
        public ActionSyncMultiMarkListened()
        {
            Code = ActionCode.ActionSyncMultiMarkListened;
        }

        public ActionSyncMultiMarkListened(DateTime date, List<DLL_Track> tracks) : base(ActionCode.ActionSyncMultiMarkListened, tracks)
        {
            Date = date;
        }
    }
}
