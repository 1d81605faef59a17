/*
 * Checks how web view hosts pass page messages on. Both the CEF-based control and the native web
 * view sit behind a host whose bridge callback receives page messages only while the bridge is on
 * and the host is attached. Host key messages go to an escape callback. Private message handlers
 * are reached by reflection, so messages can be fed in without a browser; one test loads a real
 * page in the native web view on the UI thread and waits for its message.
 */
using System.Reflection;
using Avalonia.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui;
using Microsoft.Maui.Platform;
using Xilium.CefGlue;
using Xunit;
using Dispatcher = Avalonia.Threading.Dispatcher;
using WebView = Microsoft.Maui.Controls.WebView;
using Window = Avalonia.Controls.Window;

namespace GnollHackM.Tests
{
    public class WebHostTests
    {
        private static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return info.Invoke(target, args);
        }

        private static WebView ShownBy<THandler>() where THandler : IElementHandler
        {
            // A separate app registers only the handler under test for WebView, so the program's
            // own handler choice does not apply.
            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<WebView, THandler>());
            WebView webView = new WebView();
            webView.ToHandler(new MauiContext(builder.Build().Services));
            return webView;
        }

        private static void SendBridgeMessage(GHCefWebViewControl control, string text)
        {
            // Argument 0 holds the text and argument 1 a page URL, as if sent from a page; the
            // callback below records them joined by a space.
            CefProcessMessage message = CefProcessMessage.Create("gnollhack_bridge");
            message.Arguments.SetString(0, text);
            message.Arguments.SetString(1, "https://example.invalid/");
            Call(control, "OnProcessMessage", message);
        }

        [Fact]
        public void OverseerHostWrapsTheCefControlAndReappliesTheBridgeSetting()
        {
            WebView webView = ShownBy<GHCefWebViewHandler>();
            GHCefWebViewControl control = Assert.IsType<GHCefWebViewControl>(webView.Handler.PlatformView);
            List<string> received = new List<string>();
            GHAvaloniaOverseerHost overseer = new GHAvaloniaOverseerHost(webView, (text, url) => received.Add(text + " " + url), () => { }, _ => { });
            // The bridge is switched on before Attach, and the first message still passes, so
            // Attach carries the setting over to the control.
            overseer.BridgeEnabled = true;
            Assert.True(overseer.DrawsAboveAvalonia);

            overseer.Attach();
            Assert.False(overseer.DrawsAboveAvalonia);
            overseer.SetBackground(1, 2, 3);
            Assert.Equal(Avalonia.Media.Color.FromRgb(1, 2, 3), control.BackgroundColor);
            SendBridgeMessage(control, "first");
            overseer.BridgeEnabled = false;
            SendBridgeMessage(control, "second");
            // Only "first" arrives, since "second" came with the bridge off.
            Assert.Equal(new[] { "first https://example.invalid/" }, received);

            overseer.Detach();
            overseer.BridgeEnabled = true;
            SendBridgeMessage(control, "third");
            // After Detach the control no longer reaches the host's callback, even with the bridge
            // switched on again.
            Assert.Single(received);
        }

        /// <summary>
        /// A page in the system web view (WebKitGTK here) that the program's MAUI app makes for a
        /// WebView: its bridge message reaches the overseer host's callback only with the bridge on.
        /// </summary>
        [Fact]
        public async Task PageInTheNativeWebViewReachesTheOverseerHostsBridge()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("gnh-web-").FullName, "page.html");
            File.WriteAllText(file, "<html><head><title>Bridge test</title></head><body><p>a</p><p>b</p></body></html>");
            TaskCompletionSource loaded = new TaskCompletionSource();
            TaskCompletionSource<string> message = new TaskCompletionSource<string>();
            List<string> received = new List<string>();
            GHAvaloniaOverseerHost overseer = null;
            Window window = null;
            GamepadTestUi.Run(() =>
            {
                WebView webView = new WebView();
                // The program's MAUI app turns a WebView into a NativeWebView, which is shown in a
                // window of its own.
                NativeWebView view = Assert.IsType<NativeWebView>(webView.ToPlatform(new MauiContext(ProgramMauiApp.Built.Services)));
                window = new Window { Title = "GnollHack web test", Width = 400, Height = 300, Content = view };
                window.Show();
                overseer = new GHAvaloniaOverseerHost(webView, (text, url) => { received.Add(text); message.TrySetResult(text); }, () => { }, _ => { });
                overseer.Attach();
                // Navigated completes loaded, which the test thread awaits for up to 30 s before
                // running any script.
                webView.Navigated += (s, e) => loaded.TrySetResult();
                webView.Source = new Microsoft.Maui.Controls.UrlWebViewSource { Url = new Uri(file).AbsoluteUri };
            });
            try
            {
                await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    overseer.OnPageLoaded();
                    // With the bridge off, this message must not reach the callback; received is
                    // later checked to hold only the message sent below.
                    await overseer.InvokeScriptAsync("window.invokeCSharpAction(JSON.stringify({ type: 'page', bridge: 'off' }))");
                    overseer.BridgeEnabled = true;
                    overseer.OnPageLoaded();
                    // The page's title and paragraph count, "Bridge test" and 2, come back inside
                    // the message, showing the script ran in the loaded page.
                    await overseer.InvokeScriptAsync("GnollHackBridge.onWebMessage(JSON.stringify({ type: 'page', title: document.title, "
                        + "count: document.querySelectorAll('p').length }))");
                });
                await message.Task.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(new[] { "{\"type\":\"page\",\"title\":\"Bridge test\",\"count\":2}" }, received);
                Assert.Equal(new Uri(file).AbsoluteUri, await Dispatcher.UIThread.InvokeAsync(() => overseer.DocumentUrl));
            }
            finally
            {
                // The window is closed on the UI thread even when a wait times out.
                GamepadTestUi.Run(() => window.Close());
            }
        }

        [Fact]
        public void NativeWebViewHostRoutesTheMessagesOfItsScripts()
        {
            List<string> bridged = new List<string>();
            int escapes = 0;
            NativeWebViewHost host = new NativeWebViewHost(new NativeWebView(), (text, url) => bridged.Add(text), () => escapes++, _ => { });
            // Each body goes to the host's private handler with a null sender.
            void Receive(string body) => Call(host, "OnWebMessageReceived", null, new WebMessageReceivedEventArgs { Body = body });

            // Escape calls the escape callback both before and after the bridge is on, giving 2;
            // Enter does not count.
            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Escape\"}");
            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Enter\"}");
            Receive("{\"type\":\"page\",\"n\":1}");
            host.BridgeEnabled = true;
            Receive("{\"type\":\"page\",\"n\":2}");
            // The ready message and plain text are not passed to the bridge even with it on, and
            // neither is page n 1, which came before the bridge was on.
            Receive("{\"type\":\"__AvaloniaControlsMauiReady\"}");
            Receive("plain text");
            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Escape\"}");

            Assert.Equal(2, escapes);
            Assert.Equal(new[] { "{\"type\":\"page\",\"n\":2}" }, bridged);
        }
    }
}
