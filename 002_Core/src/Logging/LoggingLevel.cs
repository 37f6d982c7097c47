/*
 * Log severity levels in rising order, Debug through Error, valued zero to three.
 */
namespace Core.Logging
{
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
