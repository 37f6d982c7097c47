/*
 * Callback signature, taking no arguments, for the end of media player buffering.
 */
namespace Core.MediaPlayer
{
    public delegate void BufferingFinishedEventHandler();
}
