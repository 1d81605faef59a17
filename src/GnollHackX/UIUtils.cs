using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GnollHackX
{
    /// <summary>
    /// Helpers for the MAUI views: the gamepad focus colour and the platform side of pickers.
    /// </summary>
    public static partial class UIUtils
    {
        /// <summary>The background that marks the gamepad focus on views that do not draw the focus themselves.</summary>
        public static readonly Color GamepadFocusBackgroundColor = Color.FromRgba(255, 168, 0, 96);

        /// <summary>
        /// Closes the picker's drop-down list if it is open. A picker's platform view is an Avalonia ComboBox; a picker
        /// without one has no list to close.
        /// </summary>
        /// <returns>True if the list was open and is closed now.</returns>
        public static bool ClosePickerDropDown(Picker picker)
        {
            Avalonia.Controls.ComboBox comboBox = picker?.Handler?.PlatformView as Avalonia.Controls.ComboBox;
            if (comboBox == null || !comboBox.IsDropDownOpen)
                return false;
            comboBox.IsDropDownOpen = false;
            return true;
        }
    }
}
