using GnollHackM;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using Window = Avalonia.Controls.Window;

namespace GnollHackExample
{
    /// <summary>
    /// The overseer's web view as the game's page would show it: a MAUI WebView made through the
    /// program's MAUI app (the system web view where CEF is not present), wrapped by the overseer
    /// host with the bridge on. A local page sends what it computes through GnollHackBridge.
    /// </summary>
    public static class WebExample
    {
        private const string Page = "<!DOCTYPE html><html><head><title>Overseer test page</title></head>"
            + "<body><h1>Dungeon overview</h1><ul><li>Level 1</li><li>Level 2</li><li>Level 3</li></ul></body></html>";

        public static async Task RunAsync(Window window)
        {
            Console.WriteLine("== Web view ==");
            string file = Path.Combine(Directory.CreateTempSubdirectory("gnh-web-").FullName, "overseer.html");
            File.WriteAllText(file, Page);

            Microsoft.Maui.Controls.WebView webView = new Microsoft.Maui.Controls.WebView();
            window.Content = webView.ToPlatform(new MauiContext(AvaloniaApp.CreateMauiApp().Services));
            TaskCompletionSource<string> message = new TaskCompletionSource<string>();
            GHAvaloniaOverseerHost overseer = new GHAvaloniaOverseerHost(webView,
                (text, url) => message.TrySetResult(text), () => { }, uri => { });
            overseer.BridgeEnabled = true;
            overseer.Attach();
            webView.Navigated += async (sender, e) =>
            {
                // The host injects its bridge and key scripts; the page's part then goes through the bridge.
                overseer.OnPageLoaded();
                await overseer.InvokeScriptAsync("GnollHackBridge.onWebMessage(JSON.stringify({ type: 'overview', "
                    + "title: document.title, items: document.querySelectorAll('li').length }))");
            };
            webView.Source = new UrlWebViewSource { Url = new Uri(file).AbsoluteUri };

            Task done = await Task.WhenAny(message.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            Console.WriteLine(done == message.Task ? "bridge message from the page: " + message.Task.Result
                : "no bridge message from the page within 30 s (" + overseer.DocumentUrl + ")");
            Console.WriteLine("page: " + overseer.DocumentUrl);
            Console.WriteLine("back to a previous page: " + overseer.GoBack());
            overseer.Detach();
        }
    }
}
