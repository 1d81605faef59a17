using System.Reflection;
using Avalonia.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Xilium.CefGlue;
using Xunit;
using WebView = Microsoft.Maui.Controls.WebView;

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
            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<WebView, THandler>());
            WebView webView = new WebView();
            webView.ToHandler(new MauiContext(builder.Build().Services));
            return webView;
        }

        private static void SendBridgeMessage(GHCefWebViewControl control, string text)
        {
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
            overseer.BridgeEnabled = true;
            Assert.True(overseer.DrawsAboveAvalonia);

            overseer.Attach();
            Assert.False(overseer.DrawsAboveAvalonia);
            overseer.SetBackground(1, 2, 3);
            Assert.Equal(Avalonia.Media.Color.FromRgb(1, 2, 3), control.BackgroundColor);
            SendBridgeMessage(control, "first");
            overseer.BridgeEnabled = false;
            SendBridgeMessage(control, "second");
            Assert.Equal(new[] { "first https://example.invalid/" }, received);

            overseer.Detach();
            overseer.BridgeEnabled = true;
            SendBridgeMessage(control, "third");
            Assert.Single(received);
        }

        [Fact]
        public void OverseerHostWrapsTheNativeWebView()
        {
            WebView webView = ShownBy<Avalonia.Controls.Maui.Handlers.WebViewHandler>();
            NativeWebView view = Assert.IsType<NativeWebView>(webView.Handler.PlatformView);
            GHAvaloniaOverseerHost overseer = new GHAvaloniaOverseerHost(webView, (text, url) => { }, () => { }, _ => { });
            overseer.Attach();
            overseer.SetBackground(4, 5, 6);
            Assert.True(overseer.DrawsAboveAvalonia);
            Assert.Equal(Avalonia.Media.Color.FromRgb(4, 5, 6), Assert.IsType<Avalonia.Media.SolidColorBrush>(view.Background).Color);
        }

        [Fact]
        public void NativeWebViewHostRoutesTheMessagesOfItsScripts()
        {
            List<string> bridged = new List<string>();
            int escapes = 0;
            NativeWebViewHost host = new NativeWebViewHost(new NativeWebView(), (text, url) => bridged.Add(text), () => escapes++, _ => { });
            void Receive(string body) => Call(host, "OnWebMessageReceived", null, new WebMessageReceivedEventArgs { Body = body });

            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Escape\"}");
            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Enter\"}");
            Receive("{\"type\":\"page\",\"n\":1}");
            host.BridgeEnabled = true;
            Receive("{\"type\":\"page\",\"n\":2}");
            Receive("{\"type\":\"__AvaloniaControlsMauiReady\"}");
            Receive("plain text");
            Receive("{\"type\":\"gnollhack_host_key\",\"key\":\"Escape\"}");

            Assert.Equal(2, escapes);
            Assert.Equal(new[] { "{\"type\":\"page\",\"n\":2}" }, bridged);
        }
    }
}
