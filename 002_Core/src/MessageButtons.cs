/*
 * Button sets a message can offer: yes/no, yes/no/cancel, OK, or OK/cancel.
 */
namespace Core
{
    public enum MessageButtons
    {
        YesNo,
        YesNoCancel,
        Ok,
        OkCancel
    }
}
