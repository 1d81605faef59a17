using System;
using System.Threading.Tasks;

namespace GnollHackM
{
    /// <summary>
    /// The web view that GHWebGamepadNavigator drives: it runs scripts in the page shown and says
    /// when the view behind it is replaced. The navigator's owner hands it in (Host).
    /// </summary>
    public interface IGHWebScriptHost
    {
        /// <summary>A page is shown and scripts can run in it.</summary>
        bool IsReady { get; }

        /// <summary>Device pixels per view unit of the web view.</summary>
        double RenderScaling { get; }

        /// <summary>The script that defines the page's window.__gnhPad (version 2).</summary>
        string PageScript { get; }

        /// <summary>The view behind the host was replaced; scripts injected before are gone.</summary>
        event Action ViewChanged;

        /// <summary>
        /// Runs a script in the page and gives back its value as text (a host may give a string
        /// as its JSON; GHWebSpatialNavigation.NormalizeScriptResult reads both), or null.
        /// </summary>
        Task<string> EvaluateAsync(string script);

        /// <summary>Lets the next script act as a user gesture, as a click would.</summary>
        Task PrepareUserGestureAsync();

        /// <summary>Moves the native keyboard focus into the web view.</summary>
        void FocusNative();

        /// <summary>Lets the host log a failing script once more (after a navigation).</summary>
        void ResetFailureLog();
    }
}
