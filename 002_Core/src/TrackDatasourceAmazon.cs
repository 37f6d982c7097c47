namespace Core
{
    /// <summary>
    /// The Amazon store, used only to find a track there.
    /// </summary>
    public class TrackDatasourceAmazon : TrackDatasourceFindOnly
    {
        internal TrackDatasourceAmazon()
            : base("Amazon", "https://www.amazon.com/s?k=__LOOSETERM__&i=digital-music", "https://www.amazon.com/")
        {
        }
    }
}
