using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GnollHackX
{
    /// <summary>
    /// The gamepad input of the program, on the UI thread: runs the registered backends, tracks
    /// their controllers (GHGamepadControllerSelector picks the one that delivers), turns button
    /// edges, stick directions and trigger presses into button events (GHGamepadButtonTracker)
    /// and hands them to ButtonEvent. A press makes the gamepad active; mouse or keyboard use
    /// (NoteNonGamepadInput) makes it inactive. StateChanged follows IsAvailable, IsEnabled,
    /// IsActive and the active controller.
    /// </summary>
    public static class GHGamepadService
    {
        // Stick magnitude that counts as full deflection.
        private const float OuterDeadzone = 0.95f;

        private sealed class Registration : IGHGamepadInputSink
        {
            public readonly IGHGamepadBackend Backend;
            public readonly bool PausedWhileInactive;

            public Registration(IGHGamepadBackend backend, bool pausedWhileInactive)
            {
                Backend = backend;
                PausedWhileInactive = pausedWhileInactive;
            }

            public void ControllerAdded(GHGamepadControllerInfo info) { OnControllerAdded(info); }
            public void ControllerRemoved(int controllerId) { OnControllerRemoved(controllerId); }
            public void Button(int controllerId, GHGamepadButton button, bool down, long timestamp) { OnEdge(controllerId, button, down, timestamp); }
            public void Stick(int controllerId, int stick, float x, float y, long timestamp) { OnStick(controllerId, stick, x, y, timestamp); }
            public void Trigger(int controllerId, bool right, float value, long timestamp) { OnTrigger(controllerId, right, value, timestamp); }
        }

        // Per controller: the stick directions and triggers that count as pressed.
        private sealed class ControllerState
        {
            public readonly int[] DirectionMask = new int[2];
            public readonly bool[] TriggerDown = new bool[2];
            public readonly float[] RightStick = new float[2];
            public float InnerDeadzone;
        }

        private static readonly List<Registration> _backends = new List<Registration>();
        private static readonly GHGamepadControllerSelector _selector = new GHGamepadControllerSelector();
        private static readonly Dictionary<int, ControllerState> _controllers = new Dictionary<int, ControllerState>();
        private static readonly GHGamepadButtonTracker _tracker = new GHGamepadButtonTracker(GHGamepadTiming.Default, Stopwatch.Frequency);
        private static readonly List<GHGamepadButtonEvent> _events = new List<GHGamepadButtonEvent>();
        private static bool _enabled = true;
        private static bool _active;
        private static bool _windowActive = true;
        private static long _lastPollTicks;

        /// <summary>Raised when IsAvailable, IsEnabled, IsActive or the active controller changes.</summary>
        public static event Action StateChanged;

        /// <summary>Each button event, in order; the press that makes the gamepad active has RevealsUi.</summary>
        public static event Action<GHGamepadButtonEvent> ButtonEvent;

        /// <summary>Each poll: the active controller's sticks and the seconds since the previous poll.</summary>
        public static event Action<GHGamepadSticks, double> SticksUpdated;

        /// <summary>A controller (or the key bridge) is connected.</summary>
        public static bool IsAvailable
        {
            get { return _selector.Count > 0; }
        }

        /// <summary>The user's switch: while off, input is dropped and nothing becomes active.</summary>
        public static bool IsEnabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled)
                    return;
                int before = GetState();
                _enabled = value;
                if (!value)
                {
                    _tracker.CancelAll(Stopwatch.GetTimestamp(), _events);
                    _active = false;
                }
                Deliver();
                NotifyIfChanged(before);
            }
        }

        /// <summary>Gamepad input came after the last mouse or keyboard use.</summary>
        public static bool IsActive
        {
            get { return _active; }
        }

        public static bool RegisterBackend(IGHGamepadBackend backend, out string error)
        {
            return RegisterBackend(backend, false, out error);
        }

        /// <summary>
        /// Starts the backend and runs it from Poll. A backend pausedWhileInactive is not pumped while
        /// the window is inactive (it reads devices that deliver to every window) and is resynced
        /// when the window is active again. Returns false with the backend's reason when it does not
        /// start; a backend already registered stays as it is.
        /// </summary>
        public static bool RegisterBackend(IGHGamepadBackend backend, bool pausedWhileInactive, out string error)
        {
            error = null;
            if (backend == null)
            {
                error = "no backend";
                return false;
            }
            foreach (Registration registered in _backends)
            {
                if (registered.Backend == backend)
                    return true;
            }
            int before = GetState();
            var registration = new Registration(backend, pausedWhileInactive);
            if (!backend.Start(registration, out error))
                return false;
            _backends.Add(registration);
            Deliver();
            NotifyIfChanged(before);
            return true;
        }

        /// <summary>Stops every backend, also when one of them throws; the first exception follows.</summary>
        public static void StopAllBackends()
        {
            int before = GetState();
            Exception failure = null;
            Registration[] registrations = _backends.ToArray();
            _backends.Clear();
            foreach (Registration registration in registrations)
            {
                try
                {
                    registration.Backend.Stop();
                }
                catch (Exception ex)
                {
                    if (failure == null)
                        failure = ex;
                }
            }
            _selector.Clear();
            _controllers.Clear();
            _tracker.CancelAll(Stopwatch.GetTimestamp(), _events);
            _active = false;
            Deliver();
            NotifyIfChanged(before);
            if (failure != null)
                throw failure;
        }

        /// <summary>Once per frame: pumps the backends, then sends the events that came due.</summary>
        public static void Poll(long nowTicks)
        {
            int before = GetState();
            foreach (Registration registration in _backends.ToArray())
            {
                if (registration.PausedWhileInactive && !_windowActive)
                    continue;
                registration.Backend.Pump(nowTicks);
            }
            _tracker.Update(nowTicks, _events);
            Deliver();
            NotifyIfChanged(before);
            double dtSeconds = _lastPollTicks == 0 ? 0 : Math.Max(0, (double)(nowTicks - _lastPollTicks) / Stopwatch.Frequency);
            _lastPollTicks = nowTicks;
            SticksUpdated?.Invoke(GetSticks(), dtSeconds);
        }

        // Only the active controller's sticks count; while input is off or the window inactive they are neutral.
        private static GHGamepadSticks GetSticks()
        {
            ControllerState state;
            if (!_enabled || !_windowActive || !_controllers.TryGetValue(_selector.ActiveId, out state))
                return new GHGamepadSticks();
            return new GHGamepadSticks(state.RightStick[0], state.RightStick[1]);
        }

        /// <summary>
        /// Leaving the window cancels the live presses; coming back resyncs the backends, so what
        /// happened meanwhile fires nothing.
        /// </summary>
        public static void SetWindowActive(bool active)
        {
            if (active == _windowActive)
                return;
            _windowActive = active;
            int before = GetState();
            long now = Stopwatch.GetTimestamp();
            if (!active)
                _tracker.CancelAll(now, _events);
            else
            {
                foreach (Registration registration in _backends.ToArray())
                    registration.Backend.Resync(now);
            }
            Deliver();
            NotifyIfChanged(before);
        }

        /// <summary>Mouse or keyboard use: the gamepad is no longer the active input.</summary>
        public static void NoteNonGamepadInput(string reason)
        {
            if (!_active)
                return;
            int before = GetState();
            _active = false;
            WriteLog("GAMEPAD inactive: " + reason);
            NotifyIfChanged(before);
        }

        private static void OnControllerAdded(GHGamepadControllerInfo info)
        {
            if (info == null)
                return;
            _selector.Add(info);
            var state = new ControllerState();
            state.InnerDeadzone = info.InnerDeadzone;
            _controllers[info.Id] = state;
        }

        private static void OnControllerRemoved(int controllerId)
        {
            _controllers.Remove(controllerId);
            // The presses of the active controller end with it.
            if (_selector.Remove(controllerId))
                _tracker.CancelAll(Stopwatch.GetTimestamp(), _events);
            if (_selector.Count == 0)
                _active = false;
        }

        private static void OnEdge(int controllerId, GHGamepadButton button, bool down, long timestamp)
        {
            if (!_enabled)
                return;
            // A press on another connected controller takes over; the old one's presses end.
            if (down && _selector.NoteActivity(controllerId))
            {
                _tracker.CancelAll(timestamp, _events);
                WriteLog("GAMEPAD active controller cid=" + controllerId + " (" + button + ")");
            }
            if (!_selector.Delivers(controllerId))
                return;
            if (down)
                _tracker.Down(button, timestamp, _events);
            else
                _tracker.Up(button, timestamp, _events);
        }

        private static void OnStick(int controllerId, int stick, float x, float y, long timestamp)
        {
            ControllerState state;
            if ((stick != 0 && stick != 1) || !_controllers.TryGetValue(controllerId, out state))
                return;
            float outX;
            float outY;
            float magnitude = GHGamepadMath.ApplyRadialDeadzone(x, y, state.InnerDeadzone, OuterDeadzone, out outX, out outY);
            int previous = state.DirectionMask[stick];
            int mask = GHGamepadMath.UpdateDirectionMask(previous, outX, outY, magnitude, GHGamepadTiming.Default);
            state.DirectionMask[stick] = mask;
            if (stick == 1)
            {
                state.RightStick[0] = outX;
                state.RightStick[1] = outY;
            }
            var first = stick == 0 ? GHGamepadButton.LeftStickUp : GHGamepadButton.RightStickUp;
            // Direction bits Up, Down, Left, Right follow the button order of each stick.
            for (int bit = 0; bit < 4; bit++)
            {
                int flag = 1 << bit;
                if ((previous & flag) != (mask & flag))
                    OnEdge(controllerId, first + bit, (mask & flag) != 0, timestamp);
            }
        }

        private static void OnTrigger(int controllerId, bool right, float value, long timestamp)
        {
            ControllerState state;
            if (!_controllers.TryGetValue(controllerId, out state))
                return;
            int index = right ? 1 : 0;
            bool down = GHGamepadMath.UpdateTriggerButton(state.TriggerDown[index], value, GHGamepadTiming.Default);
            if (down == state.TriggerDown[index])
                return;
            state.TriggerDown[index] = down;
            OnEdge(controllerId, right ? GHGamepadButton.RT : GHGamepadButton.LT, down, timestamp);
        }

        private static void Deliver()
        {
            if (_events.Count == 0)
                return;
            GHGamepadButtonEvent[] batch = _events.ToArray();
            _events.Clear();
            foreach (GHGamepadButtonEvent e in batch)
            {
                if (!_active && _enabled && e.Kind == GHGamepadButtonEventKind.Pressed)
                {
                    _active = true;
                    e.RevealsUi = true;
                    WriteLog("GAMEPAD active: " + e.Button + " pressed");
                }
                ButtonEvent?.Invoke(e);
            }
        }

        private static int GetState()
        {
            return (IsAvailable ? 1 : 0) | (_enabled ? 2 : 0) | (_active ? 4 : 0) | ((_selector.ActiveId + 1) << 3);
        }

        private static void NotifyIfChanged(int before)
        {
            if (GetState() != before)
                StateChanged?.Invoke();
        }

        private static void WriteLog(string line)
        {
            try
            {
                Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
                // No console: the GnollHack log still gets the line.
            }
            GHApp.MaybeWriteGHLog(line);
        }
    }
}
