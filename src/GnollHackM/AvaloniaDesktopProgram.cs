/*
 * Starts the desktop build: CEF helper processes are sent to their own entry point, a second
 * instance exits, and startup helpers and native-library resolvers run before Avalonia's classic
 * desktop lifetime takes over. Once that lifetime returns, Main saves the game, shuts down CEF and
 * exits the process explicitly. BuildAvaloniaApp registers rendering, popup and Skia cache
 * options. On Windows it also reads the composition and GPU requests, taking the command-line
 * arguments cached in _args first and environment variables second, and adds a post-setup step.
 * That step logs the render timer, the platform graphics and the Steam overlay state to standard
 * error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Skia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;

namespace GnollHackM
{
    internal static partial class AvaloniaDesktopProgram
    {
        // Windows rendering can be chosen with --win-composition= and --win-gpu=,
        // or with GNOLLHACK_WIN_COMPOSITION and GNOLLHACK_WIN_GPU.
        private const string WinCompositionArgument = "--win-composition=";
        private const string WinCompositionVariable = "GNOLLHACK_WIN_COMPOSITION";
        private const string WinGpuArgument = "--win-gpu=";
        private const string WinGpuVariable = "GNOLLHACK_WIN_GPU";
        /// <summary>
        /// Delay, in milliseconds after Avalonia setup, of the single second overlay check.
        /// </summary>
        private const int SteamOverlayRecheckMs = 11000;

        [STAThread]
        public static int Main(string[] args)
        {
            // Cached before anything else because the Windows lookups in BuildAvaloniaApp read
            // _args rather than a parameter; a null array becomes empty, so those loops need no
            // null check.
            _args = args ?? Array.Empty<string>();

            // CEF respawns this executable as its render/GPU subprocesses. If Main
            // carried on, the subprocess would claim the instance lock, create a
            // window and load the whole game.
            if (GHCefSubprocess.IsSubprocess(args))
                return GHCefSubprocess.Run(args);

            // Preload the bundled libHarfBuzzSharp.so with RTLD_NOW before the native
            // libraries below are resolved.
            PreloadHarfBuzzSharp();

            // Only one GnollHack instance can run per user.
            if (!GHAvaloniaInstanceLock.TryAcquire())
            {
                // A second launch ends with exit code 0 rather than an error code.
                GHAvaloniaInstanceLock.ReportAlreadyRunning();
                return 0;
            }

            GHAvaloniaShutdown.RegisterSignals();
            GHAvaloniaFontConfig.Install();

            // FMOD and sentry ship their native libraries in the application directory,
            // which Linux and macOS do not search by default.
            if (OperatingSystem.IsLinux())
                NativeLibrary.SetDllImportResolver(typeof(AvaloniaDesktopProgram).Assembly, ResolveLinuxLibrary);
            else if (OperatingSystem.IsMacOS())
                NativeLibrary.SetDllImportResolver(typeof(AvaloniaDesktopProgram).Assembly, ResolveMacLibrary);

            // Blocks until the desktop lifetime ends and yields the application's exit code;
            // everything below runs only after that.
            int result = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

            // Save here too, so the save is on disk however the window actually closes.
            GHAvaloniaShutdown.SaveGameBeforeExit();

            // Release the native CEF runtime if it was initialized.
            GHCefRuntime.ShutdownIfInitialized();

            // Explicit exit, so that the process does not linger after the last window closes.
            Environment.Exit(result);
            return result;
        }

        /// <summary>
        /// Options for several platforms are registered together and each platform backend reads
        /// its own options type; Win32 options are added only on Windows. X11 tries GLX first and
        /// falls back to software rendering. The Skia cache example: on macOS 2048 * 1024 * 1024
        /// gives 2147483648 bytes, computed in long so it does not overflow int.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
        {
            AppBuilder builder = AppBuilder.Configure<AvaloniaApp>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace(LogEventLevel.Warning)
                .With(new X11PlatformOptions
                {
                    // The class name identifies the window to the window manager, and
                    // overlay popups are drawn inside the main window.
                    RenderingMode = new[] { X11RenderingMode.Glx, X11RenderingMode.Software },
                    OverlayPopups = true,
                    WmClass = "GnollHack",
                })
                .With(new AvaloniaNativePlatformOptions
                {
                    RenderingMode = GetMacRenderingModes(),
                    OverlayPopups = true,
                })
                .With(new MacOSPlatformOptions
                {
                    // Avalonia appends standard macOS menu items unless this is set.
                    DisableDefaultApplicationMenuItems = true,
                })
                .With(new SkiaOptions
                {
                    // Raise the GPU resource cache above Avalonia's default so that large
                    // tilesets stay cached: 1536MB, or 2048MB on macOS.
                    MaxGpuResourceSizeBytes =
                        (OperatingSystem.IsMacOS() ? 2048L : 1536L) * 1024 * 1024,
                });

            if (OperatingSystem.IsWindows())
            {
                string mode = GetRequestedWinComposition();
                string gpu = GetRequestedWinGpu();
                // A null result adds no Win32 options, so Avalonia's defaults apply.
                Win32PlatformOptions options = CreateWin32PlatformOptions(mode);
                if (options != null)
                    builder = builder.With(options);

                // AfterSetup runs once the platform is initialized, so the locator services that
                // LogWindowsGraphics queries exist by then.
                builder = builder.AfterSetup(_ => LogWindowsGraphics(mode, gpu));
            }

            return builder;
        }

        /// <summary>
        /// The first argument starting with --win-gpu=, in any case, wins over the variable. The
        /// value is trimmed and lower-cased, so "--WIN-GPU= High " gives "high". An argument with
        /// nothing after = gives an empty string, while an unset or blank variable gives null.
        /// </summary>
        private static string GetRequestedWinGpu()
        {
            foreach (string arg in _args)
            {
                if (arg != null && arg.StartsWith(WinGpuArgument, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(WinGpuArgument.Length).Trim().ToLowerInvariant();
            }
            string value = Environment.GetEnvironmentVariable(WinGpuVariable);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Same lookup as GetRequestedWinGpu, applied to the composition request; null means
        /// neither source set it.
        /// </summary>
        private static string GetRequestedWinComposition()
        {
            foreach (string arg in _args)
            {
                if (arg != null && arg.StartsWith(WinCompositionArgument, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(WinCompositionArgument.Length).Trim().ToLowerInvariant();
            }
            string value = Environment.GetEnvironmentVariable(WinCompositionVariable);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Set only by LogWindowsGraphics, which runs only on Windows after setup, so it stays null
        /// before that and on other platforms.
        /// </summary>
        internal static string WindowsRenderTimerName { get; private set; }

        /// <summary>
        /// Writes one line to standard error that names the requested mode ("default" when none was
        /// requested), the concrete render timer type and the platform graphics type. It then logs
        /// the overlay state now and starts a one-shot timer that logs it again later.
        /// </summary>
        private static void LogWindowsGraphics(string requestedMode, string requestedGpu)
        {
            string mode = requestedMode ?? "default";
            WindowsRenderTimerName = GetLocatorServiceTypeName(
                "Avalonia.Rendering.IRenderLoop, Avalonia.Base", "Timer");
            string line = "GnollHack: Windows composition request " + mode
                        + "; render timer " + WindowsRenderTimerName
                        + "; platform graphics " + GetLocatorServiceTypeName(
                            "Avalonia.Platform.IPlatformGraphics, Avalonia.Base", null);
            Console.Error.WriteLine(line);
            LogSteamOverlay();
            // Record the overlay state again once it has had time to load.
            _steamOverlayRecheck = new Timer(_ => LogSteamOverlay(), null, SteamOverlayRecheckMs, Timeout.Infinite);
        }

        private static void LogSteamOverlay()
        {
            bool present = GHAvaloniaSteamOverlay.IsPresent;
            Console.Error.WriteLine("GnollHack: Steam overlay renderer " + (present ? "loaded" : "not loaded"));
        }

        /// <summary>
        /// Fetches Avalonia's service locator by reflection and asks it for the service named by
        /// serviceTypeName. When propertyName is given, that property is read from the service, so
        /// IRenderLoop with "Timer" yields the loop's timer. Returns the value's short type name,
        /// "none" for a null value, or "unknown (...)" text instead of throwing.
        /// </summary>
        private static string GetLocatorServiceTypeName(string serviceTypeName, string propertyName)
        {
            try
            {
                // Passing true makes GetType throw when the type or assembly cannot be found; the
                // catch turns that into "unknown (...)".
                Type locatorType = Type.GetType("Avalonia.AvaloniaLocator, Avalonia.Base", true);
                PropertyInfo currentProperty = locatorType.GetProperty("Current",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // NonPublic is included so the lookup also succeeds if Current is not public.
                object locator = currentProperty?.GetValue(null);
                if (locator == null)
                    return "unknown (no locator)";
                MethodInfo getService = locator.GetType().GetMethod("GetService",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(Type) }, null);
                if (getService == null)
                    return "unknown (no GetService)";
                object value = getService.Invoke(locator, new object[] { Type.GetType(serviceTypeName, true) });
                // Show the concrete timer, not its IRenderTimer interface type.
                if (value != null && propertyName != null)
                {
                    Type valueType = value.GetType();
                    PropertyInfo backing = valueType.GetProperty(propertyName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    // A missing property leaves value null, which is reported as "none".
                    value = backing?.GetValue(value);
                }
                return value == null ? "none" : value.GetType().Name;
            }
            catch (Exception e)
            {
                // Exceptions thrown inside a reflected call arrive wrapped in
                // TargetInvocationException; the inner exception carries the useful type and
                // message.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return "unknown (" + inner.GetType().Name + ": " + inner.Message + ")";
            }
        }

        /// <summary>
        /// Any other name returns zero, so the runtime continues with its default search. A mapped
        /// name always loads from the application directory, and NativeLibrary.Load throws when
        /// that file is absent, so the import then fails instead of falling back.
        /// </summary>
        private static nint ResolveLinuxLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            string fileName;
            switch (libraryName)
            {
                case "fmod": fileName = "libfmod.so.14"; break;
                case "fmodstudio": fileName = "libfmodstudio.so.14"; break;
                case "sentry": fileName = "libsentry.so"; break;
                default: return IntPtr.Zero;
            }
            return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, fileName));
        }

        /// <summary>
        /// Maps fmod, fmodstudio and gnhsentry to dylibs beside the executable; any other name
        /// returns zero and uses the default search.
        /// </summary>
        private static nint ResolveMacLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            string fmodPath = Path.Combine(AppContext.BaseDirectory, "libfmod.dylib");
            switch (libraryName)
            {
                case "fmod": return NativeLibrary.Load(fmodPath);
                case "fmodstudio":
                    // Load the low-level library first so Studio can resolve FMOD symbols across libraries.
                    NativeLibrary.Load(fmodPath);
                    return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libfmodstudio.dylib"));
                case "gnhsentry": return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libgnhsentry.dylib"));
                default: return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Direct libc bindings used only by PreloadHarfBuzzSharp, which calls them only after
        /// finding the .so file.
        /// </summary>
        [DllImport("libc", EntryPoint = "dlopen")]
        private static extern nint DlOpen(string fileName, int flags);

        [DllImport("libc", EntryPoint = "dlerror")]
        private static extern nint DlError();

        private const int RTLD_NOW = 0x2;

        /// <summary>
        /// Returns quietly when the file is absent, which covers platforms that do not ship it. A
        /// failed dlopen is logged with dlerror's text and startup continues; any exception is
        /// likewise logged and swallowed.
        /// </summary>
        private static void PreloadHarfBuzzSharp()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "libHarfBuzzSharp.so");
                if (!File.Exists(path))
                    return;
                // RTLD_NOW resolves all of the library's symbols at load time, so an unresolved
                // dependency fails here rather than on first use.
                if (DlOpen(path, RTLD_NOW) == IntPtr.Zero)
                {
                    nint err = DlError();
                    // dlerror can return a null pointer; the generic text is used then.
                    string reason = err != IntPtr.Zero ? Marshal.PtrToStringAnsi(err) : "unknown error";
                    Console.Error.WriteLine("AvaloniaDesktopProgram: cannot preload libHarfBuzzSharp.so: " + reason);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AvaloniaDesktopProgram: cannot preload libHarfBuzzSharp.so: " + e.Message);
            }
        }

        /// <summary>
        /// Starts empty so the argument lookups also work if BuildAvaloniaApp runs without Main
        /// having set it.
        /// </summary>
        private static string[] _args = Array.Empty<string>();
        /// <summary>
        /// Holding the one-shot recheck timer in a field keeps it reachable until it fires; a
        /// System.Threading.Timer with no live reference can be collected before its callback runs.
        /// </summary>
        private static Timer _steamOverlayRecheck = null;
    }
}
