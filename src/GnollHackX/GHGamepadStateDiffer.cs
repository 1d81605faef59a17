/*
 * Collects one controller's full state into a pending copy, then on commit compares it with the
 * last committed copy and reports only the differences to an IGHGamepadInputSink. Callers fill
 * pending state with SetButton, SetStick and SetTrigger, then call Commit or CommitSnapshot, which
 * send events and make pending the new committed state; RevertPending instead throws pending
 * changes away. The sink receives button events first, in bit order, then stick and trigger
 * values.
 */
using System;

namespace GnollHackX
{
    // Converts complete SDL state snapshots into low-level button/axis checkpoints.
    public sealed class GHGamepadStateDiffer
    {
        /// <summary>
        /// Buttons are stored as bits of a uint, so only enum values 0 to 19 are tracked; others
        /// are ignored.
        /// </summary>
        private const int PhysicalButtonCount = 20;
        private readonly bool _hasTriggers;
        private uint _pendingButtons;
        private uint _committedButtons;
        /// <summary>
        /// Axis slots: 0 and 1 are left stick x and y, 2 and 3 right stick x and y, 4 the left
        /// trigger and 5 the right trigger.
        /// </summary>
        private readonly float[] _pendingAxes = new float[6];
        private readonly float[] _committedAxes = new float[6];

        public GHGamepadStateDiffer(bool hasTriggers)
        {
            _hasTriggers = hasTriggers;
        }

        public uint CommittedButtons
        {
            get { return _committedButtons; }
        }

        public void SetButton(GHGamepadButton button, bool down)
        {
            if ((int)button < 0 || (int)button >= PhysicalButtonCount)
                return;
            uint bit = 1u << (int)button;
            if (down)
                _pendingButtons |= bit;
            else
                _pendingButtons &= ~bit;
        }

        public bool IsPendingDown(GHGamepadButton button)
        {
            if ((int)button < 0 || (int)button >= PhysicalButtonCount)
                return false;
            return (_pendingButtons & (1u << (int)button)) != 0;
        }

        /// <summary>
        /// Both components of a stick are stored together, so the sink always gets them as one
        /// pair.
        /// </summary>
        public void SetStick(int stick, float x, float y)
        {
            if (stick != 0 && stick != 1)
                return;
            _pendingAxes[2 * stick] = x;
            _pendingAxes[2 * stick + 1] = y;
        }

        public void SetTrigger(bool right, float value)
        {
            // Trigger values are stored even without triggers but are never emitted then.
            _pendingAxes[right ? 5 : 4] = value;
        }

        /// <summary>
        /// Axes are compared exactly, so any change in a float value is reported.
        /// </summary>
        public void Commit(int controllerId, long timestamp, IGHGamepadInputSink sink)
        {
            uint changed = _pendingButtons ^ _committedButtons;
            if (changed != 0)
            {
                for (int bit = 0; bit < PhysicalButtonCount; bit++)
                {
                    uint buttonBit = 1u << bit;
                    if ((changed & buttonBit) != 0)
                        sink.Button(controllerId, (GHGamepadButton)bit,
                            (_pendingButtons & buttonBit) != 0, timestamp);
                }
            }
            EmitAxes(controllerId, timestamp, sink, false);
            CopyPendingToCommitted();
        }

        /// <summary>
        /// Reports every stick and trigger value whether or not it changed. With silentButtons,
        /// pending buttons are adopted without events, so the sink only hears of them through later
        /// changes.
        /// </summary>
        public void CommitSnapshot(int controllerId, long timestamp,
            IGHGamepadInputSink sink, bool silentButtons)
        {
            if (silentButtons)
                _committedButtons = _pendingButtons;
            uint changed = _pendingButtons ^ _committedButtons;
            for (int bit = 0; bit < PhysicalButtonCount && changed != 0; bit++)
            {
                uint buttonBit = 1u << bit;
                if ((changed & buttonBit) != 0)
                    sink.Button(controllerId, (GHGamepadButton)bit,
                        (_pendingButtons & buttonBit) != 0, timestamp);
            }
            EmitAxes(controllerId, timestamp, sink, true);
            CopyPendingToCommitted();
        }

        /// <summary>
        /// Undoes every pending change made since the last commit.
        /// </summary>
        public void RevertPending()
        {
            _pendingButtons = _committedButtons;
            Array.Copy(_committedAxes, _pendingAxes, _pendingAxes.Length);
        }

        private void EmitAxes(int controllerId, long timestamp,
            IGHGamepadInputSink sink, bool all)
        {
            for (int stick = 0; stick < 2; stick++)
            {
                int index = 2 * stick;
                if (all || _pendingAxes[index] != _committedAxes[index]
                    || _pendingAxes[index + 1] != _committedAxes[index + 1])
                    sink.Stick(controllerId, stick, _pendingAxes[index],
                        _pendingAxes[index + 1], timestamp);
            }
            if (!_hasTriggers)
                return;
            if (all || _pendingAxes[4] != _committedAxes[4])
                sink.Trigger(controllerId, false, _pendingAxes[4], timestamp);
            if (all || _pendingAxes[5] != _committedAxes[5])
                sink.Trigger(controllerId, true, _pendingAxes[5], timestamp);
        }

        private void CopyPendingToCommitted()
        {
            _committedButtons = _pendingButtons;
            Array.Copy(_pendingAxes, _committedAxes, _pendingAxes.Length);
        }
    }
}
