/*
 * Connects a native web view to the app through three callbacks: bridge messages, Escape presses
 * and new-window requests. The constructor subscribes to the view's events; Detach unsubscribes
 * and clears the view, after which view-dependent members return early or yield defaults. After
 * each page load, OnPageLoaded injects small scripts that post JSON through
 * window.invokeCSharpAction. OnWebMessageReceived sorts the incoming messages by their type field.
 * Each goes to the Escape callback, to a file-picking round trip that answers through
 * window.__gnollhackReceiveFiles, or, when BridgeEnabled is set, to the raw bridge callback.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GnollHackX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GnollHackM;

/// <summary>
/// Avalonia <see cref="IGHAvaloniaWebHost"/> over the system <see cref="NativeWebView"/>.
/// </summary>
internal sealed class NativeWebViewHost : IGHAvaloniaWebHost
{
    private const string HostKeyMessageType = "gnollhack_host_key";
    private const string AcmMessageTypePrefix = "__AvaloniaControlsMaui"; // messages with this prefix are ignored
    private const int MaxAttachedFiles = 5;
    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes, per file; a larger file is skipped with a log line rather
    /// than failing the whole pick.
    /// </summary>
    private const long MaxAttachedFileBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Forwards Escape key presses from the page to the host as a message.
    /// </summary>
    private const string HostKeyScript = @"if (!window.__gnollhackHostKeys) { window.__gnollhackHostKeys = true; document.addEventListener('keydown', function (e) { " +
                                 @" if (e.isTrusted && e.key === 'Escape' && window.invokeCSharpAction) { " +
                                 @"  window.invokeCSharpAction(JSON.stringify({ type: '" + HostKeyMessageType + @"', key: 'Escape' })); " +
                                 @" } }, true);}";

    /// <summary>
    /// Exposes <c>GnollHackBridge.onWebMessage</c> on top of <c>window.invokeCSharpAction</c>.
    /// </summary>
    private const string BridgeScript = @"if (!window.GnollHackBridge && window.invokeCSharpAction) { window.GnollHackBridge = { onWebMessage: function (s) { window.invokeCSharpAction(String(s)); } };}";

    /// <summary>
    /// Intercepts clicks on <c>&lt;input type="file"&gt;</c> and asks the host to pick the files
    /// instead; the result is handed back through <c>window.__gnollhackReceiveFiles</c>.
    /// </summary>
    private const string FilePickMessageType = "gnollhack_host_pick_files";
    /// <summary>
    /// The window flag keeps a repeated injection from adding a second listener. Listening in the
    /// capture phase (the final true) sees clicks before page handlers do, and preventDefault stops
    /// the engine's own file dialog. The input's multiple flag and accept hint travel with the
    /// request.
    /// </summary>
    private const string FileInputScript = @"if (!window.__gnollhackFileInput && window.invokeCSharpAction) { window.__gnollhackFileInput = true; " +
                                 @"document.addEventListener('click', function (e) { " +
                                 @" var t = e.target; " +
                                 @" if (t && t.tagName === 'INPUT' && t.type === 'file') { " +
                                 @"  e.preventDefault(); " +
                                 @"  window.invokeCSharpAction(JSON.stringify({ type: '" + FilePickMessageType +
                                 @"', multiple: !!t.multiple, accept: t.accept || '' })); " +
                                 @" } }, true);}";

    private readonly Action<string, string?> _bridgeMessageReceived;
    private readonly Action _escapePressed;
    private readonly Action<Uri> _newWindowRequested;
    /// <summary>
    /// Null after Detach; every view-dependent member checks it first.
    /// </summary>
    private NativeWebView? _view;

    public NativeWebViewHost(
        NativeWebView view,
        Action<string, string?> bridgeMessageReceived,
        Action escapePressed,
        Action<Uri> newWindowRequested)
    {
        _bridgeMessageReceived = bridgeMessageReceived;
        _escapePressed = escapePressed;
        _newWindowRequested = newWindowRequested;
        _view = view;

        view.WebMessageReceived += OnWebMessageReceived;
        view.NewWindowRequested += OnNewWindowRequested;
    }

    public bool BridgeEnabled { get; set; }

    public string? DocumentUrl => _view?.Source?.AbsoluteUri;

    public bool IgnoresNavigationCancel => IsWebKitGtk;

    private bool IsWebKitGtk => _view?.AdapterInfo?.Type is WebViewAdapterType.WebKitGtk;

    private bool IsWkWebView => _view?.AdapterInfo?.Type is WebViewAdapterType.WkWebView;

    public bool DrawsAboveAvalonia => true;

    public void Detach()
    {
        if (_view is null)
        {
            return;
        }

        // Unsubscribing with the same method groups removes the handlers added in the constructor,
        // so a detached host no longer reacts to the view.
        _view.WebMessageReceived -= OnWebMessageReceived;
        _view.NewWindowRequested -= OnNewWindowRequested;
        _view = null;
    }

    public void SetBackground(byte r, byte g, byte b)
    {
        if (_view is null)
        {
            return;
        }

        _view.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    public async Task InvokeScriptAsync(string script)
    {
        if (_view is null)
        {
            return;
        }

        try
        {
            // Script errors are logged, not thrown, so callers such as OnPageLoaded can discard
            // the returned task.
            await _view.InvokeScript(script);
        }
        catch (Exception ex)
        {
            GHApp.MaybeWriteGHLog($"GHAvaloniaOverseerHost: script evaluation failed: {ex.Message}", false);
        }
    }

    public void OnPageLoaded()
    {
        if (_view is null)
        {
            return;
        }

        // Example: with BridgeEnabled on a WkWebView adapter, all three scripts are joined; on
        // WebKitGtk the file script is left out. With the bridge off, or on any other adapter,
        // only the Escape script is sent. The result is wrapped in an immediately invoked
        // function.
        var script = (BridgeEnabled && (IsWebKitGtk || IsWkWebView) ? HostKeyScript + BridgeScript : HostKeyScript) +
            (BridgeEnabled && IsWkWebView ? FileInputScript : "");
        _ = InvokeScriptAsync($"(function () {{{script}}})();");
    }

    public bool GoBack() => _view?.GoBack() ?? false;

    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        var body = e.Body;
        if (string.IsNullOrEmpty(body))
        {
            return;
        }

        string? type = null;
        string? key = null;
        var multiple = false;
        string? accept = null;
        try
        {
            // JObject.Parse throws for a body that is not a JSON object, so such bodies are
            // dropped here and never reach the bridge callback.
            var json = JObject.Parse(body);
            type = json["type"]?.ToString();
            key = json["key"]?.ToString();
            // Only a real JSON boolean counts: {"multiple": "true"} leaves multiple false.
            multiple = json["multiple"] is JValue {Type: JTokenType.Boolean} m && m.Value<bool>();
            accept = json["accept"]?.ToString();
        }
        catch (Exception)
        {
            return;
        }

        if (type is not null && type.StartsWith(AcmMessageTypePrefix, StringComparison.Ordinal))
        {
            return;
        }

        if (type == HostKeyMessageType)
        {
            if (key == "Escape")
            {
                _escapePressed();
            }

            return;
        }

        if (type == FilePickMessageType)
        {
            // Honoured only under the same condition that injects the file script. The work is
            // posted to the UI thread so the picker and the TopLevel lookup run there. The task is
            // discarded because PickAndDeliverFilesAsync catches and logs its own failures.
            if (BridgeEnabled && IsWkWebView)
            {
                Dispatcher.UIThread.Post(() => _ = PickAndDeliverFilesAsync(multiple, accept));
            }

            return;
        }

        if (BridgeEnabled)
        {
            // Any other type, including a missing one, passes the unparsed body through unchanged.
            _bridgeMessageReceived(body, null);
        }
    }

    private void OnNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e)
    {
        // Marking the request handled keeps the view from opening its own window; the URI goes to
        // the callback instead.
        e.Handled = true;

        if (e.Request is not null)
        {
            _newWindowRequested(e.Request);
        }
    }

    /// <summary>
    /// Opens a file picker, encodes each chosen file as a data: URL and hands the list
    /// (<c>{name, type, dataUrl}</c>, at most <see cref="MaxAttachedFiles"/> files of at most
    /// <see cref="MaxAttachedFileBytes"/> bytes each) back to the page.
    /// </summary>
    private async Task PickAndDeliverFilesAsync(bool multiple, string? accept)
    {
        try
        {
            var extensions = AcceptExtensions(accept);
            // A single-file input is limited to one file even if the dialog returns more; the loop
            // below enforces the cap.
            var maxFiles = multiple ? MaxAttachedFiles : 1;
            IList<string> paths;
            if (GHFileDialogHost.UseCustomDialog)
            {
                paths = await GHFileDialogHost.PickFilesAsync(
                    "Attach Files", "Attach", multiple, maxFiles, extensions, false);
            }
            else
            {
                var storageProvider = _view is null
                    ? null
                    : TopLevel.GetTopLevel(_view)?.StorageProvider;
                // Without a storage provider (no view or no top-level), nothing is picked and the
                // page gets no reply.
                if (storageProvider is null)
                {
                    return;
                }

                var types = new List<FilePickerFileType>();
                // Example: accept ".png,.JPG" gives patterns *.png and *.jpg under one filter,
                // followed by the all-files filter so any file can still be chosen.
                if (extensions.Count > 0)
                {
                    var patterns = new List<string>();
                    foreach (var extension in extensions)
                    {
                        patterns.Add("*" + extension);
                    }

                    types.Add(new FilePickerFileType("Accepted files") {Patterns = patterns});
                }

                types.Add(FilePickerFileTypes.All);
                var picked = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Attach Files",
                    AllowMultiple = multiple,
                    FileTypeFilter = types,
                });
                var pickedPaths = new List<string>();
                if (picked is not null)
                {
                    foreach (var file in picked)
                    {
                        // TryGetLocalPath gives null for storage items that are not on the local
                        // file system; those items are skipped.
                        var path = file.TryGetLocalPath();
                        if (!string.IsNullOrEmpty(path))
                        {
                            pickedPaths.Add(path);
                        }
                    }
                }

                paths = pickedPaths;
            }

            if (paths is null || paths.Count == 0 || _view is null)
            {
                return;
            }

            var entries = new JArray();
            foreach (var path in paths)
            {
                // Only files actually added count toward the cap, so missing or oversized files
                // let later paths take their place. With a limit of 5 and six paths where the
                // second is too large, the other five are sent.
                if (entries.Count >= maxFiles)
                {
                    break;
                }

                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    continue;
                }

                if (info.Length > MaxAttachedFileBytes)
                {
                    GHApp.MaybeWriteGHLog(
                        $"GHAvaloniaOverseerHost: {info.Name} is too large to attach ({info.Length} bytes)", false);
                    continue;
                }

                var mime = MimeTypeOf(info.Extension);
                var bytes = await File.ReadAllBytesAsync(path);
                entries.Add(new JObject
                {
                    ["name"] = info.Name,
                    ["type"] = mime,
                    ["dataUrl"] = "data:" + mime + ";base64," + Convert.ToBase64String(bytes),
                });
            }

            // When no file survives the checks, the page receives no call at all.
            if (entries.Count == 0)
            {
                return;
            }

            // The entries travel to the page as a JS string literal.
            var jsonLiteral = JsonConvert.SerializeObject(entries.ToString(Formatting.None));
            await InvokeScriptAsync($"if (window.__gnollhackReceiveFiles) {{ window.__gnollhackReceiveFiles({jsonLiteral}); }}");
        }
        catch (Exception ex)
        {
            GHApp.MaybeWriteGHLog($"GHAvaloniaOverseerHost: attaching files failed: {ex.Message}", false);
        }
    }

    /// <summary>Returns the distinct lower-case ".ext" entries of a comma-separated accept hint,
    /// in page order, skipping MIME-type entries ("image/*").</summary>
    private static List<string> AcceptExtensions(string? accept)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(accept))
        {
            return result;
        }

        foreach (var part in accept.Split(','))
        {
            var trimmed = part.Trim().ToLowerInvariant();
            if (trimmed.Length > 1 && trimmed[0] == '.' && !result.Contains(trimmed))
            {
                result.Add(trimmed);
            }
        }

        return result;
    }

    // Defaults to application/octet-stream for unknown extensions.
    private static string MimeTypeOf(string? extension) => (extension ?? "").ToLowerInvariant() switch
    {
        ".txt" => "text/plain",
        ".md" => "text/markdown",
        ".htm" or ".html" => "text/html",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".json" => "application/json",
        _ => "application/octet-stream",
    };
}
