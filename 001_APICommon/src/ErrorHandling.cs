/*
 * Each overload passes its arguments unchanged to the ErrorHandler overload with the same
 * parameters and returns that result, adding no formatting of its own.
 */
using System;
using APICommon.Common;

namespace APICommon
{
    /// <summary>
    /// The same exception formatting as APICommon.Common.ErrorHandler, under the name some
    /// callers use.
    /// </summary>
    public static class ErrorHandling
    {
        public static string ExtractExceptionInfo(Exception ex)
        {
            return ErrorHandler.ExtractExceptionInfo(ex);
        }

        public static string ExtractExceptionInfo(Exception ex, bool includeStackTrace)
        {
            return ErrorHandler.ExtractExceptionInfo(ex, includeStackTrace);
        }

        public static string ExtractExceptionInfo(Exception ex, string message)
        {
            return ErrorHandler.ExtractExceptionInfo(ex, message);
        }

        /// <summary>
        /// The message and the stack-trace flag are both passed through; the shorter overloads
        /// leave the missing arguments to whatever their matching ErrorHandler overloads do.
        /// </summary>
        public static string ExtractExceptionInfo(Exception ex, string message, bool includeStackTrace)
        {
            return ErrorHandler.ExtractExceptionInfo(ex, message, includeStackTrace);
        }
    }
}
