using System;
using System.Collections.Generic;
using Avalonia;

namespace GnollHackM
{
    internal static partial class AvaloniaDesktopProgram
    {
        /// <summary>
        /// The requested composition mode is a Win32CompositionMode name, in any case (for
        /// example "directcomposition"). Redirection surfaces follow it as the fallback that
        /// every Windows version has. No mode, "default" or an unknown name gives null.
        /// </summary>
        private static Win32PlatformOptions CreateWin32PlatformOptions(string mode)
        {
            if (string.IsNullOrEmpty(mode) || !char.IsLetter(mode[0])
                || !Enum.TryParse(mode, true, out Win32CompositionMode composition))
            {
                if (!string.IsNullOrEmpty(mode) && mode != "default")
                    Console.Error.WriteLine("GnollHack: unknown Windows composition mode " + mode + "; using the default");
                return null;
            }

            List<Win32CompositionMode> modes = new List<Win32CompositionMode> { composition };
            if (composition != Win32CompositionMode.RedirectionSurface)
                modes.Add(Win32CompositionMode.RedirectionSurface);
            return new Win32PlatformOptions
            {
                CompositionMode = modes,
                OverlayPopups = true,
            };
        }

        /// <summary>
        /// Metal where macOS has it (10.14 and later), then OpenGL, then software. Elsewhere the
        /// version test is false and the list is never used.
        /// </summary>
        private static AvaloniaNativeRenderingMode[] GetMacRenderingModes()
        {
            if (OperatingSystem.IsMacOSVersionAtLeast(10, 14))
                return new[] { AvaloniaNativeRenderingMode.Metal, AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Software };
            return new[] { AvaloniaNativeRenderingMode.OpenGl, AvaloniaNativeRenderingMode.Software };
        }
    }
}
