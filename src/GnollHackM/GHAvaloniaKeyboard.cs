/*
 * Hooks a window's key and text-input events in the tunnel phase and turns them into game key
 * presses. Each KeyDown goes first to gamepad handling. If the keyboard hook is enabled, Alt
 * combinations, mapped special keys and Ctrl+letter are then sent to the game directly, and the
 * KeyDown is marked as routed. A TextInput that follows sends its characters only when the
 * preceding KeyDown was not routed, so one keystroke is not delivered twice. Every key event
 * mirrors the Shift, Ctrl and Alt state into GHApp, deactivation clears that state, and logging
 * runs after routing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GnollHackM
{
    internal static class GHAvaloniaKeyboard
    {
        /// <summary>
        /// Set by each KeyDown and read by the TextInput that follows it. It is static, so it is
        /// shared by all attached windows.
        /// </summary>
        private static bool _keyDownRouted;

        internal static bool KeyDownRouted
        {
            get { return _keyDownRouted; }
        }

        public static void Attach(Window window)
        {
            if (window == null)
                return;

            // The tunnel phase lets the window see keys before the focused control does. The final
            // true makes the handler run even for events already marked Handled.
            window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);
            window.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel, true);
            window.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, true);
            window.Deactivated += OnDeactivated;
        }

        public static void Detach(Window window)
        {
            if (window == null)
                return;

            // Static method groups produce equal delegates, so these calls remove the handlers
            // that Attach added.
            window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            window.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
            window.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
            window.Deactivated -= OnDeactivated;
        }

        /// <summary>
        /// Overwrites all three flags from the event every time; Meta is not mirrored.
        /// </summary>
        private static void UpdateModifiers(KeyModifiers modifiers)
        {
            GnollHackX.GHApp.ShiftDown = (modifiers & KeyModifiers.Shift) != 0;
            GnollHackX.GHApp.CtrlDown = (modifiers & KeyModifiers.Control) != 0;
            GnollHackX.GHApp.AltDown = (modifiers & KeyModifiers.Alt) != 0;
        }

        private static void OnDeactivated(object sender, EventArgs e)
        {
            // Clears the flags so a modifier released while the window is inactive does not stay
            // set in GHApp.
            GnollHackX.GHApp.ShiftDown = false;
            GnollHackX.GHApp.CtrlDown = false;
            GnollHackX.GHApp.AltDown = false;
        }

        private static void OnKeyUp(object sender, KeyEventArgs e)
        {
            UpdateModifiers(e.KeyModifiers);
            // The result is ignored on key up; only LastKeyDecision is used, for the log line.
            GHAvaloniaGamepad.TryHandleKey(e, false);
            GHAvaloniaKeyLog.LogKey(e, false, GHAvaloniaGamepad.LastKeyDecision);
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            RouteKeyDown(e);
            // Deliberately AFTER RouteKeyDown: e.Handled is what the routing just
            // decided, so the log line shows whether the event reached the game.
            GHAvaloniaKeyLog.LogKey(e, true, GHAvaloniaGamepad.LastKeyDecision);
        }

        private static void RouteKeyDown(KeyEventArgs e)
        {
            UpdateModifiers(e.KeyModifiers);
            // Reset on every KeyDown so that a routed flag left by an earlier key cannot suppress
            // this key's text.
            _keyDownRouted = false;

            // A key consumed by the gamepad handling is not delivered a second time.
            if (GHAvaloniaGamepad.TryHandleKey(e, true))
            {
                _keyDownRouted = true;
                return;
            }

            // Modifier presses and typing on the screen keyboard are not reported as non-gamepad
            // input.
            if (!IsModifierKey(e.Key) && !GnollHackX.GHScreenKeyboard.IsShown)
                GnollHackX.GHGamepadService.NoteNonGamepadInput(DescribeKey(e));

            // With the hook disabled nothing is sent. RouteTextInput checks the same flag, so text
            // is not sent either.
            if (!GnollHackX.GHApp.IsKeyboardHookEnabled || IsModifierKey(e.Key))
                return;

            KeyModifiers modifiers = e.KeyModifiers;
            // Meta combinations return unrouted, so any text they produce can still reach the game
            // through TextInput.
            if ((modifiers & KeyModifiers.Meta) != 0)
                return;

            bool ctrl = (modifiers & KeyModifiers.Control) != 0;
            bool alt = (modifiers & KeyModifiers.Alt) != 0;
            bool shift = (modifiers & KeyModifiers.Shift) != 0;

            // Ctrl+Alt combinations also return unrouted, so a character they produce arrives only
            // through TextInput.
            if (ctrl && alt)
                return;

            if (alt)
            {
                // Alt+Tab and Alt+F4 are left unhandled for the system.
                if (e.Key == Key.Tab || e.Key == Key.F4)
                    return;

                GHSpecialKey altSpecialKey = GetAltSpecialKey(e.Key);
                bool altHandled;
                if (altSpecialKey != GHSpecialKey.None)
                {
                    altHandled = GnollHackX.GHApp.SendSpecialKeyPress(altSpecialKey, false, true, shift);
                }
                else
                {
                    string keySymbol = e.KeySymbol;
                    // An Alt key with no single-character symbol returns before the routed flag is
                    // set, so nothing is sent for it.
                    if (string.IsNullOrEmpty(keySymbol) || keySymbol.Length != 1)
                        return;
                    altHandled = GnollHackX.GHApp.SendKeyPress(keySymbol[0], false, true);
                }
                // The key is marked routed even when the game rejects it, so the TextInput from
                // the same keystroke is still suppressed.
                _keyDownRouted = true;
                e.Handled = altHandled;
                return;
            }

            // Reached only without Alt; the Ctrl state is passed along with the special key.
            GHSpecialKey specialKey = GetSpecialKey(e.Key);
            if (specialKey != GHSpecialKey.None)
            {
                bool handled = GnollHackX.GHApp.SendSpecialKeyPress(specialKey, ctrl, false, shift);
                _keyDownRouted = true;
                e.Handled = handled;
                return;
            }

            // Other Ctrl combinations, such as Ctrl+1, fall through unrouted and unhandled.
            if (ctrl && e.Key >= Key.A && e.Key <= Key.Z)
            {
                // Maps letters to control codes by their offset from A: Ctrl+A gives 1, Ctrl+C
                // gives 1 + 2 = 3, and Ctrl+Z gives 26.
                bool handled = GnollHackX.GHApp.SendKeyPress(1 + (e.Key - Key.A), true, false);
                _keyDownRouted = true;
                e.Handled = handled;
            }
        }

        private static void OnTextInput(object sender, TextInputEventArgs e)
        {
            RouteTextInput(e);
            // AFTER, so Handled/routed reflect what the routing just decided.
            GHAvaloniaKeyLog.LogText(e, _keyDownRouted);
        }

        private static void RouteTextInput(TextInputEventArgs e)
        {
            bool handled = false;
            // Text whose KeyDown was already routed to the game is not sent again;
            // text input only acts as the fallback.
            if (!_keyDownRouted && GnollHackX.GHApp.IsKeyboardHookEnabled)
            {
                string text = e.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // Each character is sent on its own. The event counts as handled if any one of
                    // them is accepted, so for "ab" with only 'a' accepted it is still handled.
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (GnollHackX.GHApp.SendKeyPress(text[i], false, false))
                            handled = true;
                    }
                }
            }

            // Handled is only ever set to true here, never cleared.
            if (handled)
                e.Handled = true;
        }

        private static string DescribeKey(KeyEventArgs e)
        {
            string keySymbol = e.KeySymbol;
            // Printable single symbols and letter or digit keys are all described as "key
            // (character)", without the character itself; other keys use their name, such as "key
            // F5".
            if (!string.IsNullOrEmpty(keySymbol) && keySymbol.Length == 1 && !char.IsControl(keySymbol[0]))
                return "key (character)";
            Key key = e.Key;
            if ((key >= Key.A && key <= Key.Z)
                || (key >= Key.D0 && key <= Key.D9)
                || (key >= Key.NumPad0 && key <= Key.NumPad9))
                return "key (character)";
            return "key " + key.ToString();
        }

        private static bool IsModifierKey(Key key)
        {
            // The Windows keys count as modifiers, so pressing one alone neither reports input nor
            // reaches the game.
            return key == Key.LeftShift || key == Key.RightShift
                || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LWin || key == Key.RWin;
        }

        /// <summary>
        /// Used for keys pressed without Alt. Among the numpad digits only NumPad0 is mapped, and
        /// among the function keys only F1, F8 and F10.
        /// </summary>
        private static GHSpecialKey GetSpecialKey(Key key)
        {
            switch (key)
            {
                case Key.Space: return GHSpecialKey.Space;
                case Key.PageUp: return GHSpecialKey.PageUp;
                case Key.PageDown: return GHSpecialKey.PageDown;
                case Key.End: return GHSpecialKey.End;
                case Key.Home: return GHSpecialKey.Home;
                case Key.Left: return GHSpecialKey.Left;
                case Key.Up: return GHSpecialKey.Up;
                case Key.Right: return GHSpecialKey.Right;
                case Key.Down: return GHSpecialKey.Down;
                case Key.Escape: return GHSpecialKey.Escape;
                case Key.Enter: return GHSpecialKey.Enter;
                case Key.NumPad0: return GHSpecialKey.NumberPad0;
                case Key.Add: return GHSpecialKey.Add;
                case Key.Subtract: return GHSpecialKey.Subtract;
                case Key.Decimal: return GHSpecialKey.Decimal;
                case Key.Tab: return GHSpecialKey.Tab;
                case Key.F1: return GHSpecialKey.F1;
                case Key.F8: return GHSpecialKey.F8;
                case Key.F10: return GHSpecialKey.F10;
                default: return GHSpecialKey.None;
            }
        }

        private static GHSpecialKey GetAltSpecialKey(Key key)
        {
            // Relies on contiguous enum ranges in both types: Key.K is 10 past Key.A, so it maps
            // to GHSpecialKey.A + 10.
            if (key >= Key.A && key <= Key.Z)
                return GHSpecialKey.A + (key - Key.A);
            if (key >= Key.D0 && key <= Key.D9)
                return GHSpecialKey.Digit0 + (key - Key.D0);
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return GHSpecialKey.NumberPad0 + (key - Key.NumPad0);

            // Only these other keys have Alt mappings; any other key gets None and is then sent by
            // its symbol.
            switch (key)
            {
                case Key.Left: return GHSpecialKey.Left;
                case Key.Up: return GHSpecialKey.Up;
                case Key.Right: return GHSpecialKey.Right;
                case Key.Down: return GHSpecialKey.Down;
                case Key.OemPlus: return GHSpecialKey.Plus;
                case Key.OemComma: return GHSpecialKey.Comma;
                case Key.OemMinus: return GHSpecialKey.Minus;
                case Key.OemPeriod: return GHSpecialKey.Period;
                default: return GHSpecialKey.None;
            }
        }
    }
}
