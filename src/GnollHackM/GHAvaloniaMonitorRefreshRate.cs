using System;
using Avalonia.Controls;

namespace GnollHackM;

/// <summary>
/// The monitor that a window is on and that monitor's refresh rate, for GHAvaloniaDeviceDisplay.
/// On Linux the monitor is the X11 RandR CRTC under the window's centre; elsewhere, and without
/// RandR, the monitor is zero and its rate is 0 (unknown).
/// </summary>
internal static class GHAvaloniaMonitorRefreshRate
{
    /// <summary>The monitor under the centre of the window, or zero when it cannot be told.</summary>
    public static nint GetMonitor(Window window)
    {
        if (window == null || !OperatingSystem.IsLinux())
            return nint.Zero;

        // Position is in screen pixels; the client size is in device-independent units.
        double scaling = window.RenderScaling > 0 ? window.RenderScaling : 1.0;
        int x = window.Position.X + (int)(window.ClientSize.Width * scaling / 2);
        int y = window.Position.Y + (int)(window.ClientSize.Height * scaling / 2);
        return GHRandr.FindCrtc(x, y);
    }

    /// <summary>The refresh rate of the monitor in whole hertz, or 0 when it is unknown.</summary>
    public static int GetRefreshRate(nint monitor)
    {
        if (monitor == nint.Zero || !OperatingSystem.IsLinux())
            return 0;
        return GHRandr.GetRefreshRate(monitor);
    }
}
