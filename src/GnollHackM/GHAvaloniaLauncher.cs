/*
 * Implements the MAUI launcher on top of the Avalonia TopLevel launcher. Arguments are checked on
 * the caller's thread, and null or empty input throws at once. The launch itself is then
 * marshalled through Dispatcher.UIThread.InvokeAsync, where the top level of
 * GHAvaloniaWindowHooks.MainWindow is resolved. Support is decided by scheme alone.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Maui.ApplicationModel;

namespace GnollHackM
{
    /// <summary>
    /// Avalonia implementation of the MAUI <c>ILauncher</c>: URIs and files are opened with
    /// the platform's default application through <see cref="TopLevel.Launcher"/>.
    /// </summary>
    public sealed class GHAvaloniaLauncher : Microsoft.Maui.ApplicationModel.ILauncher
    {
        /// <summary>
        /// Checks only the scheme and never asks the operating system, so the task is already
        /// complete when returned.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            return Task.FromResult(IsSupported(uri));
        }

        /// <summary>
        /// Does not consult IsSupported: any absolute or relative URI is handed to the platform. A
        /// missing window surfaces as an exception through the returned task.
        /// </summary>
        public Task<bool> OpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            return Dispatcher.UIThread.InvokeAsync(() => LaunchUriOnUIThreadAsync(uri));
        }

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var file = request.File;
            if (file == null || string.IsNullOrWhiteSpace(file.FullPath))
                throw new ArgumentException("The request does not name a file to open.", nameof(request));

            // The FileInfo is built on the caller's thread. Whether the file exists is left to the
            // platform launcher.
            var fileInfo = new System.IO.FileInfo(file.FullPath);
            return Dispatcher.UIThread.InvokeAsync(() => LaunchFileOnUIThreadAsync(fileInfo));
        }

        /// <summary>
        /// Returns false for unsupported schemes and for any exception, including the no-window
        /// InvalidOperationException, so callers never see a throw except on null.
        /// </summary>
        public async Task<bool> TryOpenAsync(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            if (!IsSupported(uri))
                return false;

            try
            {
                return await OpenAsync(uri);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsSupported(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
                return false;

            string scheme = uri.Scheme;
            return String.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase);
        }

        private static TopLevel GetTopLevel()
        {
            // Resolved on each launch, so a main window that was replaced or closed is picked up
            // at call time.
            TopLevel topLevel = TopLevel.GetTopLevel(GHAvaloniaWindowHooks.MainWindow);

            if (topLevel == null)
                throw new InvalidOperationException("No window is open to launch from.");

            return topLevel;
        }

        private static async Task<bool> LaunchUriOnUIThreadAsync(Uri uri)
        {
            TopLevel topLevel = GetTopLevel();
            return await topLevel.Launcher.LaunchUriAsync(uri);
        }

        private static async Task<bool> LaunchFileOnUIThreadAsync(System.IO.FileInfo fileInfo)
        {
            TopLevel topLevel = GetTopLevel();
            return await topLevel.Launcher.LaunchFileInfoAsync(fileInfo);
        }
    }
}
