/*
 * Wraps a CEF web view control behind the app's web host interface, passing its bridge messages
 * and new-window requests on to the two callbacks given at construction. The constructor
 * subscribes to both control events, and Detach removes the same two handlers and drops the
 * control. After that, each member becomes a no-op or returns null or false. Bridge messages pass
 * through only while BridgeEnabled is set. OnPageLoaded injects a script that logs pointer events
 * to the page console, but only when pointer logging is enabled.
 */
using System;
using Avalonia.Media;
using System.Threading.Tasks;

namespace GnollHackM
{
    /// <summary>
    /// The Chromium Embedded Framework backend of the overseer web surface.
    /// </summary>
    internal sealed class GHCefOverseerHost : IGHAvaloniaWebHost
    {
        /// <summary>
        /// Prefix of the pointer trace lines.
        /// </summary>
        public const string ProbePrefix = "GNHPROBE ";

        /// <summary>
        /// The script sets a window flag so that running it twice in one page adds no duplicate
        /// listeners, and it skips events not marked trusted. It logs each event's type, rounded
        /// client position (-1 when absent, the first touch for touch events), tag and first two
        /// class names. Its logged prefix must stay equal to ProbePrefix.
        /// </summary>
        private const string ProbeScript =
            "(function () { " +
            "if (window.__gnhProbe) return; window.__gnhProbe = true; " +
            "function log(e) { " +
            " if (!e.isTrusted) return; " +
            " var t = e.target; " +
            " var name = t && t.tagName ? t.tagName.toLowerCase() : '-'; " +
            " var cls = t && typeof t.className === 'string' && t.className.trim() ? '.' + t.className.trim().split(/\\s+/).slice(0, 2).join('.') : ''; " +
            " var p = e.touches && e.touches.length ? e.touches[0] : e; " +
            " var x = typeof p.clientX === 'number' ? Math.round(p.clientX) : -1; " +
            " var y = typeof p.clientY === 'number' ? Math.round(p.clientY) : -1; " +
            " console.log('GNHPROBE ' + e.type + ' ' + x + ',' + y + ' ' + name + cls); " +
            "} " +
            "['pointerdown', 'mousedown', 'click', 'touchstart'].forEach(function (k) { " +
            " document.addEventListener(k, log, { capture: true, passive: true }); " +
            "});" +
            "})();";

        private readonly Action<string, string> _bridgeMessageReceived;
        private readonly Action<Uri> _newWindowRequested;
        private GHCefWebViewControl _control;

        public GHCefOverseerHost(
            GHCefWebViewControl control,
            Action<string, string> bridgeMessageReceived,
            Action<Uri> newWindowRequested)
        {
            _bridgeMessageReceived = bridgeMessageReceived;
            _newWindowRequested = newWindowRequested;
            _control = control;
            _control.BridgeMessageReceived += OnBridgeMessageReceived;
            _control.NewWindowRequested += OnNewWindowRequested;
        }

        /// <summary>
        /// False until set, so bridge messages that arrive before then are dropped, not queued.
        /// </summary>
        public bool BridgeEnabled { get; set; }

        public string DocumentUrl
        {
            get { return _control?.Address; }
        }

        public bool IgnoresNavigationCancel
        {
            get { return false; }
        }

        public bool DrawsAboveAvalonia
        {
            get { return false; }
        }

        /// <summary>
        /// Sets the background colour of the control.
        /// </summary>
        public void SetBackground(byte r, byte g, byte b)
        {
            if (_control != null)
                _control.BackgroundColor = Color.FromRgb(r, g, b);
        }

        public Task InvokeScriptAsync(string script)
        {
            // The script is started and a completed task is returned at once, so awaiting this
            // neither waits for the script nor reports its errors.
            _control?.ExecuteScript(script);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Installs the pointer probe once the page is up, when pointer logging is enabled.
        /// </summary>
        public void OnPageLoaded()
        {
            if (_control != null && GHAvaloniaPointerLog.IsEnabled)
                _control.ExecuteScript(ProbeScript);
        }

        /// <summary>
        /// Navigates back in the browser's own history.
        /// </summary>
        public bool GoBack()
        {
            // Returns false both after Detach and when there is no history to go back to.
            if (_control == null || !_control.CanGoBack)
                return false;

            _control.GoBack();
            return true;
        }

        /// <summary>
        /// Drops the control so that a tear-down that outlives the host leaves nothing to poke at.
        /// </summary>
        public void Detach()
        {
            if (_control == null)
                return;

            _control.BridgeMessageReceived -= OnBridgeMessageReceived;
            _control.NewWindowRequested -= OnNewWindowRequested;
            _control = null;
        }

        private void OnBridgeMessageReceived(string text, string frameUrl)
        {
            if (BridgeEnabled)
                _bridgeMessageReceived(text, frameUrl);
        }

        private void OnNewWindowRequested(Uri target)
        {
            _newWindowRequested(target);
        }
    }
}
