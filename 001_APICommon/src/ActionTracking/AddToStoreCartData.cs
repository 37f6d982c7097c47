using APICommon.Common;
using System;
using System.Collections.Generic;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// The store and the tracks of one add-to-cart action.
    /// </summary>
    [Serializable]
    public class AddToStoreCartData
    {
        public string StoreName { get; set; }

        public List<DLL_Track> Tracks { get; set; }

        public AddToStoreCartData()
        {
        }

        public AddToStoreCartData(string storeName, List<DLL_Track> tracks)
        {
            StoreName = storeName;
            Tracks = tracks;
        }
    }
}
