/*
 * Turns on vsync (swap interval 1) for the GLX context current on the calling thread and reads OML
 * sync counters, using GLX extension functions loaded at runtime. Each public method first goes
 * through TryGetCurrent, then EnsureExtensions, which caches the extension flags and delegates per
 * display. If libGL or an entry point cannot be loaded, _unavailable latches and every later call
 * returns at once. All of this state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GnollHackM;

internal static class GHGlx
{
    private const string LibGL = "libGL.so.1";
    private const string LibX11 = "libX11.so.6";

    /// <summary>
    /// The drawable attribute queried after glXSwapIntervalEXT to learn which interval the driver
    /// actually kept.
    /// </summary>
    public const int GLX_SWAP_INTERVAL_EXT = 0x20F1;

    /// <summary>
    /// Set when libGL or one of its entry points cannot be loaded, and never cleared.
    /// </summary>
    private static bool _unavailable;
    /// <summary>
    /// The display for which the flags and delegates below were loaded. A different display
    /// triggers a reload.
    /// </summary>
    private static nint _extensionsDisplay = nint.Zero;
    private static bool _hasExtSwapControl;
    private static bool _hasMesaSwapControl;
    private static bool _hasOmlSyncControl;

    private static SwapIntervalEXTProc _swapIntervalEXT;
    private static SwapIntervalMESAProc _swapIntervalMESA;
    private static GetSwapIntervalMESAProc _getSwapIntervalMESA;
    private static GetSyncValuesOMLProc _getSyncValuesOML;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SwapIntervalEXTProc(nint display, nint drawable, int interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SwapIntervalMESAProc(uint interval);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetSwapIntervalMESAProc();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetSyncValuesOMLProc(nint display, nint drawable, out long ust, out long msc, out long sbc);

    [DllImport(LibGL, EntryPoint = "glXGetProcAddressARB")]
    private static extern nint glXGetProcAddressARB([MarshalAs(UnmanagedType.LPStr)] string procName);

    [DllImport(LibGL, EntryPoint = "glXGetCurrentDisplay")]
    private static extern nint glXGetCurrentDisplay();

    [DllImport(LibGL, EntryPoint = "glXGetCurrentDrawable")]
    private static extern nint glXGetCurrentDrawable();

    [DllImport(LibGL, EntryPoint = "glXQueryDrawable")]
    private static extern void glXQueryDrawable(nint display, nint drawable, int attribute, out uint value);

    [DllImport(LibGL, EntryPoint = "glXQueryExtensionsString")]
    private static extern nint glXQueryExtensionsString(nint display, int screen);

    [DllImport(LibX11, EntryPoint = "XDefaultScreen")]
    private static extern int XDefaultScreen(nint display);

    /// <summary>
    /// Returns true only when both a current display and a current drawable exist. Otherwise both
    /// outputs are zero.
    /// </summary>
    public static bool TryGetCurrent(out nint display, out nint drawable)
    {
        display = nint.Zero;
        drawable = nint.Zero;
        if (_unavailable)
            return false;

        try
        {
            display = glXGetCurrentDisplay();
            if (display == nint.Zero)
                return false;

            drawable = glXGetCurrentDrawable();
            return drawable != nint.Zero;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
            display = nint.Zero;
            drawable = nint.Zero;
            return false;
        }
    }

    /// <summary>
    /// The EXT extension is preferred over MESA. Result and reason go back separately so the caller
    /// can log detail.
    /// </summary>
    public static GHSwapIntervalState ApplySwapInterval(out nint drawable, out string detail)
    {
        if (!TryGetCurrent(out nint display, out drawable))
        {
            // Separates a missing library from a thread that simply has no current context.
            detail = _unavailable ? $"{LibGL} not available" : "no current GLX context";
            return GHSwapIntervalState.NotGlx;
        }

        try
        {
            EnsureExtensions(display);

            if (_hasExtSwapControl && _swapIntervalEXT != null)
            {
                _swapIntervalEXT(display, drawable, 1);
                glXQueryDrawable(display, drawable, GLX_SWAP_INTERVAL_EXT, out uint actual);
                detail = $"glXSwapIntervalEXT(1), read back {actual}";
                // Applied only when the read-back value is 1, because a driver can accept the call
                // yet keep another interval.
                return actual == 1 ? GHSwapIntervalState.Applied : GHSwapIntervalState.Rejected;
            }

            if (_hasMesaSwapControl && _swapIntervalMESA != null)
            {
                int ret = _swapIntervalMESA(1);
                // With no getter, 1 is inferred from a zero return, so on that path the result
                // depends on ret alone.
                int actual = _getSwapIntervalMESA != null
                    ? _getSwapIntervalMESA()
                    : (ret == 0 ? 1 : 0);
                detail = $"glXSwapIntervalMESA(1) returned {ret}, read back {actual}";
                // For example, ret 0 with read-back 0 gives Rejected.
                return ret == 0 && actual == 1 ? GHSwapIntervalState.Applied : GHSwapIntervalState.Rejected;
            }

            detail = "neither GLX_EXT_swap_control nor GLX_MESA_swap_control is supported";
            return GHSwapIntervalState.Rejected;
        }
        catch (Exception e)
        {
            detail = $"swap interval failed: {e.Message}";
            return GHSwapIntervalState.Rejected;
        }
    }

    /// <summary>
    /// Outputs stay zero unless the extension exists and the native call returns non-zero.
    /// </summary>
    public static bool TryGetSyncValues(out long ust, out long msc, out long sbc)
    {
        ust = 0;
        msc = 0;
        sbc = 0;

        if (!TryGetCurrent(out nint display, out nint drawable))
            return false;

        try
        {
            EnsureExtensions(display);
            if (!_hasOmlSyncControl || _getSyncValuesOML == null)
                return false;

            return _getSyncValuesOML(display, drawable, out ust, out msc, out sbc) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reloading only on a new display avoids querying the extension string on every call.
    /// TryGetCurrent guarantees a non-zero display here.
    /// </summary>
    private static void EnsureExtensions(nint display)
    {
        if (display == _extensionsDisplay)
            return;

        _extensionsDisplay = display;
        var set = new HashSet<string>(StringComparer.Ordinal);

        // Extensions are queried for the display's default screen. A null pointer leaves the set
        // empty, so every flag is false.
        nint ptr = glXQueryExtensionsString(display, XDefaultScreen(display));
        string list = ptr != nint.Zero ? Marshal.PtrToStringAnsi(ptr) : null;
        if (!string.IsNullOrEmpty(list))
        {
            // The list is space-separated. RemoveEmptyEntries drops runs of spaces.
            foreach (string ext in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                set.Add(ext);
        }

        _hasExtSwapControl = set.Contains("GLX_EXT_swap_control");
        _hasMesaSwapControl = set.Contains("GLX_MESA_swap_control");
        _hasOmlSyncControl = set.Contains("GLX_OML_sync_control");

        // A delegate is null when its extension is absent or its address cannot be resolved, which
        // is why callers test both the flag and the delegate.
        _swapIntervalEXT = _hasExtSwapControl ? GetProc<SwapIntervalEXTProc>("glXSwapIntervalEXT") : null;
        _swapIntervalMESA = _hasMesaSwapControl ? GetProc<SwapIntervalMESAProc>("glXSwapIntervalMESA") : null;
        _getSwapIntervalMESA = _hasMesaSwapControl ? GetProc<GetSwapIntervalMESAProc>("glXGetSwapIntervalMESA") : null;
        _getSyncValuesOML = _hasOmlSyncControl ? GetProc<GetSyncValuesOMLProc>("glXGetSyncValuesOML") : null;
    }

    private static T GetProc<T>(string name) where T : Delegate
    {
        nint ptr = glXGetProcAddressARB(name);
        // A zero address maps to null, not to a delegate that would crash.
        return ptr == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }
}
