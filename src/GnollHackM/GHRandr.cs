/*
 * Uses X11 RandR to find the CRTC covering a screen point and to compute the refresh rate of a
 * CRTC's current mode. One X display connection is opened on first use and cached. A load failure
 * latches _unavailable, logs once, and makes later calls return zero at once. Each call fetches
 * screen resources afresh and frees them in finally, so a handle from FindCrtc is checked again by
 * GetRefreshRate.
 */
using System;
using System.Runtime.InteropServices;
using GnollHackX;

namespace GnollHackM;

internal static class GHRandr
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXrandr = "libXrandr.so.2";
    /// <summary>
    /// Bits of XRRModeInfo.modeFlags, passed on as booleans to the rate estimator.
    /// </summary>
    private const ulong RR_Interlace = 0x10;
    private const ulong RR_DoubleScan = 0x20;

    private static bool _unavailable;
    private static nint _display = nint.Zero;
    private static nint _root = nint.Zero;

    /// <summary>
    /// Returns the first active CRTC whose rectangle holds the point, or zero. Bounds are
    /// half-open: a CRTC at x 1920 with width 1920 covers 1920 to 3839, so x 3840 does not match
    /// it.
    /// </summary>
    public static unsafe nint FindCrtc(int x, int y)
    {
        if (!EnsureDisplay())
            return nint.Zero;

        // Starts as null so the finally block frees only what was actually allocated.
        XRRScreenResources* resources = null;
        try
        {
            resources = XRRGetScreenResourcesCurrent(_display, _root);
            if ((nint)resources == nint.Zero)
                return nint.Zero;

            for (int i = 0; i < resources->ncrtc; i++)
            {
                nint crtc = resources->crtcs[i];
                XRRCrtcInfo* info = XRRGetCrtcInfo(_display, resources, crtc);
                if ((nint)info == nint.Zero)
                    continue;

                try
                {
                    // A zero mode means the CRTC is disabled, so it is skipped even if its stored
                    // rectangle covers the point.
                    if (info->mode != nint.Zero
                        && x >= info->x && x < info->x + info->width
                        && y >= info->y && y < info->y + info->height)
                    {
                        return crtc;
                    }
                }
                finally
                {
                    // Runs on every iteration, including the one that returns a match.
                    XRRFreeCrtcInfo(info);
                }
            }

            return nint.Zero;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            SetUnavailable(e.Message);
            return nint.Zero;
        }
        finally
        {
            if ((nint)resources != nint.Zero)
                XRRFreeScreenResources(resources);
        }
    }

    /// <summary>
    /// Returns 0 for a zero handle, when RandR is unavailable, for a stale CRTC, for a disabled
    /// CRTC or for an unknown mode.
    /// </summary>
    public static unsafe int GetRefreshRate(nint crtc)
    {
        if (crtc == nint.Zero || !EnsureDisplay())
            return 0;

        XRRScreenResources* resources = null;
        try
        {
            resources = XRRGetScreenResourcesCurrent(_display, _root);
            if ((nint)resources == nint.Zero)
                return 0;

            // The handle may date from an earlier configuration, so it must still be in the
            // current CRTC list before it is queried.
            bool exists = false;
            for (int i = 0; i < resources->ncrtc; i++)
            {
                if (resources->crtcs[i] == crtc)
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
                return 0;

            nint mode = nint.Zero;
            // The mode id is copied out and the info freed before the mode table is searched, so
            // no CRTC info outlives this block.
            XRRCrtcInfo* info = XRRGetCrtcInfo(_display, resources, crtc);
            if ((nint)info == nint.Zero)
                return 0;
            try
            {
                mode = info->mode;
            }
            finally
            {
                XRRFreeCrtcInfo(info);
            }

            if (mode == nint.Zero)
                return 0;

            // Looks up the mode id in the resources' own mode table, which stays valid until the
            // outer finally frees it.
            for (int i = 0; i < resources->nmode; i++)
            {
                XRRModeInfo* mi = &resources->modes[i];
                if (mi->id == mode)
                {
                    return GHRefreshRateEstimator.ModeRefreshRate(
                        mi->dotClock,
                        mi->hTotal,
                        mi->vTotal,
                        (mi->modeFlags & RR_Interlace) != 0,
                        (mi->modeFlags & RR_DoubleScan) != 0);
                }
            }

            return 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            SetUnavailable(e.Message);
            return 0;
        }
        finally
        {
            if ((nint)resources != nint.Zero)
                XRRFreeScreenResources(resources);
        }
    }

    /// <summary>
    /// Opens the connection once and keeps it for the rest of the process. The root window is
    /// stored before _display, so a non-zero _display always comes with its root.
    /// </summary>
    private static bool EnsureDisplay()
    {
        if (_unavailable)
            return false;
        if (_display != nint.Zero)
            return true;

        try
        {
            // Passing a null name makes Xlib use the DISPLAY environment variable.
            nint display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
            {
                SetUnavailable("XOpenDisplay failed");
                return false;
            }

            _root = XDefaultRootWindow(display);
            _display = display;
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            SetUnavailable(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Only the first reason is logged. Later failures are ignored.
    /// </summary>
    private static void SetUnavailable(string reason)
    {
        if (_unavailable)
            return;

        _unavailable = true;
        GHApp.MaybeWriteGHLog($"Avalonia display: X11 RandR is not available: {reason}");
    }

    [DllImport(LibX11, EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(nint display);

    [DllImport(LibX11, EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport(LibXrandr, EntryPoint = "XRRGetScreenResourcesCurrent")]
    private static extern unsafe XRRScreenResources* XRRGetScreenResourcesCurrent(
        nint dpy,
        nint window);

    [DllImport(LibXrandr, EntryPoint = "XRRFreeScreenResources")]
    private static extern unsafe void XRRFreeScreenResources(XRRScreenResources* resources);

    [DllImport(LibXrandr, EntryPoint = "XRRGetCrtcInfo")]
    private static extern unsafe XRRCrtcInfo* XRRGetCrtcInfo(
        nint dpy,
        XRRScreenResources* resources,
        nint crtc);

    [DllImport(LibXrandr, EntryPoint = "XRRFreeCrtcInfo")]
    private static extern unsafe void XRRFreeCrtcInfo(XRRCrtcInfo* crtcInfo);

    /// <summary>
    /// Field order and sizes must match libXrandr's structures, because the code reads these
    /// structs through pointers the library returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct XRRScreenResources
    {
        public long timestamp;
        public long configTimestamp;
        public int ncrtc;
        public nint* crtcs;
        public int noutput;
        public nint* outputs;
        public int nmode;
        public XRRModeInfo* modes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct XRRCrtcInfo
    {
        public ulong timestamp;
        public int x;
        public int y;
        public uint width;
        public uint height;
        public nint mode;
        public ushort rotation;
        public int noutput;
        public nint* outputs;
        public ushort rotations;
        public int npossible;
        public nint* possible;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct XRRModeInfo
    {
        public nint id;
        public uint width;
        public uint height;
        public ulong dotClock;
        public uint hSyncStart;
        public uint hSyncEnd;
        public uint hTotal;
        public uint hSkew;
        public uint vSyncStart;
        public uint vSyncEnd;
        public uint vTotal;
        public byte* name;
        public uint nameLength;
        public ulong modeFlags;
    }
}
