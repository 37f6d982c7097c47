/*
 * Selects whether a filter excludes, includes, or does both.
 */
namespace Core
{
    public enum FilterMode
    {
        Exclude,
        Include,
        Both
    }
}
