/*
 * Writes pointer diagnostics for an Avalonia window when an environment switch is on; the switch
 * is read once at type initialization. Attach installs handlers that also receive already-handled
 * events and remembers the window, so positions and hit tests are measured against it. Detach
 * removes the handlers and forgets the window only if it is the attached one. Press and release
 * lines go through LogPointer, and moves are batched into per-second summaries kept in static
 * counters. Every line passes through Log, which stamps a millisecond time and writes to stderr
 * and the app log.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GnollHackX;

namespace GnollHackM;

/// <summary>
/// Opt-in pointer diagnostics for the Avalonia-backed desktop shells.
///
/// Enabled only when the <c>GNOLLHACK_POINTER_LOG</c> environment variable is exactly <c>1</c>.
/// When enabled, pointer events are written to stderr and through <see cref="GHApp.WriteGHLog"/>:
/// one line per press/release (tunnel and bubble; the tunnel lines also carry the hit-test chain
/// under the pointer), one line per tap, and at most one Move line per second with the move count,
/// the last position and the captured element. Disabled, every entry point returns after a single
/// cheap check.
/// </summary>
internal static class GHAvaloniaPointerLog
{
    /// <summary>
    /// Maximum number of visuals shown in a hit chain, starting at the hit element and walking up
    /// through its parents.
    /// </summary>
    private const int HitChainLength = 6;
    private static readonly bool _enabled = string.Equals(Environment.GetEnvironmentVariable("GNOLLHACK_POINTER_LOG"), "1", StringComparison.Ordinal);
    private static Window? _window = null;
    private static int _moveCount = 0;
    /// <summary>
    /// Stopwatch timestamp that starts the current move batch; zero means no batch has started yet.
    /// </summary>
    private static long _moveWindowStart = 0;
    private static string _lastMove = "-";

    public static bool IsEnabled => _enabled;

    public static void Attach(Window? window)
    {
        if (!_enabled || window is null)
        {
            return;
        }

        _window = window;
        // The final true asks for events already marked handled, so presses swallowed by child
        // controls are still logged. Tunnel handlers see an event before any child does, bubble
        // handlers after.
        window.AddHandler(InputElement.PointerPressedEvent, OnPressedTunnel, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerReleasedEvent, OnReleasedTunnel, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerPressedEvent, OnPressedBubble, RoutingStrategies.Bubble, true);
        window.AddHandler(InputElement.PointerReleasedEvent, OnReleasedBubble, RoutingStrategies.Bubble, true);
        window.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.TappedEvent, OnTapped, RoutingStrategies.Bubble, true);
        Log("on");
    }

    public static void Detach(Window? window)
    {
        if (!_enabled || window is null)
        {
            return;
        }

        // The method-group conversions here refer to the same static methods as in Attach, so the
        // delegates compare equal and the handlers are found.
        window.RemoveHandler(InputElement.PointerPressedEvent, OnPressedTunnel);
        window.RemoveHandler(InputElement.PointerReleasedEvent, OnReleasedTunnel);
        window.RemoveHandler(InputElement.PointerPressedEvent, OnPressedBubble);
        window.RemoveHandler(InputElement.PointerReleasedEvent, OnReleasedBubble);
        window.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
        window.RemoveHandler(InputElement.TappedEvent, OnTapped);
        // Clearing only a matching window keeps a Detach of some other window from stopping
        // logging for the attached one.
        if (_window == window)
        {
            _window = null;
        }
    }

    public static void Log(string text)
    {
        if (!_enabled)
        {
            return;
        }

        Write($"POINTERLOG t={Milliseconds(Stopwatch.GetTimestamp())} {text}");
    }

    /// <summary>
    /// Invariant culture and one decimal keep logs comparable across locales: 12.345 becomes "12.3"
    /// even where the decimal separator is a comma.
    /// </summary>
    public static string Num(double value) => value.ToString("F1", CultureInfo.InvariantCulture);

    private static void OnPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        LogPointer("Pressed tunnel", e, $"clicks={e.ClickCount.ToString(CultureInfo.InvariantCulture)}", true);
    }

    private static void OnReleasedTunnel(object? sender, PointerReleasedEventArgs e)
    {
        LogPointer("Released tunnel", e, $"button={e.InitialPressMouseButton.ToString()}", true);
    }

    private static void OnPressedBubble(object? sender, PointerPressedEventArgs e)
    {
        LogPointer("Pressed bubble", e, null, false);
    }

    private static void OnReleasedBubble(object? sender, PointerReleasedEventArgs e)
    {
        LogPointer("Released bubble", e, null, false);
    }

    private static void LogPointer(string what, PointerEventArgs? e, string? extra, bool withHits)
    {
        try
        {
            // Returns without logging when no window is attached, since the position is taken
            // relative to it.
            if (_window is null || e is null)
            {
                return;
            }

            var point = e.GetCurrentPoint(_window);
            var text = new System.Text.StringBuilder(240);
            text.Append(what);
            text.Append(" type=").Append(e.Pointer.Type.ToString());
            text.Append(" id=").Append(e.Pointer.Id.ToString(CultureInfo.InvariantCulture));
            text.Append(" kind=").Append(point.Properties.PointerUpdateKind.ToString());
            text.Append(" pos=").Append(Num(point.Position.X)).Append(',').Append(Num(point.Position.Y));
            if (extra is not null)
            {
                text.Append(' ').Append(extra);
            }

            text.Append(" handled=").Append(e.Handled ? "True" : "False");
            text.Append(" src=").Append(Describe(e.Source));
            text.Append(" captured=").Append(Describe(e.Pointer.Captured));
            if (withHits)
            {
                text.Append(" hit=").Append(HitChain(point.Position));
            }

            Log(text.ToString());
        }
        catch (Exception ex)
        {
            // A failure while formatting becomes a log line instead of escaping into Avalonia's
            // event routing.
            Log($"{what} failed: {ex.Message}");
        }
    }

    private static void OnMoved(object? sender, PointerEventArgs e)
    {
        try
        {
            if (_window is null || e is null)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            var position = e.GetPosition(_window);
            // The count and last position are updated before the timing check, so the move that
            // closes a batch is included in the line it triggers.
            _moveCount++;
            _lastMove = Num(position.X) + "," + Num(position.Y) + " type=" + e.Pointer.Type.ToString();
            // The first move only starts a batch. Later moves log once a full second of Stopwatch
            // ticks has passed: 90 moves over 1.02 s give one "Moves n=90" line, then the counter
            // and the batch restart from that move.
            if (_moveWindowStart == 0)
            {
                _moveWindowStart = now;
            }
            else if (now - _moveWindowStart >= Stopwatch.Frequency)
            {
                Log($"Moves n={_moveCount.ToString(CultureInfo.InvariantCulture)} last={_lastMove} captured={Describe(e.Pointer.Captured)}");
                _moveCount = 0;
                _moveWindowStart = now;
            }
        }
        catch (Exception)
        {
            // Logging must never break pointer handling.
        }
    }

    private static void OnTapped(object? sender, TappedEventArgs e)
    {
        if (e is null)
        {
            return;
        }

        // Tapped lines carry only the handled flag and the source, without position or hit chain.
        Log($"Tapped handled={(e.Handled ? "True" : "False")} src={Describe(e.Source)}");
    }

    private static string HitChain(Point position)
    {
        var hit = _window!.InputHitTest(position);
        if (hit is null)
        {
            return "none";
        }

        var text = new System.Text.StringBuilder(200);
        // A hit result that is not a Visual leaves the chain empty. Otherwise the innermost
        // element comes first, e.g. "TextBlock>Border>Button", cut off after HitChainLength
        // entries.
        Avalonia.Visual? visual = hit as Avalonia.Visual;
        for (var depth = 0; visual is not null && depth < HitChainLength; visual = visual.GetVisualParent(), depth++)
        {
            if (depth > 0)
            {
                text.Append('>');
            }

            text.Append(Describe(visual));
        }

        return text.ToString();
    }

    private static string Describe(object? element)
    {
        if (element is null)
        {
            return "-";
        }

        var text = new System.Text.StringBuilder(64);
        // Produces e.g. "Button#Ok[hit=1,en=1,vis=1]": the type name, the element's Name if set,
        // and, for input elements, the hit-test, effectively-enabled and effectively-visible
        // flags.
        text.Append(element.GetType().Name);
        if (element is StyledElement styled && !string.IsNullOrEmpty(styled.Name))
        {
            text.Append('#').Append(styled.Name);
        }

        if (element is InputElement input)
        {
            text.Append("[hit=").Append(input.IsHitTestVisible ? '1' : '0');
            text.Append(",en=").Append(input.IsEffectivelyEnabled ? '1' : '0');
            text.Append(",vis=").Append(input.IsEffectivelyVisible ? '1' : '0').Append(']');
        }

        return text.ToString();
    }

    /// <summary>
    /// Example: with a Stopwatch frequency of 10,000,000 ticks per second, a timestamp of
    /// 25,000,000 gives "2500.0".
    /// </summary>
    private static string Milliseconds(long ticks) => (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1", CultureInfo.InvariantCulture);

    private static void Write(string line)
    {
        try
        {
            Console.Error.WriteLine(line);
        }
        catch (Exception)
        {
            // Stderr is best-effort.
        }

        // This runs outside the try, so the app log still gets the line when writing to stderr
        // fails.
        GHApp.WriteGHLog(line);
    }
}
