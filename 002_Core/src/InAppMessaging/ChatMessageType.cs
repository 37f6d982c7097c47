/*
 * Separates informational chat messages from messages written by a user.
 */
namespace Core.InAppMessaging
{
    public enum ChatMessageType
    {
        Info,
        User
    }
}
