namespace APICommon.ActionTracking
{
    /// <summary>
    /// Named application events recorded as ActionCustomEvent actions (the name is the action data).
    /// </summary>
    public enum CustomEvent
    {
        InstallOrUpgradeOfApp,
        GetLatest,
        GetLatestFollowed,
        GetFinished,
        GetCancelled,
        GetPopular,
        GetChartPlaylist,
        GetStoreCharts,
        GetMoreByArtist,
        GetMoreByPublishingLabel,
        Search,
        SearchFinished,
        SearchCancelled,
        RecheckPrices
    }
}
