/*
 * Checks the keyboard bridge that lets the F13 to F16 keys stand in for the L4, L5, R4 and R5 grip
 * buttons, switched by the GNOLLHACK_GAMEPAD_KEYS environment variable as it stands when
 * GHAvaloniaGamepad.Attach runs. Keys go through TryHandleKey, and the resulting GHGamepadService
 * button events are checked after OnFrame runs. Mouse movement on the attached window is also
 * shown to make the service inactive.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Input;
using GnollHackX;
using Xunit;
using Dispatcher = Avalonia.Threading.Dispatcher;
using Point = Avalonia.Point;
using PointerEventArgs = Avalonia.Input.PointerEventArgs;
using Window = Avalonia.Controls.Window;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because
    /// GHGamepadService is static and shared by them.
    /// </summary>
    [Collection("GHGamepadService")]
    public class GamepadKeyBridgeTests
    {
        [Fact]
        public void PrimaryKeysActAsGripButtonsWhenTheBridgeIsOn()
        {
            GamepadTestUi.Run(() =>
            {
                var events = new List<GHGamepadButtonEvent>();
                Action<GHGamepadButtonEvent> record = e => events.Add(e);
                GHGamepadService.ButtonEvent += record;
                // Saved so the finally block can put it back; SetEnvironmentVariable with null
                // removes the variable, so an unset variable stays unset.
                string previous = Environment.GetEnvironmentVariable("GNOLLHACK_GAMEPAD_KEYS");
                var window = new Window();
                try
                {
                    Environment.SetEnvironmentVariable("GNOLLHACK_GAMEPAD_KEYS", "off");
                    GHAvaloniaGamepad.Attach(window);
                    GHAvaloniaGamepad.OnFrame(Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency);
                    // With the bridge off, F13 is not claimed and TryHandleKey returns false.
                    Assert.False(GHAvaloniaGamepad.TryHandleKey(Key(PhysicalKey.F13), true));
                    GHAvaloniaGamepad.Detach(window);

                    // A later Attach starts the backends again, now with the bridge on.
                    Environment.SetEnvironmentVariable("GNOLLHACK_GAMEPAD_KEYS", "on");
                    GHAvaloniaGamepad.Attach(window);
                    GHAvaloniaGamepad.OnFrame(Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency);
                    Assert.True(GHAvaloniaGamepad.TryHandleKey(Key(PhysicalKey.F13), true));
                    Assert.Equal("Pressed", GHAvaloniaGamepad.LastKeyDecision);
                    // A second key-down with no key-up in between is reported as a repeat, not as
                    // a new press.
                    Assert.True(GHAvaloniaGamepad.TryHandleKey(Key(PhysicalKey.F13), true));
                    Assert.Equal("Repeat", GHAvaloniaGamepad.LastKeyDecision);
                    // F13 with Control held is not claimed.
                    Assert.False(GHAvaloniaGamepad.TryHandleKey(Key(PhysicalKey.F13, KeyModifiers.Control), true));
                    GHAvaloniaGamepad.OnFrame(Stopwatch.GetTimestamp());
                    Assert.True(GHGamepadService.IsActive);
                    // F13 arrives as the L4 grip button, and this first event is flagged to reveal
                    // the gamepad UI.
                    Assert.Equal(GHGamepadButton.L4, events[0].Button);
                    Assert.True(events[0].RevealsUi);

                    GHAvaloniaGamepad.TryHandleKey(Key(PhysicalKey.F13), false);
                    // F14, F15 and F16 are each tapped, a down followed by an up.
                    foreach (PhysicalKey key in new[] { PhysicalKey.F14, PhysicalKey.F15, PhysicalKey.F16 })
                    {
                        GHAvaloniaGamepad.TryHandleKey(Key(key), true);
                        GHAvaloniaGamepad.TryHandleKey(Key(key), false);
                    }
                    GHAvaloniaGamepad.OnFrame(Stopwatch.GetTimestamp());
                    // Comparing only ShortPressed events gives one entry per completed tap, so F13
                    // through F16 map in order to L4, L5, R4 and R5.
                    Assert.Equal(new[] { GHGamepadButton.L4, GHGamepadButton.L5, GHGamepadButton.R4, GHGamepadButton.R5 },
                        events.Where(e => e.Kind == GHGamepadButtonEventKind.ShortPressed).Select(e => e.Button));

                    // Mouse use makes the gamepad inactive: the first move sets the base, the next counts.
                    MovePointer(window, 10, 10);
                    Assert.True(GHGamepadService.IsActive);
                    // A 20-unit horizontal move from the base point counts as mouse use.
                    MovePointer(window, 30, 10);
                    Assert.False(GHGamepadService.IsActive);
                }
                finally
                {
                    // Runs whether or not an assertion failed, undoing the second Attach.
                    GHAvaloniaGamepad.Detach(window);
                    GHGamepadService.ButtonEvent -= record;
                    Environment.SetEnvironmentVariable("GNOLLHACK_GAMEPAD_KEYS", previous);
                }
            });
        }

        /// <summary>
        /// Builds a key-down event for a physical key; whether it is a press or a release is passed
        /// separately to TryHandleKey.
        /// </summary>
        private static KeyEventArgs Key(PhysicalKey key, KeyModifiers modifiers = KeyModifiers.None)
        {
            return new KeyEventArgs { PhysicalKey = key, KeyModifiers = modifiers, RoutedEvent = InputElement.KeyDownEvent };
        }

        /// <summary>
        /// Raises a mouse PointerMoved on the window at the given point, with a fresh pointer id on
        /// each call.
        /// </summary>
        private static void MovePointer(Window window, double x, double y)
        {
            var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            window.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, window, pointer, window,
                new Point(x, y), 0, new PointerPointProperties(), KeyModifiers.None));
        }
    }
}
