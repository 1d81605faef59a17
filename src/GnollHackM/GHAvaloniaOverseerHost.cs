/*
 * Wraps the native control behind a MAUI WebView in a host object chosen by the control's type and
 * forwards bridge, script, background, back-navigation and page-load calls to that host. Attach
 * may be called repeatedly, and it rebuilds the host only when the native control instance
 * changes. The callbacks stored at construction and the remembered BridgeEnabled value are handed
 * to each new host. When there is no host, the calls do nothing and return defaults.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace GnollHackM
{
    /// <summary>
    /// Avalonia-specific attachment for the Overseer web view, wrapping whichever
    /// native web control backs it.
    /// </summary>
    internal sealed class GHAvaloniaOverseerHost
    {
        private readonly Microsoft.Maui.Controls.WebView _webView;
        private readonly Action<string, string> _bridgeMessageReceived;
        private readonly Action _escapePressed;
        private readonly Action<Uri> _newWindowRequested;
        /// <summary>
        /// The native control the current host was built for, compared by reference in Attach.
        /// </summary>
        private object _platformView;
        private IGHAvaloniaWebHost _host;
        /// <summary>
        /// Kept here so that a host built later receives the same setting.
        /// </summary>
        private bool _bridgeEnabled;

        public GHAvaloniaOverseerHost(
            Microsoft.Maui.Controls.WebView webView,
            Action<string, string> bridgeMessageReceived,
            Action escapePressed,
            Action<Uri> newWindowRequested)
        {
            _webView = webView;
            _bridgeMessageReceived = bridgeMessageReceived;
            _escapePressed = escapePressed;
            _newWindowRequested = newWindowRequested;
        }

        public bool BridgeEnabled
        {
            get { return _bridgeEnabled; }
            set
            {
                _bridgeEnabled = value;
                if (_host != null)
                    _host.BridgeEnabled = value;
            }
        }

        public string DocumentUrl
        {
            get { return _host?.DocumentUrl; }
        }

        public bool IgnoresNavigationCancel
        {
            get { return _host?.IgnoresNavigationCancel ?? false; }
        }

        public bool DrawsAboveAvalonia
        {
            // Defaults to true when no host exists.
            get { return _host?.DrawsAboveAvalonia ?? true; }
        }

        public void Attach()
        {
            try
            {
                object platformView = _webView.Handler?.PlatformView;

                // Without a native control, any old host is dropped.
                if (platformView == null)
                {
                    Detach();
                    return;
                }

                // Same control instance: the existing host is kept and not rebuilt.
                if (platformView == _platformView)
                    return;

                // The old host is detached before a new one is built, so at most one host is ever
                // live.
                Detach();

                NativeWebView nativeView = platformView as NativeWebView;
                if (nativeView != null)
                    _host = new NativeWebViewHost(nativeView, _bridgeMessageReceived, _escapePressed, _newWindowRequested);

                GHCefWebViewControl cefView = platformView as GHCefWebViewControl;
                // The CEF host is not given the escape callback.
                if (cefView != null)
                    _host = new GHCefOverseerHost(cefView, _bridgeMessageReceived, _newWindowRequested);

                // For any other control type _host and _platformView stay null, so the next Attach
                // tries again.
                if (_host != null)
                {
                    _platformView = platformView;
                    _host.BridgeEnabled = _bridgeEnabled;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the game keeps running without a host.
                GnollHackX.GHApp.MaybeWriteGHLog(
                    "GHAvaloniaOverseerHost: cannot attach to the web view: " + ex.Message,
                    false,
                    null,
                    false);
            }
        }

        public void Detach()
        {
            _host?.Detach();
            _host = null;
            _platformView = null;
        }

        public void SetBackground(byte r, byte g, byte b)
        {
            _host?.SetBackground(r, g, b);
        }

        public Task InvokeScriptAsync(string script)
        {
            // With no host, the script is skipped and an already completed task is returned.
            return _host != null ? _host.InvokeScriptAsync(script) : Task.CompletedTask;
        }

        public void OnPageLoaded()
        {
            _host?.OnPageLoaded();
        }

        public bool GoBack()
        {
            return _host?.GoBack() ?? false;
        }
    }
}
