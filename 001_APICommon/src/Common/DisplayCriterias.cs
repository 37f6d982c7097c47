namespace APICommon.Common
{
    /// <summary>
    /// Which users an in-app message is shown to, by their login state with the product's API.
    /// </summary>
    public enum DisplayCriterias
    {
        All,
        LoggedIn,
        NotLoggedIn
    }
}
