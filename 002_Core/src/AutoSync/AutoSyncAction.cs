/*
 * Kinds of auto sync operation: playlist and shortlist changes for one or many tracks, listened
 * marks, history, sources, fetch times, custom events and filters. They parallel ActionManager's
 * SaveSync methods.
 */
namespace Core.AutoSync
{
    public enum AutoSyncAction
    {
        AddMultipleToPlaylist,
        UpdateMultipleToPlaylist,
        UpdateMultipleToShortlist,
        AddToShortlist,
        RemoveFromPlaylist,
        RemoveFromShortlist,
        RemoveMultipleFromPlaylist,
        RemoveMultipleFromShortlist,
        MarkListened,
        MarkNotListened,
        AddHistory,
        ChangeSources,
        LastFetchTimesChanged,
        CustomEvent,
        MultiMarkListened,
        UpdateFilters
    }
}
