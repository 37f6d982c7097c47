using System.Json;
using HtmlAgilityPack;

namespace APICommon.TrackDatasourceConfig
{
    public partial class AlbumCollection
    {
        /// <summary>
        /// The collection is a JSON array (JSON listings) or an HTML node collection (HTML listings).
        /// </summary>
        private int GetCount()
        {
            var jsonArray = _collection as JsonArray;
            if (jsonArray != null)
                return jsonArray.Count;

            var nodes = _collection as HtmlNodeCollection;
            return nodes != null ? nodes.Count : 0;
        }

        private object GetItem(int index)
        {
            var jsonArray = _collection as JsonArray;
            if (jsonArray != null)
                return jsonArray[index];

            var nodes = _collection as HtmlNodeCollection;
            return nodes != null ? nodes[index] : null;
        }
    }
}
