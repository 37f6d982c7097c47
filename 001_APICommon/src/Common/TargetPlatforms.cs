namespace APICommon.Common
{
    /// <summary>
    /// Platforms an in-app message is meant for.
    /// </summary>
    public enum TargetPlatforms
    {
        AllPlatforms,
        Windows,
        Mac
    }
}
