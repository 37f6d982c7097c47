/*
 * The button chosen in answer to a message. The values cover every button used in MessageButtons.
 */
namespace Core
{
    public enum MessageResult
    {
        Yes,
        No,
        Ok,
        Cancel
    }
}
