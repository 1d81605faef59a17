using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GnollHackX;
using Microsoft.Maui.Storage;

namespace GnollHackM
{
    /// <summary>
    /// IFilePicker for the Avalonia shell.
    ///
    /// When the custom dialog is in use the chooser is GHFileDialogHost.PickFilesAsync;
    /// otherwise the call falls straight through to the wrapped system picker.
    /// Both paths run on the Avalonia UI thread.
    /// </summary>
    public sealed class GHAvaloniaFilePicker : IFilePicker
    {
        private const string DefaultTitle = "Choose a File";

        // Label of the dialog's confirm button.
        private const string ConfirmText = "Choose";

        // Upper bound on how many files one multiple pick may return.
        private const int MaxMultipleFiles = 100;

        private readonly IFilePicker _systemPicker;

        public GHAvaloniaFilePicker(IFilePicker systemPicker)
        {
            _systemPicker = systemPicker;
        }

        // ----------------------------------------------------------------------------------
        // IFilePicker
        // ----------------------------------------------------------------------------------

        public Task<FileResult> PickAsync(PickOptions options = null)
        {
            // Marshals to the UI thread because both the custom dialog and the system picker must
            // run there; the returned task completes when the pick does.
            return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync<FileResult>(() => PickOnUIThreadAsync(options));
        }

        public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync<IEnumerable<FileResult>>(() => PickMultipleOnUIThreadAsync(options));
        }

        private async Task<FileResult> PickOnUIThreadAsync(PickOptions options)
        {
            if (!GHFileDialogHost.UseCustomDialog)
                return await _systemPicker.PickAsync(options);

            // Single pick: multiple selection off and at most one file.
            IList<string> paths = await GHFileDialogHost.PickFilesAsync(TitleOf(options), ConfirmText,
                false, 1, ExtensionsOf(options), true);

            // A cancelled or empty pick returns null, as the system picker does.
            return paths != null && paths.Count > 0 ? new FileResult(paths[0]) : null;
        }

        private async Task<IEnumerable<FileResult>> PickMultipleOnUIThreadAsync(PickOptions options)
        {
            if (!GHFileDialogHost.UseCustomDialog)
                return await _systemPicker.PickMultipleAsync(options);

            // The custom path never returns null: a cancelled pick gives an empty list.
            var results = new List<FileResult>();

            // Multiple selection is capped at MaxMultipleFiles.
            IList<string> paths = await GHFileDialogHost.PickFilesAsync(TitleOf(options), ConfirmText,
                true, MaxMultipleFiles, ExtensionsOf(options), true);

            if (paths != null)
            {
                foreach (string path in paths)
                    results.Add(new FileResult(path));
            }

            return results;
        }

        private static string TitleOf(PickOptions options)
        {
            // A null options object or a blank title both give DefaultTitle.
            return options == null || string.IsNullOrWhiteSpace(options.PickerTitle)
                ? DefaultTitle
                : options.PickerTitle;
        }

        /// <summary>
        /// The extensions from PickOptions.FileTypes, or null when there are none to filter by.
        /// </summary>
        private static IEnumerable<string> ExtensionsOf(PickOptions options)
        {
            try
            {
                // FileTypes.Value is read for the current platform and may throw when no types are
                // set for it, hence the catch.
                IEnumerable<string> values = options?.FileTypes?.Value;
                if (values == null)
                    return null;

                var result = new List<string>();
                foreach (string ext in values)
                {
                    // Only plain extensions: MIME types ("image/png") are skipped.
                    if (string.IsNullOrEmpty(ext) || ext.Contains('/'))
                        continue;

                    result.Add(ext);
                }

                // Null rather than an empty list, so only MIME types given means no filter at all
                // instead of matching nothing.
                return result.Count > 0 ? result : null;
            }
            catch (Exception e)
            {
                GHApp.MaybeWriteGHLog($"GHAvaloniaFilePicker: reading the file types failed: {e.Message}");
                return null;
            }
        }
    }
}
