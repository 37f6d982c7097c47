namespace APICommon.ActionTracking
{
    /// <summary>
    /// Kind of a stored action. The ActionSync codes from ActionSyncAddMultipleToPlaylist to
    /// ActionSyncUpdateFilters are device-to-device sync work; ActionSyncAddToStoreCart,
    /// ActionSyncAddToTrackhunterCart and ActionSyncAnalyticsEvent go to the server with the
    /// application profile update.
    /// </summary>
    public enum ActionCode
    {
        ActionAddToShortlist = 1,
        ActionAddMultiToShortlist = 2,
        ActionCustomEvent = 3,
        ActionInAppMessageRead = 4,
        ActionSyncAddToStoreCart = 5,
        ActionSyncAddToTrackhunterCart = 6,
        ActionSyncAnalyticsEvent = 7,

        ActionSyncAddMultipleToPlaylist = 20,
        ActionSyncUpdateMultipleToPlaylist = 21,
        ActionSyncUpdateMultipleToShortlist = 22,
        ActionSyncAddToShortlist = 23,
        ActionSyncRemoveFromPlaylist = 24,
        ActionSyncRemoveFromShortlist = 25,
        ActionSyncRemoveMultipleFromPlaylist = 26,
        ActionSyncRemoveMultipleFromShortlist = 27,
        ActionSyncMarkListened = 28,
        ActionSyncMarkNotListened = 29,
        ActionSyncAddHistory = 30,
        ActionSyncChangeSources = 31,
        ActionSyncLastFetchTimesChanged = 32,
        ActionSyncCustomEvent = 33,
        ActionSyncMultiMarkListened = 34,
        ActionSyncUpdateFilters = 35
    }
}
