namespace APICommon.ActionTracking
{
    /// <summary>
    /// What happened to the filters carried by a filter sync record.
    /// </summary>
    public enum SyncUpdateFilterActionType
    {
        SyncUpdateFilterActionAdd,
        SyncUpdateFilterActionDelete,
        SyncUpdateFilterActionDetailChange,
        SyncUpdateFilterActionDeleteAll
    }
}
