using System;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GnollHackX;

namespace GnollHackM
{
    /// <summary>
    /// Ends the program through its normal close on SIGINT and SIGTERM, and puts what the program
    /// holds on disk before it exits.
    /// </summary>
    internal static class GHAvaloniaShutdown
    {
        private static PosixSignalRegistration _sigint;
        private static PosixSignalRegistration _sigterm;

        public static void RegisterSignals()
        {
            if (OperatingSystem.IsWindows())
                return;
            _sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        }

        /// <summary>
        /// The default handling (an immediate exit) is cancelled; the main window is closed on the
        /// UI thread instead, so that the close runs as if the user had closed it.
        /// </summary>
        private static void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            Console.Error.WriteLine("GnollHack: " + context.Signal + " received, closing");
            Dispatcher.UIThread.Post(() =>
            {
                if (GHAvaloniaWindowHooks.MainWindow != null)
                    GHAvaloniaWindowHooks.MainWindow.Close();
                else if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    desktop.Shutdown();
            });
        }

        /// <summary>
        /// Writes out what the program keeps in memory. Safe to call more than once.
        /// </summary>
        public static void SaveGameBeforeExit()
        {
            GHApp.FlushGHLog();
            // Preferences.Default is MAUI's own until the platform services are installed.
            (Microsoft.Maui.Storage.Preferences.Default as GHAvaloniaPreferences)?.Flush();
        }
    }
}
