using System;
using GnollHackX;

namespace GnollHackM;

/// <summary>
/// The state of the native crash library (sentry-native, libsentry) that the signal-handler checks
/// read. This program ships no libsentry and names no reporting address, so nothing here starts it:
/// it stays not initialised, and the checks that depend on it stay off.
/// </summary>
internal static class GHSentryNative
{
    /// <summary>True once sentry_init has succeeded; nothing in this program calls it.</summary>
    public static bool IsInitialized { get; private set; }

    /// <summary>True once sentry_close has run after a successful start.</summary>
    public static bool IsClosed { get; private set; }

    /// <summary>
    /// Reports a failure around the native crash handling on stderr and in the GnollHack log.
    /// </summary>
    public static void WriteError(string message)
    {
        try { Console.Error.WriteLine(message); }
        catch { }
        GHApp.MaybeWriteGHLog(message, true, "native");
    }
}
