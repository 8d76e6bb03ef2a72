/*
 * Lets a checked combo box notify its view model when its drop-down closes.
 */
namespace SmartSearch.Plugin.Common.Controls.CheckedComboBox
{
    internal interface ICheckedComboBoxViewModel
    {
        void DropDownClosed();
    }
}
