using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using GnollHackM;
using GnollHackX.Performance;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace GnollHackX
{
    /// <summary>
    /// The application-wide state and services that the shared code and the platform parts call.
    /// </summary>
    public static class GHApp
    {
        private const string LogFileName = "gnollhack.log";
        private static readonly object _logLock = new object();
        private static StreamWriter _logWriter;

        /// <summary>
        /// Turns on the diagnostic lines that MaybeWriteGHLog writes. Off unless a caller sets it.
        /// </summary>
        public static bool DebugLogMessages { get; set; }

        /// <summary>The folder of the game's data: saves, logs, settings.</summary>
        public static string GHPath => GHAvaloniaPaths.DataDirectory;

        public static string GHLogPath => Path.Combine(GHPath, LogFileName);

        /// <summary>
        /// Writes a diagnostic line to the GnollHack log, only when DebugLogMessages is on.
        /// </summary>
        public static void MaybeWriteGHLog(string loggedText, bool addTimeStamp = true, string category = null, bool flush = true)
        {
            if (!DebugLogMessages)
                return;
            WriteGHLog(loggedText, addTimeStamp, category, flush);
        }

        /// <summary>
        /// Appends a line to the GnollHack log in GHPath. A failing write is dropped: logging never
        /// stops the game.
        /// </summary>
        public static void WriteGHLog(string loggedText, bool addTimeStamp = true, string category = null, bool flush = true)
        {
            StringBuilder sb = new StringBuilder();
            if (addTimeStamp)
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
            if (!string.IsNullOrEmpty(category))
                sb.Append('[').Append(category).Append("] ");
            sb.Append(loggedText);
            try
            {
                lock (_logLock)
                {
                    if (_logWriter == null)
                        _logWriter = new StreamWriter(new FileStream(GHLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                    _logWriter.WriteLine(sb.ToString());
                    if (flush)
                        _logWriter.Flush();
                }
            }
            catch (Exception)
            {
                // The log is diagnostic only.
            }
        }

        // Gamepad input.
        private static readonly Lazy<bool> _isSteamDeck = new Lazy<bool>(DetectSteamDeck);

        /// <summary>
        /// Running on a Steam Deck: Steam says so (SteamDeck=1), or the board is Valve's Jupiter or
        /// Galileo.
        /// </summary>
        public static bool IsSteamDeck => _isSteamDeck.Value;

        private static bool DetectSteamDeck()
        {
            if (Environment.GetEnvironmentVariable("SteamDeck") == "1")
                return true;
            try
            {
                const string dmi = "/sys/devices/virtual/dmi/id/";
                if (!OperatingSystem.IsLinux() || !File.Exists(dmi + "board_vendor") || !File.Exists(dmi + "product_name"))
                    return false;
                string product = File.ReadAllText(dmi + "product_name").Trim();
                return File.ReadAllText(dmi + "board_vendor").Trim() == "Valve"
                    && (product == "Jupiter" || product == "Galileo");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes out what the log holds in its buffer.</summary>
        public static void FlushGHLog()
        {
            try
            {
                lock (_logLock)
                    _logWriter?.Flush();
            }
            catch (Exception)
            {
            }
        }

        // Theme of the styles, colours and fonts.

        /// <summary>
        /// True while the MAUI application shows its dark theme, the theme that the styles'
        /// AppThemeBindings follow.
        /// </summary>
        public static bool DarkMode => Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

        // Gamepad page navigation.
        /// <summary>
        /// True while a modal page is being pushed, set by the code that pushes it: the page below leaves the controller
        /// to the new one.
        /// </summary>
        public static bool PushingModalPage { get; set; }

        /// <summary>True while the system browser is open over the game, set by the code that opens it.</summary>
        public static bool IsSystemBrowserOpen { get; set; }

        // The main window: the game's key input, the platform frame and the main canvas.
        private const int MaxPendingKeyPresses = 256;
        private static readonly ConcurrentQueue<GHKeyPress> _keyPresses = new ConcurrentQueue<GHKeyPress>();
        private static readonly SKColor MainCanvasBackground = new SKColor(0x20, 0x30, 0x48);
        private static SKGLView _mainCanvas;

        /// <summary>Modifier keys held down, as the window's keyboard last saw them.</summary>
        public static bool ShiftDown { get; set; }
        public static bool CtrlDown { get; set; }
        public static bool AltDown { get; set; }

        /// <summary>While on, the window's keys go to the game; off, they stay with the focused controls.</summary>
        public static bool IsKeyboardHookEnabled { get; set; } = true;

        /// <summary>The program is in the background: the game does not run its frames.</summary>
        public static bool IsSuspended { get; set; }

        /// <summary>The display's refresh rate that the last platform frame came with (Hz; 0 unknown).</summary>
        public static float PlatformRefreshRate { get; private set; }

        /// <summary>
        /// Hands a character or control code to the game's input. Returns false when the game
        /// does not take it (its input is full).
        /// </summary>
        public static bool SendKeyPress(int key, bool ctrl, bool alt)
        {
            return EnqueueKeyPress(new GHKeyPress(key, GHSpecialKey.None, ctrl, alt, false));
        }

        /// <summary>Hands a special key to the game's input, as SendKeyPress.</summary>
        public static bool SendSpecialKeyPress(GHSpecialKey key, bool ctrl, bool alt, bool shift)
        {
            return EnqueueKeyPress(new GHKeyPress(0, key, ctrl, alt, shift));
        }

        /// <summary>The game reads its key presses here, oldest first.</summary>
        public static bool TryReadKeyPress(out GHKeyPress keyPress)
        {
            return _keyPresses.TryDequeue(out keyPress);
        }

        private static bool EnqueueKeyPress(GHKeyPress keyPress)
        {
            if (_keyPresses.Count >= MaxPendingKeyPresses)
                return false;
            _keyPresses.Enqueue(keyPress);
            return true;
        }

        /// <summary>The main page's game canvas, painted on each platform frame.</summary>
        public static void SetMainCanvas(SKGLView canvas)
        {
            if (_mainCanvas != null)
                _mainCanvas.PaintSurface -= OnMainCanvasPaintSurface;
            _mainCanvas = canvas;
            if (canvas != null)
                canvas.PaintSurface += OnMainCanvasPaintSurface;
        }

        /// <summary>
        /// The game's tick on each frame of the platform's frame loop: starts the frame and asks the
        /// main canvas to paint it.
        /// </summary>
        public static void OnPlatformFrame(float refreshRate)
        {
            PlatformRefreshRate = refreshRate;
            if (IsSuspended)
                return;
            GHFrameTimeline.BeginFrame();
            if (_mainCanvas?.Handler?.PlatformView is GHAvaloniaGLControl control)
                control.RequestRender(true);
        }

        /// <summary>The game's drawing is not part of this program: the canvas shows its background.</summary>
        private static void OnMainCanvasPaintSurface(object sender, SKPaintGLSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear(MainCanvasBackground);
        }

        // Gamepad navigation of web pages.
        /// <summary>
        /// The click of a pressed button. The game plays it with its sound engine (FMOD and the
        /// game's sound banks), which this code does not hold: with neither an engine nor a click
        /// sample to play, the call makes no sound here.
        /// </summary>
        public static void PlayButtonClickedSound()
        {
        }

        // Pages, as the file dialog shows itself on them.
        /// <summary>The page of the MAUI main window, which the Avalonia main window shows.</summary>
        public static Microsoft.Maui.Controls.Page CurrentMainPage
        {
            get
            {
                Microsoft.Maui.Controls.Window window = GHAvaloniaWindowHooks.MauiWindow;
                if (window == null && Microsoft.Maui.Controls.Application.Current?.Windows.Count > 0)
                    window = Microsoft.Maui.Controls.Application.Current.Windows[0];
                return window?.Page;
            }
        }

        /// <summary>The topmost modal page over the main page, or null when none is shown.</summary>
        public static Microsoft.Maui.Controls.Page PageFromTopOfModalNavigationStack()
        {
            IReadOnlyList<Microsoft.Maui.Controls.Page> modals = CurrentMainPage?.Navigation?.ModalStack;
            return modals == null || modals.Count == 0 ? null : modals[modals.Count - 1];
        }

        /// <summary>
        /// Disconnects the handlers of a view taken off its page and of all views within it, so their
        /// platform controls let go of the views.
        /// </summary>
        public static void DisconnectIViewHandlers(Microsoft.Maui.Controls.View view)
        {
            DisconnectHandlers(view);
        }

        private static void DisconnectHandlers(Microsoft.Maui.IVisualTreeElement element)
        {
            if (element == null)
                return;
            foreach (Microsoft.Maui.IVisualTreeElement child in element.GetVisualChildren())
                DisconnectHandlers(child);
            if (element is Microsoft.Maui.IView view)
                view.Handler?.DisconnectHandler();
        }

        /// <summary>
        /// Shows a message with one button and completes when the player presses it: as a popup in the
        /// root grid of a page that hosts them (IMessagePopupPage), else as the page's alert.
        /// </summary>
        public static Task DisplayMessageBox(Microsoft.Maui.Controls.Page page, string title, string message, string buttonText)
        {
            if (page is IMessagePopupPage popupPage && popupPage.MessagePopupRoot != null)
                return MessagePopupView.ShowAsync(popupPage.MessagePopupRoot, title, message, buttonText);
            return page.DisplayAlertAsync(title, message, buttonText);
        }
    }
}
