/*
 * Callback signature, taking no arguments, for the start of media player buffering.
 */
namespace Core.MediaPlayer
{
    public delegate void BufferingStartedEventHandler();
}
