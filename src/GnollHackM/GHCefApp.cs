/*
 * Configures CEF for this executable in every process. It always supplies a render process handler
 * and, only when constructed for the browser process, a browser process handler, so
 * GetBrowserProcessHandler returns null elsewhere. For the browser process it appends switches
 * that disable GPU use, the zygote, component updates and background networking, and that select
 * the X11 ozone platform and a basic password store.
 */
using System;
using Xilium.CefGlue;

namespace GnollHackM
{
    /// <summary>
    /// The CefApp of this executable. The render process handler is always created; the
    /// browser process handler only in the browser process.
    /// </summary>
    internal sealed class GHCefApp : CefApp
    {
        /// <summary>
        /// Chooses where LogError writes and whether the browser handler exists.
        /// </summary>
        private readonly bool _isBrowserProcess;
        private readonly GHCefBrowserProcessHandler _browserProcessHandler;
        private readonly GHCefRenderProcessHandler _renderProcessHandler;

        public GHCefApp(bool isBrowserProcess)
        {
            _isBrowserProcess = isBrowserProcess;
            _renderProcessHandler = new GHCefRenderProcessHandler();
            if (isBrowserProcess)
            {
                _browserProcessHandler = new GHCefBrowserProcessHandler();
            }
        }

        // The switches are added only for the browser process, whose process type is empty.
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            try
            {
                if (!string.IsNullOrEmpty(processType))
                {
                    return;
                }

                commandLine.AppendSwitch("no-zygote");
                commandLine.AppendSwitch("disable-gpu");
                commandLine.AppendSwitch("disable-gpu-compositing");
                commandLine.AppendSwitch("disable-component-update");
                commandLine.AppendSwitch("disable-background-networking");
                commandLine.AppendSwitch("ozone-platform", "x11");
                commandLine.AppendSwitch("password-store", "basic");
            }
            catch (Exception ex)
            {
                // A failure is logged, and the switches appended before it stay in place.
                LogError("GHCefApp: cannot set the command line switches: " + ex.Message);
            }
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler() => _browserProcessHandler;

        protected override CefRenderProcessHandler GetRenderProcessHandler() => _renderProcessHandler;

        /// <summary>
        /// Logs through the browser handler in the browser process and through the subprocess error
        /// writer in any other process.
        /// </summary>
        private void LogError(string message)
        {
            if (_isBrowserProcess)
            {
                GHCefBrowserProcessHandler.Log(message);
            }
            else
            {
                GHCefSubprocess.WriteError(message);
            }
        }
    }
}
