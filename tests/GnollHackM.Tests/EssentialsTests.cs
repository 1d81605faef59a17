/*
 * Exercises the MAUI Essentials facades that the program installs for Avalonia on Linux, each
 * through its static Default or Current entry point. A static constructor starts one Avalonia UI
 * thread with a shown main window before any test runs. Tests that touch UI state hop onto that
 * thread through OnUI, while other reads stay on the test thread or go to the thread pool. Several
 * tests reach outside the process: they read /etc/os-release and /sys, switch the X display's mode
 * through XRandR, run shell scripts found through PATH and $BROWSER, and drive the system file
 * dialog with xdotool.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Maui.Hosting;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Xunit;
using Application = Avalonia.Application;
using Dispatcher = Avalonia.Threading.Dispatcher;
using Window = Avalonia.Controls.Window;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Runs alone, after the other tests: it changes PATH, $BROWSER and the display's mode.
    /// </summary>
    [CollectionDefinition("Essentials", DisableParallelization = true)]
    public class EssentialsCollection
    {
    }

    /// <summary>
    /// Every service through its installed MAUI facade, with a main window on an Avalonia UI
    /// thread of its own on the test command's display (xvfb-run), as the start makes them.
    /// </summary>
    [Collection("Essentials")]
    public class EssentialsTests
    {
        /// <summary>
        /// Shared by every test in the class; the display, clipboard and share checks all read from
        /// this window.
        /// </summary>
        private static readonly Window MainWindow;

        static EssentialsTests()
        {
            // Runs once, before the first test of the class can touch MainWindow.
            MainWindow = StartUIThread();
        }

        private static Window StartUIThread()
        {
            Window window = null;
            // The window is assigned inside the delegate, and the field gets whatever value it
            // holds when Run returns.
            GamepadTestUi.Run(() =>
            {
                GHAvaloniaEssentials.InstallEarly();
                window = new Window { Title = "GnollHack tests", Width = 400, Height = 300 };
                // Links this Avalonia window to a new MAUI Window, then registers it as the
                // lifetime's main window before showing it.
                GHAvaloniaWindowHooks.Attach(window, new Microsoft.Maui.Controls.Window());
                GamepadTestUi.Lifetime.MainWindow = window;
                window.Show();
            });
            return window;
        }

        /// <summary>
        /// Runs the delegate on the Avalonia UI thread and completes with the delegate's own task
        /// result, so callers can await values read there, such as screen bounds or clipboard
        /// contents.
        /// </summary>
        private static Task<T> OnUI<T>(Func<Task<T>> action) => Dispatcher.UIThread.InvokeAsync(action);

        /// <summary>
        /// Both facades must resolve to the program's own implementations rather than the MAUI
        /// defaults.
        /// </summary>
        [Fact]
        public void PreferencesAndSecureStorageFacadesAreTheProgramsStores()
        {
            Assert.IsType<GHAvaloniaPreferences>(Preferences.Default);
            Assert.IsType<GHAvaloniaSecureStorage>(SecureStorage.Default);
        }

        [Fact]
        public async Task AppInfoFollowsTheApplicationsThemeOnAndOffTheUIThread()
        {
            Assert.Equal("GnollHack", AppInfo.Current.Name);
            // Each pair sets a theme variant and expects the matching AppTheme: Dark gives
            // AppTheme.Dark, then Light gives AppTheme.Light, so the second round proves the value
            // follows a change and not just the first read.
            foreach ((ThemeVariant variant, AppTheme theme) in new[] { (ThemeVariant.Dark, AppTheme.Dark), (ThemeVariant.Light, AppTheme.Light) })
            {
                AppTheme onUI = await OnUI(() =>
                {
                    // The theme variant is an Avalonia property, so it is changed on the UI
                    // thread, and the read follows in the same call.
                    Application.Current.RequestedThemeVariant = variant;
                    return Task.FromResult(AppInfo.Current.RequestedTheme);
                });
                Assert.Equal(theme, onUI);
                // The same value must also come back on a thread-pool thread, away from the UI
                // thread.
                Assert.Equal(theme, await Task.Run(() => AppInfo.Current.RequestedTheme));
            }
        }

        [Fact]
        public void DeviceInfoReportsThisLinuxRelease()
        {
            // Substring(11) drops the 11 characters of VERSION_ID= and Trim removes the quotes.
            // For example, the line VERSION_ID="22.04" gives 22.04, whose major part 22 is checked
            // below. First throws if the file has no such line.
            string versionId = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("VERSION_ID=")).Substring(11).Trim('"');
            Assert.Equal(DevicePlatform.Create("Linux"), DeviceInfo.Current.Platform);
            Assert.Equal(DeviceIdiom.Desktop, DeviceInfo.Current.Idiom);
            Assert.Equal(versionId, DeviceInfo.Current.VersionString);
            Assert.Equal(int.Parse(versionId.Split('.')[0]), DeviceInfo.Current.Version.Major);
        }

        /// <summary>
        /// Native Xlib and XRandR entry points used only by SetSixtyHertzMode; nint carries the C
        /// pointers and XIDs.
        /// </summary>
        [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(nint name);
        [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint display);
        [DllImport("libX11.so.6")] private static extern int XSync(nint display, int discard);
        [DllImport("libXrandr.so.2")] private static extern nint XRRGetScreenResourcesCurrent(nint display, nint window);
        [DllImport("libXrandr.so.2")] private static extern nint XRRCreateMode(nint display, nint window, ref GHRandr.XRRModeInfo mode);
        [DllImport("libXrandr.so.2")] private static extern void XRRAddOutputMode(nint display, nint output, nint mode);
        [DllImport("libXrandr.so.2")] private static extern int XRRSetCrtcConfig(nint display, nint resources, nint crtc, nint time, int x, int y, nint mode, ushort rotation, nint[] outputs, int count);

        /// <summary>Xvfb's own mode has no timings (no rate); a 60 Hz mode of the same size is set on its one CRTC.</summary>
        private static void SetSixtyHertzMode(int width, int height)
        {
            // A null name makes Xlib open the display named by the DISPLAY variable, the same
            // display the test window is on.
            nint display = XOpenDisplay(nint.Zero);
            nint root = XDefaultRootWindow(display);
            nint resources = XRRGetScreenResourcesCurrent(display, root);
            // In the 64-bit XRRScreenResources layout, the crtcs array pointer sits at offset 24
            // and the outputs array pointer at 40, after two timestamps and the crtc count. The
            // inner ReadIntPtr takes the first XID of each array.
            nint crtc = Marshal.ReadIntPtr(Marshal.ReadIntPtr(resources, 24));
            nint output = Marshal.ReadIntPtr(Marshal.ReadIntPtr(resources, 40));
            // The rate is dotClock / (hTotal * vTotal). For width 1024, hTotal is 1432 and vTotal
            // is 108000000 / 60 / 1432, truncated to 1256, which gives about 60.05 Hz.
            GHRandr.XRRModeInfo info = new GHRandr.XRRModeInfo
            {
                width = (uint)width, height = (uint)height, dotClock = 108000000,
                hSyncStart = (uint)width + 48, hSyncEnd = (uint)width + 160, hTotal = (uint)width + 408,
                vSyncStart = (uint)height + 1, vSyncEnd = (uint)height + 4, vTotal = (uint)(108000000.0 / 60 / (width + 408)),
            };
            nint mode = XRRCreateMode(display, root, ref info);
            XRRAddOutputMode(display, output, mode);
            // Time 0 is CurrentTime, position 0,0, rotation 1 is no rotation, and the crtc drives
            // the single output; a return of 0 is Success.
            Assert.Equal(0, XRRSetCrtcConfig(display, resources, crtc, 0, 0, 0, mode, 1, new[] { output }, 1));
            // XSync flushes the requests and waits for the server, so the new mode is in effect
            // before the display is read again.
            XSync(display, 0);
        }

        [Fact]
        public async Task DeviceDisplayReportsTheMainWindowsScreenAndMonitorRate()
        {
            // The screen bounds are read on the UI thread, so the new mode keeps the same size and
            // only adds a refresh rate.
            PixelRect bounds = await OnUI(() => Task.FromResult(MainWindow.Screens.ScreenFromWindow(MainWindow).Bounds));
            SetSixtyHertzMode(bounds.Width, bounds.Height);
            DisplayInfo info = await OnUI(() =>
            {
                // The display service is handed MainWindow after the mode change, and
                // MainDisplayInfo is read in the same UI-thread call.
                GHAvaloniaDeviceDisplay.Current.OnWindowOpened(MainWindow);
                return Task.FromResult(DeviceDisplay.Current.MainDisplayInfo);
            });
            Assert.Equal(bounds.Width, info.Width);
            Assert.Equal(bounds.Height, info.Height);
            Assert.Equal(60, GHAvaloniaDeviceDisplay.Current.MonitorRefreshRate);

            // A rate estimate passed in from outside replaces the rate in MainDisplayInfo, which
            // is read here off the UI thread; MonitorRefreshRate was already checked as 60 before
            // it.
            GHAvaloniaDeviceDisplay.Current.OnRefreshRateEstimated(59.5f);
            Assert.Equal(59.5f, DeviceDisplay.Current.MainDisplayInfo.RefreshRate);
        }

        [Fact]
        public void BatteryReadsThePowerSupplies()
        {
            // Only supplies with a capacity file count as batteries; a machine or container
            // without /sys/class/power_supply gets an empty list.
            string[] batteries = Directory.Exists("/sys/class/power_supply")
                ? Directory.GetDirectories("/sys/class/power_supply").Where(supply => File.Exists(Path.Combine(supply, "capacity"))).ToArray()
                : Array.Empty<string>();
            // With no battery the facade must report mains power at full charge; with one, the
            // charge must lie between 0 and 1.
            if (batteries.Length == 0)
            {
                Assert.Equal(BatteryState.NotPresent, Battery.Default.State);
                Assert.Equal(BatteryPowerSource.AC, Battery.Default.PowerSource);
                Assert.Equal(1.0, Battery.Default.ChargeLevel);
            }
            else
            {
                Assert.NotEqual(BatteryState.NotPresent, Battery.Default.State);
                Assert.InRange(Battery.Default.ChargeLevel, 0.0, 1.0);
            }
        }

        [Fact]
        public void ConnectivityReportsTheInterfacesThatAreUp()
        {
            // The expected answer comes from .NET's own interface list: an Ethernet profile is
            // reported exactly when some Ethernet interface is Up.
            bool ethernetUp = NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            Assert.Equal(ethernetUp, Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.Ethernet));
        }

        [Fact]
        public async Task BrowserAndLauncherHandTheUrlToTheDesktopOpener()
        {
            // Without xdg-open and gio on PATH, the browser's opener is $BROWSER; the launcher's is
            // xdg-open, put on PATH after the browser's call. Both are scripts that record their argument.
            string folder = Directory.CreateTempSubdirectory("gnh-browser-").FullName;
            string log = Path.Combine(folder, "opened.txt");
            string script = Path.Combine(folder, "browser.sh");
            TestFiles.WriteRecordingScript(script, log);
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH holds only the temp folder, so no system opener can be found.
            Environment.SetEnvironmentVariable("PATH", folder);
            // $BROWSER is a colon-separated list whose first entry does not exist, so a successful
            // open has to come from the second entry, the script.
            Environment.SetEnvironmentVariable("BROWSER", "/nonexistent/browser:" + script);
            try
            {
                Assert.True(await Browser.Default.OpenAsync(new Uri("https://example.com/browser"), BrowserLaunchMode.SystemPreferred));
                // Before xdg-open is on PATH the launcher has no opener and returns false.
                Assert.False(await Launcher.Default.OpenAsync(new Uri("https://example.com/no-opener")));
                // Copying the script in as xdg-open gives the launcher an opener for the next
                // call.
                File.Copy(script, Path.Combine(folder, "xdg-open"));
                Assert.True(await Launcher.Default.OpenAsync(new Uri("https://example.com/launcher")));
                // An ftp URL is refused by both the check and the attempt.
                Assert.False(await Launcher.Default.CanOpenAsync(new Uri("ftp://example.com/")));
                Assert.False(await Launcher.Default.TryOpenAsync(new Uri("ftp://example.com/")));
                // This polls up to 50 times at 100 ms for both lines to appear. The lines are
                // sorted before comparing, so either finishing order of the two scripts passes.
                for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
                    await Task.Delay(100);
                Assert.Equal(new[] { "https://example.com/browser", "https://example.com/launcher" }, File.ReadAllLines(log).Order());
            }
            finally
            {
                // PATH is put back and BROWSER removed, even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("BROWSER", null);
            }
        }

        [Fact]
        public async Task SharePutsTextAndFilesOnTheClipboard()
        {
            // The Text and Uri of one request land on the clipboard joined by a newline.
            await Share.Default.RequestAsync(new ShareTextRequest { Text = "level 12", Uri = "https://example.com" });
            Assert.Equal("level 12\nhttps://example.com", await OnUI(() => MainWindow.Clipboard.TryGetTextAsync()));

            string file = Path.Combine(Directory.CreateTempSubdirectory("gnh-share-").FullName, "dumplog.txt");
            File.WriteAllText(file, "dumplog");
            await Share.Default.RequestAsync(new ShareFileRequest { File = new ShareFile(file) });
            // The file request leaves exactly one storage item on the clipboard, and its local
            // path is the shared file.
            IStorageItem[] files = await OnUI(() => MainWindow.Clipboard.TryGetFilesAsync());
            Assert.Equal(file, Assert.Single(files).TryGetLocalPath());

            // A file that does not exist makes a multiple-file request throw ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => Share.Default.RequestAsync(new ShareMultipleFilesRequest { Files = new List<ShareFile> { new ShareFile(file + ".missing") } }));
        }

        [Fact]
        public async Task FilePickerReachesTheSystemPickerOverTheMainWindow()
        {
            // Touching ProgramMauiApp.Built comes before the check that FilePicker.Default is the
            // program's picker.
            _ = ProgramMauiApp.Built;
            Assert.IsType<GHAvaloniaFilePicker>(FilePicker.Default);

            // The system picker is a dialog of the display's own, closed here with Escape as a user would.
            Task<FileResult> pick = FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Pick a GnollHack test file" });
            // Each round waits up to 200 ms for the pick, then looks for a visible window titled
            // with PickerTitle; up to 100 rounds allow about 20 seconds in all.
            bool shown = false;
            for (int i = 0; i < 100 && !pick.IsCompleted; i++)
            {
                await Task.WhenAny(pick, Task.Delay(200));
                string dialog = Run("xdotool", "search", "--onlyvisible", "--name", "Pick a GnollHack test file");
                shown |= dialog.Length > 0;
                // Only the first matching window id is focused and sent Escape.
                if (dialog.Length > 0)
                    Run("xdotool", "windowfocus", "--sync", dialog.Split('\n')[0], "key", "Escape");
            }
            Assert.True(shown, "no file dialog");
            Assert.True(pick.IsCompleted, "the file dialog did not close");
            // Closing the dialog without a choice completes the pick with null.
            Assert.Null(await pick);
        }

        /// <summary>
        /// Starts the program directly with its arguments, without a shell, and returns its trimmed
        /// standard output. When xdotool search finds no window, it prints nothing and this returns
        /// an empty string.
        /// </summary>
        private static string Run(string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args) { RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
    }
}
