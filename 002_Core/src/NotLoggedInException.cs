/*
 * Serializable internal exception that only passes its message to Exception.
 */
using System;

namespace Core
{
    [Serializable]
    internal class NotLoggedInException : Exception
    {
        public NotLoggedInException(String message) : base(message)
        {
        }
    }
}
