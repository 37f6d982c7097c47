using APICommon.TrackDatasourceConfig;

namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// One store chart asked for by the user: which store and which kind of chart.
    /// </summary>
    public class StoreChartGetRequest
    {
        public TrackDatasourceConfig.StoreChartType ChartType { get; set; }

        /// <summary>
        /// The datasource name (TrackDatasource.GetName()) of the store.
        /// </summary>
        public string StoreName { get; set; }
    }
}
