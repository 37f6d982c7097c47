/*
 * Names analytics events for list and cart actions, playback, shutdown, and the fetch and search
 * lifecycle. Most of the names match the CustomEvent values ActionManager saves.
 */
namespace Core.Analytics
{
    public enum Event
    {
        AddToShortlist, 
        AddToStoreCart, 
        AddToTrackhunterCart, 
        BuyShortlist, 
        PlaylistTrackPlayed, 
        ShortlistTrackPlayed,
        Shutdown,
        GetCancelled,
        GetChartPlaylist,
        GetFinished,
        GetLatest,
        GetLatestFollowed,
        GetMoreByArtist,
        GetMoreByPublishingLabel,
        GetPopular,
        GetStoreCharts,
        RecheckPrices,
        Search,
        SearchCancelled,
        SearchFinished
    }
}
