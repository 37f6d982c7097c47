using APICommon.TrackDatasourceConfig;

namespace Core
{
    /// <summary>
    /// The Juno Download store (tracks and stems), read from its HTML pages with the scrape rules
    /// of its configuration.
    /// </summary>
    public class TrackDatasourceJunoDownload : TrackDatasourceHtml
    {
        internal TrackDatasourceJunoDownload(TrackDatasourceConfig config)
            : base(config)
        {
        }
    }
}
