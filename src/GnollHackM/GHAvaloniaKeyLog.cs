/*
 * Turns each key down, key up and text-input event into one "KEYLOG" line, written to stderr and
 * to the game log, but only when the log is enabled. Every call first tests the enable flag and
 * returns at once when it is off. All state is static and shared by every attached window. A set
 * of held keys marks auto-repeat KeyDowns, and a per-key timestamp gives the time since that key's
 * previous event. Attach writes a one-time environment line and hooks activation so the log shows
 * focus changes, and deactivation also clears the held-key set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GnollHackM
{
    /// <summary>
    /// Diagnostic key logging, enabled only when the environment variable
    /// GNOLLHACK_KEY_LOG=1 (read once at static-type init). Cost when disabled
    /// is a single static-field test in each call; all public methods are also
    /// null-object safe.
    /// </summary>
    internal static class GHAvaloniaKeyLog
    {
        // The single enable test.
        private static readonly bool _enabled = string.Equals(
            Environment.GetEnvironmentVariable("GNOLLHACK_KEY_LOG"), "1", StringComparison.Ordinal);

        /// <summary>
        /// Key id to the Stopwatch timestamp of its latest event, down or up. Entries are never
        /// removed, so there is one per distinct key seen. A KeyDown followed 80 ms later by its
        /// KeyUp logs dt=80.0 on the up line.
        /// </summary>
        private static readonly Dictionary<int, long> _lastEventTicks = new Dictionary<int, long>();
        /// <summary>
        /// Ids currently held down. A KeyDown whose id is already here, with no KeyUp in between,
        /// is logged as a repeat.
        /// </summary>
        private static readonly HashSet<int> _keysDown = new HashSet<int>();
        /// <summary>
        /// Makes the environment line appear on the first Attach only, even when several windows
        /// are attached.
        /// </summary>
        private static bool _environmentLogged = false;

        public static bool IsEnabled => _enabled;

        // ---------------------------------------------------------------- lifecycle

        public static void Attach(Window window)
        {
            // When disabled no handlers are subscribed, so OnActivated and OnDeactivated never
            // run.
            if (!_enabled || window == null)
                return;
            if (!_environmentLogged)
            {
                _environmentLogged = true;
                LogEnvironment();
            }
            // Attaching the same window twice subscribes twice and logs each activation twice; one
            // Detach removes one subscription.
            window.Activated += OnActivated;
            window.Deactivated += OnDeactivated;
        }

        public static void Detach(Window window)
        {
            if (!_enabled || window == null)
                return;
            window.Activated -= OnActivated;
            window.Deactivated -= OnDeactivated;
        }

        // ---------------------------------------------------------------- key events

        /// <param name="bridge">How the backend handled this key, or null for plain
        /// pass-through Avalonia handling (GHAvaloniaGamepad.LastKeyDecision).</param>
        public static void LogKey(KeyEventArgs e, bool down, string bridge = null)
        {
            if (!_enabled || e == null)
                return;

            // Raw ticks are kept for the dt arithmetic and converted to milliseconds only for
            // output.
            long now = Stopwatch.GetTimestamp();

            // Fall back to the logical key when there is no physical key, so
            // repeat detection always has an id.
            int id = e.PhysicalKey != PhysicalKey.None
                ? (int)e.PhysicalKey
                : 65536 + (int)e.Key;

            bool repeat = false;
            if (down)
            {
                // HashSet.Add returns false when the id is already present, which is exactly the
                // repeat case.
                repeat = !_keysDown.Add(id);
            }
            else
            {
                // Removing an id that is not present does nothing, for example a KeyUp whose
                // KeyDown came before a deactivation cleared the set.
                _keysDown.Remove(id);
            }

            string dt = "-";
            long prev;
            // The first event ever seen for a key has no predecessor and logs dt as "-".
            if (_lastEventTicks.TryGetValue(id, out prev))
                dt = ((now - prev) * 1000.0 / Stopwatch.Frequency).ToString("F1", CultureInfo.InvariantCulture);
            // Stored only after dt is computed, so the next event of this key is measured against
            // this one.
            _lastEventTicks[id] = now;

            var sb = new StringBuilder(160);
            // t is the absolute Stopwatch time in milliseconds; its origin is arbitrary, so only
            // differences between t values carry meaning.
            sb.Append("KEYLOG t=").Append(Milliseconds(now))
              .Append(down ? " KeyDown" : " KeyUp");
            sb.Append(" phys=").Append(e.PhysicalKey.ToString());
            sb.Append(" key=").Append(e.Key.ToString());
            sb.Append(" sym=").Append(Quote(e.KeySymbol));
            sb.Append(" mods=").Append(e.KeyModifiers.ToString());
            sb.Append(" dev=").Append(e.KeyDeviceType.ToString());
            sb.Append(" handled=").Append(e.Handled ? "True" : "False");
            sb.Append(" rpt=").Append(repeat ? "1" : "0");
            sb.Append(" dt=").Append(dt);
            // A null bridge prints as an empty "bridge=" field.
            sb.Append(" bridge=").Append(bridge ?? "");
            sb.Append(" src=").Append(SourceName(e.Source));
            Write(sb.ToString());
        }

        /// <param name="routed">Whether the matching KeyDown was already routed to
        /// the game.</param>
        public static void LogText(TextInputEventArgs e, bool routed)
        {
            if (!_enabled || e == null)
                return;

            // routed comes from the caller and records whether the KeyDown before this text was
            // already sent to the game.
            Write("KEYLOG t=" + Milliseconds(Stopwatch.GetTimestamp())
                + " TextInput text=" + Quote(e.Text)
                + " handled=" + (e.Handled ? "True" : "False")
                + " routed=" + (routed ? "True" : "False")
                + " src=" + SourceName(e.Source));
        }

        // ---------------------------------------------------------------- plumbing

        private static string SourceName(object source)
        {
            if (source == null)
                return "-";
            // Only StyledElement sources can carry a Name. An unnamed or other source logs just
            // its type name, while a Button named ok logs "Button#ok".
            var element = source as Avalonia.StyledElement;
            string name = element != null ? element.Name : null;
            return !string.IsNullOrEmpty(name)
                ? source.GetType().Name + "#" + name
                : source.GetType().Name;
        }

        private static void OnActivated(object sender, EventArgs e)
        {
            Write("KEYLOG t=" + Milliseconds(Stopwatch.GetTimestamp()) + " Activated");
        }

        private static void OnDeactivated(object sender, EventArgs e)
        {
            // Keys released while another window has focus send no KeyUp here, so without this
            // clear their next press would be logged as a repeat.
            _keysDown.Clear();
            Write("KEYLOG t=" + Milliseconds(Stopwatch.GetTimestamp()) + " Deactivated");
        }

        private static void LogEnvironment()
        {
            // Each variable that is not set prints as <unset>, so absent and empty values can be
            // told apart.
            string[] names =
            {
                "SteamGameId", "SteamAppId", "SteamClientLaunch", "SteamDeck",
                "SteamGamepadUI", "XDG_SESSION_TYPE", "DISPLAY", "WAYLAND_DISPLAY"
            };
            var sb = new StringBuilder("KEYLOG env");
            foreach (string name in names)
            {
                string value = Environment.GetEnvironmentVariable(name);
                sb.Append(' ').Append(name).Append('=').Append(value ?? "<unset>");
            }
            sb.Append(" IsSteamDeck=").Append(GnollHackX.GHApp.IsSteamDeck ? "True" : "False");
            Write(sb.ToString());
        }

        private static string Milliseconds(long ticks)
        {
            // Same tick-to-millisecond conversion as dt, with one decimal and an invariant culture
            // so the separator is always a dot.
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1", CultureInfo.InvariantCulture);
        }

        private static string Quote(string text)
        {
            // Null prints unquoted, so it stays distinct from an empty string, which prints as "".
            if (text == null)
                return "null";

            var sb = new StringBuilder(text.Length + 2);
            sb.Append('"');
            foreach (char c in text)
            {
                // A tab becomes \x09 and DEL becomes \x7f.
                if (c < 0x20 || c == 0x7F)
                {
                    // Control characters are escaped so they stay readable.
                    sb.Append("\\x").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                }
                else if (c == '"' || c == '\\')
                {
                    // The quote and the backslash get a backslash prefix so the closing quote
                    // stays unambiguous.
                    sb.Append('\\').Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static void Write(string line)
        {
            try
            {
                Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
                // stderr may be unavailable - keep the GH log line.
            }
            // Called outside the try, so a stderr failure never stops the game-log line, but an
            // exception from WriteGHLog itself is not caught here.
            GnollHackX.GHApp.WriteGHLog(line);
        }
    }
}
