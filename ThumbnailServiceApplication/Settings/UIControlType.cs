/*
 * Enum of the kinds of input control a setting can use.
 */
namespace ThumbnailServiceApplication.Settings {
    internal enum UIControlType {
        TextBox,
        RadioButton,
        CheckBox,
        ComboBox
    }
}
