using System;
using System.Collections.Generic;
using GnollHackX;

namespace GnollHackM
{
    /// <summary>
    /// Turns one device's input_event stream into gamepad state through GHGamepadStateDiffer: the
    /// events of a frame are staged and committed at its SYN_REPORT. After SYN_DROPPED the staged
    /// frame is dropped, events are ignored up to and including the next SYN_REPORT, and
    /// NeedsResync asks the owner for a snapshot (ApplySnapshot).
    /// </summary>
    internal sealed class GHEvdevDecoder
    {
        private readonly GHEvdevLayout _layout;
        private readonly int _controllerId;
        private readonly GHGamepadStateDiffer _differ;
        private readonly float[] _stick = new float[4];
        private bool _dropping;

        public GHEvdevDecoder(GHEvdevLayout layout, int controllerId)
        {
            _layout = layout;
            _controllerId = controllerId;
            _differ = new GHGamepadStateDiffer(layout.Capabilities.HasTriggers);
        }

        public GHEvdevLayout Layout
        {
            get { return _layout; }
        }

        /// <summary>Set by SYN_DROPPED until a snapshot is applied.</summary>
        public bool NeedsResync { get; private set; }

        public void Feed(GHEvdevInputEvent e, long ticks, IGHGamepadInputSink sink)
        {
            if (e.Type == GHEvdevProtocol.EV_SYN)
            {
                if (e.Code == GHEvdevProtocol.SYN_DROPPED)
                {
                    _differ.RevertPending();
                    _dropping = true;
                    NeedsResync = true;
                }
                else if (e.Code == GHEvdevProtocol.SYN_REPORT)
                {
                    if (_dropping)
                    {
                        _dropping = false;
                        _differ.RevertPending();
                    }
                    else
                    {
                        _differ.Commit(_controllerId, ticks, sink);
                    }
                }
                return;
            }
            if (_dropping)
                return;
            if (e.Type == GHEvdevProtocol.EV_KEY)
            {
                GHGamepadButton button;
                if (_layout.TryGetButton(e.Code, out button))
                    _differ.SetButton(button, e.Value != 0);
            }
            else if (e.Type == GHEvdevProtocol.EV_ABS)
            {
                StageAxis(e.Code, e.Value);
            }
        }

        /// <summary>Drops the staged frame and any drop in progress (the owner takes a snapshot next).</summary>
        public void DiscardPending()
        {
            _differ.RevertPending();
            _dropping = false;
        }

        /// <summary>
        /// Takes the state from EVIOCGKEY bits and EVIOCGABS values (by axis code) and reports it:
        /// every axis, and the buttons that changed unless silent.
        /// </summary>
        public void ApplySnapshot(byte[] keyState, int[] absValues, long nowTicks, IGHGamepadInputSink sink, bool silent)
        {
            // A button on two codes (a grip and a paddle) is down when either is.
            var down = new bool[20];
            foreach (KeyValuePair<int, GHGamepadButton> entry in _layout.Buttons)
                down[(int)entry.Value] |= GHEvdevProtocol.TestBit(keyState, entry.Key);
            foreach (GHGamepadButton button in _layout.Buttons.Values)
                _differ.SetButton(button, down[(int)button]);
            for (int code = 0; code < 64 && absValues != null && code < absValues.Length; code++)
            {
                if (_layout.HasAxis(code))
                    StageAxis(code, absValues[code]);
            }
            _differ.CommitSnapshot(_controllerId, nowTicks, sink, silent);
            NeedsResync = false;
        }

        private void StageAxis(int code, int value)
        {
            float normalized = _layout.Normalize(code, value);
            switch (_layout.GetRole(code))
            {
                case GHEvdevLayout.AxisRole.LeftX: _stick[0] = normalized; break;
                case GHEvdevLayout.AxisRole.LeftY: _stick[1] = normalized; break;
                case GHEvdevLayout.AxisRole.RightX: _stick[2] = normalized; break;
                case GHEvdevLayout.AxisRole.RightY: _stick[3] = normalized; break;
                case GHEvdevLayout.AxisRole.LeftTrigger: _differ.SetTrigger(false, normalized); return;
                case GHEvdevLayout.AxisRole.RightTrigger: _differ.SetTrigger(true, normalized); return;
                case GHEvdevLayout.AxisRole.HatX:
                    _differ.SetButton(GHGamepadButton.DPadLeft, normalized < 0);
                    _differ.SetButton(GHGamepadButton.DPadRight, normalized > 0);
                    return;
                case GHEvdevLayout.AxisRole.HatY:
                    _differ.SetButton(GHGamepadButton.DPadUp, normalized < 0);
                    _differ.SetButton(GHGamepadButton.DPadDown, normalized > 0);
                    return;
                default:
                    return;
            }
            _differ.SetStick(0, _stick[0], _stick[1]);
            _differ.SetStick(1, _stick[2], _stick[3]);
        }
    }

    /// <summary>Event timestamps to Stopwatch ticks.</summary>
    internal static class GHEvdevClock
    {
        /// <summary>
        /// A CLOCK_MONOTONIC event time is the Stopwatch's own time base on Linux. The read time is
        /// used instead (outside = true) for a realtime clock, or for an event time after the read
        /// or more than a second before it.
        /// </summary>
        public static long ToTicks(long seconds, long microseconds, bool monotonic, long readTicks, long frequency, out bool outside)
        {
            outside = true;
            if (!monotonic || frequency <= 0 || seconds < 0 || seconds > long.MaxValue / frequency - 1)
                return readTicks;
            long ticks = seconds * frequency + microseconds * frequency / 1000000;
            if (ticks > readTicks || readTicks - ticks > frequency)
                return readTicks;
            outside = false;
            return ticks;
        }
    }
}
