// Stand-in for Avalonia.Controls.Maui (not served here): the handler of the MAUI WebView over
// Avalonia's NativeWebView (Avalonia.Controls.WebView, the system web view), for where the program
// does not show web views through CEF. It loads the source, runs the history and script commands,
// and reports navigations back to the MAUI view.
using System;
using Microsoft.Maui;

namespace Avalonia.Controls.Maui.Handlers
{
    public class WebViewHandler : ViewHandler<IWebView, NativeWebView>, IWebViewDelegate
    {
        public static IPropertyMapper<IWebView, WebViewHandler> Mapper = new PropertyMapper<IWebView, WebViewHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IWebView.Source)] = MapSource,
            [nameof(IWebView.UserAgent)] = MapUserAgent,
        };

        public static CommandMapper<IWebView, WebViewHandler> CommandMapper = new CommandMapper<IWebView, WebViewHandler>(ViewHandler.ViewCommandMapper)
        {
            [nameof(IWebView.GoBack)] = MapGoBack,
            [nameof(IWebView.GoForward)] = MapGoForward,
            [nameof(IWebView.Reload)] = MapReload,
            [nameof(IWebView.Eval)] = MapEval,
            [nameof(IWebView.EvaluateJavaScriptAsync)] = MapEvaluateJavaScriptAsync,
        };

        /// <summary>The cause of the navigation in progress, reported with its events.</summary>
        private WebNavigationEvent _navigationEvent = WebNavigationEvent.NewPage;

        public WebViewHandler() : base(Mapper, CommandMapper)
        {
        }

        protected override NativeWebView CreatePlatformView() => new NativeWebView();

        protected override void ConnectHandler(NativeWebView platformView)
        {
            base.ConnectHandler(platformView);
            platformView.NavigationStarted += OnNavigationStarted;
            platformView.NavigationCompleted += OnNavigationCompleted;
        }

        protected override void DisconnectHandler(NativeWebView platformView)
        {
            platformView.NavigationStarted -= OnNavigationStarted;
            platformView.NavigationCompleted -= OnNavigationCompleted;
            base.DisconnectHandler(platformView);
        }

        void IWebViewDelegate.LoadUrl(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri address))
            {
                _navigationEvent = WebNavigationEvent.NewPage;
                PlatformView?.Navigate(address);
            }
        }

        void IWebViewDelegate.LoadHtml(string html, string baseUrl)
        {
            Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri baseAddress);
            _navigationEvent = WebNavigationEvent.NewPage;
            PlatformView?.NavigateToString(html ?? "", baseAddress);
        }

        private void OnNavigationStarted(object sender, WebViewNavigationStartingEventArgs e)
        {
            if (VirtualView == null)
                return;
            e.Cancel = VirtualView.Navigating(_navigationEvent, e.Request?.AbsoluteUri ?? "");
            // A cancelled navigation never completes, so its cause must not outlive it.
            if (e.Cancel)
                _navigationEvent = WebNavigationEvent.NewPage;
        }

        private void OnNavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            if (VirtualView == null || PlatformView == null)
                return;
            WebNavigationEvent navigationEvent = _navigationEvent;
            _navigationEvent = WebNavigationEvent.NewPage;
            VirtualView.CanGoBack = PlatformView.CanGoBack;
            VirtualView.CanGoForward = PlatformView.CanGoForward;
            VirtualView.Navigated(navigationEvent, e.Request?.AbsoluteUri ?? "", e.IsSuccess ? WebNavigationResult.Success : WebNavigationResult.Failure);
        }

        public static void MapSource(WebViewHandler handler, IWebView webView)
        {
            if (handler.PlatformView != null)
                webView.Source?.Load(handler);
        }

        public static void MapUserAgent(WebViewHandler handler, IWebView webView)
        {
            if (handler.PlatformView != null && !string.IsNullOrEmpty(webView.UserAgent))
                handler.PlatformView.UserAgent = webView.UserAgent;
        }

        public static void MapGoBack(WebViewHandler handler, IWebView webView, object arg)
        {
            if (handler.PlatformView?.CanGoBack == true)
            {
                handler._navigationEvent = WebNavigationEvent.Back;
                handler.PlatformView.GoBack();
            }
        }

        public static void MapGoForward(WebViewHandler handler, IWebView webView, object arg)
        {
            if (handler.PlatformView?.CanGoForward == true)
            {
                handler._navigationEvent = WebNavigationEvent.Forward;
                handler.PlatformView.GoForward();
            }
        }

        public static void MapReload(WebViewHandler handler, IWebView webView, object arg)
        {
            if (handler.PlatformView == null)
                return;
            handler._navigationEvent = WebNavigationEvent.Refresh;
            handler.PlatformView.Refresh();
        }

        public static void MapEval(WebViewHandler handler, IWebView webView, object arg)
        {
            if (handler.PlatformView != null && arg is string script)
                _ = handler.PlatformView.InvokeScript(script);
        }

        public static async void MapEvaluateJavaScriptAsync(WebViewHandler handler, IWebView webView, object arg)
        {
            if (arg is not EvaluateJavaScriptAsyncRequest request)
                return;
            if (handler.PlatformView == null)
            {
                request.TrySetResult(null);
                return;
            }
            try
            {
                request.TrySetResult(await handler.PlatformView.InvokeScript(request.Script));
            }
            catch (Exception e)
            {
                request.TrySetException(e);
            }
        }
    }
}
