/*
 * Button sets a custom message box can show, including Delete/Cancel.
 */
namespace SmartSearch.Plugin.Common.Controls
{
    public enum CustomMessageBoxButton
    {
        OK,
        OKCancel,
        DelCancel,
        YesNoCancel,
        YesNo,
        YesCancel,
    }
}
