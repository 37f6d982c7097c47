namespace APICommon.ActionTracking
{
    /// <summary>
    /// Life of a stored action: waiting to be consumed, consumed, or expired (dead) and due for removal.
    /// </summary>
    public enum ActionStatus
    {
        NotConsumed = 0,
        Consumed = 1,
        Dead = 2
    }
}
