/*
 * Outcome of a job action: success, error, or warning.
 */
namespace Core
{
    public enum JobActionResult
    {
        Success,
        Error,
        Warning
    }
}
