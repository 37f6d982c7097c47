/*
 * Exception that passes a message and an inner exception unchanged to its base.
 */
using System;

namespace Core
{
    public class MediaPlayerException : Exception
    {
        public MediaPlayerException(string message, Exception innerException)
            : base(message, innerException)
        {
            
        }
    }
}
