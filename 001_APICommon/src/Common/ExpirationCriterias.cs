namespace APICommon.Common
{
    /// <summary>
    /// When an in-app message stops being shown: once seen, once an action button was used, or
    /// after its expiry date.
    /// </summary>
    public enum ExpirationCriterias
    {
        SeenOrViewed,
        ActionTaken,
        ExpiryDate
    }
}
