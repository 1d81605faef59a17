using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using GnollHackX;

namespace GnollHackM
{
    /// <summary>
    /// Steam's on-screen keyboard, which Steam's game mode (gamescope, as on the Steam Deck)
    /// opens and closes through its steam:// links.
    /// </summary>
    internal static class GHAvaloniaSteamKeyboard
    {
        public static bool IsAvailable => OperatingSystem.IsLinux() && IsGameMode(
            Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"),
            Environment.GetEnvironmentVariable("SteamGamepadUI"));

        /// <summary>
        /// Steam's game mode runs its games in the gamescope session and sets SteamGamepadUI=1.
        /// </summary>
        public static bool IsGameMode(string currentDesktop, string steamGamepadUI)
        {
            if (string.Equals(steamGamepadUI?.Trim(), "1", StringComparison.Ordinal))
                return true;
            return currentDesktop != null
                && currentDesktop.IndexOf("gamescope", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Opens the keyboard for an area of the view; Steam takes the area in screen pixels and
        /// keeps it visible.
        /// </summary>
        public static bool Open(Microsoft.Maui.Controls.View view, double x, double y, double width, double height, bool multiline)
        {
            if (view.Handler?.PlatformView is not Control control || TopLevel.GetTopLevel(control) is not Window window)
                return false;
            Point? origin = control.TranslatePoint(new Point(x, y), window);
            if (origin == null)
                return false;
            double scaling = window.RenderScaling;
            PixelPoint screen = window.PointToScreen(origin.Value);
            string link = string.Format(CultureInfo.InvariantCulture,
                "steam://open/keyboard?XPosition={0}&YPosition={1}&Width={2}&Height={3}&Mode={4}",
                screen.X, screen.Y, (int)Math.Round(width * scaling), (int)Math.Round(height * scaling), multiline ? 1 : 0);
            return OpenLink(link);
        }

        public static void Close()
        {
            OpenLink("steam://close/keyboard");
        }

        private static bool OpenLink(string link)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                info.ArgumentList.Add(link);
                using (Process.Start(info))
                    return true;
            }
            catch (Exception e)
            {
                GHApp.MaybeWriteGHLog("GHAvaloniaSteamKeyboard: cannot open " + link + ": " + e.Message);
                return false;
            }
        }
    }
}
