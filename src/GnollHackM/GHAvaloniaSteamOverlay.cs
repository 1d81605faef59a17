using System;
using System.Diagnostics;
using System.IO;

namespace GnollHackM
{
    /// <summary>
    /// Tells whether Steam's overlay renderer is loaded into this process (Steam injects it into
    /// games that it starts: gameoverlayrenderer.so on Linux, GameOverlayRenderer64.dll on
    /// Windows).
    /// </summary>
    internal static class GHAvaloniaSteamOverlay
    {
        private const string ModulePrefix = "gameoverlayrenderer";
        private const long RecheckIntervalMs = 2000;

        private static volatile bool _present;
        private static long _lastCheckTicks;

        /// <summary>
        /// Once found, the overlay stays loaded; while absent, the modules are scanned again at
        /// most every two seconds, because it can be loaded after the start.
        /// </summary>
        public static bool IsPresent
        {
            get
            {
                if (_present)
                    return true;
                long now = Environment.TickCount64;
                if (_lastCheckTicks != 0 && now - _lastCheckTicks < RecheckIntervalMs)
                    return false;
                _lastCheckTicks = now;
                _present = ScanModules();
                return _present;
            }
        }

        private static bool ScanModules()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    foreach (ProcessModule module in process.Modules)
                    {
                        string name = Path.GetFileName(module.FileName ?? module.ModuleName ?? "");
                        if (name.StartsWith(ModulePrefix, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable module list counts as no overlay.
            }
            return false;
        }
    }
}
