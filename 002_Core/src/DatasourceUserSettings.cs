using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The user's choices about the stores, as one unit: per store the on/off options
    /// (DatasourceSettings, e.g. UseWhenSearching) and per store the genres not to fetch
    /// (SuppressedGenres, genre name to suppressed).
    /// </summary>
    [Serializable]
    public class DatasourceUserSettings
    {
        public SerializableDictionary<string, SerializableDictionary<string, bool>> DatasourceSettings { get; set; }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> SuppressedGenres { get; set; }
    }
}
