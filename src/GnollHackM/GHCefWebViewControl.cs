/*
 * Each CEF callback reaches one nested handler, which passes it through OnUiThread to a private
 * method of the control. The handlers and the public methods share _browser, the view size, the
 * bitmap and the pending scripts, and all of these change only on the UI thread. A browser moves
 * from _creating (after CreateBrowser) to _browser (set in OnAfterCreated) to null (in
 * OnBeforeClose), and the public methods do nothing, or only store the request, while _browser is
 * null. EvaluateScriptAsync and OnProcessMessage pair each script with its answer from the
 * renderer by a numeric id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Xilium.CefGlue;
using Color = Avalonia.Media.Color;
using PointerEventArgs = Avalonia.Input.PointerEventArgs;
using Rect = Avalonia.Rect;
using SolidColorBrush = Avalonia.Media.SolidColorBrush;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace GnollHackM
{
    /// <summary>
    /// An Avalonia control that shows a windowless CEF browser: CEF paints into a bitmap that the
    /// control draws, and the control's pointer, key and focus input goes to the browser. The
    /// browser is created when the control first enters the visual tree, after GHCefRuntime has
    /// initialised CEF; where that fails the control shows only its background. CEF calls back on
    /// the thread that pumps it, which GHCefRuntime keeps on the Avalonia UI thread.
    /// </summary>
    public sealed class GHCefWebViewControl : Control
    {
        /// <summary>
        /// The first address when none was requested, and the script address for ExecuteScript
        /// while no address is known.
        /// </summary>
        private const string BlankUrl = "about:blank";
        /// <summary>
        /// Passed to CEF as WindowlessFrameRate, the most paints per second it delivers to
        /// RenderHandler.OnPaint.
        /// </summary>
        private const int FrameRate = 60;
        /// <summary>
        /// Scales Avalonia's wheel delta to CEF's units: a delta of -1.5 becomes -180.
        /// </summary>
        private const int WheelDeltaPerStep = 120;

        /// <summary>
        /// Made once and passed to CreateBrowser; its handlers route every CEF callback back to
        /// this control.
        /// </summary>
        private readonly Client _client;
        /// <summary>
        /// Filled by EvaluateScriptAsync and emptied by OnProcessMessage or OnBeforeClose; only the
        /// UI thread touches it.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<string>> _pendingScripts = new Dictionary<int, TaskCompletionSource<string>>();
        /// <summary>
        /// Null until OnAfterCreated and again after OnBeforeClose; every method that reaches the
        /// browser checks it first.
        /// </summary>
        private CefBrowser _browser;
        /// <summary>
        /// True from CreateBrowser until OnAfterCreated, so a second attach creates no second
        /// browser and CloseBrowser can defer.
        /// </summary>
        private bool _creating;
        /// <summary>
        /// A close asked for while the browser was being created; OnAfterCreated carries it out.
        /// </summary>
        private bool _closeRequested;
        /// <summary>
        /// Set by DisplayHandler when the main frame's address changes; Navigate clears it so
        /// Address falls back to the requested URL.
        /// </summary>
        private string _address;
        /// <summary>
        /// Kept so a browser created later starts at the address asked for before it existed.
        /// </summary>
        private string _requestedUrl;
        /// <summary>
        /// Reallocated only when the painted size changes; null after close, so Render shows only
        /// the background.
        /// </summary>
        private WriteableBitmap _bitmap;
        /// <summary>
        /// The view size in device-independent pixels that GetViewRect reports; UpdateViewSize
        /// keeps it at least 1.
        /// </summary>
        private int _viewWidth = 1;
        private int _viewHeight = 1;
        /// <summary>
        /// The window's render scaling, handed to CEF as the device scale factor and used for the
        /// bitmap's DPI.
        /// </summary>
        private float _scale = 1f;
        private Color _backgroundColor = Color.FromRgb(18, 18, 18);
        /// <summary>
        /// Pre-incremented, so the first script id is 1.
        /// </summary>
        private int _nextScriptId;

        // Counters for GetStatsAndReset.
        private int _paints;
        /// <summary>
        /// Counted by InputHost only for events that reach a browser.
        /// </summary>
        private int _inputEvents;
        /// <summary>
        /// Counts scripts sent by ExecuteScript and EvaluateScriptAsync.
        /// </summary>
        private int _scripts;

        public GHCefWebViewControl()
        {
            _client = new Client(this);
            // Without focus the control receives no key or text input and OnGotFocus never tells
            // the browser.
            Focusable = true;
            ClipToBounds = true;
        }

        /// <summary>Asked before the main frame navigates; returns true to cancel.</summary>
        public Func<string, bool> NavigationStarting { get; set; }

        /// <summary>The main frame finished loading an address: (address, success).</summary>
        public event Action<string, bool> NavigationCompleted;

        /// <summary>The history changed: (can go back, can go forward).</summary>
        public event Action<bool, bool> HistoryChanged;

        /// <summary>The page sent GnollHackBridge.onWebMessage(text): (text, frame address).</summary>
        public event Action<string, string> BridgeMessageReceived;

        /// <summary>The page asked for a new window; the control opens none itself.</summary>
        public event Action<Uri> NewWindowRequested;

        /// <summary>The address shown, or the one requested while no browser shows it yet.</summary>
        public string Address => _address ?? _requestedUrl;

        public bool HasBrowser => _browser != null;

        /// <summary>
        /// Updated from CEF's loading state by LoadHandler; GoBack does nothing until it is true.
        /// </summary>
        public bool CanGoBack { get; private set; }

        public bool CanGoForward { get; private set; }

        /// <summary>Drawn under the page and where no page is shown.</summary>
        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                _backgroundColor = value;
                // Render refills with the new colour; a browser already created keeps the
                // background it was given at creation.
                InvalidateVisual();
            }
        }

        public void Navigate(string url)
        {
            // Without a browser the address is only stored and OnAttachedToVisualTree creates the
            // browser with it.
            _requestedUrl = url;
            // Address now reports the requested URL until CEF reports the new one.
            _address = null;
            if (_browser != null)
                _browser.GetMainFrame().LoadUrl(url);
        }

        /// <summary>
        /// Shows an HTML document through a data: address. Such an address has no base, so
        /// <paramref name="baseUrl"/> cannot apply and relative links in the document do not resolve.
        /// </summary>
        public void LoadHtml(string html, string baseUrl)
        {
            // The document travels inside the address: "<p>" becomes
            // "data:text/html;charset=utf-8;base64,PHA+", and a null html gives an empty document.
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? "")));
        }

        public void GoBack()
        {
            // The CanGoBack check makes a call made before CEF reports history do nothing.
            if (_browser != null && CanGoBack)
                _browser.GoBack();
        }

        public void GoForward()
        {
            if (_browser != null && CanGoForward)
                _browser.GoForward();
        }

        public void Reload()
        {
            _browser?.Reload();
        }

        /// <summary>Runs a script in the page without waiting; dropped while no page is shown.</summary>
        public void ExecuteScript(string script)
        {
            if (_browser == null || string.IsNullOrEmpty(script))
                return;
            _scripts++;
            _browser.GetMainFrame().ExecuteJavaScript(script, Address ?? BlankUrl, 1);
        }

        /// <summary>
        /// Runs a script in the page's renderer process and gives back its value as JSON, a string
        /// value as it is. Null while no page is shown or when the browser closes before the answer.
        /// </summary>
        public Task<string> EvaluateScriptAsync(string script)
        {
            if (_browser == null)
                return Task.FromResult<string>(null);

            // Ids come only from this counter, so each pending script has its own key.
            int id = ++_nextScriptId;
            // Asynchronous continuations keep awaiting code from running inside OnProcessMessage,
            // within a CEF callback.
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before sending, so the answer always finds its completion.
            _pendingScripts[id] = completion;
            _scripts++;
            // Argument 0 carries the id and argument 1 the script; the answer must bring the same
            // id back.
            CefProcessMessage message = CefProcessMessage.Create(GHCefRenderProcessHandler.EvalMessageName);
            message.Arguments.SetInt(0, id);
            message.Arguments.SetString(1, script ?? "");
            _browser.GetMainFrame().SendProcessMessage(CefProcessId.Renderer, message);
            return completion.Task;
        }

        /// <summary>Asks the browser to close. Non-blocking: it unregisters once CEF reports it closed.</summary>
        public void CloseBrowser()
        {
            // A forced close; CEF then calls OnBeforeClose, which unregisters. While still
            // creating, only the flag is set.
            if (_browser != null)
                _browser.GetHost().CloseBrowser(true);
            else if (_creating)
                _closeRequested = true;
        }

        /// <summary>The counters since the last call, for GHCefRuntime's statistics line.</summary>
        public string GetStatsAndReset()
        {
            // For example "about:blank: 12 paints, 3 input events, 0 scripts"; the counters then
            // start again at zero.
            string stats = (Address ?? "-") + ": " + _paints.ToString() + " paints, "
                + _inputEvents.ToString() + " input events, " + _scripts.ToString() + " scripts";
            _paints = 0;
            _inputEvents = 0;
            _scripts = 0;
            return stats;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The size is taken first, so CEF's GetViewRect has it as soon as the browser asks.
            UpdateViewSize();
            // Where CEF cannot be initialised the control stays without a browser and Render draws
            // only the background.
            if (_browser != null || _creating || !GHCefRuntime.EnsureInitialized())
                return;

            try
            {
                CefWindowInfo windowInfo = CefWindowInfo.Create();
                // No parent window handle and no transparency: CEF renders offscreen and delivers
                // pixels through RenderHandler.OnPaint.
                windowInfo.SetAsWindowless(IntPtr.Zero, false);
                CefBrowserSettings settings = new CefBrowserSettings();
                settings.WindowlessFrameRate = FrameRate;
                // Alpha 255 makes the page background opaque in the control's colour.
                settings.BackgroundColor = new CefColor(255, _backgroundColor.R, _backgroundColor.G, _backgroundColor.B);
                // Set before CreateBrowser so a second attach during creation returns early.
                _creating = true;
                _closeRequested = false;
                // Registered before creation so that shutdown waits for a browser still on its way.
                GHCefRuntime.Register(this);
                CefBrowserHost.CreateBrowser(windowInfo, _client, settings, _requestedUrl ?? BlankUrl);
            }
            catch (Exception ex)
            {
                // Undone so that a later attach can try again.
                _creating = false;
                GHCefRuntime.Unregister(this);
                GHCefRuntime.Log("GHCefWebViewControl: cannot create the browser: " + ex.Message);
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // CEF is told only when the size or scale actually changed; it then reads GetViewRect
            // again.
            if (UpdateViewSize())
                _browser?.GetHost().WasResized();
        }

        public override void Render(DrawingContext context)
        {
            // Bounds in the control's own coordinates, starting at 0,0.
            Rect bounds = new Rect(Bounds.Size);
            context.FillRectangle(new SolidColorBrush(_backgroundColor), bounds);
            // The bitmap is stretched over the whole control, whatever its pixel size.
            if (_bitmap != null)
                context.DrawImage(_bitmap, bounds);
        }

        /// <summary>Returns true when the size in device-independent pixels or the scaling changed.</summary>
        private bool UpdateViewSize()
        {
            // A width of 300.4 becomes 301, and 0 becomes 1, so the view rect is never empty.
            int width = Math.Max(1, (int)Math.Ceiling(Bounds.Width));
            int height = Math.Max(1, (int)Math.Ceiling(Bounds.Height));
            // Without a top level, as before the control is shown, the scale is 1.
            float scale = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0);
            // Both results are computed before the fields are overwritten below.
            bool changed = width != _viewWidth || height != _viewHeight || scale != _scale;
            bool scaleChanged = scale != _scale;
            _viewWidth = width;
            _viewHeight = height;
            _scale = scale;
            if (scaleChanged)
                _browser?.GetHost().NotifyScreenInfoChanged();
            return changed;
        }

        // ---------------- Input ----------------

        private CefMouseEvent MouseEvent(PointerEventArgs e)
        {
            PointerPoint point = e.GetCurrentPoint(this);
            // The position is relative to the control in device-independent pixels, truncated to
            // whole units like the view rect.
            return new CefMouseEvent((int)point.Position.X, (int)point.Position.Y, GHCefInput.Modifiers(e.KeyModifiers, point.Properties));
        }

        private CefBrowserHost InputHost()
        {
            if (_browser == null)
                return null;
            // Counted here, so events dropped for lack of a browser are not counted.
            _inputEvents++;
            return _browser.GetHost();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            InputHost()?.SendMouseMoveEvent(MouseEvent(e), false);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // The true flag tells CEF the pointer left the view.
            InputHost()?.SendMouseMoveEvent(MouseEvent(e), true);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Clicking takes the focus, so that keys typed next go to the page.
            Focus();
            CefBrowserHost host = InputHost();
            if (host == null)
                return;
            CefMouseButtonType button;
            // The update kind tells which button caused this press; any other button is sent as
            // Left.
            switch (e.GetCurrentPoint(this).Properties.PointerUpdateKind)
            {
                case PointerUpdateKind.MiddleButtonPressed: button = CefMouseButtonType.Middle; break;
                case PointerUpdateKind.RightButtonPressed: button = CefMouseButtonType.Right; break;
                default: button = CefMouseButtonType.Left; break;
            }
            // ClickCount lets the page see double and triple clicks.
            host.SendMouseClickEvent(MouseEvent(e), button, false, e.ClickCount);
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            CefBrowserHost host = InputHost();
            if (host == null)
                return;
            // The release names the button by its original press; the release is sent as a single
            // click.
            CefMouseButtonType button = e.InitialPressMouseButton == MouseButton.Middle ? CefMouseButtonType.Middle
                : e.InitialPressMouseButton == MouseButton.Right ? CefMouseButtonType.Right : CefMouseButtonType.Left;
            host.SendMouseClickEvent(MouseEvent(e), button, true, 1);
            e.Handled = true;
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            CefBrowserHost host = InputHost();
            if (host == null)
                return;
            // Delta.X drives horizontal and Delta.Y vertical scrolling.
            host.SendMouseWheelEvent(MouseEvent(e), (int)(e.Delta.X * WheelDeltaPerStep), (int)(e.Delta.Y * WheelDeltaPerStep));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // False without a browser, and the key event then stays unhandled for other controls.
            if (SendKey(CefKeyEventType.RawKeyDown, e))
            {
                // Enter brings no text input, yet the page expects its character (a form submits on it).
                if (e.Key == Key.Return)
                    SendCharacter('\r', e.KeyModifiers);
                e.Handled = true;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (SendKey(CefKeyEventType.KeyUp, e))
                e.Handled = true;
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            base.OnTextInput(e);
            // Each UTF-16 unit goes as its own Char event, so the halves of a surrogate pair
            // arrive one after the other.
            if (_browser == null || string.IsNullOrEmpty(e.Text))
                return;
            foreach (char c in e.Text)
                SendCharacter(c, KeyModifiers.None);
            e.Handled = true;
        }

        private bool SendKey(CefKeyEventType type, KeyEventArgs e)
        {
            CefBrowserHost host = InputHost();
            if (host == null)
                return false;
            CefKeyEvent keyEvent = new CefKeyEvent();
            keyEvent.EventType = type;
            // The logical key gives the Windows key code and the physical key the X11 native code.
            keyEvent.WindowsKeyCode = GHCefInput.WindowsKeyCode(e.Key);
            keyEvent.NativeKeyCode = GHCefInput.X11KeyCode(e.PhysicalKey);
            // Location flags tell left and right keys (such as Shift) apart.
            keyEvent.Modifiers = GHCefInput.Modifiers(e.KeyModifiers) | GHCefInput.KeyLocationFlags(e.PhysicalKey);
            // An event with Alt held counts as a system key.
            keyEvent.IsSystemKey = (e.KeyModifiers & KeyModifiers.Alt) != 0;
            host.SendKeyEvent(keyEvent);
            return true;
        }

        private void SendCharacter(char c, KeyModifiers modifiers)
        {
            CefBrowserHost host = InputHost();
            if (host == null)
                return;
            CefKeyEvent keyEvent = new CefKeyEvent();
            keyEvent.EventType = CefKeyEventType.Char;
            // In a Char event CEF reads the character from WindowsKeyCode as well as from
            // Character.
            keyEvent.WindowsKeyCode = c;
            keyEvent.Character = c;
            keyEvent.UnmodifiedCharacter = c;
            keyEvent.Modifiers = GHCefInput.Modifiers(modifiers);
            host.SendKeyEvent(keyEvent);
        }

        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            base.OnGotFocus(e);
            // Keeps the browser's focus in step with the control's, so the caret shows only while
            // the control has focus.
            _browser?.GetHost().SetFocus(true);
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            base.OnLostFocus(e);
            _browser?.GetHost().SetFocus(false);
        }

        // ---------------- Browser callbacks ----------------

        private void OnAfterCreated(CefBrowser browser)
        {
            _creating = false;
            _browser = browser;
            // A CloseBrowser call made during creation takes effect now that there is a browser to
            // close.
            if (_closeRequested)
                browser.GetHost().CloseBrowser(true);
        }

        private void OnBeforeClose()
        {
            // Clearing all state returns the control to its state before creation, so a later
            // attach could create a new browser.
            _browser = null;
            _creating = false;
            _bitmap = null;
            CanGoBack = false;
            CanGoForward = false;
            GHCefRuntime.Unregister(this);
            // Nothing answers the scripts still on their way.
            foreach (TaskCompletionSource<string> completion in _pendingScripts.Values)
                completion.TrySetResult(null);
            // Completed with null above and then cleared, so no answer can reach them later.
            _pendingScripts.Clear();
            InvalidateVisual();
        }

        private void OnPaint(IntPtr buffer, int width, int height)
        {
            // An empty or missing frame leaves the last picture in place.
            if (buffer == IntPtr.Zero || width <= 0 || height <= 0)
                return;
            // The DPI of 96 times the scale gives the bitmap its device-independent size; it is
            // reused while the pixel size stays.
            if (_bitmap == null || _bitmap.PixelSize.Width != width || _bitmap.PixelSize.Height != height)
                _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96.0 * _scale, 96.0 * _scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (ILockedFramebuffer frame = _bitmap.Lock())
            {
                // BGRA uses 4 bytes per pixel: a width of 301 gives 1204 bytes per row.
                int rowBytes = width * 4;
                unsafe
                {
                    // Copied row by row because the bitmap's stride, frame.RowBytes, can be wider
                    // than CEF's rows.
                    for (int y = 0; y < height; y++)
                        Buffer.MemoryCopy((byte*)buffer + (long)y * rowBytes, (byte*)frame.Address + (long)y * frame.RowBytes, frame.RowBytes, rowBytes);
                }
            }
            _paints++;
            // Render then draws the new frame.
            InvalidateVisual();
        }

        private bool OnProcessMessage(CefProcessMessage message)
        {
            CefListValue args = message.Arguments;
            if (message.Name == GHCefRenderProcessHandler.BridgeMessageName)
            {
                // Argument 0 is the page's text and argument 1 the frame address; null becomes
                // empty.
                BridgeMessageReceived?.Invoke(args.GetString(0) ?? "", args.GetString(1) ?? "");
                return true;
            }
            if (message.Name == GHCefRenderProcessHandler.EvalResultMessageName)
            {
                // The answer carries the id, a success flag and either the value or an error text.
                int id = args.GetInt(0);
                // An unknown id is dropped yet still counts as handled.
                if (_pendingScripts.Remove(id, out TaskCompletionSource<string> completion))
                {
                    if (args.GetBool(1))
                        completion.TrySetResult(args.GetString(2));
                    else
                        completion.TrySetException(new InvalidOperationException(args.GetString(2)));
                }
                return true;
            }
            // False lets CEF treat a message of any other name as unhandled.
            return false;
        }

        /// <summary>Runs a browser callback on the UI thread, where CEF is pumped, and logs its failure.</summary>
        private static void OnUiThread(string what, Action action)
        {
            try
            {
                // Invoke waits until the action has run, so values it sets (handled, cancel) are
                // ready when the CEF callback returns.
                if (Dispatcher.UIThread.CheckAccess())
                    action();
                else
                    Dispatcher.UIThread.Invoke(action);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and never go back to CEF.
                GHCefRuntime.Log("GHCefWebViewControl: " + what + " failed: " + ex.Message);
            }
        }

        /// <summary>The CefClient of one control, with the handlers that feed it.</summary>
        private sealed class Client : CefClient
        {
            /// <summary>
            /// Created once and returned by each getter, so CEF always receives the same handlers.
            /// </summary>
            private readonly RenderHandler _renderHandler;
            private readonly LoadHandler _loadHandler;
            private readonly LifeSpanHandler _lifeSpanHandler;
            private readonly RequestHandler _requestHandler;
            private readonly DisplayHandler _displayHandler;
            private readonly GHCefWebViewControl _control;

            public Client(GHCefWebViewControl control)
            {
                _control = control;
                _renderHandler = new RenderHandler(control);
                _loadHandler = new LoadHandler(control);
                _lifeSpanHandler = new LifeSpanHandler(control);
                _requestHandler = new RequestHandler(control);
                _displayHandler = new DisplayHandler(control);
            }

            protected override CefRenderHandler GetRenderHandler() => _renderHandler;
            protected override CefLoadHandler GetLoadHandler() => _loadHandler;
            protected override CefLifeSpanHandler GetLifeSpanHandler() => _lifeSpanHandler;
            protected override CefRequestHandler GetRequestHandler() => _requestHandler;
            protected override CefDisplayHandler GetDisplayHandler() => _displayHandler;

            protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
            {
                // Stays false for a null message or when the action fails.
                bool handled = false;
                if (message != null)
                    OnUiThread("a process message", () => handled = _control.OnProcessMessage(message));
                return handled;
            }
        }

        private sealed class RenderHandler : CefRenderHandler
        {
            private readonly GHCefWebViewControl _control;

            public RenderHandler(GHCefWebViewControl control)
            {
                _control = control;
            }

            protected override void GetViewRect(CefBrowser browser, out CefRectangle rect)
            {
                // In device-independent pixels; CEF scales it by the factor in GetScreenInfo.
                rect = new CefRectangle(0, 0, _control._viewWidth, _control._viewHeight);
            }

            protected override bool GetScreenInfo(CefBrowser browser, CefScreenInfo screenInfo)
            {
                // True tells CEF to use this information.
                screenInfo.DeviceScaleFactor = _control._scale;
                return true;
            }

            protected override void OnPaint(CefBrowser browser, CefPaintElementType type, CefRectangle[] dirtyRects, IntPtr buffer, int width, int height)
            {
                // The buffer is only valid during this call, so it is copied here and then.
                if (type == CefPaintElementType.View)
                    OnUiThread("painting", () => _control.OnPaint(buffer, width, height));
            }
        }

        private sealed class LoadHandler : CefLoadHandler
        {
            private readonly GHCefWebViewControl _control;

            public LoadHandler(GHCefWebViewControl control)
            {
                _control = control;
            }

            protected override void OnLoadingStateChange(CefBrowser browser, bool isLoading, bool canGoBack, bool canGoForward)
            {
                OnUiThread("a history change", () =>
                {
                    // Compared before assignment, so HistoryChanged fires only when either value
                    // changes.
                    bool changed = _control.CanGoBack != canGoBack || _control.CanGoForward != canGoForward;
                    _control.CanGoBack = canGoBack;
                    _control.CanGoForward = canGoForward;
                    if (changed)
                        _control.HistoryChanged?.Invoke(canGoBack, canGoForward);
                });
            }

            protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
            {
                // Only main-frame loads are reported, and always as a success, whatever the HTTP
                // status.
                if (frame != null && frame.IsMain)
                    OnUiThread("a completed navigation", () => _control.NavigationCompleted?.Invoke(frame.Url, true));
            }

            protected override void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
            {
                // A cancelled navigation ends as Aborted; it is not reported as completed.
                if (frame != null && frame.IsMain && errorCode != CefErrorCode.Aborted)
                    OnUiThread("a failed navigation", () => _control.NavigationCompleted?.Invoke(failedUrl, false));
            }
        }

        private sealed class LifeSpanHandler : CefLifeSpanHandler
        {
            private readonly GHCefWebViewControl _control;

            public LifeSpanHandler(GHCefWebViewControl control)
            {
                _control = control;
            }

            protected override void OnAfterCreated(CefBrowser browser)
            {
                OnUiThread("browser creation", () => _control.OnAfterCreated(browser));
            }

            protected override void OnBeforeClose(CefBrowser browser)
            {
                OnUiThread("browser close", _control.OnBeforeClose);
            }

            protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, bool userGesture)
            {
                // Only an absolute target address is reported; Post returns without waiting for
                // the handler.
                if (Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri target))
                    Dispatcher.UIThread.Post(() => _control.NewWindowRequested?.Invoke(target));
                // The control never opens a popup window of its own.
                return true;
            }
        }

        private sealed class RequestHandler : CefRequestHandler
        {
            private readonly GHCefWebViewControl _control;

            public RequestHandler(GHCefWebViewControl control)
            {
                _control = control;
            }

            protected override bool OnBeforeBrowse(CefBrowser browser, CefFrame frame, CefRequest request, bool userGesture, bool isRedirect)
            {
                // Subframe navigations always proceed without asking NavigationStarting.
                if (frame == null || !frame.IsMain)
                    return false;
                bool cancel = false;
                // A missing NavigationStarting or a null answer lets the navigation proceed.
                OnUiThread("a starting navigation", () => cancel = _control.NavigationStarting?.Invoke(request?.Url) ?? false);
                return cancel;
            }
        }

        private sealed class DisplayHandler : CefDisplayHandler
        {
            private readonly GHCefWebViewControl _control;

            public DisplayHandler(GHCefWebViewControl control)
            {
                _control = control;
            }

            protected override void OnAddressChange(CefBrowser browser, CefFrame frame, string url)
            {
                // Only main-frame addresses are shown, and only through the control's Address
                // property.
                if (frame != null && frame.IsMain)
                    OnUiThread("an address change", () => _control._address = url);
            }

            /// <summary>
            /// The pointer probe, installed only while the pointer log is on, reports through the
            /// console; its lines go where the pointer log writes, stderr and the GnollHack log.
            /// </summary>
            protected override bool OnConsoleMessage(CefBrowser browser, CefLogSeverity level, string message, string source, int line)
            {
                // Other console messages return false, so CEF handles them as usual.
                if (message == null || !message.StartsWith(GHCefOverseerHost.ProbePrefix, StringComparison.Ordinal))
                    return false;
                // A failure to write to stderr is ignored; the GnollHack log still gets the line.
                try { Console.Error.WriteLine(message); }
                catch { }
                GnollHackX.GHApp.WriteGHLog(message);
                return true;
            }
        }
    }
}
