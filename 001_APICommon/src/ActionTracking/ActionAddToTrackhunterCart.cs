using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Tracks put in the program's own cart (Data is the List of DLL_Track), sent to the server.
    /// </summary>
    [Serializable]
    public class ActionAddToTrackhunterCart : Action
    {
        public ActionAddToTrackhunterCart()
        {
            Code = ActionCode.ActionSyncAddToTrackhunterCart;
        }

        public ActionAddToTrackhunterCart(List<DLL_Track> tracks) : base(ActionCode.ActionSyncAddToTrackhunterCart, tracks)
        {
        }
    }
}
