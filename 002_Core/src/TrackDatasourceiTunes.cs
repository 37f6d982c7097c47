namespace Core
{
    /// <summary>
    /// The iTunes store, used only to find a track there.
    /// </summary>
    public class TrackDatasourceiTunes : TrackDatasourceFindOnly
    {
        internal TrackDatasourceiTunes()
            : base("iTunes", "https://music.apple.com/search?term=__LOOSETERM__", "https://music.apple.com/")
        {
        }
    }
}
