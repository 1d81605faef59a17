using System;

namespace GnollHackX;

/// <summary>Where a device puts its right stick and triggers among the Android motion axes.</summary>
public enum GHAndroidAxisLayout
{
	/// <summary>Right stick on Z/Rz; triggers on LTrigger/RTrigger or Brake/Gas.</summary>
	StandardAndroid = 0,
	/// <summary>Right stick on Rx/Ry; triggers on LTrigger/RTrigger or Brake/Gas.</summary>
	RxRy,
	/// <summary>Right stick on Rx/Ry; triggers on Z/Rz with the device's own ranges.</summary>
	LinuxGamepad,
}

/// <summary>What GHAndroidGamepadDevice.OnKey did with a key event.</summary>
public enum GHAndroidKeyResult
{
	NotMapped = 0,
	Ignored,
	Repeat,
	Edge,
	UnmatchedUp,
	Suppressed,
}

/// <summary>The axis layout and trigger ranges of one Android input device.</summary>
public sealed class GHAndroidDeviceLayout
{
	public GHAndroidAxisLayout Axes { get; set; }
	public bool AnalogTriggers { get; set; }
	public float ZMin { get; set; }
	public float ZMax { get; set; } = 1f;
	public float RzMin { get; set; }
	public float RzMax { get; set; } = 1f;
}

/// <summary>One MotionEvent's axis values (AXIS_X, AXIS_Y, ... as Android reports them).</summary>
public struct GHAndroidAxisSample
{
	public float X;
	public float Y;
	public float Z;
	public float Rz;
	public float Rx;
	public float Ry;
	public float LTrigger;
	public float RTrigger;
	public float Brake;
	public float Gas;
	public float HatX;
	public float HatY;
}

/// <summary>Android key codes and axis values to gamepad buttons and trigger values.</summary>
public static class GHAndroidGamepadMapping
{
	// android.view.KeyEvent key codes.
	const int KeyCodeDpadUp = 19;
	const int KeyCodeDpadDown = 20;
	const int KeyCodeDpadLeft = 21;
	const int KeyCodeDpadRight = 22;
	const int KeyCodeButtonA = 96;
	const int KeyCodeButtonB = 97;
	const int KeyCodeButtonX = 99;
	const int KeyCodeButtonY = 100;
	const int KeyCodeButtonL1 = 102;
	const int KeyCodeButtonR1 = 103;
	const int KeyCodeButtonL2 = 104;
	const int KeyCodeButtonR2 = 105;
	const int KeyCodeButtonThumbL = 106;
	const int KeyCodeButtonThumbR = 107;
	const int KeyCodeButtonStart = 108;
	const int KeyCodeButtonSelect = 109;

	public static bool TryMapKey(int keyCode, out GHGamepadButton button)
	{
		switch (keyCode)
		{
			case KeyCodeButtonA: button = GHGamepadButton.A; return true;
			case KeyCodeButtonB: button = GHGamepadButton.B; return true;
			case KeyCodeButtonX: button = GHGamepadButton.X; return true;
			case KeyCodeButtonY: button = GHGamepadButton.Y; return true;
			case KeyCodeButtonL1: button = GHGamepadButton.LB; return true;
			case KeyCodeButtonR1: button = GHGamepadButton.RB; return true;
			case KeyCodeButtonL2: button = GHGamepadButton.LT; return true;
			case KeyCodeButtonR2: button = GHGamepadButton.RT; return true;
			case KeyCodeButtonSelect: button = GHGamepadButton.View; return true;
			case KeyCodeButtonStart: button = GHGamepadButton.Menu; return true;
			case KeyCodeButtonThumbL: button = GHGamepadButton.L3; return true;
			case KeyCodeButtonThumbR: button = GHGamepadButton.R3; return true;
			case KeyCodeDpadUp: button = GHGamepadButton.DPadUp; return true;
			case KeyCodeDpadDown: button = GHGamepadButton.DPadDown; return true;
			case KeyCodeDpadLeft: button = GHGamepadButton.DPadLeft; return true;
			case KeyCodeDpadRight: button = GHGamepadButton.DPadRight; return true;
			default: button = GHGamepadButton.A; return false;
		}
	}

	/// <summary>
	/// Maps a trigger axis from its range onto 0..1, so a trigger resting at -1 of -1..1 reads 0.
	/// An empty or inverted range only clamps the value.
	/// </summary>
	public static float RescaleTrigger(float value, float minimum, float maximum)
	{
		if (maximum <= minimum)
			return GHGamepadMath.Clamp(value, 0f, 1f);
		return GHGamepadMath.Clamp((value - minimum) / (maximum - minimum), 0f, 1f);
	}
}
