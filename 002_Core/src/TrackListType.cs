namespace Core
{
    /// <summary>
    /// The program's two track lists: the playlist (new tracks to listen to) and the shortlist
    /// (tracks kept to buy). All stands for both.
    /// </summary>
    public enum TrackListType
    {
        Playlist,
        Shortlist,
        All
    }
}
