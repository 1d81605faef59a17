/*
 * Converts Avalonia keyboard and pointer state into the values CEF takes on its input events. It
 * yields a Windows virtual key code from the logical key and an X11 keycode from the physical key
 * position. It also gives location flags that tell left from right modifiers and mark keypad keys,
 * plus modifier and mouse button flags. The four methods are stateless lookups with no shared
 * data, so they can be called in any order. Each lookup falls back to 0 or CefEventFlags.None for
 * a key it does not know, so an unmapped key gives a zero value rather than an exception.
 */
using Avalonia.Input;
using Xilium.CefGlue;

namespace GnollHackM
{
    /// <summary>
    /// Translates Avalonia key and modifier state into CEF browser input.
    /// </summary>
    internal static class GHCefInput
    {
        /// <summary>
        /// Maps an Avalonia key to its Windows virtual key code.
        /// </summary>
        public static int WindowsKeyCode(Key key)
        {
            // Digits, letters, keypad digits and function keys run in the same order in both
            // enums, so they are walked by offsets rather than named key by key.
            if (key >= Key.D0 && key <= Key.D9)
                return 48 + (int)(key - Key.D0);

            // Each range test relies on every Avalonia value between its two bounds being a key of
            // that group. Key.Q, for example, gives 65 + 16 = 81 and Key.Z gives 65 + 25 = 90. The
            // code is the same whether or not Shift is held, because case travels only in the
            // modifier flags.
            if (key >= Key.A && key <= Key.Z)
                return 65 + (int)(key - Key.A);

            // Keypad digits land on 96 through 105, apart from the top-row digits at 48 through
            // 57, so the two rows keep distinct codes; NumPad7 gives 96 + 7 = 103.
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return 96 + (int)(key - Key.NumPad0);

            // F1 through F24 map onto 112 through 135; F12, for example, gives 112 + 11 = 123.
            if (key >= Key.F1 && key <= Key.F24)
                return 112 + (int)(key - Key.F1);

            // The four ranges above are tested first, so none of their keys reaches this switch;
            // every other key is named one case at a time.
            switch (key)
            {
                case Key.Cancel: return 3;
                case Key.Back: return 8;
                case Key.Tab: return 9;
                case Key.Clear: return 12;
                case Key.Return: return 13;
                case Key.Pause: return 19;
                case Key.Capital: return 20;
                case Key.KanaMode: return 21;
                case Key.JunjaMode: return 23;
                case Key.FinalMode: return 24;
                case Key.HanjaMode: return 25;
                case Key.Escape: return 27;
                case Key.ImeConvert: return 28;
                case Key.ImeNonConvert: return 29;
                case Key.ImeAccept: return 30;
                case Key.ImeModeChange: return 31;
                case Key.Space: return 32;
                case Key.Prior: return 33;
                case Key.Next: return 34;
                case Key.End: return 35;
                case Key.Home: return 36;
                case Key.Left: return 37;
                case Key.Up: return 38;
                case Key.Right: return 39;
                case Key.Down: return 40;
                case Key.Select: return 41;
                case Key.Print: return 42;
                case Key.Execute: return 43;
                case Key.Snapshot: return 44;
                case Key.Insert: return 45;
                case Key.Delete: return 46;
                case Key.Help: return 47;
                // LWin and RWin keep separate codes, 91 and 92, unlike the Shift, Control and Alt
                // pairs further down.
                case Key.LWin: return 91;
                case Key.RWin: return 92;
                case Key.Apps: return 93;
                case Key.Sleep: return 95;
                case Key.Multiply: return 106;
                case Key.Add: return 107;
                case Key.Separator: return 108;
                case Key.Subtract: return 109;
                case Key.Decimal: return 110;
                case Key.Divide: return 111;
                case Key.NumLock: return 144;
                case Key.Scroll: return 145;
                // The left and right variants of Shift, Control and Alt collapse onto one code
                // each (16, 17, 18). Which side was pressed is lost here and can only come from
                // KeyLocationFlags.
                case Key.LeftShift: return 16;
                case Key.RightShift: return 16;
                case Key.LeftCtrl: return 17;
                case Key.RightCtrl: return 17;
                case Key.LeftAlt: return 18;
                case Key.RightAlt: return 18;
                // Key.System shares code 18 with both Alt keys.
                case Key.System: return 18;
                case Key.BrowserBack: return 166;
                case Key.BrowserForward: return 167;
                case Key.BrowserRefresh: return 168;
                case Key.BrowserStop: return 169;
                case Key.BrowserSearch: return 170;
                case Key.BrowserFavorites: return 171;
                case Key.BrowserHome: return 172;
                case Key.VolumeMute: return 173;
                case Key.VolumeDown: return 174;
                case Key.VolumeUp: return 175;
                case Key.MediaNextTrack: return 176;
                case Key.MediaPreviousTrack: return 177;
                case Key.MediaStop: return 178;
                case Key.MediaPlayPause: return 179;
                case Key.LaunchMail: return 180;
                case Key.SelectMedia: return 181;
                case Key.LaunchApplication1: return 182;
                case Key.LaunchApplication2: return 183;
                // The punctuation codes are not contiguous: they run 186 to 194, then jump to 219,
                // so they cannot share the offset scheme used for letters.
                case Key.OemSemicolon: return 186;
                case Key.OemPlus: return 187;
                case Key.OemComma: return 188;
                case Key.OemMinus: return 189;
                case Key.OemPeriod: return 190;
                case Key.OemQuestion: return 191;
                case Key.OemTilde: return 192;
                case Key.AbntC1: return 193;
                case Key.AbntC2: return 194;
                case Key.OemOpenBrackets: return 219;
                case Key.OemPipe: return 220;
                case Key.OemCloseBrackets: return 221;
                case Key.OemQuotes: return 222;
                case Key.Oem8: return 223;
                case Key.OemBackslash: return 226;
                case Key.ImeProcessed: return 229;
                case Key.OemAttn: return 240;
                case Key.OemFinish: return 241;
                case Key.OemCopy: return 242;
                case Key.OemAuto: return 243;
                case Key.OemEnlw: return 244;
                case Key.OemBackTab: return 245;
                case Key.Attn: return 246;
                case Key.CrSel: return 247;
                case Key.ExSel: return 248;
                case Key.EraseEof: return 249;
                case Key.Play: return 250;
                case Key.Zoom: return 251;
                case Key.NoName: return 252;
                case Key.Pa1: return 253;
                case Key.OemClear: return 254;
                // Any key not listed, Key.None included, yields 0, which a caller has to treat as
                // no known virtual key.
                default: return 0;
            }
        }

        /// <summary>
        /// The X11 keycode of a physical key.
        /// </summary>
        public static int X11KeyCode(PhysicalKey key)
        {
            // Keyed by PhysicalKey, so the same key position gives the same code whatever keyboard
            // layout is active. The values do not follow enum order, so unlike WindowsKeyCode
            // every key is a separate case with no offset arithmetic.
            switch (key)
            {
                case PhysicalKey.Backquote: return 49;
                case PhysicalKey.Backslash: return 51;
                case PhysicalKey.BracketLeft: return 34;
                case PhysicalKey.BracketRight: return 35;
                case PhysicalKey.Comma: return 59;
                // Digit0 is 19, one past Digit9 at 18, while Digit1 starts at 10, so a digit code
                // cannot be computed as a base plus the digit.
                case PhysicalKey.Digit0: return 19;
                case PhysicalKey.Digit1: return 10;
                case PhysicalKey.Digit2: return 11;
                case PhysicalKey.Digit3: return 12;
                case PhysicalKey.Digit4: return 13;
                case PhysicalKey.Digit5: return 14;
                case PhysicalKey.Digit6: return 15;
                case PhysicalKey.Digit7: return 16;
                case PhysicalKey.Digit8: return 17;
                case PhysicalKey.Digit9: return 18;
                case PhysicalKey.Equal: return 21;
                case PhysicalKey.IntlBackslash: return 94;
                case PhysicalKey.IntlRo: return 97;
                case PhysicalKey.IntlYen: return 132;
                // Letters are not numbered alphabetically: Q, W, E, R, T, Y run 24 to 29 and A is
                // 38, so each letter needs its own case.
                case PhysicalKey.A: return 38;
                case PhysicalKey.B: return 56;
                case PhysicalKey.C: return 54;
                case PhysicalKey.D: return 40;
                case PhysicalKey.E: return 26;
                case PhysicalKey.F: return 41;
                case PhysicalKey.G: return 42;
                case PhysicalKey.H: return 43;
                case PhysicalKey.I: return 31;
                case PhysicalKey.J: return 44;
                case PhysicalKey.K: return 45;
                case PhysicalKey.L: return 46;
                case PhysicalKey.M: return 58;
                case PhysicalKey.N: return 57;
                case PhysicalKey.O: return 32;
                case PhysicalKey.P: return 33;
                case PhysicalKey.Q: return 24;
                case PhysicalKey.R: return 27;
                case PhysicalKey.S: return 39;
                case PhysicalKey.T: return 28;
                case PhysicalKey.U: return 30;
                case PhysicalKey.V: return 55;
                case PhysicalKey.W: return 25;
                case PhysicalKey.X: return 53;
                case PhysicalKey.Y: return 29;
                case PhysicalKey.Z: return 52;
                case PhysicalKey.Minus: return 20;
                case PhysicalKey.Period: return 60;
                case PhysicalKey.Quote: return 48;
                case PhysicalKey.Semicolon: return 47;
                case PhysicalKey.Slash: return 61;
                case PhysicalKey.AltLeft: return 64;
                case PhysicalKey.AltRight: return 108;
                case PhysicalKey.Backspace: return 22;
                case PhysicalKey.CapsLock: return 66;
                case PhysicalKey.ContextMenu: return 135;
                case PhysicalKey.ControlLeft: return 37;
                case PhysicalKey.ControlRight: return 105;
                case PhysicalKey.Enter: return 36;
                case PhysicalKey.MetaLeft: return 133;
                case PhysicalKey.MetaRight: return 134;
                // Here, unlike in WindowsKeyCode, each side of a modifier has its own code
                // (ShiftLeft 50, ShiftRight 62, ControlLeft 37, ControlRight 105), so the side
                // survives in this value too.
                case PhysicalKey.ShiftLeft: return 50;
                case PhysicalKey.ShiftRight: return 62;
                case PhysicalKey.Space: return 65;
                case PhysicalKey.Tab: return 23;
                case PhysicalKey.Convert: return 100;
                case PhysicalKey.KanaMode: return 101;
                case PhysicalKey.Lang1: return 130;
                case PhysicalKey.Lang2: return 131;
                case PhysicalKey.Lang3: return 98;
                case PhysicalKey.Lang4: return 99;
                case PhysicalKey.Lang5: return 93;
                case PhysicalKey.NonConvert: return 102;
                case PhysicalKey.Delete: return 119;
                case PhysicalKey.End: return 115;
                case PhysicalKey.Help: return 146;
                case PhysicalKey.Home: return 110;
                case PhysicalKey.Insert: return 118;
                case PhysicalKey.PageDown: return 117;
                case PhysicalKey.PageUp: return 112;
                case PhysicalKey.ArrowDown: return 116;
                case PhysicalKey.ArrowLeft: return 113;
                case PhysicalKey.ArrowRight: return 114;
                case PhysicalKey.ArrowUp: return 111;
                case PhysicalKey.NumLock: return 77;
                // Keypad digits also break digit order: NumPad7 to NumPad9 are 79 to 81, NumPad4
                // to NumPad6 are 83 to 85, and NumPad0 is 90.
                case PhysicalKey.NumPad0: return 90;
                case PhysicalKey.NumPad1: return 87;
                case PhysicalKey.NumPad2: return 88;
                case PhysicalKey.NumPad3: return 89;
                case PhysicalKey.NumPad4: return 83;
                case PhysicalKey.NumPad5: return 84;
                case PhysicalKey.NumPad6: return 85;
                case PhysicalKey.NumPad7: return 79;
                case PhysicalKey.NumPad8: return 80;
                case PhysicalKey.NumPad9: return 81;
                case PhysicalKey.NumPadAdd: return 86;
                case PhysicalKey.NumPadComma: return 129;
                case PhysicalKey.NumPadDecimal: return 91;
                case PhysicalKey.NumPadDivide: return 106;
                case PhysicalKey.NumPadEnter: return 104;
                case PhysicalKey.NumPadEqual: return 125;
                case PhysicalKey.NumPadMultiply: return 63;
                case PhysicalKey.NumPadParenLeft: return 187;
                case PhysicalKey.NumPadParenRight: return 188;
                case PhysicalKey.NumPadSubtract: return 82;
                case PhysicalKey.Escape: return 9;
                // F1 to F10 run 67 to 76, but F11 and F12 jump to 95 and 96, and F13 to F24
                // restart at 191 to 202, so the function keys cannot be walked by one offset
                // either.
                case PhysicalKey.F1: return 67;
                case PhysicalKey.F2: return 68;
                case PhysicalKey.F3: return 69;
                case PhysicalKey.F4: return 70;
                case PhysicalKey.F5: return 71;
                case PhysicalKey.F6: return 72;
                case PhysicalKey.F7: return 73;
                case PhysicalKey.F8: return 74;
                case PhysicalKey.F9: return 75;
                case PhysicalKey.F10: return 76;
                case PhysicalKey.F11: return 95;
                case PhysicalKey.F12: return 96;
                case PhysicalKey.F13: return 191;
                case PhysicalKey.F14: return 192;
                case PhysicalKey.F15: return 193;
                case PhysicalKey.F16: return 194;
                case PhysicalKey.F17: return 195;
                case PhysicalKey.F18: return 196;
                case PhysicalKey.F19: return 197;
                case PhysicalKey.F20: return 198;
                case PhysicalKey.F21: return 199;
                case PhysicalKey.F22: return 200;
                case PhysicalKey.F23: return 201;
                case PhysicalKey.F24: return 202;
                case PhysicalKey.PrintScreen: return 107;
                case PhysicalKey.ScrollLock: return 78;
                case PhysicalKey.Pause: return 127;
                case PhysicalKey.BrowserBack: return 166;
                case PhysicalKey.BrowserFavorites: return 164;
                case PhysicalKey.BrowserForward: return 167;
                case PhysicalKey.BrowserHome: return 180;
                case PhysicalKey.BrowserRefresh: return 181;
                case PhysicalKey.BrowserSearch: return 225;
                case PhysicalKey.BrowserStop: return 136;
                case PhysicalKey.Eject: return 169;
                case PhysicalKey.LaunchApp1: return 152;
                case PhysicalKey.LaunchApp2: return 148;
                case PhysicalKey.LaunchMail: return 163;
                case PhysicalKey.MediaPlayPause: return 172;
                case PhysicalKey.MediaSelect: return 179;
                case PhysicalKey.MediaStop: return 174;
                case PhysicalKey.MediaTrackNext: return 171;
                case PhysicalKey.MediaTrackPrevious: return 173;
                case PhysicalKey.Power: return 124;
                case PhysicalKey.Sleep: return 150;
                case PhysicalKey.AudioVolumeDown: return 122;
                case PhysicalKey.AudioVolumeMute: return 121;
                case PhysicalKey.AudioVolumeUp: return 123;
                case PhysicalKey.WakeUp: return 151;
                case PhysicalKey.Again: return 137;
                case PhysicalKey.Copy: return 141;
                case PhysicalKey.Cut: return 145;
                case PhysicalKey.Find: return 144;
                case PhysicalKey.Open: return 142;
                case PhysicalKey.Paste: return 143;
                case PhysicalKey.Select: return 140;
                case PhysicalKey.Undo: return 139;
                // Unlisted keys yield 0. PhysicalKey.NumPadClear is one of them, even though
                // KeyLocationFlags still reports it as a keypad key.
                default: return 0;
            }
        }

        /// <summary>
        /// The key location flags of a physical key: left or right for the modifier keys, and
        /// keypad for the numeric keypad.
        /// </summary>
        public static CefEventFlags KeyLocationFlags(PhysicalKey key)
        {
            // At most one location flag is returned: a side flag for the eight left and right
            // modifier keys, IsKeyPad for the keypad keys, and None for everything else, so a key
            // is never both a side and the keypad.
            switch (key)
            {
                case PhysicalKey.AltLeft:
                case PhysicalKey.ControlLeft:
                case PhysicalKey.MetaLeft:
                case PhysicalKey.ShiftLeft:
                    return CefEventFlags.IsLeft;
                case PhysicalKey.AltRight:
                case PhysicalKey.ControlRight:
                case PhysicalKey.MetaRight:
                case PhysicalKey.ShiftRight:
                    return CefEventFlags.IsRight;
                // The keypad list includes NumPadEnter and NumPadEqual, so Enter on the keypad is
                // marked IsKeyPad while the main Enter key falls through to None.
                case PhysicalKey.NumPad0:
                case PhysicalKey.NumPad1:
                case PhysicalKey.NumPad2:
                case PhysicalKey.NumPad3:
                case PhysicalKey.NumPad4:
                case PhysicalKey.NumPad5:
                case PhysicalKey.NumPad6:
                case PhysicalKey.NumPad7:
                case PhysicalKey.NumPad8:
                case PhysicalKey.NumPad9:
                case PhysicalKey.NumPadAdd:
                case PhysicalKey.NumPadClear:
                case PhysicalKey.NumPadComma:
                case PhysicalKey.NumPadDecimal:
                case PhysicalKey.NumPadDivide:
                case PhysicalKey.NumPadEnter:
                case PhysicalKey.NumPadEqual:
                case PhysicalKey.NumPadMultiply:
                case PhysicalKey.NumPadParenLeft:
                case PhysicalKey.NumPadParenRight:
                case PhysicalKey.NumPadSubtract:
                    return CefEventFlags.IsKeyPad;
                // The result is a CefEventFlags value like the one Modifiers builds, so the two
                // can be combined with | when filling one event.
                default:
                    return CefEventFlags.None;
            }
        }

        /// <summary>
        /// Builds the event flags CEF expects on a mouse or keyboard event from the held keyboard
        /// modifiers and the pressed pointer buttons.
        /// </summary>
        public static CefEventFlags Modifiers(KeyModifiers keys, PointerPointProperties pointer = default)
        {
            // Starting from None means that with no held modifier and no pressed button the result
            // is None. Each test below adds its flag on its own, so Shift and Control held with
            // the left button give ShiftDown | ControlDown | LeftMouseButton.
            CefEventFlags flags = CefEventFlags.None;

            if ((keys & KeyModifiers.Shift) != 0)
                flags |= CefEventFlags.ShiftDown;
            if ((keys & KeyModifiers.Control) != 0)
                flags |= CefEventFlags.ControlDown;
            if ((keys & KeyModifiers.Alt) != 0)
                flags |= CefEventFlags.AltDown;
            // Meta is reported through CommandDown; no other flag set here stands for it.
            if ((keys & KeyModifiers.Meta) != 0)
                flags |= CefEventFlags.CommandDown;

            // Only the left, middle and right buttons are carried over; extra buttons such as
            // XButton1 leave no trace in the flags.
            if (pointer.IsLeftButtonPressed)
                flags |= CefEventFlags.LeftMouseButton;
            if (pointer.IsMiddleButtonPressed)
                flags |= CefEventFlags.MiddleMouseButton;
            if (pointer.IsRightButtonPressed)
                flags |= CefEventFlags.RightMouseButton;

            return flags;
        }
    }
}
