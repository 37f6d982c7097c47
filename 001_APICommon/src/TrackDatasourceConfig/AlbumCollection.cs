/*
 * Wraps an untyped collection object and gives read-only, index-based access to it through
 * GetCount and GetItem. Dispose drops the wrapped reference.
 */
using System;
using HtmlAgilityPack;
using System.Web;
using System.Json;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using APICommon.WebClientWrapper;

namespace APICommon.TrackDatasourceConfig
{
    public partial class AlbumCollection : IAlbumCollection, IDisposable
    {
        private object _collection;

        public AlbumCollection(Object collection)
        {
            _collection = collection;
        }

        public bool HasAlbums
        {
            get
            {
                // The null check comes first, so GetCount is not reached once Dispose has cleared
                // the field; an empty collection also gives false.
                return _collection != null && GetCount() > 0;
            }
        }

        public int Count
        {
            get
            {
                return GetCount();
            }
        }

        public void Dispose()
        {
            _collection = null;
        }

        public object this[int index]
        {
            get
            {
                return GetItem(index);
            }
            set
            {
                // Items cannot be replaced through the indexer; any assignment throws.
                throw new NotSupportedException();
            }
        }
    }
}
