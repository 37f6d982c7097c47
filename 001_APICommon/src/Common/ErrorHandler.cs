using System;
using System.Text;

namespace APICommon.Common
{
    /// <summary>
    /// Turns an exception, with its inner exceptions, into one line of text for the log. The
    /// methods can also be called on the exception itself (ex.ExtractExceptionInfo(...)).
    /// </summary>
    public static class ErrorHandler
    {
        public static string ExtractExceptionInfo(this Exception ex)
        {
            return ExtractExceptionInfo(ex, null, true);
        }

        public static string ExtractExceptionInfo(this Exception ex, bool includeStackTrace)
        {
            return ExtractExceptionInfo(ex, null, includeStackTrace);
        }

        public static string ExtractExceptionInfo(this Exception ex, string message)
        {
            return ExtractExceptionInfo(ex, message, true);
        }

        /// <summary>
        /// "Message[..] Exception[Type: message] Inner[Type: message].. StackTrace[..]"; the stack
        /// trace is that of the outermost exception and only given when asked for.
        /// </summary>
        public static string ExtractExceptionInfo(this Exception ex, string message, bool includeStackTrace)
        {
            var info = new StringBuilder();
            if (!string.IsNullOrEmpty(message))
            {
                info.Append("Message[").Append(message).Append("] ");
            }

            if (ex == null)
            {
                return info.Append("Exception[none]").ToString();
            }

            info.Append("Exception[").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append("]");

            var inner = ex.InnerException;
            while (inner != null)
            {
                info.Append(" Inner[").Append(inner.GetType().Name).Append(": ").Append(inner.Message).Append("]");
                inner = inner.InnerException;
            }

            if (includeStackTrace && !string.IsNullOrEmpty(ex.StackTrace))
            {
                info.Append(" StackTrace[").Append(ex.StackTrace).Append("]");
            }

            return info.ToString();
        }
    }
}
