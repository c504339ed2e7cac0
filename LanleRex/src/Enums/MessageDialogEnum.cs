/*
 * Two kinds of message dialog: Error and Success.
 */
namespace LanleRex.Enums
{
    public enum MessageDialogEnum
    {
        Error, Success
    }
}
