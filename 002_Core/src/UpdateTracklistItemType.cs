namespace Core
{
    /// <summary>
    /// Whether a tracklist item is highlighted or unhighlighted.
    /// </summary>
    public enum UpdateTracklistItemType
    {
        Highlight,
        Unhighlight
    }
}
