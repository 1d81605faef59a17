using Microsoft.Maui.Graphics;

namespace GnollHackX
{
    /// <summary>
    /// The program's named colours for message boxes, pickers and their item texts.
    /// </summary>
    public static class GHColors
    {
        public static readonly Color Black = Colors.Black;
        public static readonly Color White = Colors.White;
        public static readonly Color Gray = Colors.Gray;
        public static readonly Color LightGreen = Colors.LightGreen;

        /// <summary>Message box backgrounds: nearly opaque, dark or light by the theme.</summary>
        public static readonly Color MsgBoxDarkModeBkgColor = Color.FromRgba(0x20, 0x20, 0x20, 0xF0);
        public static readonly Color MsgBoxLightModeBkgColor = Color.FromRgba(0xF0, 0xF0, 0xF0, 0xF0);

        /// <summary>A picker's background under the pointer or pressed: a shade lighter than a dark
        /// background, or darker than a light one.</summary>
        public static readonly Color PickerDarkModeBkgColor = Color.FromRgba(0x40, 0x40, 0x40, 0xFF);
        public static readonly Color PickerLightModeBkgColor = Color.FromRgba(0xD8, 0xD8, 0xD8, 0xFF);
    }
}
