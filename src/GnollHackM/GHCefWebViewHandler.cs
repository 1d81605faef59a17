/*
 * Property changes of the IWebView element go through Mapper, and commands through CommandMapper,
 * to static methods that act on the GHCefWebViewControl. Source loads by calling back into this
 * handler's IWebViewDelegate members. The control reports navigation start, completion and history
 * changes through a callback and two events, attached in ConnectHandler and detached in
 * DisconnectHandler. _currentNavigationEvent is the shared state: commands set it before acting,
 * and a completed or cancelled navigation reports it to the element and resets it to NewPage.
 */
using System;
using Microsoft.Maui;


namespace GnollHackM;

/// <summary>
/// The Avalonia replacement of the .NET MAUI WebViewHandler. It translates the Microsoft.Maui.IWebView property and
/// command requests, such as the Source, UserAgent, GoBack, GoForward and Reload requests, into calls
/// on the CefGlue WebView, and forwards the navigation progress back to the element.
/// </summary>
public sealed class GHCefWebViewHandler : Avalonia.Controls.Maui.Handlers.ViewHandler<IWebView, GHCefWebViewControl>, IWebViewDelegate
{
    /// <summary>
    /// Passing both mappers to the base makes element changes and commands dispatch to the static
    /// Map methods below.
    /// </summary>
    public GHCefWebViewHandler() : base(Mapper, CommandMapper)
    {
    }

    /// <summary>
    /// Chained to ViewMapper so the general view properties are still mapped; the keys are IWebView
    /// member names.
    /// </summary>
    public static IPropertyMapper<IWebView, GHCefWebViewHandler> Mapper = new PropertyMapper<IWebView, GHCefWebViewHandler>(Avalonia.Controls.Maui.Handlers.ViewHandler.ViewMapper)
    {
        [nameof(IWebView.Source)] = MapSource,
        [nameof(IWebView.UserAgent)] = MapUserAgent,
        [nameof(IWebView.Cookies)] = MapCookies,
    };

    /// <summary>
    /// Each command gets an argument object, which is a script string for Eval and a request object
    /// for EvaluateJavaScriptAsync.
    /// </summary>
    public static CommandMapper<IWebView, GHCefWebViewHandler> CommandMapper = new CommandMapper<IWebView, GHCefWebViewHandler>(Avalonia.Controls.Maui.Handlers.ViewHandler.ViewCommandMapper)
    {
        [nameof(IWebView.GoBack)] = MapGoBack,
        [nameof(IWebView.GoForward)] = MapGoForward,
        [nameof(IWebView.Reload)] = MapReload,
        [nameof(IWebView.Eval)] = MapEval,
        [nameof(IWebView.EvaluateJavaScriptAsync)] = MapEvaluateJavaScriptAsync,
    };

    private IWebView? CurrentWebView
    {
        get { return VirtualView; }
    }

    private GHCefWebViewControl? CefControl
    {
        get { return PlatformView; }
    }

    /// <summary>
    /// The cause of the navigation in progress, reported to the element with the navigation events.
    /// </summary>
    private WebNavigationEvent _currentNavigationEvent = WebNavigationEvent.NewPage;

    protected override GHCefWebViewControl CreatePlatformView()
    {
        return new GHCefWebViewControl();
    }

    protected override void ConnectHandler(GHCefWebViewControl platformView)
    {
        base.ConnectHandler(platformView);

        if (platformView == null)
            return;

        // NavigationStarting is assigned rather than subscribed, because its bool result decides
        // whether the navigation is cancelled.
        platformView.NavigationStarting = OnNavigationStarting;
        platformView.NavigationCompleted += OnNavigationCompleted;
        platformView.HistoryChanged += OnHistoryChanged;
    }

    protected override void DisconnectHandler(GHCefWebViewControl platformView)
    {
        if (platformView != null)
        {
            // The callbacks are detached before the browser is closed, so nothing raised while
            // closing reaches this handler.
            platformView.NavigationStarting = null;
            platformView.NavigationCompleted -= OnNavigationCompleted;
            platformView.HistoryChanged -= OnHistoryChanged;

            /* The native browser is released before the base handler disconnects */
            try
            {
                platformView.CloseBrowser();
            }
            catch (Exception e)
            {
                // The failure is only logged, so the base disconnect below still runs.
                GHCefRuntime.Log("GHCefWebViewHandler: closing the browser failed: " + e.Message);
            }
        }

        base.DisconnectHandler(platformView!);
    }

    /// <summary>
    /// Returns true to cancel. Without an element, or on an exception, the navigation goes ahead.
    /// </summary>
    private bool OnNavigationStarting(string url)
    {
        try
        {
            IWebView? wv = CurrentWebView;
            if (wv == null)
                return false;

            // For example, after MapGoBack sets Back, a start that the element cancels resets the
            // state, so the next navigation is reported as NewPage rather than Back.
            bool cancel = wv.Navigating(_currentNavigationEvent, url ?? "");
            if (cancel)
                _currentNavigationEvent = WebNavigationEvent.NewPage;

            return cancel;
        }
        catch (Exception e)
        {
            GHCefRuntime.Log("GHCefWebViewHandler: Navigating failed: " + e.Message);
            return false;
        }
    }

    private void OnNavigationCompleted(string url, bool success)
    {
        try
        {
            IWebView? wv = CurrentWebView;
            if (wv == null)
                return;

            // The state is reset before Navigated is called, so even if Navigated throws, the next
            // navigation starts as NewPage. For example, Reload is reported as Refresh, and a
            // later link click as NewPage.
            WebNavigationEvent evt = _currentNavigationEvent;
            _currentNavigationEvent = WebNavigationEvent.NewPage;
            wv.Navigated(evt, url ?? "", success ? WebNavigationResult.Success : WebNavigationResult.Failure);
        }
        catch (Exception e)
        {
            GHCefRuntime.Log("GHCefWebViewHandler: Navigated failed: " + e.Message);
        }
    }

    private void OnHistoryChanged(bool canGoBack, bool canGoForward)
    {
        try
        {
            IWebView? wv = CurrentWebView;
            if (wv == null)
                return;

            // The element's flags follow the browser history as the control reports it.
            wv.CanGoBack = canGoBack;
            wv.CanGoForward = canGoForward;
        }
        catch (Exception e)
        {
            GHCefRuntime.Log("GHCefWebViewHandler: history update failed: " + e.Message);
        }
    }

    #region IWebViewDelegate

    /// <summary>
    /// Reached through Source.Load in MapSource for URL sources; a null URL does nothing.
    /// </summary>
    void IWebViewDelegate.LoadUrl(string? url)
    {
        if (url == null)
            return;

        GHCefWebViewControl? control = CefControl;
        if (control == null)
            return;

        // Clears any Back, Forward or Refresh left from an earlier command, so the load is
        // reported as a new page.
        _currentNavigationEvent = WebNavigationEvent.NewPage;
        control.Navigate(url);
    }

    void IWebViewDelegate.LoadHtml(string? html, string? baseUrl)
    {
        if (html == null)
            return;

        GHCefWebViewControl? control = CefControl;
        if (control == null)
            return;

        _currentNavigationEvent = WebNavigationEvent.NewPage;
        control.LoadHtml(html, baseUrl);
    }

    #endregion

    #region Property and command mapping

    public static void MapSource(GHCefWebViewHandler handler, IWebView webView)
    {
        /* Nothing is loaded without a handler, an element or a native control */
        if (handler == null || webView == null || handler.CefControl == null)
            return;

        webView.Source?.Load(handler);
    }

    public static void MapUserAgent(GHCefWebViewHandler handler, IWebView webView)
    {
        /* The user agent is not applied to the browser, only logged */
        string? userAgent = webView?.UserAgent;
        if (!string.IsNullOrEmpty(userAgent))
            GHCefRuntime.Log("GHCefWebViewHandler: a user agent was requested but is not applied: " + userAgent);
    }

    public static void MapCookies(GHCefWebViewHandler handler, IWebView webView)
    {
    }

    public static void MapGoBack(GHCefWebViewHandler handler, IWebView webView, object? arg)
    {
        GHCefWebViewControl? control = handler?.CefControl;
        if (control == null)
            return;

        // With no history to go back to, nothing navigates and the state is reset to NewPage.
        if (control.CanGoBack)
        {
            handler!._currentNavigationEvent = WebNavigationEvent.Back;
            control.GoBack();
        }
        else
        {
            handler!._currentNavigationEvent = WebNavigationEvent.NewPage;
        }
    }

    public static void MapGoForward(GHCefWebViewHandler handler, IWebView webView, object? arg)
    {
        GHCefWebViewControl? control = handler?.CefControl;
        if (control == null)
            return;

        if (control.CanGoForward)
        {
            handler!._currentNavigationEvent = WebNavigationEvent.Forward;
            control.GoForward();
        }
        else
        {
            handler!._currentNavigationEvent = WebNavigationEvent.NewPage;
        }
    }

    /// <summary>
    /// Reload always navigates, so the state is set to Refresh without a check.
    /// </summary>
    public static void MapReload(GHCefWebViewHandler handler, IWebView webView, object? arg)
    {
        GHCefWebViewControl? control = handler?.CefControl;
        if (control == null)
            return;

        handler!._currentNavigationEvent = WebNavigationEvent.Refresh;
        control.Reload();
    }

    public static void MapEval(GHCefWebViewHandler handler, IWebView webView, object? arg)
    {
        GHCefWebViewControl? control = handler?.CefControl;
        // Only a string argument is run; nothing is returned to the caller.
        string? script = arg as string;
        if (control != null && script != null)
            control.ExecuteScript(script);
    }

    public static void MapEvaluateJavaScriptAsync(GHCefWebViewHandler handler, IWebView webView, object? arg)
    {
        // Arguments of any other type are ignored.
        if (arg is not EvaluateJavaScriptAsyncRequest request)
            return;

        GHCefWebViewControl? control = handler?.CefControl;
        if (control == null)
        {
            // Without a control the request is completed at once with the string "null", so the
            // awaiting caller does not wait.
            request.TrySetResult("null");
            return;
        }

        EvaluateJavaScript(control, request);
    }

    /// <summary>
    /// Completes the request with the result of the script, or with the exception if the evaluation fails.
    /// </summary>
    private static async void EvaluateJavaScript(GHCefWebViewControl control, EvaluateJavaScriptAsyncRequest request)
    {
        // As an async void method, its exceptions are caught here and passed to the request, so
        // none escape to the caller.
        try
        {
            string? result = await control.EvaluateScriptAsync(request.Script);
            // A null result is turned into "null", the same as when there is no control.
            request.TrySetResult(result ?? "null");
        }
        catch (Exception e)
        {
            request.TrySetException(e);
        }
    }

    #endregion
}
