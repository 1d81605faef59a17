/*
 * Implements the MAUI IBrowser for the desktop build by opening links on the Avalonia UI thread
 * through the main window's launcher. Web links go through Steam first when its overlay is loaded,
 * then through the system launcher. On Linux, gio and then the programs listed in $BROWSER are
 * tried last.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

using Microsoft.Maui.ApplicationModel;

namespace GnollHackM
{
    public sealed class GHAvaloniaBrowser : IBrowser
    {
        public static bool HasSteamOverlay => GHAvaloniaSteamOverlay.IsPresent;

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // InvokeAsync with an async delegate returns the inner Task<bool>, so callers on any
            // thread get the launch result rather than a nested task.
            return Dispatcher.UIThread.InvokeAsync(() => LaunchOnUIThreadAsync(uri));
        }

        // Launch through Steam when its overlay is present, then through Avalonia's
        // launcher, then through gio and $BROWSER on Linux as a fallback.
        private static async Task<bool> LaunchOnUIThreadAsync(Uri uri)
        {
            // The launcher belongs to a TopLevel, so with no main window there is nothing to
            // launch from and the call throws.
            TopLevel topLevel = TopLevel.GetTopLevel(GHAvaloniaWindowHooks.MainWindow);
            if (topLevel == null)
                throw new InvalidOperationException("No window is open to launch the browser from.");

            // With the Steam overlay, web links are opened through steam://openurl/.
            if (HasSteamOverlay && uri.IsAbsoluteUri
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var steamUri = new Uri("steam://openurl/" + uri.AbsoluteUri);
                bool steamOk = await topLevel.Launcher.LaunchUriAsync(steamUri);
                if (steamOk)
                    return true;
                GnollHackX.GHApp.MaybeWriteGHLog("GHAvaloniaBrowser: cannot open " + steamUri + "; trying the system browser");
            }

            bool ok = await topLevel.Launcher.LaunchUriAsync(uri);
            if (ok)
                return true;

            // Non-Linux platforms and relative URIs stop here with false; only Linux has further
            // fallbacks.
            if (!OperatingSystem.IsLinux() || !uri.IsAbsoluteUri)
                return false;

            if (TryStart("gio", "open", uri.AbsoluteUri))
                return true;

            string browser = Environment.GetEnvironmentVariable("BROWSER");
            if (!string.IsNullOrWhiteSpace(browser))
            {
                // $BROWSER can list several programs separated by colons; each is tried in order
                // with the URL as its only argument.
                foreach (string command in browser.Split(new[] { ':' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (TryStart(command, null, uri.AbsoluteUri))
                        return true;
                }
            }

            // Reaching this point means every Linux option failed, and that is reported as an
            // exception rather than false.
            throw new InvalidOperationException(
                "No program to open web pages was found. Install xdg-utils, or set the BROWSER environment variable.");
        }

        // Success means the process could be started.
        private static bool TryStart(string fileName, string verb, string url)
        {
            // With UseShellExecute off, fileName is run directly and found through PATH, and
            // ArgumentList passes the URL as one argument with no shell quoting. A missing program
            // raises Win32Exception and yields false. The Process is disposed at once, without
            // waiting for or checking the started program.
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };
                if (verb != null)
                    startInfo.ArgumentList.Add(verb);
                startInfo.ArgumentList.Add(url);

                using (Process.Start(startInfo))
                    return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
