using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// A track the user added to the shortlist (Data is the DLL_Track), sent to the server.
    /// </summary>
    [Serializable]
    public class ActionAddToShortlist : Action
    {
        public ActionAddToShortlist()
        {
            Code = ActionCode.ActionAddToShortlist;
        }

        public ActionAddToShortlist(DLL_Track track) : base(ActionCode.ActionAddToShortlist, track)
        {
        }
    }
}
