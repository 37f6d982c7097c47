using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Tracks put in a store's cart (Data is the AddToStoreCartData), sent to the server.
    /// </summary>
    [Serializable]
    public class ActionAddToStoreCart : Action
    {
        public ActionAddToStoreCart()
        {
            Code = ActionCode.ActionSyncAddToStoreCart;
        }

        public ActionAddToStoreCart(AddToStoreCartData cartData) : base(ActionCode.ActionSyncAddToStoreCart, cartData)
        {
        }
    }
}
