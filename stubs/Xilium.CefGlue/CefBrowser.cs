// Stand-in for Xilium.CefGlue (see CefRuntime.cs): the windowless browser, its client handlers and
// its input events. Only the engine creates browsers, and it is not present: CreateBrowser fails,
// so no CefBrowser ever exists here and its members only say so.
using System;

namespace Xilium.CefGlue
{
    /// <summary>
    /// The bits present match CEF's event flags, but CEF also defines flags this stub leaves out,
    /// such as caps lock on (1 &lt;&lt; 0) and num lock on (1 &lt;&lt; 8).
    /// </summary>
    [Flags]
    public enum CefEventFlags : uint
    {
        None = 0,
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3,
        LeftMouseButton = 1 << 4,
        MiddleMouseButton = 1 << 5,
        RightMouseButton = 1 << 6,
        CommandDown = 1 << 7,
        IsKeyPad = 1 << 9,
        IsLeft = 1 << 10,
        IsRight = 1 << 11,
    }

    public enum CefMouseButtonType
    {
        Left,
        Middle,
        Right,
    }

    public struct CefMouseEvent
    {
        public CefMouseEvent(int x, int y, CefEventFlags modifiers)
        {
            X = x;
            Y = y;
            Modifiers = modifiers;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public CefEventFlags Modifiers { get; set; }
    }

    public enum CefKeyEventType
    {
        RawKeyDown,
        KeyDown,
        KeyUp,
        Char,
    }

    public sealed class CefKeyEvent
    {
        public CefKeyEventType EventType { get; set; }
        public CefEventFlags Modifiers { get; set; }
        public int WindowsKeyCode { get; set; }
        public int NativeKeyCode { get; set; }
        public bool IsSystemKey { get; set; }
        public char Character { get; set; }
        public char UnmodifiedCharacter { get; set; }
    }

    public struct CefRectangle
    {
        public CefRectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>
    /// CEF's screen info also carries the colour depth and the screen and available rectangles,
    /// while this stub keeps only the device scale factor.
    /// </summary>
    public sealed class CefScreenInfo
    {
        public float DeviceScaleFactor { get; set; }
    }

    public enum CefPaintElementType
    {
        View,
        Popup,
    }

    /// <summary>
    /// CEF has many more network error codes. This stub keeps only None and Aborted, and -3 is the
    /// code CEF uses when a load is cancelled.
    /// </summary>
    public enum CefErrorCode
    {
        None = 0,
        Aborted = -3,
    }

    public sealed class CefRequest
    {
        public string Url { get; set; }
    }

    public sealed class CefWindowInfo
    {
        public static CefWindowInfo Create() => new CefWindowInfo();

        /// <summary>Only the engine reads the window options, and it is not present.</summary>
        public void SetAsWindowless(IntPtr parentHandle, bool transparent)
        {
        }
    }

    public sealed class CefBrowserSettings
    {
        public int WindowlessFrameRate { get; set; }
        public CefColor BackgroundColor { get; set; }
    }

    public sealed class CefBrowser
    {
        private CefBrowser()
        {
        }

        public bool CanGoBack => throw CefRuntime.NotLoaded();
        public bool CanGoForward => throw CefRuntime.NotLoaded();
        public CefBrowserHost GetHost() => throw CefRuntime.NotLoaded();
        public CefFrame GetMainFrame() => throw CefRuntime.NotLoaded();
        public void GoBack() => throw CefRuntime.NotLoaded();
        public void GoForward() => throw CefRuntime.NotLoaded();
        public void Reload() => throw CefRuntime.NotLoaded();
    }

    public sealed class CefBrowserHost
    {
        private CefBrowserHost()
        {
        }

        /// <summary>Starts creating a browser; fails here, as no CEF runtime is loaded.</summary>
        public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url) => throw CefRuntime.NotLoaded();

        public void CloseBrowser(bool forceClose) => throw CefRuntime.NotLoaded();
        public void WasResized() => throw CefRuntime.NotLoaded();
        public void NotifyScreenInfoChanged() => throw CefRuntime.NotLoaded();
        public void SetFocus(bool focus) => throw CefRuntime.NotLoaded();
        public void SendMouseMoveEvent(CefMouseEvent mouseEvent, bool mouseLeave) => throw CefRuntime.NotLoaded();
        public void SendMouseClickEvent(CefMouseEvent mouseEvent, CefMouseButtonType type, bool mouseUp, int clickCount) => throw CefRuntime.NotLoaded();
        public void SendMouseWheelEvent(CefMouseEvent mouseEvent, int deltaX, int deltaY) => throw CefRuntime.NotLoaded();
        public void SendKeyEvent(CefKeyEvent keyEvent) => throw CefRuntime.NotLoaded();
    }

    public abstract class CefClient
    {
        protected virtual CefRenderHandler GetRenderHandler() => null;
        protected virtual CefLoadHandler GetLoadHandler() => null;
        protected virtual CefLifeSpanHandler GetLifeSpanHandler() => null;
        protected virtual CefRequestHandler GetRequestHandler() => null;
        protected virtual CefDisplayHandler GetDisplayHandler() => null;
        protected virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;
    }

    public abstract class CefRenderHandler
    {
        protected abstract void GetViewRect(CefBrowser browser, out CefRectangle rect);
        protected virtual bool GetScreenInfo(CefBrowser browser, CefScreenInfo screenInfo) => false;
        protected abstract void OnPaint(CefBrowser browser, CefPaintElementType type, CefRectangle[] dirtyRects, IntPtr buffer, int width, int height);
    }

    public abstract class CefLoadHandler
    {
        protected virtual void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
        {
        }

        protected virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
        }

        protected virtual void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
        }
    }

    public abstract class CefLifeSpanHandler
    {
        protected virtual void OnAfterCreated(CefBrowser browser)
        {
        }

        protected virtual void OnBeforeClose(CefBrowser browser)
        {
        }

        /// <summary>Returns true to cancel the popup window.</summary>
        protected virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, bool userGesture) => false;
    }

    public abstract class CefRequestHandler
    {
        /// <summary>Returns true to cancel the navigation.</summary>
        protected virtual bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool userGesture, bool isRedirect) => false;
    }

    public abstract class CefDisplayHandler
    {
        protected virtual void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
        {
        }

        /// <summary>Returns true to keep the message out of the engine's own log.</summary>
        protected virtual bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line) => false;
    }
}
