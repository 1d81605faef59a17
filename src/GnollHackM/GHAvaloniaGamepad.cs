/*
 * Connects the gamepad service to an Avalonia window. Attach hooks activation and pointer events
 * and records the attach time. OnFrame, called from the frame loop, starts the backends once a
 * second has passed, then polls GHGamepadService with immediate canvas paints deferred and flushed
 * afterwards. Poll failures are logged at most every ten seconds; after thirty in a row the
 * backends are stopped for the session, and later polls run with errors swallowed. Keys owned by
 * the key bridge are routed into it by TryHandleKey, pointer moves beyond a small threshold and
 * pointer presses are reported to the service as non-gamepad input, and Detach undoes the hooks
 * and stops the backends.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GnollHackX;

namespace GnollHackM
{
    // Avalonia-platform half of the gamepad wiring: everything that needs Avalonia types.
    internal static class GHAvaloniaGamepad
    {
        // The backends are started this long after Attach.
        private const double StartDelaySeconds = 1;

        // An exception once per frame must not become a log storm.
        private const double ErrorLogIntervalSeconds = 10;
        /// <summary>
        /// A single successful frame resets the consecutive count to zero.
        /// </summary>
        private const int MaxConsecutiveFailures = 30;
        /// <summary>
        /// Compared as a squared distance, so a move must exceed 16 in squared units, for example 4
        /// by 1 (17) but not 3 by 2 (13).
        /// </summary>
        private const double PointerMoveThreshold = 4;

        private static Window _window;
        private static long _attachTicks;
        private static bool _started;
        /// <summary>
        /// Once set, OnFrame only polls and never starts the backends again.
        /// </summary>
        private static bool _stoppedForSession;
        private static int _consecutiveFailures;
        private static long _lastErrorLogTicks;
        private static bool _errorLogged;
        /// <summary>
        /// Non-null only after the bridge has registered successfully; StopBackends clears it.
        /// </summary>
        private static GHGamepadKeyBridge _keyBridge;
        private static Point _pointerBase;
        private static bool _hasPointerBase;
        private static bool _pointerBaseForgotten;
        /// <summary>
        /// Kept only so that a re-entry jump can be logged; it never counts as input.
        /// </summary>
        private static Point _forgottenPointerBase;

        /// <summary>
        /// Result of the latest TryHandleKey: null for a null event or no bridge, "none" for keys
        /// the bridge does not take, "passthrough" while the service is disabled, or else the
        /// bridge's result text.
        /// </summary>
        public static string LastKeyDecision { get; private set; }

        public static void Attach(Window window)
        {
            if (window == null)
                return;
            _window = window;
            _attachTicks = Stopwatch.GetTimestamp();
            window.Activated += OnActivated;
            window.Deactivated += OnDeactivated;
            // Tunnel routing with handledEventsToo lets the window see moves and presses before
            // child controls, even when a child marks them handled.
            window.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            window.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            window.AddHandler(InputElement.PointerExitedEvent, OnPointerExited, RoutingStrategies.Direct, handledEventsToo: true);
        }

        public static void Detach(Window window)
        {
            // Only the currently attached window can detach.
            if (window == null || _window != window)
                return;
            window.Activated -= OnActivated;
            window.Deactivated -= OnDeactivated;
            window.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
            window.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            window.RemoveHandler(InputElement.PointerExitedEvent, OnPointerExited);
            StopBackends();
            // Cleared so that a later Attach starts the backends again after the delay.
            _started = false;
            _window = null;
        }

        // The pump, on the UI thread.
        public static void OnFrame(long nowTicks)
        {
            // Nothing runs before Attach or after Detach.
            if (_window == null)
                return;
            if (_stoppedForSession)
            {
                // Keeps polling after the session stop; failures are ignored.
                try
                {
                    GHGamepadService.Poll(nowTicks);
                }
                catch (Exception)
                {
                }
                return;
            }
            try
            {
                // For example, with a Stopwatch frequency of 10,000,000, the backends start on the
                // first frame at least 10,000,000 ticks after Attach.
                if (!_started && nowTicks - _attachTicks >= (long)(StartDelaySeconds * Stopwatch.Frequency))
                {
                    _started = true;
                    StartBackends();
                }
                // Paints requested during the poll are held back and flushed once afterwards. The
                // finally block clears the flag even when the poll throws.
                GHAvaloniaCanvasControl.DeferImmediatePaint = true;
                try
                {
                    GHGamepadService.Poll(nowTicks);
                }
                finally
                {
                    GHAvaloniaCanvasControl.DeferImmediatePaint = false;
                    GHAvaloniaCanvasControl.FlushDeferredPaints();
                }
                _consecutiveFailures = 0;
            }
            catch (Exception ex)
            {
                _consecutiveFailures++;
                // The first failure is always logged, and later ones at most once per ten seconds.
                if (!_errorLogged || unchecked(nowTicks - _lastErrorLogTicks)
                    >= (long)(ErrorLogIntervalSeconds * Stopwatch.Frequency))
                {
                    _errorLogged = true;
                    _lastErrorLogTicks = nowTicks;
                    WriteLog("GAMEPAD frame failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                // Self-disable for the session rather than looping: stop the backends and
                // keep the pump silent.
                if (_consecutiveFailures >= MaxConsecutiveFailures)
                {
                    _stoppedForSession = true;
                    StopBackends();
                    WriteLog("GAMEPAD stopped for this session after "
                        + MaxConsecutiveFailures.ToString(CultureInfo.InvariantCulture)
                        + " consecutive failed frames");
                }
            }
        }

        // False means the key is left to the normal KeyDown/KeyUp handling.
        public static bool TryHandleKey(KeyEventArgs e, bool down)
        {
            // Reset on every call, so the value never describes an earlier key.
            LastKeyDecision = null;
            if (e == null || _keyBridge == null)
                return false;
            // Keys with any modifier, keys without a physical code, and keys the bridge does not
            // own go to normal handling.
            if (e.KeyModifiers != KeyModifiers.None || e.PhysicalKey == PhysicalKey.None
                || !_keyBridge.Owns((int)e.PhysicalKey))
            {
                LastKeyDecision = "none";
                return false;
            }
            if (!GHGamepadService.IsEnabled)
            {
                LastKeyDecision = "passthrough";
                return false;
            }
            // Marking the event handled keeps the normal KeyDown/KeyUp handling from also acting
            // on it.
            LastKeyDecision = _keyBridge.OnKey((int)e.PhysicalKey, down, Stopwatch.GetTimestamp()).ToString();
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Applies the same tests as the consuming path of TryHandleKey but has no side effects.
        /// </summary>
        public static bool IsBridgeKey(KeyEventArgs e)
        {
            return e != null && _keyBridge != null && GHGamepadService.IsEnabled
                && e.KeyModifiers == KeyModifiers.None && e.PhysicalKey != PhysicalKey.None
                && _keyBridge.Owns((int)e.PhysicalKey);
        }

        // Called once, after the start delay has passed.
        private static void StartBackends()
        {
            string evdevResult;
            // Only on Linux. A failed evdev registration is logged, but the key bridge is still
            // set up.
            if (OperatingSystem.IsLinux()
                && !GHGamepadService.RegisterBackend(new GHEvdevGamepadBackend(),
                    !GHApp.IsSteamDeck, out evdevResult))
            {
                WriteLog("GAMEPAD evdev backend not started: " + evdevResult);
            }
            StartKeyBridge();
        }

        private static void StartKeyBridge()
        {
            // Empty or unset means "auto". The value is trimmed and lowercased, so " ON " becomes
            // "on". Anything other than "on" or "off" is treated as auto, which enables the bridge
            // only for a Steam launch on a Steam Deck.
            string setting = Environment.GetEnvironmentVariable("GNOLLHACK_GAMEPAD_KEYS");
            setting = string.IsNullOrWhiteSpace(setting) ? "auto" : setting.Trim().ToLowerInvariant();
            bool enabled;
            if (setting == "on")
                enabled = true;
            else if (setting == "off")
                enabled = false;
            else
            {
                GHGamepadLaunchEnvironment launch = GHGamepadLaunchEnvironment.Create(
                    Environment.GetEnvironmentVariable, null, GHApp.IsSteamDeck);
                enabled = launch.IsSteamDeck && launch.SteamLaunch;
            }
            if (!enabled)
            {
                // Evaluated and rejected rather than unsupported, so the decision is
                // unmistakable in a log.
                WriteLog("GAMEPAD keys bridge off (GNOLLHACK_GAMEPAD_KEYS=" + setting + ")");
                return;
            }

            // Builds parallel key and button arrays from the primary map; one unparseable key name
            // disables the whole bridge.
            int count = GHGamepadKeyMap.Primary.Length;
            var keys = new int[count];
            var buttons = new GHGamepadButton[count];
            for (int i = 0; i < count; i++)
            {
                PhysicalKey physical;
                if (!Enum.TryParse(GHGamepadKeyMap.Primary[i].KeyName, out physical))
                {
                    WriteLog("GAMEPAD keys bridge off: unknown key "
                        + GHGamepadKeyMap.Primary[i].KeyName);
                    return;
                }
                keys[i] = (int)physical;
                buttons[i] = GHGamepadKeyMap.Primary[i].Button;
            }
            var bridge = new GHGamepadKeyBridge(keys, buttons);
            string registerResult;
            if (!GHGamepadService.RegisterBackend(bridge, out registerResult))
            {
                WriteLog("GAMEPAD keys bridge not started: " + registerResult);
                return;
            }
            _keyBridge = bridge;
            // The log reads entries 0 to 3 of the primary map, labelling them L4, L5, R4 and R5.
            WriteLog("GAMEPAD keys bridge on (GNOLLHACK_GAMEPAD_KEYS=" + setting + "): L4 "
                + GHGamepadKeyMap.Primary[0].KeyName + ", L5 "
                + GHGamepadKeyMap.Primary[1].KeyName + ", R4 "
                + GHGamepadKeyMap.Primary[2].KeyName + ", R5 "
                + GHGamepadKeyMap.Primary[3].KeyName);
        }

        // Through GHGamepadService rather than the individual backends.
        private static void StopBackends()
        {
            // Cleared first, so TryHandleKey stops consuming keys even if stopping the backends
            // throws.
            _keyBridge = null;
            try
            {
                GHGamepadService.StopAllBackends();
            }
            catch (Exception ex)
            {
                WriteLog("GAMEPAD stopping the backends failed: " + ex.Message);
            }
        }

        private static void OnActivated(object sender, EventArgs e)
        {
            GHGamepadService.SetWindowActive(true);
        }

        private static void OnDeactivated(object sender, EventArgs e)
        {
            GHGamepadService.SetWindowActive(false);
            // After deactivation, the next pointer position becomes a fresh reference rather than
            // a move.
            ForgetPointerBase();
        }

        private static void OnPointerMoved(object sender, PointerEventArgs e)
        {
            if (_window == null)
                return;
            Point position = e.GetPosition(_window);

            // While the service is inactive, each move just resets the base, so movement during
            // inactivity is never reported later.
            if (!GHGamepadService.IsActive || !_hasPointerBase)
            {
                // Inactive, or the pointer just entered the window: this position is the
                // reference and nothing is charged.
                if (GHGamepadService.IsActive && _pointerBaseForgotten)
                {
                    // Diagnostic only: the move since the pointer left is logged but ignored.
                    double dx = position.X - _forgottenPointerBase.X;
                    double dy = position.Y - _forgottenPointerBase.Y;
                    if (dx * dx + dy * dy > PointerMoveThreshold * PointerMoveThreshold)
                    {
                        WriteLog(string.Format(CultureInfo.InvariantCulture,
                            "GAMEPAD pointer re-entry ignored {0:0},{1:0}", dx, dy));
                    }
                }
                _pointerBaseForgotten = false;
                _pointerBase = position;
                _hasPointerBase = true;
                return;
            }

            // Smaller moves accumulate against the base until they cross the threshold.
            double moveX = position.X - _pointerBase.X;
            double moveY = position.Y - _pointerBase.Y;
            // Example: from a base of (100,100), a move to (103,102) gives 9+4 = 13, which is not
            // reported, and the base stays. A move to (104,103) gives 16+9 = 25, which reports
            // "pointer move 4,3" and moves the base.
            if (moveX * moveX + moveY * moveY > PointerMoveThreshold * PointerMoveThreshold)
            {
                _pointerBase = position;
                GHGamepadService.NoteNonGamepadInput(string.Format(CultureInfo.InvariantCulture,
                    "pointer move {0:0},{1:0}", moveX, moveY));
            }
        }

        private static void OnPointerExited(object sender, PointerEventArgs e)
        {
            ForgetPointerBase();
        }

        // The next in-window position is not end-to-end movement.
        private static void ForgetPointerBase()
        {
            // If the base is already forgotten, the earlier remembered position is kept.
            if (!_hasPointerBase)
                return;
            _forgottenPointerBase = _pointerBase;
            _pointerBaseForgotten = true;
            _hasPointerBase = false;
        }

        private static void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (GHGamepadService.IsActive)
                GHGamepadService.NoteNonGamepadInput("pointer press " + e.Pointer.Type);
        }

        /// <summary>
        /// Each line goes to standard error and to the GnollHack log.
        /// </summary>
        private static void WriteLog(string line)
        {
            try
            {
                Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
                // No console attached: the GnollHack log below still gets the line.
            }
            GHApp.MaybeWriteGHLog(line);
        }
    }
}
