using System.Windows;
using System.Windows.Media.Animation;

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
