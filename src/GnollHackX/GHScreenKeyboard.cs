using System;
using Microsoft.Maui.Controls;

namespace GnollHackX
{
    public enum GHScreenKeyboardMode
    {
        Text,
        Multiline,
    }

    /// <summary>
    /// The on-screen keyboard that a gamepad user types with: Steam's keyboard, where Steam's game
    /// mode provides one. Its keys arrive as ordinary key events while it is shown.
    /// </summary>
    public static class GHScreenKeyboard
    {
        public static bool IsAvailable => GnollHackM.GHAvaloniaSteamKeyboard.IsAvailable;

        /// <summary>True from a successful Show until Hide or MarkClosed.</summary>
        public static bool IsShown { get; private set; }

        /// <summary>Opens the keyboard for the whole area of the view.</summary>
        public static bool Show(View view, GHScreenKeyboardMode mode)
        {
            return view != null && ShowForArea(view, 0, 0, view.Width, view.Height, mode);
        }

        /// <summary>
        /// Opens the keyboard beside an area of the view, given in the view's own units from its
        /// top left corner. Returns false where no keyboard is available or it cannot be opened.
        /// </summary>
        public static bool ShowForArea(View view, double x, double y, double width, double height, GHScreenKeyboardMode mode)
        {
            if (!IsAvailable || view == null)
                return false;
            if (!GnollHackM.GHAvaloniaSteamKeyboard.Open(view, x, y, width, height, mode == GHScreenKeyboardMode.Multiline))
                return false;
            IsShown = true;
            return true;
        }

        public static void Hide()
        {
            if (!IsShown)
                return;
            IsShown = false;
            GnollHackM.GHAvaloniaSteamKeyboard.Close();
        }

        /// <summary>The keyboard closed by itself (the edit completed or lost its focus).</summary>
        public static void MarkClosed()
        {
            IsShown = false;
        }
    }
}
