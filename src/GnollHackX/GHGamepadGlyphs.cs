/*
 * Turns a logical gamepad button and a controller style into the text and badge shape used in
 * on-screen hints. Buttons are named by their Xbox layout; GetLabel renames them for each style,
 * GetBadgeKind picks the badge shape, and GetBadgeText combines the two by printing text only on
 * shapes that carry it. The symbol methods do the same for hint symbols that stand for a whole
 * stick or the D-pad.
 */
namespace GnollHackX
{
    public static class GHGamepadGlyphs
    {
        /// <summary>
        /// Nintendo style swaps the A/B and X/Y letters and PlayStation uses shape names; Generic
        /// counts as Xbox-like. Other styles, such as SteamDeck, keep Xbox face letters but take
        /// the numbered shoulder names, so LB reads "L1", LT reads "L2" and L4 stays "L4".
        /// </summary>
        public static string GetLabel(GHGamepadButton button, GHGamepadStyle style)
        {
            switch (button)
            {
                case GHGamepadButton.A:
                    if (style == GHGamepadStyle.Nintendo) return "B";
                    if (style == GHGamepadStyle.PlayStation) return "Cross";
                    return "A";
                case GHGamepadButton.B:
                    if (style == GHGamepadStyle.Nintendo) return "A";
                    if (style == GHGamepadStyle.PlayStation) return "Circle";
                    return "B";
                case GHGamepadButton.X:
                    if (style == GHGamepadStyle.Nintendo) return "Y";
                    if (style == GHGamepadStyle.PlayStation) return "Square";
                    return "X";
                case GHGamepadButton.Y:
                    if (style == GHGamepadStyle.Nintendo) return "X";
                    if (style == GHGamepadStyle.PlayStation) return "Triangle";
                    return "Y";
                case GHGamepadButton.LB:
                    if (IsXboxLike(style)) return "LB";
                    return style == GHGamepadStyle.Nintendo ? "L" : "L1";
                case GHGamepadButton.RB:
                    if (IsXboxLike(style)) return "RB";
                    return style == GHGamepadStyle.Nintendo ? "R" : "R1";
                case GHGamepadButton.LT:
                    if (IsXboxLike(style)) return "LT";
                    return style == GHGamepadStyle.Nintendo ? "ZL" : "L2";
                case GHGamepadButton.RT:
                    if (IsXboxLike(style)) return "RT";
                    return style == GHGamepadStyle.Nintendo ? "ZR" : "R2";
                case GHGamepadButton.View:
                    if (style == GHGamepadStyle.Nintendo) return "Minus";
                    if (style == GHGamepadStyle.PlayStation) return "Create";
                    return "View";
                case GHGamepadButton.Menu:
                    if (style == GHGamepadStyle.Nintendo) return "Plus";
                    if (style == GHGamepadStyle.PlayStation) return "Options";
                    return "Menu";
                case GHGamepadButton.L3:
                    return IsXboxLike(style) ? "LS" : "L3";
                case GHGamepadButton.R3:
                    return IsXboxLike(style) ? "RS" : "R3";
                case GHGamepadButton.DPadUp:
                    return "D-pad Up";
                case GHGamepadButton.DPadDown:
                    return "D-pad Down";
                case GHGamepadButton.DPadLeft:
                    return "D-pad Left";
                case GHGamepadButton.DPadRight:
                    return "D-pad Right";
                // Xbox-like styles rename the grips in the order R4, R5, L4, L5 to P1, P2, P3, P4.
                case GHGamepadButton.L4:
                    return IsXboxLike(style) ? "P3" : "L4";
                case GHGamepadButton.L5:
                    return IsXboxLike(style) ? "P4" : "L5";
                case GHGamepadButton.R4:
                    return IsXboxLike(style) ? "P1" : "R4";
                case GHGamepadButton.R5:
                    return IsXboxLike(style) ? "P2" : "R5";
                case GHGamepadButton.LeftStickUp:
                    return GetStickLabel(0, style) + " Up";
                case GHGamepadButton.LeftStickDown:
                    return GetStickLabel(0, style) + " Down";
                case GHGamepadButton.LeftStickLeft:
                    return GetStickLabel(0, style) + " Left";
                case GHGamepadButton.LeftStickRight:
                    return GetStickLabel(0, style) + " Right";
                case GHGamepadButton.RightStickUp:
                    return GetStickLabel(1, style) + " Up";
                case GHGamepadButton.RightStickDown:
                    return GetStickLabel(1, style) + " Down";
                case GHGamepadButton.RightStickLeft:
                    return GetStickLabel(1, style) + " Left";
                case GHGamepadButton.RightStickRight:
                    return GetStickLabel(1, style) + " Right";
                // Any button without a case falls back to its enum name.
                default:
                    return button.ToString();
            }
        }

        /// <summary>
        /// Stick 0 is the left stick; any other value names the right stick.
        /// </summary>
        public static string GetStickLabel(int stick, GHGamepadStyle style)
        {
            return stick == 0 ? "L-stick" : "R-stick";
        }

        /// <summary>
        /// Face buttons become symbol badges only in PlayStation style. The default case covers the
        /// eight stick directions and any button not listed.
        /// </summary>
        public static GHGamepadBadgeKind GetBadgeKind(GHGamepadButton button, GHGamepadStyle style)
        {
            switch (button)
            {
                case GHGamepadButton.A:
                case GHGamepadButton.B:
                case GHGamepadButton.X:
                case GHGamepadButton.Y:
                    return style == GHGamepadStyle.PlayStation
                        ? GHGamepadBadgeKind.PlayStationSymbol
                        : GHGamepadBadgeKind.FaceButton;
                case GHGamepadButton.LB:
                case GHGamepadButton.RB:
                    return GHGamepadBadgeKind.Bumper;
                case GHGamepadButton.LT:
                case GHGamepadButton.RT:
                    return GHGamepadBadgeKind.Trigger;
                case GHGamepadButton.L3:
                case GHGamepadButton.R3:
                    return GHGamepadBadgeKind.StickClick;
                case GHGamepadButton.L4:
                case GHGamepadButton.L5:
                case GHGamepadButton.R4:
                case GHGamepadButton.R5:
                    return GHGamepadBadgeKind.Grip;
                case GHGamepadButton.Menu:
                    return GHGamepadBadgeKind.Menu;
                case GHGamepadButton.View:
                    return GHGamepadBadgeKind.View;
                case GHGamepadButton.DPadUp:
                case GHGamepadButton.DPadDown:
                case GHGamepadButton.DPadLeft:
                case GHGamepadButton.DPadRight:
                    return GHGamepadBadgeKind.DPad;
                default:
                    return GHGamepadBadgeKind.Stick;
            }
        }

        /// <summary>
        /// Text-bearing shapes reuse GetLabel, stick badges show a single L or R, and D-pad, menu,
        /// view and PlayStation symbol badges get an empty string. A stick direction counts as
        /// right-stick when its enum value lies between RightStickUp and RightStickRight inclusive.
        /// </summary>
        public static string GetBadgeText(GHGamepadButton button, GHGamepadStyle style)
        {
            switch (GetBadgeKind(button, style))
            {
                case GHGamepadBadgeKind.FaceButton:
                case GHGamepadBadgeKind.Bumper:
                case GHGamepadBadgeKind.Trigger:
                case GHGamepadBadgeKind.StickClick:
                case GHGamepadBadgeKind.Grip:
                    return GetLabel(button, style);
                case GHGamepadBadgeKind.Stick:
                    return button >= GHGamepadButton.RightStickUp
                        && button <= GHGamepadButton.RightStickRight ? "R" : "L";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only the D-pad symbol gets a D-pad badge; every other symbol uses the stick shape.
        /// </summary>
        public static GHGamepadBadgeKind GetSymbolBadgeKind(GHGamepadHintSymbol symbol)
        {
            return symbol == GHGamepadHintSymbol.DPad
                ? GHGamepadBadgeKind.DPad : GHGamepadBadgeKind.Stick;
        }

        /// <summary>
        /// Only the two stick symbols carry a letter; all other symbols, including the D-pad, get
        /// an empty string.
        /// </summary>
        public static string GetSymbolBadgeText(GHGamepadHintSymbol symbol)
        {
            switch (symbol)
            {
                case GHGamepadHintSymbol.LeftStick: return "L";
                case GHGamepadHintSymbol.RightStick: return "R";
                default: return "";
            }
        }

        /// <summary>
        /// Generic style borrows the Xbox names.
        /// </summary>
        private static bool IsXboxLike(GHGamepadStyle style)
        {
            return style == GHGamepadStyle.Xbox || style == GHGamepadStyle.Generic;
        }
    }
}
