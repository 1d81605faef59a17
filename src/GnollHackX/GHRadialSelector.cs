using System;

namespace GnollHackX;

/// <summary>Radial selector mechanics.  Holds only the highlighted slot and the arming/engagement
/// state; it never owns pages or commands.</summary>
public sealed class GHRadialSelector
{
	int _slot = -1;
	bool _engaged;
	bool _armed = true;
	double _sinceReset;
	double _lastMagnitude;
	double _lastAngle;

	public int HighlightedSlot => _slot;
	public bool IsEngaged => _engaged;
	public bool IsArmed => _armed;
	public double LastMagnitude => _lastMagnitude;
	public double LastAngle => _lastAngle;

	/// <summary>Clears the highlight and stick memory; with requireArming the stick is ignored until
	/// it is centred or the arming delay has passed.</summary>
	public void Reset(bool requireArming)
	{
		_slot = -1;
		_engaged = false;
		_armed = !requireArming;
		_sinceReset = 0.0;
		_lastMagnitude = 0.0;
		_lastAngle = 0.0;
	}

	/// <returns>Whether the highlight changed.</returns>
	public bool SetHighlight(int slot)
	{
		if (slot < -1) slot = -1;
		if (slot == _slot) return false;
		_slot = slot;
		return true;
	}

	/// <summary>Applies one frame of stick input.</summary>
	/// <param name="x">Stick X component.</param>
	/// <param name="y">Stick Y component.</param>
	/// <returns>Whether the highlight changed.</returns>
	public bool UpdateStick(double x, double y, double dtSeconds, GHRadialItem[] slots)
	{
		if (double.IsNaN(x) || double.IsInfinity(x)) x = 0.0;
		if (double.IsNaN(y) || double.IsInfinity(y)) y = 0.0;
		if (double.IsNaN(dtSeconds) || dtSeconds < 0) dtSeconds = 0.0;
		double magnitude = Math.Sqrt(x * x + y * y);
		if (magnitude > 1.0) magnitude = 1.0;
		// A negative rate means the stick is springing back toward centre; the first frame or zero
		// dt gives rate 0.
		double rate = dtSeconds > 0 ? (magnitude - _lastMagnitude) / dtSeconds : 0.0;
		_lastMagnitude = magnitude;
		// At rest the previous angle is kept, so a centred stick does not snap the direction to
		// north.
		if (magnitude > 0.0) _lastAngle = GHRadialGeometry.CompassAngleDegrees(x, y);

		if (!_armed)
		{
			_sinceReset += dtSeconds;
			// Arming happens on the first frame centred below 0.35, or once 0.25 s has passed, so
			// a stick still held from before the reset cannot select at once.
			if (magnitude < GHRadialTuning.CenterMagnitude || _sinceReset >= GHRadialTuning.ArmingDelay)
				_armed = true;
			else
				return false;
		}

		// 0.55 starts a selection; 0.35 releases it; between keeps the last selection.
		if (_engaged)
		{
			if (magnitude < GHRadialTuning.CenterMagnitude) _engaged = false;
		}
		else if (magnitude >= GHRadialTuning.EngageMagnitude)
		{
			_engaged = true;
		}

		// Release freeze: no selection while the stick springs back (magnitude falling faster
		// than 3.0 per second).
		if (!_engaged || rate < -GHRadialTuning.ReleaseFreezeRate) return false;
		return SelectAtAngle(_lastAngle, slots, true);
	}

	/// <summary>Selects the slot at an angle, with optional hysteresis.</summary>
	public bool SelectAtAngle(double compassDegrees, GHRadialItem[] slots, bool useHysteresis)
	{
		int count = slots is null ? 0 : slots.Length;
		if (count == 0) return SetHighlight(-1);
		// The current slot is kept while the angle stays within half a slot plus the hysteresis
		// margin of its centre, so edge wobble does not flicker.
		if (useHysteresis && _slot >= 0 && _slot < count && slots[_slot] is not null)
		{
			double threshold = 180.0 / count + GHRadialGeometry.HysteresisDegrees(count);
			double deviation = Math.Abs(GHRadialGeometry.AngleDelta(
				compassDegrees, GHRadialGeometry.SlotCenterDegrees(_slot, count)));
			if (deviation <= threshold) return false;
		}
		int candidate = GHRadialGeometry.SlotAt(compassDegrees, count);
		// Landing on an empty slot clears the highlight instead of keeping the old one.
		return SetHighlight(slots[candidate] is not null ? candidate : -1);
	}

	/// <summary>Steps to the next/previous filled slot, wrapping; with nothing highlighted the search
	/// starts at slot 0.</summary>
	/// <param name="direction">+1 next, −1 previous.</param>
	public bool Step(int direction, GHRadialItem[] slots)
	{
		int count = slots is null ? 0 : slots.Length;
		if (count == 0) return false;
		direction = direction < 0 ? -1 : 1;
		if (_slot < 0 || _slot >= count)
		{
			// With no valid highlight, i = 0 probes slot 0 first, then goes on in the given
			// direction.
			for (int i = 0; i < count; i++)
			{
				int probe = GHRadialGeometry.Mod(direction * i, count);
				if (slots[probe] is not null) return SetHighlight(probe);
			}
			return false;
		}
		// The loop ends at i == count, which probes the current slot last, so a lone filled slot
		// stays highlighted.
		for (int i = 1; i <= count; i++)
		{
			int probe = GHRadialGeometry.Mod(_slot + direction * i, count);
			if (slots[probe] is not null) return SetHighlight(probe);
		}
		return false;
	}

	/// <summary>Highlights the filled slot nearest the angle, if any.</summary>
	public bool JumpToward(double compassDegrees, GHRadialItem[] slots)
	{
		int nearest = NearestFilledSlot(compassDegrees, slots);
		if (nearest < 0) return false;
		return SetHighlight(nearest);
	}

	public static int NearestFilledSlot(double compassDegrees, GHRadialItem[] slots)
	{
		int count = slots is null ? 0 : slots.Length;
		int best = -1;
		double bestDelta = double.MaxValue;
		for (int i = 0; i < count; i++)
		{
			if (slots[i] is null) continue;
			double delta = Math.Abs(GHRadialGeometry.AngleDelta(
				GHRadialGeometry.SlotCenterDegrees(i, count), compassDegrees));
			// Ties keep the lower index, because a later slot must be closer by more than 1e-9 to
			// win.
			if (delta < bestDelta - 1e-9)
			{
				bestDelta = delta;
				best = i;
			}
		}
		return best;
	}

	/// <summary>Pointer selection; bypasses hysteresis.</summary>
	public bool SetFromPointer(int slot, GHRadialItem[] slots)
	{
		int count = slots is null ? 0 : slots.Length;
		if (slot < 0 || slot >= count || slots[slot] is null) return SetHighlight(-1);
		return SetHighlight(slot);
	}

	/// <summary>On a page change: while armed and engaged, selects the slot under the last stick angle
	/// without hysteresis; otherwise highlights the remembered slot if it is filled, or nothing.</summary>
	public bool OnPageChanged(GHRadialItem[] slots, int rememberedSlot)
	{
		// A stick still held while the page flips reselects on the new page at once, without
		// hysteresis from the old page.
		if (_armed && _engaged)
			return SelectAtAngle(_lastAngle, slots, false);
		int count = slots is null ? 0 : slots.Length;
		if (rememberedSlot >= 0 && rememberedSlot < count && slots[rememberedSlot] is not null)
			return SetHighlight(rememberedSlot);
		return SetHighlight(-1);
	}
}
