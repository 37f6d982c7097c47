/*
 * Callback signature for a media player debug message passed as text.
 */
namespace Core.MediaPlayer
{
    public delegate void DebugEventHandler(string message);
}
