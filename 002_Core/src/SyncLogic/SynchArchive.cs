using System;
using System.Collections.Generic;
using APICommon.Common;

namespace Core.SyncLogic
{
    /// <summary>
    /// One sync package: the data types it holds and their data, as taken from the sending
    /// device.
    /// </summary>
    [Serializable]
    public class SynchArchive
    {
        public DateTime Created { get; set; } = DateTime.Now;

        public string SourceApplicationInstanceId { get; set; }

        public List<SyncDataType> DataTypes { get; set; } = new List<SyncDataType>();

        public List<DLL_Track> Playlist { get; set; }

        public List<DLL_Track> Shortlist { get; set; }

        public List<TrackFilter> Filters { get; set; }

        public DLL_Settings Settings { get; set; }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> DatasourceSettings { get; set; }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> SuppressedGenres { get; set; }
    }
}
