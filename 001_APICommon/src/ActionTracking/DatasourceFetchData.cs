using APICommon.Common;
using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// The last fetch time per datasource name, as carried by a last-fetch-times sync record.
    /// </summary>
    [Serializable]
    public class DatasourceFetchData
    {
        public SerializableDictionary<string, DateTime> LastFetchData { get; set; }
    }
}
