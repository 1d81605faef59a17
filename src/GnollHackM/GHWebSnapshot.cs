using System;
using System.Collections.Generic;
using System.Globalization;

namespace GnollHackM
{
    public enum GHWebDirection
    {
        Up = 0,
        Down,
        Left,
        Right
    }

    /// <summary>
    /// A rectangle of the page in CSS pixels from the viewport's top left corner.
    /// </summary>
    public readonly struct GHWebRect
    {
        public GHWebRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public bool IsEmpty => !(Width > 0) || !(Height > 0);

        /// <summary>"x,y,w,h" with finite numbers in invariant culture; "10,20,300,40" parses.</summary>
        public static bool TryParse(string text, out GHWebRect rect)
        {
            rect = default;
            string[] parts = text?.Split(',');
            if (parts == null || parts.Length != 4)
            {
                return false;
            }

            if (!GHWebSnapshot.TryParseNumber(parts[0], out double x) || !GHWebSnapshot.TryParseNumber(parts[1], out double y) ||
                !GHWebSnapshot.TryParseNumber(parts[2], out double width) || !GHWebSnapshot.TryParseNumber(parts[3], out double height))
            {
                return false;
            }

            rect = new GHWebRect(x, y, width, height);
            return true;
        }
    }

    /// <summary>
    /// The page's state as the snapshot(step) call of window.__gnhPad (version 2) gives it:
    /// <code>S~seq~focus~kind~flags~ratio~width~height~candidates</code>
    /// seq numbers the snapshot (focus(seq, position) refers to it); focus is the position of the
    /// focused candidate or -1; kind is one letter for the focused element ('a' link, 't' text,
    /// 'm' multi-line text, 's' slider, 'c' check box, 'g' other control) or '-'; flags are
    /// letters: h ring hidden, i initial focus pending, e editing, and the zone flags z zone
    /// layer open, r row actions, y Y shortcut, s zone scrolls, l zone is linear; ratio is the
    /// device pixel ratio; width and height are the viewport's in CSS pixels. Candidates are
    /// separated by '|', each "area:rect;rect..." with the page area ('m' main, 's' sidebar)
    /// and the element's client rectangles ("x,y,w,h", GHWebRect).
    /// Calls that move the zone cursor reply "tag~value~flags" with the zone flags.
    /// </summary>
    public sealed class GHWebSnapshot
    {
        public sealed class Candidate
        {
            public char Area { get; init; }
            public IReadOnlyList<GHWebRect> Fragments { get; init; }
            /// <summary>The union of the non-empty fragments; empty when there is none.</summary>
            public GHWebRect Bounds { get; init; }
        }

        public int Seq { get; private set; }
        public int FocusPosition { get; private set; }
        public char FocusKind { get; private set; }
        public bool RingHidden { get; private set; }
        public bool InitialPending { get; private set; }
        public bool Editing { get; private set; }
        public bool ZoneMode { get; private set; }
        public bool HasRowActions { get; private set; }
        public bool HasZoneShortcutY { get; private set; }
        public bool ZoneHasScroller { get; private set; }
        public bool ZoneIsLinear { get; private set; }
        public double DevicePixelRatio { get; private set; }
        public double ViewportWidth { get; private set; }
        public double ViewportHeight { get; private set; }
        public IReadOnlyList<Candidate> Candidates { get; private set; }

        public static bool TryParse(string text, out GHWebSnapshot snapshot)
        {
            snapshot = null;
            string[] parts = text?.Split('~');
            if (parts == null || parts.Length != 9 || parts[0] != "S" || parts[3].Length != 1)
            {
                return false;
            }

            if (!int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int seq) ||
                !int.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int focus) || focus < -1 ||
                !TryParseNumber(parts[5], out double ratio) || !(ratio > 0) ||
                !TryParseNumber(parts[6], out double width) || width < 0 ||
                !TryParseNumber(parts[7], out double height) || height < 0)
            {
                return false;
            }

            var candidates = new List<Candidate>();
            if (parts[8].Length > 0)
            {
                foreach (string entry in parts[8].Split('|'))
                {
                    if (!TryParseCandidate(entry, out Candidate candidate))
                    {
                        return false;
                    }

                    candidates.Add(candidate);
                }
            }

            string flags = parts[4];
            snapshot = new GHWebSnapshot
            {
                Seq = seq,
                FocusPosition = focus,
                FocusKind = parts[3][0],
                RingHidden = flags.Contains('h'),
                InitialPending = flags.Contains('i'),
                Editing = flags.Contains('e'),
                DevicePixelRatio = ratio,
                ViewportWidth = width,
                ViewportHeight = height,
                Candidates = candidates
            };
            ReadZoneFlags(flags, out bool zoneMode, out bool rowActions, out bool zoneShortcutY, out bool zoneHasScroller, out bool zoneLinear);
            snapshot.ZoneMode = zoneMode;
            snapshot.HasRowActions = rowActions;
            snapshot.HasZoneShortcutY = zoneShortcutY;
            snapshot.ZoneHasScroller = zoneHasScroller;
            snapshot.ZoneIsLinear = zoneLinear;
            return true;
        }

        /// <summary>The zone flags of a "tag~value~flags" reply; false for any other reply.</summary>
        public static bool TryParseResultFlags(string result, out bool zoneMode, out bool rowActions, out bool zoneShortcutY, out bool zoneHasScroller, out bool zoneLinear)
        {
            string[] parts = result?.Split('~');
            if (parts == null || parts.Length != 3 || parts[0].Length != 1)
            {
                zoneMode = rowActions = zoneShortcutY = zoneHasScroller = zoneLinear = false;
                return false;
            }

            ReadZoneFlags(parts[2], out zoneMode, out rowActions, out zoneShortcutY, out zoneHasScroller, out zoneLinear);
            return true;
        }

        /// <summary>The value of a "tag~value[~flags]" reply: "n" for "F~n~z"; null for none.</summary>
        public static string ResultValue(string result)
        {
            string[] parts = result?.Split('~');
            return parts != null && parts.Length >= 2 ? parts[1] : null;
        }

        internal static bool TryParseNumber(string text, out double value)
        {
            // Finite only: the page's String(NaN) or Infinity is no position.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        }

        private static void ReadZoneFlags(string flags, out bool zoneMode, out bool rowActions, out bool zoneShortcutY, out bool zoneHasScroller, out bool zoneLinear)
        {
            zoneMode = flags.Contains('z');
            rowActions = flags.Contains('r');
            zoneShortcutY = flags.Contains('y');
            zoneHasScroller = flags.Contains('s');
            zoneLinear = flags.Contains('l');
        }

        private static bool TryParseCandidate(string text, out Candidate candidate)
        {
            candidate = null;
            if (text.Length < 3 || text[1] != ':')
            {
                return false;
            }

            var fragments = new List<GHWebRect>();
            double left = 0, top = 0, right = 0, bottom = 0;
            foreach (string part in text.Substring(2).Split(';'))
            {
                if (!GHWebRect.TryParse(part, out GHWebRect rect))
                {
                    return false;
                }

                fragments.Add(rect);
                if (rect.IsEmpty)
                {
                    continue;
                }

                bool first = right <= left;
                left = first ? rect.X : Math.Min(left, rect.X);
                top = first ? rect.Y : Math.Min(top, rect.Y);
                right = first ? rect.Right : Math.Max(right, rect.Right);
                bottom = first ? rect.Bottom : Math.Max(bottom, rect.Bottom);
            }

            candidate = new Candidate { Area = text[0], Fragments = fragments, Bounds = new GHWebRect(left, top, right - left, bottom - top) };
            return true;
        }
    }
}
