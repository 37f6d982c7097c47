using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Tracks the user added to the shortlist in one go (Data is the List of DLL_Track), sent to the server.
    /// </summary>
    [Serializable]
    public class ActionAddMultiToShortlist : Action
    {
        public ActionAddMultiToShortlist()
        {
            Code = ActionCode.ActionAddMultiToShortlist;
        }

        public ActionAddMultiToShortlist(List<DLL_Track> tracks) : base(ActionCode.ActionAddMultiToShortlist, tracks)
        {
        }
    }
}
