namespace Core.SyncLogic
{
    /// <summary>
    /// Categories of data that can be synced between devices.
    /// </summary>
    public enum SyncDataType
    {
        Playlist,
        Shortlist,
        History,
        Preload,
        Filters,
        Settings
    }

    public enum SyncDirection
    {
        Send,
        Receive
    }

    public enum SyncTransferMethod
    {
        Filesystem,
        Network
    }

    /// <summary>
    /// Overwrite replaces local data with the received data, while Merge combines the two.
    /// </summary>
    public enum SynchWriteAction
    {
        Overwrite,
        Merge
    }
}
