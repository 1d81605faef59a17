/*
 * Exercises GHGamepadService through a scripted backend, and GHGamepadButtonTracker on its own.
 * Backend input is fed through the backend's Sink and is checked as button events after Poll runs,
 * covering the active state, the takeover by a second pad, pausing while the window is inactive,
 * and stopping all backends. The tracker tests use a clock of 1000 ticks a second, so their
 * timestamps read as milliseconds, and they cover short, long, repeating, cancelled and suppressed
 * presses.
 */
using System.Diagnostics;
using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>
    /// Shares the static service with the other tests in this collection, so xUnit runs them one
    /// after another.
    /// </summary>
    [Collection("GHGamepadService")]
    public class GamepadServiceTests
    {
        [Fact]
        public void ServiceFollowsTheInputOfItsBackends()
        {
            // Starts from no registered backends, whatever an earlier test left behind.
            GHGamepadService.StopAllBackends();
            var events = new List<string>();
            int changes = 0;
            Action<GHGamepadButtonEvent> record = e => events.Add(e.ToString());
            Action changed = () => changes++;
            GHGamepadService.ButtonEvent += record;
            GHGamepadService.StateChanged += changed;
            var backend = new ScriptedPad();
            long t = Stopwatch.GetTimestamp();
            // Stopwatch ticks per millisecond, used to place inputs on a timeline after t.
            long ms = Stopwatch.Frequency / 1000;
            try
            {
                Assert.True(GHGamepadService.RegisterBackend(backend, true, out string error));
                Assert.True(GHGamepadService.IsAvailable);
                Assert.False(GHGamepadService.IsActive);
                // Registering raises StateChanged once and makes the service available but not yet
                // active.
                Assert.Equal(1, changes);

                backend.Sink.Button(1, GHGamepadButton.A, true, t);
                backend.Sink.Button(1, GHGamepadButton.A, false, t + 50 * ms);
                // A 0.9 x deflection on stick 0 becomes a LeftStickRight press, and a trigger at
                // 0.8 with true as its second argument becomes RT.
                backend.Sink.Stick(1, 0, 0.9f, 0.1f, t + 60 * ms);
                backend.Sink.Trigger(1, true, 0.8f, t + 60 * ms);
                GHGamepadService.Poll(t + 100 * ms);
                // Only the first press reveals the UI, and A, held for 50 ms, ends with
                // ShortPressed after its release.
                Assert.Equal(new[] { "A Pressed reveals", "A Released", "A ShortPressed", "LeftStickRight Pressed", "RT Pressed" }, events);
                Assert.True(GHGamepadService.IsActive);

                // Any non-gamepad input makes the service inactive.
                GHGamepadService.NoteNonGamepadInput("test mouse");
                Assert.False(GHGamepadService.IsActive);

                // A press on a second pad takes over: the first pad's held inputs are cancelled.
                events.Clear();
                backend.Sink.ControllerAdded(new GHGamepadControllerInfo { Id = 2, Name = "pad two" });
                // With the service inactive again, the next press, X, reveals the UI once more.
                backend.Sink.Button(1, GHGamepadButton.X, true, t + 110 * ms);
                backend.Sink.Button(2, GHGamepadButton.B, true, t + 120 * ms);
                backend.Sink.Stick(1, 0, 0f, 0f, t + 130 * ms);
                GHGamepadService.Poll(t + 150 * ms);
                // Pad 2's B cancels pad 1's held X, RT and stick before B itself is reported, and
                // pad 1's later stick return adds nothing.
                Assert.Equal(new[] { "X Pressed reveals", "X Released cancelled", "RT Released cancelled",
                    "LeftStickRight Released cancelled", "B Pressed" }, events);

                // A backend paused while the window is inactive is not pumped, then resynced.
                GHGamepadService.SetWindowActive(false);
                GHGamepadService.Poll(t + 160 * ms);
                // Pumps counts only the polls at 100 ms and 150 ms; the poll at 160 ms ran while
                // the backend was paused.
                Assert.Equal(2, backend.Pumps);
                GHGamepadService.SetWindowActive(true);
                // Becoming active again resyncs the backend exactly once.
                Assert.Equal(1, backend.Resyncs);

                GHGamepadService.StopAllBackends();
                Assert.False(GHGamepadService.IsAvailable);
                Assert.False(GHGamepadService.IsActive);
            }
            finally
            {
                GHGamepadService.ButtonEvent -= record;
                GHGamepadService.StateChanged -= changed;
                // Stopping here as well keeps a failed assertion from leaving the scripted pad
                // registered for the next test.
                GHGamepadService.StopAllBackends();
            }
        }
    }

    public class GamepadButtonTrackerTests
    {
        /// <summary>
        /// Long press after 0.5 s, first repeat 0.4 s after the press, then one every 0.1 s; at
        /// 1000 ticks a second these are 500, 400 and 100.
        /// </summary>
        private static readonly GHGamepadTiming Timing = new GHGamepadTiming
        {
            LongPressSeconds = 0.5,
            RepeatDelaySeconds = 0.4,
            RepeatIntervalSeconds = 0.1,
        };

        /// <summary>
        /// Formats each event as Button Kind@Timestamp, adding #count for repeats and "cancelled"
        /// where set, then clears the list so each assertion sees only new events.
        /// </summary>
        private static string Describe(List<GHGamepadButtonEvent> events)
        {
            string text = string.Join(", ", events.Select(e => e.Button + " " + e.Kind + "@" + e.Timestamp
                + (e.Kind == GHGamepadButtonEventKind.Repeat ? "#" + e.RepeatCount : "") + (e.IsCancelled ? " cancelled" : "")));
            events.Clear();
            return text;
        }

        [Fact]
        public void ShortPressEndsWithShortPressedAndLongPressWithout()
        {
            var tracker = new GHGamepadButtonTracker(Timing, 1000);
            var events = new List<GHGamepadButtonEvent>();
            tracker.Down(GHGamepadButton.A, 0, events);
            tracker.Up(GHGamepadButton.A, 100, events);
            Assert.Equal("A Pressed@0, A Released@100, A ShortPressed@100", Describe(events));

            tracker.Down(GHGamepadButton.B, 1000, events);
            // At 1499 the press is one tick short of the 500-tick long-press time.
            tracker.Update(1499, events);
            Assert.Equal("B Pressed@1000", Describe(events));
            // The long press is stamped with its due time, 1500, not with the 1600 of the Update
            // that found it, and no ShortPressed follows its release.
            tracker.Update(1600, events);
            tracker.Up(GHGamepadButton.B, 1700, events);
            Assert.Equal("B LongPressed@1500, B Released@1700", Describe(events));

            // A long press that came due with no Update in between is reported before the release.
            tracker.Down(GHGamepadButton.X, 2000, events);
            tracker.Up(GHGamepadButton.X, 2800, events);
            Assert.Equal("X Pressed@2000, X LongPressed@2500, X Released@2800", Describe(events));
        }

        [Fact]
        public void RepeatableButtonsRepeatOnTheirCadence()
        {
            var tracker = new GHGamepadButtonTracker(Timing, 1000);
            var events = new List<GHGamepadButtonEvent>();
            // DPadUp repeats and A does not; both are held from 0.
            tracker.Down(GHGamepadButton.DPadUp, 0, events);
            tracker.Down(GHGamepadButton.A, 0, events);
            events.Clear();
            // 399 is one tick short of the 400 repeat delay; after it, the first repeat comes at
            // 400, nothing at 450, and the second at 500 together with both long presses.
            tracker.Update(399, events);
            Assert.Empty(events);
            tracker.Update(400, events);
            tracker.Update(450, events);
            tracker.Update(500, events);
            Assert.Equal("DPadUp Repeat@400#1, A LongPressed@500, DPadUp LongPressed@500, DPadUp Repeat@500#2", Describe(events));
            // After a stall only one repeat is sent, and the next comes one interval later.
            tracker.Update(2000, events);
            tracker.Update(2050, events);
            tracker.Update(2100, events);
            Assert.Equal("DPadUp Repeat@2000#3, DPadUp Repeat@2100#4", Describe(events));
        }

        [Fact]
        public void CancelledAndPreHeldPressesEndSilently()
        {
            var tracker = new GHGamepadButtonTracker(Timing, 1000);
            var events = new List<GHGamepadButtonEvent>();
            tracker.Down(GHGamepadButton.A, 0, events);
            int firstPress = events[0].PressId;
            // CancelAll sends a cancelled Released at 50; after that the held A gives no long
            // press at 1000 and no event on its real release at 1100.
            tracker.CancelAll(50, events);
            tracker.Update(1000, events);
            tracker.Up(GHGamepadButton.A, 1100, events);
            Assert.Equal("A Pressed@0, A Released@50 cancelled", Describe(events));

            // A button marked with SuppressHeld ends silently when released.
            tracker.SuppressHeld(GHGamepadButton.B, 0);
            tracker.Up(GHGamepadButton.B, 100, events);
            Assert.Empty(events);

            // A cancelled hold pressed again starts a fresh press.
            tracker.Down(GHGamepadButton.Y, 0, events);
            tracker.CancelAll(10, events);
            tracker.Down(GHGamepadButton.Y, 20, events);
            // events[0] is the first Y press, events[1] its cancelled release and events[2] the
            // new press, which carries its own PressId.
            Assert.Equal(GHGamepadButtonEventKind.Pressed, events[2].Kind);
            Assert.NotEqual(events[0].PressId, events[2].PressId);
            Assert.NotEqual(firstPress, events[2].PressId);
        }
    }
}
