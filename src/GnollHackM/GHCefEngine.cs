using System;
using System.IO;
using Microsoft.Maui.Hosting;

namespace GnollHackM
{
    /// <summary>
    /// Chooses how a MAUI WebView is shown: by the CEF offscreen control, drawn inside the Avalonia
    /// window, or by Avalonia's NativeWebView, the system web view. CEF serves Linux, where the
    /// system web view (WebKitGTK) draws above the Avalonia content and does not honour a cancelled
    /// navigation, and only where the program ships libcef beside itself. Decided once per run.
    /// </summary>
    internal static class GHCefEngine
    {
        private const string CefLibraryName = "libcef.so";

        private static readonly Lazy<Tuple<bool, string>> _decision = new Lazy<Tuple<bool, string>>(() =>
        {
            bool useCef = Decide(AppContext.BaseDirectory, out string reason);
            return Tuple.Create(useCef, reason);
        });

        /// <summary>True where a WebView is shown by GHCefWebViewHandler.</summary>
        public static bool UseCef => _decision.Value.Item1;

        /// <summary>The decision and what it rests on, for the log.</summary>
        public static string DecisionReason => _decision.Value.Item2;

        /// <summary>
        /// Registers the handler that shows a MAUI WebView: GHCefWebViewHandler where CEF is
        /// chosen, else the NativeWebView handler.
        /// </summary>
        public static void AddWebViewHandler(IMauiHandlersCollection handlers)
        {
            if (UseCef)
                handlers.AddHandler<Microsoft.Maui.Controls.WebView, GHCefWebViewHandler>();
            else
                handlers.AddHandler<Microsoft.Maui.Controls.WebView, Avalonia.Controls.Maui.Handlers.WebViewHandler>();
        }

        /// <summary>
        /// Decides for the program installed in <paramref name="directory"/>.
        /// </summary>
        internal static bool Decide(string directory, out string reason)
        {
            if (!OperatingSystem.IsLinux())
            {
                reason = "GHCefEngine: native web view: the system web view serves this platform";
                return false;
            }
            string library = Path.Combine(directory ?? "", CefLibraryName);
            if (!File.Exists(library))
            {
                reason = "GHCefEngine: native web view: " + CefLibraryName + " not found in " + directory;
                return false;
            }
            reason = "GHCefEngine: CEF: " + library + " found";
            return true;
        }
    }
}
