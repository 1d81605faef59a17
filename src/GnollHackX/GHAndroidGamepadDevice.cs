/*
 * Tracks one Android controller. OnKey and OnAxes update held-button, hat and analog-channel
 * state, and Pump later passes queued button edges and any changed stick or trigger values to a
 * sink. A key and the matching hat side count as one D-pad button, so an edge is queued only when
 * their combined state flips. Resync swallows the later release of buttons held at that moment,
 * InputLost zeroes channels and latches deflected ones, and Clear resets everything.
 */
using System;
using System.Collections.Generic;

namespace GnollHackX;

/// <summary>
/// Android KeyEvent and MotionEvent state for one physical device.  Keys and hat sides are merged
/// per button; button edges are queued and, together with changed sticks and triggers, delivered on Pump.
/// </summary>
public sealed class GHAndroidGamepadDevice
{
	/// <summary>
	/// _keyDown and _suppressed are indexed by the button's integer value, so every mapped button
	/// must cast into 0..19.
	/// </summary>
	const int ButtonCount = 20;
	const int HatSideCount = 4;
	/// <summary>
	/// Channels 0 and 1 are sticks; 2 and 3 are triggers whose value lives in the X array, with Y
	/// held at zero.
	/// </summary>
	const int ChannelCount = 4;
	const int LeftTriggerChannel = 2;
	const int RightTriggerChannel = 3;

	readonly int _controllerId;
	readonly GHAndroidDeviceLayout _layout;
	long _axisTimestamp;
	readonly bool[] _keyDown = new bool[ButtonCount];
	readonly bool[] _hatDown = new bool[HatSideCount];
	/// <summary>
	/// Set by Resync for buttons held at that time; the next release of such a button is swallowed
	/// instead of queued.
	/// </summary>
	readonly bool[] _suppressed = new bool[ButtonCount];
	readonly List<Edge> _queue = [];

	readonly float[] _valueX = new float[ChannelCount];
	readonly float[] _valueY = new float[ChannelCount];
	readonly float[] _emittedX = new float[ChannelCount];
	readonly float[] _emittedY = new float[ChannelCount];
	readonly bool[] _forceEmit = new bool[ChannelCount];
	/// <summary>
	/// Set by InputLost for channels deflected at or past their release threshold; while set, new
	/// samples are ignored until the input falls below that threshold.
	/// </summary>
	readonly bool[] _latched = new bool[ChannelCount];

	readonly record struct Edge(GHGamepadButton Button, bool Down, long Timestamp);

	public GHAndroidGamepadDevice(int controllerId, GHAndroidDeviceLayout layout)
	{
		if (layout is null) throw new ArgumentNullException(nameof(layout));
		_controllerId = controllerId;
		_layout = layout;
	}

	public int ControllerId => _controllerId;

	public GHAndroidKeyResult OnKey(int keyCode, bool down, int repeatCount, long timestamp)
	{
		if (!GHAndroidGamepadMapping.TryMapKey(keyCode, out GHGamepadButton button))
			return GHAndroidKeyResult.NotMapped;
		// With analog triggers the trigger values come from OnAxes, so the digital LT and RT keys
		// are dropped.
		if (_layout.AnalogTriggers && (button == GHGamepadButton.LT || button == GHGamepadButton.RT))
			return GHAndroidKeyResult.Ignored;

		int index = (int)button;
		// Read before _keyDown changes, so pressing a key whose hat side already holds the button
		// queues no second down edge.
		bool mergedBefore = IsMergedDown(index);
		if (down)
		{
			// System repeats and a second down without an up report Repeat and queue nothing.
			if (repeatCount > 0 || _keyDown[index]) return GHAndroidKeyResult.Repeat;
			_keyDown[index] = true;
			if (!mergedBefore) Enqueue(button, true, timestamp);
			return GHAndroidKeyResult.Edge;
		}

		if (!_keyDown[index]) return GHAndroidKeyResult.UnmatchedUp;
		_keyDown[index] = false;
		if (IsMergedDown(index)) return GHAndroidKeyResult.Edge;
		if (_suppressed[index])
		{
			_suppressed[index] = false;
			return GHAndroidKeyResult.Suppressed;
		}
		Enqueue(button, false, timestamp);
		return GHAndroidKeyResult.Edge;
	}

	public void OnAxes(GHAndroidAxisSample sample, long timestamp)
	{
		_axisTimestamp = timestamp;
		StoreStick(0, sample.X, sample.Y);
		if (_layout.Axes == GHAndroidAxisLayout.StandardAndroid)
			StoreStick(1, sample.Z, sample.Rz);
		else
			StoreStick(1, sample.Rx, sample.Ry);

		if (_layout.AnalogTriggers)
		{
			float lt;
			float rt;
			// Linux layouts carry the triggers on Z and Rz, rescaled with the device's ranges;
			// otherwise the larger of trigger and brake or gas wins, so LTrigger 0.2 with Brake
			// 0.7 gives 0.7.
			if (_layout.Axes == GHAndroidAxisLayout.LinuxGamepad)
			{
				lt = GHAndroidGamepadMapping.RescaleTrigger(sample.Z, _layout.ZMin, _layout.ZMax);
				rt = GHAndroidGamepadMapping.RescaleTrigger(sample.Rz, _layout.RzMin, _layout.RzMax);
			}
			else
			{
				lt = GHGamepadMath.Clamp(Math.Max(sample.LTrigger, sample.Brake), 0f, 1f);
				rt = GHGamepadMath.Clamp(Math.Max(sample.RTrigger, sample.Gas), 0f, 1f);
			}
			StoreTrigger(LeftTriggerChannel, lt);
			StoreTrigger(RightTriggerChannel, rt);
		}

		// Negative HatY is up: HatY -1 gives DPadUp a component of 1 and DPadDown -1.
		UpdateHatSide(GHGamepadButton.DPadUp, -sample.HatY, timestamp);
		UpdateHatSide(GHGamepadButton.DPadDown, sample.HatY, timestamp);
		UpdateHatSide(GHGamepadButton.DPadLeft, -sample.HatX, timestamp);
		UpdateHatSide(GHGamepadButton.DPadRight, sample.HatX, timestamp);
	}

	public void Pump(IGHGamepadInputSink? sink)
	{
		// A null sink drops queued edges, but changed channel values stay unsent and still go out
		// on the next Pump that has a sink.
		if (sink is null)
		{
			_queue.Clear();
			return;
		}
		for (int i = 0; i < _queue.Count; i++)
		{
			Edge edge = _queue[i];
			sink.Button(_controllerId, edge.Button, edge.Down, edge.Timestamp);
		}
		_queue.Clear();

		for (int channel = 0; channel < ChannelCount; channel++)
		{
			if (IsTrigger(channel) && !_layout.AnalogTriggers) continue;
			if (_forceEmit[channel] || _valueX[channel] != _emittedX[channel] ||
				_valueY[channel] != _emittedY[channel])
				Emit(sink, channel, _axisTimestamp);
		}
	}

	/// <summary>
	/// Drops pending edges, marks every button held now so its eventual release is swallowed, and
	/// sends all active channels whether or not they changed.
	/// </summary>
	public void Resync(IGHGamepadInputSink? sink, long timestamp)
	{
		_queue.Clear();
		for (int i = 0; i < ButtonCount; i++)
			if (IsMergedDown(i)) _suppressed[i] = true;
		if (sink is null) return;

		for (int channel = 0; channel < ChannelCount; channel++)
			if (!IsTrigger(channel) || _layout.AnalogTriggers)
				Emit(sink, channel, timestamp);
	}

	public void InputLost(long timestamp)
	{
		GHGamepadTiming timing = GHGamepadTiming.Default;
		for (int channel = 0; channel < ChannelCount; channel++)
		{
			float release = IsTrigger(channel) ? timing.TriggerRelease : timing.DirectionRelease;
			// Only channels at or past their release threshold latch, but every channel is zeroed
			// and forced out on the next Pump.
			if (Magnitude(channel) >= release)
				_latched[channel] = true;
			_valueX[channel] = 0f;
			_valueY[channel] = 0f;
			_forceEmit[channel] = true;
		}
		_axisTimestamp = timestamp;
		// Held hat sides are released through SetHatSide, which may queue up edges; key state is
		// left untouched.
		for (int side = 0; side < HatSideCount; side++)
			if (_hatDown[side]) SetHatSide(GHGamepadButton.DPadUp + side, false, timestamp);
	}

	public void Clear()
	{
		Array.Clear(_keyDown, 0, _keyDown.Length);
		Array.Clear(_hatDown, 0, _hatDown.Length);
		Array.Clear(_suppressed, 0, _suppressed.Length);
		_queue.Clear();
		Array.Clear(_valueX, 0, ChannelCount);
		Array.Clear(_valueY, 0, ChannelCount);
		Array.Clear(_emittedX, 0, ChannelCount);
		Array.Clear(_emittedY, 0, ChannelCount);
		// The zeroed channels go out on the next Pump, so a sink lets go of a held deflection.
		Array.Fill(_forceEmit, true);
		Array.Clear(_latched, 0, ChannelCount);
		_axisTimestamp = 0;
	}

	void StoreStick(int channel, float x, float y)
	{
		if (_latched[channel])
		{
			// A latched stick keeps its zeroed value until the raw magnitude falls below
			// DirectionRelease; that sample unlatches and is stored.
			if (Math.Sqrt(x * (double)x + y * (double)y) >= GHGamepadTiming.Default.DirectionRelease) return;
			_latched[channel] = false;
		}
		_valueX[channel] = x;
		_valueY[channel] = y;
	}

	void StoreTrigger(int channel, float value)
	{
		if (_latched[channel])
		{
			if (value >= GHGamepadTiming.Default.TriggerRelease) return;
			_latched[channel] = false;
		}
		_valueX[channel] = value;
		_valueY[channel] = 0f;
	}

	void UpdateHatSide(GHGamepadButton button, float component, long timestamp)
	{
		int side = button - GHGamepadButton.DPadUp;
		// A side goes down at 0.5 and stays down until the component falls below 0.3, so 0.4 keeps
		// whatever state the side already has.
		bool down = _hatDown[side] ? component >= 0.3f : component >= 0.5f;
		if (down != _hatDown[side]) SetHatSide(button, down, timestamp);
	}

	void SetHatSide(GHGamepadButton button, bool down, long timestamp)
	{
		int index = (int)button;
		bool before = IsMergedDown(index);
		_hatDown[index - (int)GHGamepadButton.DPadUp] = down;
		bool after = IsMergedDown(index);
		if (after == before) return;
		if (!after && _suppressed[index])
		{
			_suppressed[index] = false;
			return;
		}
		Enqueue(button, after, timestamp);
	}

	bool IsMergedDown(int button)
	{
		if (_keyDown[button]) return true;
		int side = button - (int)GHGamepadButton.DPadUp;
		return side is >= 0 and < HatSideCount && _hatDown[side];
	}

	void Emit(IGHGamepadInputSink sink, int channel, long timestamp)
	{
		if (channel < LeftTriggerChannel)
			sink.Stick(_controllerId, channel, _valueX[channel], _valueY[channel], timestamp);
		else
			sink.Trigger(_controllerId, channel == RightTriggerChannel, _valueX[channel], timestamp);
		_emittedX[channel] = _valueX[channel];
		_emittedY[channel] = _valueY[channel];
		_forceEmit[channel] = false;
	}

	float Magnitude(int channel)
	{
		if (IsTrigger(channel)) return _valueX[channel];
		float x = _valueX[channel];
		float y = _valueY[channel];
		return (float)Math.Sqrt(x * (double)x + y * (double)y);
	}

	static bool IsTrigger(int channel) => channel >= LeftTriggerChannel;

	void Enqueue(GHGamepadButton button, bool down, long timestamp) => _queue.Add(new Edge(button, down, timestamp));
}
