using System;
using Avalonia.Controls;

namespace GnollHackM
{
    /// <summary>
    /// Avalonia half of gamepad scroll-into-view. The platform-independent
    /// GHGamepadFocusList owns the plan; this class only supplies the built-in
    /// scroll-into-view operation for a MAUI control's native Avalonia control.
    /// </summary>
    internal static class GHAvaloniaGamepadScroll
    {
        /// <summary>
        /// Installs the Avalonia scroll operation into the shared focus list; until this runs the
        /// shared code has no platform hook.
        /// </summary>
        public static void Register()
        {
            GHGamepadFocusList.PlatformBringIntoView = BringIntoView;
        }

        private static bool BringIntoView(Microsoft.Maui.Controls.View view)
        {
            if (view == null)
                return false;
            Control control;
            try
            {
                // Reading Handler or PlatformView can throw InvalidOperationException while the
                // view is not yet realized; that counts as "could not scroll".
                control = view.Handler?.PlatformView as Control;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            // Views whose native view is not an Avalonia Control cannot be scrolled here, so the
            // caller is told false.
            if (control == null)
                return false;
            try
            {
                control.BringIntoView();
                return true;
            }
            catch (Exception)
            {
                // Not every control participates in scrolling; failure just
                // leaves the view where it is.
                return false;
            }
        }
    }
}
