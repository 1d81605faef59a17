/*
 * Turns raw controller readings into the game's input model. GHGamepadMath scales axis and trigger
 * ranges, applies deadzones and the press/release thresholds from GHGamepadTiming, and folds stick
 * deflection into a direction bit mask. GHGamepadButtonTracker takes Down and Up calls plus
 * periodic Update calls, all timestamped on one tick clock, and appends Pressed, LongPressed,
 * Repeat, Released and ShortPressed events to a list the caller supplies. GHGamepadAimStepper
 * holds an eight-sector aim and decides when a held confirmation should repeat.
 * GHGamepadControllerSelector keeps the connected controllers, decides which primary one is
 * active, and decides whose input is delivered.
 */
using System;
using System.Collections.Generic;

namespace GnollHackX
{
    // Pure geometry, conversion and timing helpers: no platform, input-manager,
    // or user-interface dependencies.
    public static class GHGamepadMath
    {
        /// <summary>
        /// Bit flags combined by UpdateDirectionMask, so one mask can hold a diagonal such as
        /// DirectionUp | DirectionRight (9).
        /// </summary>
        public const int DirectionUp = 1;
        public const int DirectionDown = 2;
        public const int DirectionLeft = 4;
        public const int DirectionRight = 8;

        /// <summary>
        /// Maps a raw axis reading onto -1..1 around the midpoint of its range. With minimum 0 and
        /// maximum 255 the center and half-width are both 127.5, so 0 gives -1, 255 gives 1 and 128
        /// gives about 0.004. An empty or inverted range yields 0 instead of dividing by zero or
        /// flipping the sign.
        /// </summary>
        public static float NormalizeAxis(int value, int minimum, int maximum)
        {
            if (maximum <= minimum)
                return 0f;
            // Working in double keeps minimum + maximum from overflowing int for wide ranges.
            double center = ((double)minimum + maximum) / 2.0;
            double half = ((double)maximum - minimum) / 2.0;
            return Clamp((float)((value - center) / half), -1f, 1f);
        }

        /// <summary>
        /// Maps a raw trigger reading linearly onto 0..1: with range 0..1023 a reading of 512 gives
        /// about 0.5, and readings outside the range are clamped.
        /// </summary>
        public static float NormalizeTrigger(int value, int minimum, int maximum)
        {
            if (maximum <= minimum)
                return 0f;
            return Clamp((float)(((double)value - minimum) / ((double)maximum - minimum)), 0f, 1f);
        }

        public static float NormalizeInt16(short value)
        {
            // Use the asymmetric signed 16-bit range so both extremes map to
            // exactly -1 and 1.
            return value >= 0 ? value / 32767f : value / 32768f;
        }

        // Returns the rescaled magnitude; the output vector keeps the input direction.
        public static float ApplyRadialDeadzone(float x, float y, float inner, float outer,
            out float outX, out float outY)
        {
            // A zero vector returns early, so the direction division below never divides by zero,
            // even when inner is negative.
            double magnitude = Math.Sqrt((double)x * x + (double)y * y);
            if (magnitude <= inner || magnitude <= 0.0)
            {
                outX = 0f;
                outY = 0f;
                return 0f;
            }

            // Scale grows linearly from 0 at the inner radius to 1 at the outer radius and stays
            // at 1 beyond it. With inner 0.2, outer 0.9 and input (0.33, 0.44), magnitude is 0.55,
            // scale is 0.35 / 0.7 = 0.5 and the output is (0.3, 0.4). When outer is not above
            // inner, any vector past inner gets full scale.
            double span = outer - inner;
            double scale = span <= 0.0 ? 1.0 : Math.Min(1.0, (magnitude - inner) / span);
            outX = (float)((x / magnitude) * scale);
            outY = (float)((y / magnitude) * scale);
            return (float)scale;
        }

        /// <summary>
        /// Removes the low end of a trigger's travel and stretches the rest back to 0..1: with
        /// deadzone 0.1 a value of 0.55 becomes 0.45 / 0.9 = 0.5. A deadzone of 1 or more makes any
        /// value above it read as fully pressed and avoids a zero or negative divisor.
        /// </summary>
        public static float ApplyTriggerDeadzone(float value, float deadzone)
        {
            if (value <= deadzone)
                return 0f;
            if (deadzone >= 1f)
                return 1f;
            return Clamp((value - deadzone) / (1f - deadzone), 0f, 1f);
        }

        /// <summary>
        /// Hysteresis: a released trigger needs TriggerPress to go down, and a held one stays down
        /// until it falls below TriggerRelease, so noise near one threshold does not toggle it
        /// every frame. The caller passes the previous result back as wasDown.
        /// </summary>
        public static bool UpdateTriggerButton(bool wasDown, float value, GHGamepadTiming timing)
        {
            return wasDown ? value >= timing.TriggerRelease : value >= timing.TriggerPress;
        }

        /// <summary>
        /// Same hysteresis for one stick direction, with an extra test on press: the component must
        /// also be at least DirectionShare of the stick's whole magnitude. With DirectionPress 0.5
        /// and DirectionShare 0.8, the push (0.6, -0.8) of magnitude 1 presses up but not right,
        /// since 0.6 &lt; 0.8. Once down, only DirectionRelease is checked, so drifting toward a
        /// diagonal does not drop a held direction.
        /// </summary>
        public static bool UpdateDirection(bool wasDown, float component, float magnitude,
            GHGamepadTiming timing)
        {
            if (wasDown)
                return component >= timing.DirectionRelease;
            return component >= timing.DirectionPress && component >= timing.DirectionShare * magnitude;
        }

        public static int UpdateDirectionMask(int previousMask, float x, float y,
            float magnitude, GHGamepadTiming timing)
        {
            // Positive y counts as down, so up tests -y; each bit keeps its own hysteresis from
            // previousMask.
            int mask = 0;
            if (UpdateDirection((previousMask & DirectionUp) != 0, -y, magnitude, timing))
                mask |= DirectionUp;
            if (UpdateDirection((previousMask & DirectionDown) != 0, y, magnitude, timing))
                mask |= DirectionDown;
            if (UpdateDirection((previousMask & DirectionLeft) != 0, -x, magnitude, timing))
                mask |= DirectionLeft;
            if (UpdateDirection((previousMask & DirectionRight) != 0, x, magnitude, timing))
                mask |= DirectionRight;
            return mask;
        }

        /// <summary>
        /// Per-frame factor for a zoom that doubles every doublingSeconds: dt 0.5 with doubling 1.0
        /// gives 2^0.5 ≈ 1.414. Because exponents add, the product of the per-frame ratios is the
        /// same however the time is split into frames. Non-positive inputs give 1, meaning no
        /// change.
        /// </summary>
        public static float GetZoomRatio(double dtSeconds, double doublingSeconds)
        {
            if (dtSeconds <= 0.0 || doublingSeconds <= 0.0)
                return 1f;
            return (float)Math.Pow(2.0, dtSeconds / doublingSeconds);
        }

        /// <summary>
        /// A NaN value fails both comparisons and is returned unchanged; the double overload below
        /// follows the same rules.
        /// </summary>
        public static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum)
                return minimum;
            return value > maximum ? maximum : value;
        }

        public static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum)
                return minimum;
            return value > maximum ? maximum : value;
        }
    }

    // Eight-sector aim state with a repeating confirmation while held.
    public sealed class GHGamepadAimStepper
    {
        /// <summary>
        /// Both delays use the caller's tick unit; every now argument must come from the same
        /// clock.
        /// </summary>
        private readonly long _firstDelayTicks;
        private readonly long _intervalTicks;
        /// <summary>
        /// True from PressConfirm on an aimed sector until ReleaseConfirm or until the aim is
        /// cleared.
        /// </summary>
        private bool _held;
        /// <summary>
        /// Set on each press; when false a held confirm never becomes due, so it acts only once.
        /// </summary>
        private bool _repeats;
        /// <summary>
        /// Tick time at or after which IsStepDue reports the next repeat.
        /// </summary>
        private long _nextStepTicks;
        /// <summary>
        /// -1 means not aiming; otherwise a sector from 0 to 7.
        /// </summary>
        private int _sector = -1;

        public int Sector
        {
            get { return _sector; }
        }

        public bool IsAiming
        {
            get { return _sector >= 0; }
        }

        public bool IsConfirmHeld
        {
            get { return _held; }
        }

        public GHGamepadAimStepper(long firstDelayTicks, long intervalTicks)
        {
            _firstDelayTicks = firstDelayTicks;
            _intervalTicks = intervalTicks;
        }

        // Returns true only when the selected sector changes.
        public bool SetAim(int sector, long now)
        {
            // Any value outside 0..7 clears the aim.
            if (sector < 0 || sector > 7)
                sector = -1;
            if (sector == _sector)
                return false;
            _sector = sector;
            // Clearing the aim also releases a held confirm; moving to another sector while held
            // restarts the first delay, so the new direction is not stepped at once.
            if (sector < 0)
                _held = false;
            else if (_held)
                _nextStepTicks = now + _firstDelayTicks;
            return true;
        }

        /// <summary>
        /// Starts a held confirmation on the current sector and returns true; with no sector aimed
        /// it returns false and leaves nothing held. The first repeat is scheduled one first delay
        /// after now.
        /// </summary>
        public bool PressConfirm(long now, bool repeats)
        {
            if (_sector < 0)
            {
                _held = false;
                return false;
            }
            _held = true;
            _repeats = repeats;
            _nextStepTicks = now + _firstDelayTicks;
            return true;
        }

        public void ReleaseConfirm()
        {
            _held = false;
        }

        public bool IsStepDue(long now)
        {
            return _held && _repeats && _sector >= 0 && now >= _nextStepTicks;
        }

        /// <summary>
        /// Schedules from the send time rather than the previous due time, so a late frame pushes
        /// later steps back instead of causing a burst.
        /// </summary>
        public void NoteStepSent(long now)
        {
            _nextStepTicks = now + _intervalTicks;
        }

        /// <summary>
        /// Returns to the constructed state; only the two delays survive.
        /// </summary>
        public void Reset()
        {
            _sector = -1;
            _held = false;
            _repeats = false;
            _nextStepTicks = 0;
        }
    }

    // Converts low-level checkpoints of one controller into discrete button events.
    public sealed class GHGamepadButtonTracker
    {
        /// <summary>
        /// Per-button record indexed by the GHGamepadButton value. Suppressed marks a button that
        /// is down but whose release must produce no events, either because SuppressHeld registered
        /// it or because CancelAll already reported it.
        /// </summary>
        private struct ButtonState
        {
            public bool Down;
            public bool Suppressed;
            public bool LongFired;
            public long DownTicks;
            public long NextRepeatTicks;
            public int PressId;
            public int RepeatCount;
        }

        /// <summary>
        /// Size of the state table; IsValid rejects any button value at or above it.
        /// </summary>
        private const int ButtonCount = 28;

        private readonly GHGamepadTiming _timing;
        private readonly long _ticksPerSecond;
        private readonly ButtonState[] _states = new ButtonState[ButtonCount];
        /// <summary>
        /// Shared by all buttons so each press gets a new identifier; it wraps back to 1 before
        /// reaching int.MaxValue.
        /// </summary>
        private int _nextPressId = 1;

        public GHGamepadButtonTracker(GHGamepadTiming timing, long ticksPerSecond)
        {
            _timing = timing ?? GHGamepadTiming.Default;
            // A non-positive rate is replaced with 1 so HeldSeconds never divides by zero.
            _ticksPerSecond = ticksPerSecond > 0 ? ticksPerSecond : 1;
        }

        /// <summary>
        /// Only the bumpers, the D-pad and the eight stick directions produce Repeat events while
        /// held; every other button fires once per press.
        /// </summary>
        public static bool IsRepeatable(GHGamepadButton button)
        {
            return button == GHGamepadButton.LB
                || button == GHGamepadButton.RB
                || button == GHGamepadButton.DPadUp
                || button == GHGamepadButton.DPadDown
                || button == GHGamepadButton.DPadLeft
                || button == GHGamepadButton.DPadRight
                || button == GHGamepadButton.LeftStickUp
                || button == GHGamepadButton.LeftStickDown
                || button == GHGamepadButton.LeftStickLeft
                || button == GHGamepadButton.LeftStickRight
                || button == GHGamepadButton.RightStickUp
                || button == GHGamepadButton.RightStickDown
                || button == GHGamepadButton.RightStickLeft
                || button == GHGamepadButton.RightStickRight;
        }

        public bool IsDown(GHGamepadButton button)
        {
            return IsValid(button) && _states[(int)button].Down;
        }

        public bool IsSuppressed(GHGamepadButton button)
        {
            return IsValid(button) && _states[(int)button].Down && _states[(int)button].Suppressed;
        }

        /// <summary>
        /// Starts a press and emits Pressed. A second Down for a button already down is ignored,
        /// but a suppressed button may be pressed afresh: its record is rebuilt and its first
        /// repeat falls RepeatDelaySeconds after this timestamp.
        /// </summary>
        public void Down(GHGamepadButton button, long timestamp, List<GHGamepadButtonEvent> output)
        {
            if (!IsValid(button))
                return;
            int index = (int)button;
            if (_states[index].Down && !_states[index].Suppressed)
                return;
            _states[index].Down = true;
            _states[index].Suppressed = false;
            _states[index].LongFired = false;
            _states[index].DownTicks = timestamp;
            _states[index].NextRepeatTicks = timestamp + SecondsToTicks(_timing.RepeatDelaySeconds);
            _states[index].RepeatCount = 0;
            _states[index].PressId = _nextPressId++;
            if (_nextPressId == int.MaxValue)
                _nextPressId = 1;
            output.Add(MakeEvent(button, GHGamepadButtonEventKind.Pressed, timestamp, 0, 0, false));
        }

        /// <summary>
        /// Ends a press. A suppressed release only clears the record. Otherwise events go out in a
        /// fixed order: LongPressed if the threshold passed without an Update catching it, stamped
        /// at the threshold time, then Released, then ShortPressed only if no long press fired, so
        /// each press reports exactly one of LongPressed or ShortPressed.
        /// </summary>
        public void Up(GHGamepadButton button, long timestamp, List<GHGamepadButtonEvent> output)
        {
            if (!IsValid(button))
                return;
            int index = (int)button;
            if (!_states[index].Down)
                return;
            _states[index].Down = false;
            if (_states[index].Suppressed)
            {
                _states[index].Suppressed = false;
                return;
            }
            long longAt = _states[index].DownTicks + SecondsToTicks(_timing.LongPressSeconds);
            if (!_states[index].LongFired && timestamp >= longAt)
            {
                _states[index].LongFired = true;
                output.Add(MakeEvent(button, GHGamepadButtonEventKind.LongPressed, longAt,
                    _timing.LongPressSeconds, 0, false));
            }
            output.Add(MakeEvent(button, GHGamepadButtonEventKind.Released, timestamp,
                HeldSeconds(index, timestamp), 0, false));
            if (!_states[index].LongFired)
                output.Add(MakeEvent(button, GHGamepadButtonEventKind.ShortPressed, timestamp,
                    HeldSeconds(index, timestamp), 0, false));
        }

        /// <summary>
        /// Marks a button as down without emitting anything, so its eventual Up is swallowed; a
        /// button already tracked as down is left alone.
        /// </summary>
        public void SuppressHeld(GHGamepadButton button, long timestamp)
        {
            if (!IsValid(button))
                return;
            int index = (int)button;
            if (_states[index].Down)
                return;
            _states[index].Down = true;
            _states[index].Suppressed = true;
            _states[index].DownTicks = timestamp;
        }

        /// <summary>
        /// Polled with the current time to emit timed events for held, unsuppressed buttons.
        /// </summary>
        public void Update(long now, List<GHGamepadButtonEvent> output)
        {
            long longDelay = SecondsToTicks(_timing.LongPressSeconds);
            // At least one tick, so the next repeat always lies in the future.
            long repeatInterval = Math.Max(1, SecondsToTicks(_timing.RepeatIntervalSeconds));
            for (int index = 0; index < _states.Length; index++)
            {
                if (!_states[index].Down || _states[index].Suppressed)
                    continue;
                var button = (GHGamepadButton)index;
                // The long-press event carries the threshold time rather than now, so a late poll
                // still reports when the hold crossed the limit.
                if (!_states[index].LongFired && now >= _states[index].DownTicks + longDelay)
                {
                    _states[index].LongFired = true;
                    output.Add(MakeEvent(button, GHGamepadButtonEventKind.LongPressed,
                        _states[index].DownTicks + longDelay, _timing.LongPressSeconds, 0, false));
                }
                if (IsRepeatable(button) && now >= _states[index].NextRepeatTicks)
                {
                    _states[index].RepeatCount++;
                    output.Add(MakeEvent(button, GHGamepadButtonEventKind.Repeat, now,
                        HeldSeconds(index, now), _states[index].RepeatCount, false));
                    // Advances from the scheduled time to keep a steady cadence; if polling fell
                    // more than an interval behind, it resyncs to now plus one interval, so one
                    // Update emits at most one Repeat per button. With a 100-tick interval, due at
                    // 1000 and polled at 1350, one Repeat is sent and the next is due at 1450.
                    _states[index].NextRepeatTicks += repeatInterval;
                    if (_states[index].NextRepeatTicks <= now)
                        _states[index].NextRepeatTicks = now + repeatInterval;
                }
            }
        }

        /// <summary>
        /// Reports every active press as a cancelled Released, with no ShortPressed or LongPressed,
        /// then suppresses it so the later physical release makes no second event.
        /// </summary>
        public void CancelAll(long now, List<GHGamepadButtonEvent> output)
        {
            for (int index = 0; index < _states.Length; index++)
            {
                if (!_states[index].Down || _states[index].Suppressed)
                    continue;
                output.Add(MakeEvent((GHGamepadButton)index, GHGamepadButtonEventKind.Released,
                    now, HeldSeconds(index, now), 0, true));
                _states[index].Suppressed = true;
            }
        }

        /// <summary>
        /// Clears all button records but keeps the press counter, so later PressIds do not reuse
        /// earlier ones until it wraps.
        /// </summary>
        public void Reset()
        {
            Array.Clear(_states, 0, _states.Length);
        }

        /// <summary>
        /// PressId is read from the button's current record, tying together all events from one
        /// press.
        /// </summary>
        private GHGamepadButtonEvent MakeEvent(GHGamepadButton button,
            GHGamepadButtonEventKind kind, long timestamp, double heldSeconds,
            int repeatCount, bool cancelled)
        {
            return new GHGamepadButtonEvent
            {
                Button = button,
                Kind = kind,
                PressId = _states[(int)button].PressId,
                Timestamp = timestamp,
                HeldSeconds = heldSeconds,
                RepeatCount = repeatCount,
                IsCancelled = cancelled,
                RevealsUi = false,
            };
        }

        /// <summary>
        /// Negative elapsed time, from timestamps that arrive out of order, is reported as zero.
        /// </summary>
        private double HeldSeconds(int index, long timestamp)
        {
            long delta = timestamp - _states[index].DownTicks;
            return delta > 0 ? delta / (double)_ticksPerSecond : 0.0;
        }

        /// <summary>
        /// Truncates toward zero.
        /// </summary>
        private long SecondsToTicks(double seconds)
        {
            return (long)(seconds * _ticksPerSecond);
        }

        private static bool IsValid(GHGamepadButton button)
        {
            return (int)button >= 0 && (int)button < ButtonCount;
        }
    }

    // Active input ownership; hardware arrival order alone cannot preempt a controller.
    public sealed class GHGamepadControllerSelector
    {
        /// <summary>
        /// Kept in insertion order; every lookup is a linear scan by Id.
        /// </summary>
        private readonly List<GHGamepadControllerInfo> _controllers =
            new List<GHGamepadControllerInfo>();
        /// <summary>
        /// -1 when no primary controller is active.
        /// </summary>
        private int _activeId = -1;

        public int Count
        {
            get { return _controllers.Count; }
        }

        public int ActiveId
        {
            get { return _activeId; }
        }

        public GHGamepadControllerInfo Active
        {
            get { return Find(_activeId); }
        }

        public GHGamepadStyle Style
        {
            get
            {
                var active = Active;
                return active == null ? GHGamepadStyle.Generic : active.Style;
            }
        }

        /// <summary>
        /// Starts from the active controller's capabilities, or defaults when none is active, and
        /// reports grips if any auxiliary controller has them, since auxiliary controllers always
        /// deliver input.
        /// </summary>
        public GHGamepadCapabilities Capabilities
        {
            get
            {
                var active = Active;
                GHGamepadCapabilities result = active == null
                    ? new GHGamepadCapabilities()
                    : active.Capabilities;
                foreach (var controller in _controllers)
                {
                    if (controller.IsAuxiliary && controller.Capabilities.HasGrips)
                        result.HasGrips = true;
                }
                return result;
            }
        }

        public GHGamepadControllerInfo Find(int controllerId)
        {
            foreach (var controller in _controllers)
            {
                if (controller.Id == controllerId)
                    return controller;
            }
            return null;
        }

        public bool IsAuxiliary(int controllerId)
        {
            var found = Find(controllerId);
            return found != null && found.IsAuxiliary;
        }

        /// <summary>
        /// A re-added Id replaces the old entry and moves to the end. A non-auxiliary controller
        /// becomes active only when no active one is present, so a newly connected pad does not
        /// take over from one in use.
        /// </summary>
        public void Add(GHGamepadControllerInfo info)
        {
            if (info == null)
                return;
            var found = Find(info.Id);
            if (found != null)
                _controllers.Remove(found);
            _controllers.Add(info);
            if (!info.IsAuxiliary && Find(_activeId) == null)
                _activeId = info.Id;
        }

        /// <summary>
        /// Returns true only when the removed controller was the active one; the active slot then
        /// stays empty until Add or NoteActivity fills it.
        /// </summary>
        public bool Remove(int controllerId)
        {
            var found = Find(controllerId);
            if (found == null)
                return false;
            _controllers.Remove(found);
            if (_activeId != controllerId)
                return false;
            _activeId = -1;
            return true;
        }

        /// <summary>
        /// Hands ownership to a known, non-auxiliary controller that produced input. Returns true
        /// when it took over from another controller still present, and false when it only filled
        /// an empty slot or nothing changed.
        /// </summary>
        public bool NoteActivity(int controllerId)
        {
            var found = Find(controllerId);
            if (found == null || found.IsAuxiliary || controllerId == _activeId)
                return false;
            bool wasDuringSession = Find(_activeId) != null;
            _activeId = controllerId;
            return wasDuringSession;
        }

        /// <summary>
        /// Auxiliary controllers always pass input through; primary ones only while active.
        /// </summary>
        public bool Delivers(int controllerId)
        {
            var found = Find(controllerId);
            return found != null && (found.IsAuxiliary || controllerId == _activeId);
        }

        public void Clear()
        {
            _controllers.Clear();
            _activeId = -1;
        }
    }
}
