using System.Threading.Tasks;

namespace GnollHackM
{
    /// <summary>
    /// The web control behind the Overseer web view, as GHAvaloniaOverseerHost drives it: the CEF
    /// control (GHCefOverseerHost) or the system web view (NativeWebViewHost).
    /// </summary>
    internal interface IGHAvaloniaWebHost
    {
        /// <summary>Whether messages from the page's GnollHackBridge reach the game.</summary>
        bool BridgeEnabled { get; set; }

        /// <summary>The address of the page shown; null when none is known.</summary>
        string DocumentUrl { get; }

        /// <summary>True where a cancelled navigation may still go ahead.</summary>
        bool IgnoresNavigationCancel { get; }

        /// <summary>True where the web content is drawn above the Avalonia content.</summary>
        bool DrawsAboveAvalonia { get; }

        void SetBackground(byte r, byte g, byte b);

        Task InvokeScriptAsync(string script);

        /// <summary>Called once a page has loaded, to inject the host's scripts.</summary>
        void OnPageLoaded();

        /// <summary>Goes back in the page history; false when there is nothing to go back to.</summary>
        bool GoBack();

        /// <summary>Lets go of the web control; every later call does nothing.</summary>
        void Detach();
    }
}
