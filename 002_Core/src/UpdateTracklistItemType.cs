namespace Core
{
    /// <summary>
    /// Whether a tracklist item is highlighted or unhighlighted.
    /// </summary>
    public enum UpdateTracklistItemType
    {
        Highlight,
        Unhighlight,
        /// <summary>
        /// Redraw a playlist item for its changed listened state.
        /// </summary>
        UPDATE_LISTENED_PLAYLIST
    }
}
