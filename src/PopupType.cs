/*
 * Lists the kinds of popup message as four values: Info, Success, Warning and Error.
 */
namespace PrinoNex
{
    public enum PopupType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
