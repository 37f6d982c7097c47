namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// Read-only, indexed view of the albums found on a listing page.
    /// </summary>
    public interface IAlbumCollection
    {
        bool HasAlbums { get; }

        int Count { get; }

        object this[int index] { get; set; }
    }
}
