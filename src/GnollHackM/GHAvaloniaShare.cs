using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using IClipboard = Avalonia.Input.Platform.IClipboard;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace GnollHackM
{
    /// <summary>
    /// Avalonia implementation of the MAUI <c>IShare</c>. A desktop has no share sheet: what is
    /// shared is put on the main window's clipboard, from where the user pastes it into the program
    /// of their choice. Text goes as text (the link on a line of its own); files go as files, which
    /// file managers, mail and chat programs take.
    /// </summary>
    public sealed class GHAvaloniaShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            string text = request.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(request.Uri))
                text = text.Length == 0 ? request.Uri : text + Environment.NewLine + request.Uri;
            if (text.Length == 0)
                throw new ArgumentException("The request has neither text nor a link to share.", nameof(request));

            // The clipboard belongs to the window's TopLevel, which has to be used on the UI thread.
            return Dispatcher.UIThread.InvokeAsync(() => GetClipboard().SetTextAsync(text));
        }

        public Task RequestAsync(ShareFileRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            return ShareFilesAsync(new[] { request.File });
        }

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            return ShareFilesAsync(request.Files);
        }

        private static Task ShareFilesAsync(IEnumerable<ShareFile> files)
        {
            // The paths are checked before dispatching, so a bad request throws to the caller.
            var paths = new List<string>();
            foreach (ShareFile file in files ?? Array.Empty<ShareFile>())
            {
                if (file == null || string.IsNullOrWhiteSpace(file.FullPath) || !System.IO.File.Exists(file.FullPath))
                    throw new ArgumentException("The request names a file that does not exist: " + file?.FullPath);
                paths.Add(file.FullPath);
            }
            if (paths.Count == 0)
                throw new ArgumentException("The request names no file to share.");

            return Dispatcher.UIThread.InvokeAsync(async () =>
            {
                IClipboard clipboard = GetClipboard();
                IStorageProvider storage = TopLevel.GetTopLevel(GHAvaloniaWindowHooks.MainWindow).StorageProvider;
                var items = new List<IStorageItem>();
                foreach (string path in paths)
                {
                    IStorageFile item = await storage.TryGetFileFromPathAsync(path);
                    if (item == null)
                        throw new InvalidOperationException("The file cannot be shared: " + path);
                    items.Add(item);
                }
                await clipboard.SetFilesAsync(items);
            });
        }

        private static IClipboard GetClipboard()
        {
            // Sharing needs an open main window, as launching does.
            IClipboard clipboard = TopLevel.GetTopLevel(GHAvaloniaWindowHooks.MainWindow)?.Clipboard;
            if (clipboard == null)
                throw new InvalidOperationException("No window is open to share from.");
            return clipboard;
        }
    }
}
