namespace Core
{
    /// <summary>
    /// The track field a filter looks at.
    /// </summary>
    public enum FilterKey
    {
        TrackArtist,
        TrackRemixer,
        TrackPublishingLabel,
        TrackGenre
    }
}
