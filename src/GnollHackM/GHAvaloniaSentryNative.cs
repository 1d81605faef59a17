using System;
using System.Runtime.InteropServices;
using GnollHackX;


namespace GnollHackM;

/// <summary>
/// Adjusts the native Sentry signal handling on Linux: sets the handler strategy before initialization, clears the
/// alternate stack flag from the handlers of some fault signals after initialization, and records the fault signal
/// handlers so that later changes can be logged.
/// </summary>
internal static class GHAvaloniaSentryNative
{
    /// <summary>
    /// https://man7.org/linux/man-pages/man2/sigaction.2.html
    /// </summary>
    private const int SIGILL = 4;
    private const int SIGTRAP = 5;
    private const int SIGABRT = 6;
    private const int SIGBUS = 7;
    private const int SIGFPE = 8;
    private const int SIGSEGV = 11;

    /// <summary>
    /// Order matters: ReadHandlers stores handlers by index into this array, and CheckHandlers
    /// compares by the same index.
    /// </summary>
    private static readonly int[] _checkedSignals =
    [
        SIGILL, SIGTRAP, SIGABRT, SIGBUS, SIGFPE, SIGSEGV,
    ];

    /// <summary>
    /// The signals whose handlers have the alternate stack flag cleared; SIGABRT and SIGSEGV keep it.
    /// </summary>
    private static readonly int[] _managedFaultSignals =
    [
        SIGILL, SIGTRAP, SIGBUS, SIGFPE,
    ];

    /// <summary>
    /// SA_ONSTACK in sigaction.flags at offset 0x88 of the Linux x86-64 struct sigaction: the first member is the
    /// union of the handlers with 8 bytes, then sigset_t follows
    /// </summary>
    private const int SigActionFlagsOffset = 128 + 8;
    private const int SA_ONSTACK = 0x8000000;

    /// <summary>
    /// An overestimate of the size of struct sigaction
    /// </summary>
    private const int SigActionBufferSize = 256;

    /// <summary>
    /// Makes sentry-native chain its signal handlers in front of the previously installed ones.
    /// </summary>
    private const int SENTRY_HANDLER_STRATEGY_CHAIN_AT_START = 1;

    [DllImport("sentry")]
    private static extern void sentry_options_set_handler_strategy(nint options, int handlerStrategy);

    [DllImport("libc", EntryPoint = "sigaction", SetLastError = true)]
    private static extern int SigAction(int signum, nint act, nint oldact);

    /// <remarks>
    /// Must run before sentry_init copies the options
    /// </remarks>
    internal static void ConfigureOptions(nint options)
    {
        sentry_options_set_handler_strategy(options, SENTRY_HANDLER_STRATEGY_CHAIN_AT_START);
    }

    /// <remarks>
    /// Must run after sentry_init returns
    /// </remarks>
    internal static void AfterInit()
    {
        ClearAlternateStackOnManagedFaultSignals();
        _handlers = ReadHandlers();
    }

    private static unsafe void ClearAlternateStackOnManagedFaultSignals()
    {
        byte* buffer = stackalloc byte[SigActionBufferSize];
        foreach (int signal in _managedFaultSignals)
        {
            // The buffer is cleared each time, so no bytes from the previous signal's struct are
            // written back.
            new Span<byte>(buffer, SigActionBufferSize).Clear();
            if (SigAction(signal, 0, (nint)buffer) != 0)
            {
                Console.Error.WriteLine($"{nameof(GHAvaloniaSentryNative)}: cannot read the handler of signal {signal}: errno {Marshal.GetLastPInvokeError()}");
                continue;
            }

            // The struct is read, only SA_ONSTACK is cleared and it is written back, keeping the
            // handler, mask and other flags.
            int* flags = (int*)(buffer + SigActionFlagsOffset);
            *flags &= ~SA_ONSTACK;
            if (SigAction(signal, (nint)buffer, 0) != 0)
                Console.Error.WriteLine($"{nameof(GHAvaloniaSentryNative)}: cannot update the handler of signal {signal}: errno {Marshal.GetLastPInvokeError()}");
        }
    }

    private static unsafe nint[] ReadHandlers()
    {
        nint[] result = new nint[_checkedSignals.Length];
        byte* buffer = stackalloc byte[SigActionBufferSize];
        for (int i = 0; i < _checkedSignals.Length; i++)
        {
            new Span<byte>(buffer, SigActionBufferSize).Clear();
            // The handler union is the first member, so its first pointer is the installed
            // handler; a failed read is recorded as 0.
            result[i] = SigAction(_checkedSignals[i], 0, (nint)buffer) == 0 ? *(nint*)buffer : 0;
        }
        return result;
    }

    internal static void CheckHandlers(string context)
    {
        try
        {
            nint[]? before = _handlers;
            // Checking stops once Sentry is closed, since closing it restores the earlier handlers
            // and every signal would show a change.
            if (!GHSentryNative.IsInitialized || GHSentryNative.IsClosed || before == null)
                return;

            nint[] after = ReadHandlers();
            for (int i = 0; i < _checkedSignals.Length; i++)
            {
                if (after[i] != before[i])
                    GHApp.MaybeWriteGHLog($"{nameof(GHAvaloniaSentryNative)}: signal {_checkedSignals[i]} handler changed {context}: 0x{before[i]:x} -> 0x{after[i]:x}",
                        true, "native");
            }
        }
        catch (Exception e)
        {
            GHSentryNative.WriteError($"{nameof(GHAvaloniaSentryNative)}: cannot check the signal handlers: {e.Message}");
        }
    }

    private static nint[]? _handlers;
}
