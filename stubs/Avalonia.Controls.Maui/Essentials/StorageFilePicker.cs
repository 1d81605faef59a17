// Stand-in for Avalonia.Controls.Maui (not served here): the system IFilePicker over the main
// window's StorageProvider, installed as FilePicker.Default by UseAvaloniaHandlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Maui.Storage;
using AvaloniaUIDispatcher = Avalonia.Threading.Dispatcher;

namespace Avalonia.Controls.Maui.Essentials
{
    public sealed class StorageFilePicker : IFilePicker
    {
        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetFilePicker([UnsafeAccessorType("Microsoft.Maui.Storage.FilePicker, Microsoft.Maui.Essentials")] object facade, IFilePicker implementation);

        /// <summary>Makes this picker FilePicker.Default.</summary>
        public static void Install() => SetFilePicker(null, new StorageFilePicker());

        public async Task<FileResult> PickAsync(PickOptions options = null)
        {
            IReadOnlyList<IStorageFile> files = await OpenAsync(options, false);
            return files.Count > 0 ? ToResult(files[0]) : null;
        }

        public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            IReadOnlyList<IStorageFile> files = await OpenAsync(options, true);
            return files.Select(ToResult).Where(result => result != null).ToList();
        }

        private static Task<IReadOnlyList<IStorageFile>> OpenAsync(PickOptions options, bool allowMultiple)
        {
            return AvaloniaUIDispatcher.UIThread.InvokeAsync(() =>
            {
                Window window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (window == null)
                    throw new InvalidOperationException("No main window to show the file picker over.");
                var pickerOptions = new FilePickerOpenOptions { Title = options?.PickerTitle, AllowMultiple = allowMultiple };
                List<string> patterns = PatternsOf(options);
                if (patterns != null)
                    pickerOptions.FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Files") { Patterns = patterns } };
                return window.StorageProvider.OpenFilePickerAsync(pickerOptions);
            });
        }

        /// <summary>"*.ext" for each extension of the options' file types; null for no filter.</summary>
        private static List<string> PatternsOf(PickOptions options)
        {
            IEnumerable<string> values;
            try
            {
                values = options?.FileTypes?.Value;
            }
            catch (Exception)
            {
                // No types for this platform.
                return null;
            }
            List<string> patterns = values?.Where(value => !string.IsNullOrEmpty(value) && !value.Contains('/'))
                .Select(value => "*." + value.TrimStart('*', '.')).ToList();
            return patterns != null && patterns.Count > 0 ? patterns : null;
        }

        private static FileResult ToResult(IStorageFile file)
        {
            string path = file.TryGetLocalPath();
            return path != null ? new FileResult(path) : null;
        }
    }
}
