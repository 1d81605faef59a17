using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Dispatcher = Avalonia.Threading.Dispatcher;
using GnollHackM;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Application = Avalonia.Application;
using Window = Avalonia.Controls.Window;

namespace GnollHackExample
{
    /// <summary>
    /// The platform services through the MAUI Essentials facades, called as the game's pages would:
    /// preferences and the secure store across runs, this machine's values, and, in a window, the
    /// display, the browser, the launcher and a share.
    /// </summary>
    public static class EssentialsExample
    {
        public static void Run()
        {
            Console.WriteLine("== Platform services ==");
            GHAvaloniaEssentials.InstallEarly();

            // A preference set in the last run is read back from preferences.json, its date unchanged.
            int runs = Preferences.Default.Get("example_runs", 0);
            DateTime lastRun = Preferences.Default.Get("example_last_run", DateTime.MinValue);
            long lastRunTicks = Preferences.Default.Get("example_last_run_ticks", 0L);
            Console.WriteLine(runs == 0 ? "preferences: first run"
                : "preferences: run " + (runs + 1) + ", last run " + lastRun.ToString("O") + " " + lastRun.Kind
                  + ", equal to what was stored: " + (lastRun.Ticks == lastRunTicks && lastRun.Kind == DateTimeKind.Utc));
            DateTime now = DateTime.UtcNow;
            Preferences.Default.Set("example_runs", runs + 1);
            Preferences.Default.Set("example_last_run", now);
            Preferences.Default.Set("example_last_run_ticks", now.Ticks);
            ((GHAvaloniaPreferences)Preferences.Default).Flush();
            Console.WriteLine("preferences.json in " + GHAvaloniaPaths.DataDirectory);

            // A secure value survives to the next run and is not plain text on disk.
            string token = SecureStorage.Default.GetAsync("example_token").GetAwaiter().GetResult();
            Console.WriteLine(token == null ? "secure storage: no token yet" : "secure storage: token of the last run " + token);
            token = "token-" + Guid.NewGuid().ToString("N");
            SecureStorage.Default.SetAsync("example_token", token).GetAwaiter().GetResult();
            byte[] store = File.ReadAllBytes(Path.Combine(GHAvaloniaPaths.DataDirectory, "securestore.bin"));
            Console.WriteLine("securestore.bin: " + store.Length + " bytes, token in plain text: "
                + Encoding.UTF8.GetString(store).Contains(token));

            Console.WriteLine("app: " + AppInfo.Current.Name + " " + AppInfo.Current.VersionString + " (" + AppInfo.Current.PackageName + ")");
            Console.WriteLine("device: " + DeviceInfo.Current.Manufacturer + " " + DeviceInfo.Current.Model + ", " + DeviceInfo.Current.Platform
                + " " + DeviceInfo.Current.VersionString + ", " + DeviceInfo.Current.Idiom);
            Console.WriteLine("battery: " + Battery.Default.State + " " + Battery.Default.ChargeLevel.ToString("P0") + " on " + Battery.Default.PowerSource);
            Console.WriteLine("network: " + Connectivity.Current.NetworkAccess + " over " + string.Join(", ", Connectivity.Current.ConnectionProfiles));

            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                Console.WriteLine("no display: the window part is left out");
                return;
            }

            // The start is not in this process, so the example opens the main window as the start does.
            var lifetime = new ClassicDesktopStyleApplicationLifetime();
            AppBuilder.Configure<Application>().UsePlatformDetect().SetupWithLifetime(lifetime);
            var window = new Window { Title = "GnollHack example", Width = 400, Height = 300 };
            GHAvaloniaWindowHooks.Attach(window, new Microsoft.Maui.Controls.Window());
            lifetime.MainWindow = window;
            window.Show();

            using var done = new CancellationTokenSource();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await RunInWindowAsync(window);
                    await WebExample.RunAsync(window);
                }
                catch (Exception e)
                {
                    Console.WriteLine("window part failed: " + e.Message);
                }
                done.Cancel();
            });
            Dispatcher.UIThread.MainLoop(done.Token);
            window.Close();
        }

        private static async Task RunInWindowAsync(Window window)
        {
            // The monitor's rate is its RandR mode's; 0 (unknown) where the mode has no timings, as on Xvfb.
            DisplayInfo display = DeviceDisplay.Current.MainDisplayInfo;
            Console.WriteLine("display: " + display.Width + "x" + display.Height + " at density " + display.Density + ", "
                + display.Orientation + ", " + display.RefreshRate + " Hz; monitor " + GHAvaloniaDeviceDisplay.Current.MonitorRefreshRate + " Hz");

            // The browser goes to xdg-open, then gio, then $BROWSER; the launcher to xdg-open only.
            Console.WriteLine("browser opened https://example.com: " + await Browser.Default.OpenAsync(new Uri("https://example.com"), BrowserLaunchMode.SystemPreferred));
            Console.WriteLine("launcher can open mailto: " + await Launcher.Default.CanOpenAsync(new Uri("mailto:someone@example.com"))
                + ", ftp: " + await Launcher.Default.CanOpenAsync(new Uri("ftp://example.com")));
            Console.WriteLine("launcher opened https://example.com/wiki: " + await Launcher.Default.OpenAsync(new Uri("https://example.com/wiki")));

            // A share puts the text and its link on the clipboard, from where the user pastes it.
            await Share.Default.RequestAsync(new ShareTextRequest { Text = "I reached level 12", Uri = "https://example.com" });
            Console.WriteLine("shared to the clipboard: " + (await window.Clipboard.TryGetTextAsync()).Replace(Environment.NewLine, " | "));
        }
    }
}
