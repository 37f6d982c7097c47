using APICommon.TrackDatasourceConfig;

namespace Core
{
    /// <summary>
    /// The Beatport store. Its track data is a JSON feed embedded in the page, read with the JSON
    /// extraction rules of its configuration; TrackDatasourceBeatportStems builds on it.
    /// </summary>
    public class TrackDatasourceBeatport : TrackDatasourceJson
    {
        internal TrackDatasourceBeatport(TrackDatasourceConfig config)
            : base(config)
        {
        }
    }
}
