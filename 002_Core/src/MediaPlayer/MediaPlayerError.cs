/*
 * Callback signature for media player errors, carrying the error value together with its
 * exception.
 */
namespace Core.MediaPlayer
{
    using System;

    public delegate void ErrorEventHandler(MediaPlayerError error, Exception exception);
}
