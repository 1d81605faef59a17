using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Avalonia, set up once for the test process on a UI thread of its own, on the test command's
    /// display (xvfb-run), with a desktop lifetime whose main window a test may set.
    /// </summary>
    internal static class GamepadTestUi
    {
        private static readonly Lazy<ClassicDesktopStyleApplicationLifetime> _lifetime = new Lazy<ClassicDesktopStyleApplicationLifetime>(Start);

        public static ClassicDesktopStyleApplicationLifetime Lifetime => _lifetime.Value;

        /// <summary>
        /// Avalonia's UI thread is the first thread that touches it: set up before any test runs,
        /// so that no test thread becomes it.
        /// </summary>
        [ModuleInitializer]
        internal static void StartBeforeTheTests()
        {
            try
            {
                _ = _lifetime.Value;
            }
            catch (Exception)
            {
                // Run throws it again, for the tests that need Avalonia.
            }
        }

        public static void Run(Action action)
        {
            _ = _lifetime.Value;
            Dispatcher.UIThread.Invoke(action);
        }

        private static ClassicDesktopStyleApplicationLifetime Start()
        {
            ClassicDesktopStyleApplicationLifetime lifetime = null;
            Exception failure = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    // Avalonia's UI thread is the thread that first touches it: this one.
                    lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown };
                    AppBuilder.Configure<Avalonia.Application>().UsePlatformDetect().WithInterFont().SetupWithLifetime(lifetime);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                ready.Set();
                if (failure == null)
                    Dispatcher.UIThread.MainLoop(CancellationToken.None);
            });
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            if (failure != null)
                throw failure;
            return lifetime;
        }
    }

    /// <summary>The program's MAUI app, built once for the test process as the start builds it.</summary>
    internal static class ProgramMauiApp
    {
        public static readonly Microsoft.Maui.Hosting.MauiApp Built = AvaloniaApp.CreateMauiApp();
    }

    /// <summary>
    /// A gamepad backend with one controller, whose input a test sends through Sink (a second
    /// controller, id 2, may be added through it); it counts its pumps and resyncs.
    /// </summary>
    internal sealed class ScriptedPad : GnollHackX.IGHGamepadBackend
    {
        public GnollHackX.IGHGamepadInputSink Sink;
        public int Pumps;
        public int Resyncs;
        public string Name => "scripted";

        public bool Start(GnollHackX.IGHGamepadInputSink sink, out string error)
        {
            error = null;
            Sink = sink;
            sink.ControllerAdded(new GnollHackX.GHGamepadControllerInfo { Id = 1, Name = "pad", InnerDeadzone = 0.2f });
            return true;
        }

        public void Stop() { Sink.ControllerRemoved(1); Sink.ControllerRemoved(2); }
        public void Pump(long nowTicks) { Pumps++; }
        public void Resync(long nowTicks) { Resyncs++; }
    }
}
