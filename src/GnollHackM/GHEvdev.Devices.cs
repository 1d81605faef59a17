using System;
using System.Collections.Generic;
using GnollHackX;

namespace GnollHackM
{
    /// <summary>What GHEvdevDeviceFilter makes of an input device.</summary>
    internal enum GHEvdevVerdict
    {
        AcceptPhysical = 0,
        AcceptSteamVirtual,
        /// <summary>No south button, or neither sticks nor a D-pad.</summary>
        NotGamepad,
        /// <summary>The motion sensors of a controller (INPUT_PROP_ACCELEROMETER).</summary>
        MotionSensor,
        /// <summary>A Steam virtual gamepad that this launch was not handed.</summary>
        SteamVirtualNotAllowed,
        /// <summary>A Valve controller read by Steam itself; it reaches games as a Steam virtual pad.</summary>
        ValvePhysical,
        /// <summary>Listed in SDL_GAMECONTROLLER_IGNORE_DEVICES.</summary>
        Ignored,
        /// <summary>Missing from a non-empty SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT.</summary>
        NotExcepted,
    }

    /// <summary>Classifies input devices from their ids and capability bitmaps.</summary>
    internal static class GHEvdevDeviceFilter
    {
        public const ushort SteamVirtualGamepadProductId = 0x11FF;
        private const int BTN_SOUTH = 0x130;
        private const int BTN_DPAD_UP = 0x220;
        internal const int ABS_X = 0x00;
        internal const int ABS_Y = 0x01;
        internal const int ABS_HAT0X = 0x10;
        internal const int ABS_HAT0Y = 0x11;
        private const int INPUT_PROP_ACCELEROMETER = 0x06;

        public static bool IsSteamVirtualGamepad(ushort vendor, ushort product)
        {
            return vendor == GHSteamVirtualGamepadInfo.ValveVendorId && product == SteamVirtualGamepadProductId;
        }

        /// <summary>A south (A) button and a left stick, a hat or D-pad buttons.</summary>
        public static bool IsGamepadLike(byte[] keyBits, byte[] absBits)
        {
            return GHEvdevProtocol.TestBit(keyBits, BTN_SOUTH)
                && ((GHEvdevProtocol.TestBit(absBits, ABS_X) && GHEvdevProtocol.TestBit(absBits, ABS_Y))
                    || (GHEvdevProtocol.TestBit(absBits, ABS_HAT0X) && GHEvdevProtocol.TestBit(absBits, ABS_HAT0Y))
                    || GHEvdevProtocol.TestBit(keyBits, BTN_DPAD_UP));
        }

        /// <summary>propBits null means the properties are unknown.</summary>
        public static GHEvdevVerdict Classify(ushort vendor, ushort product, byte[] keyBits, byte[] absBits,
            byte[] propBits, GHGamepadLaunchEnvironment env)
        {
            if (GHEvdevProtocol.TestBit(propBits, INPUT_PROP_ACCELEROMETER))
                return GHEvdevVerdict.MotionSensor;
            if (!IsGamepadLike(keyBits, absBits))
                return GHEvdevVerdict.NotGamepad;
            // Steam's own pads are not subject to Steam's ignore lists, which name the physical
            // controllers behind them.
            if (IsSteamVirtualGamepad(vendor, product))
                return env.AllowSteamVirtual ? GHEvdevVerdict.AcceptSteamVirtual : GHEvdevVerdict.SteamVirtualNotAllowed;
            if (vendor == GHSteamVirtualGamepadInfo.ValveVendorId)
                return GHEvdevVerdict.ValvePhysical;
            if (env.AllowOnly.Count > 0 && !env.AllowOnly.Contains(vendor, product))
                return GHEvdevVerdict.NotExcepted;
            if (env.Ignore.Contains(vendor, product))
                return GHEvdevVerdict.Ignored;
            return GHEvdevVerdict.AcceptPhysical;
        }

        public static bool IsAccepted(GHEvdevVerdict verdict)
        {
            return verdict == GHEvdevVerdict.AcceptPhysical || verdict == GHEvdevVerdict.AcceptSteamVirtual;
        }

        public static string GetVerdictName(GHEvdevVerdict verdict)
        {
            switch (verdict)
            {
                case GHEvdevVerdict.AcceptPhysical: return "physical";
                case GHEvdevVerdict.AcceptSteamVirtual: return "steam-virtual";
                case GHEvdevVerdict.NotGamepad: return "not-gamepad";
                case GHEvdevVerdict.MotionSensor: return "motion-sensor";
                case GHEvdevVerdict.SteamVirtualNotAllowed: return "steam-virtual-not-allowed";
                case GHEvdevVerdict.ValvePhysical: return "valve-physical";
                case GHEvdevVerdict.Ignored: return "ignored";
                case GHEvdevVerdict.NotExcepted: return "not-excepted";
                default: return verdict.ToString();
            }
        }
    }

    /// <summary>
    /// Which key codes and axes of one device are which gamepad buttons, sticks and triggers.
    /// Left stick X/Y; right stick RX/RY, or Z/RZ when there is no RX/RY; triggers Z/RZ beside
    /// RX/RY, else BRAKE/GAS; D-pad from HAT0 or the D-pad keys. Xbox-style drivers report the
    /// west button as BTN_X (0x133); Sony and Nintendo drivers report buttons by position.
    /// </summary>
    internal sealed class GHEvdevLayout
    {
        public enum AxisRole
        {
            None = 0,
            LeftX,
            LeftY,
            RightX,
            RightY,
            LeftTrigger,
            RightTrigger,
            HatX,
            HatY,
        }

        private const ushort SonyVendorId = 0x054C;
        private const ushort NintendoVendorId = 0x057E;
        private const int ABS_Z = 0x02;
        private const int ABS_RX = 0x03;
        private const int ABS_RY = 0x04;
        private const int ABS_RZ = 0x05;
        private const int ABS_GAS = 0x09;
        private const int ABS_BRAKE = 0x0A;

        private readonly Dictionary<int, GHGamepadButton> _buttons = new Dictionary<int, GHGamepadButton>();
        private readonly AxisRole[] _roles = new AxisRole[64];
        private readonly int[] _minimum = new int[64];
        private readonly int[] _maximum = new int[64];

        public GHGamepadCapabilities Capabilities { get; private set; }

        /// <summary>The mapped key codes and their buttons.</summary>
        public IReadOnlyDictionary<int, GHGamepadButton> Buttons
        {
            get { return _buttons; }
        }

        public static GHEvdevLayout Create(byte[] keyBits, byte[] absBits, GHEvdevAbsInfo[] absInfo, ushort vendor)
        {
            var layout = new GHEvdevLayout();
            Func<int, bool> hasAbs = code => GHEvdevProtocol.TestBit(absBits, code);
            layout.SetAxis(GHEvdevDeviceFilter.ABS_X, AxisRole.LeftX, hasAbs, absInfo);
            layout.SetAxis(GHEvdevDeviceFilter.ABS_Y, AxisRole.LeftY, hasAbs, absInfo);
            layout.SetAxis(GHEvdevDeviceFilter.ABS_HAT0X, AxisRole.HatX, hasAbs, absInfo);
            layout.SetAxis(GHEvdevDeviceFilter.ABS_HAT0Y, AxisRole.HatY, hasAbs, absInfo);
            bool rightOnRx = hasAbs(ABS_RX) && hasAbs(ABS_RY);
            if (rightOnRx)
            {
                layout.SetAxis(ABS_RX, AxisRole.RightX, hasAbs, absInfo);
                layout.SetAxis(ABS_RY, AxisRole.RightY, hasAbs, absInfo);
            }
            else if (hasAbs(ABS_Z) && hasAbs(ABS_RZ))
            {
                layout.SetAxis(ABS_Z, AxisRole.RightX, hasAbs, absInfo);
                layout.SetAxis(ABS_RZ, AxisRole.RightY, hasAbs, absInfo);
            }
            bool triggers = false;
            if (rightOnRx && hasAbs(ABS_Z) && hasAbs(ABS_RZ))
            {
                layout.SetAxis(ABS_Z, AxisRole.LeftTrigger, hasAbs, absInfo);
                layout.SetAxis(ABS_RZ, AxisRole.RightTrigger, hasAbs, absInfo);
                triggers = true;
            }
            else if (hasAbs(ABS_BRAKE) && hasAbs(ABS_GAS))
            {
                layout.SetAxis(ABS_BRAKE, AxisRole.LeftTrigger, hasAbs, absInfo);
                layout.SetAxis(ABS_GAS, AxisRole.RightTrigger, hasAbs, absInfo);
                triggers = true;
            }

            bool byPosition = vendor == SonyVendorId || vendor == NintendoVendorId;
            layout.MapKey(keyBits, 0x130, GHGamepadButton.A);
            layout.MapKey(keyBits, 0x131, GHGamepadButton.B);
            layout.MapKey(keyBits, 0x133, byPosition ? GHGamepadButton.Y : GHGamepadButton.X);
            layout.MapKey(keyBits, 0x134, byPosition ? GHGamepadButton.X : GHGamepadButton.Y);
            layout.MapKey(keyBits, 0x136, GHGamepadButton.LB);
            layout.MapKey(keyBits, 0x137, GHGamepadButton.RB);
            // With analog triggers the trigger keys would report LT and RT a second time.
            if (!triggers)
            {
                layout.MapKey(keyBits, 0x138, GHGamepadButton.LT);
                layout.MapKey(keyBits, 0x139, GHGamepadButton.RT);
            }
            layout.MapKey(keyBits, 0x13A, GHGamepadButton.View);
            layout.MapKey(keyBits, 0x13B, GHGamepadButton.Menu);
            layout.MapKey(keyBits, 0x13D, GHGamepadButton.L3);
            layout.MapKey(keyBits, 0x13E, GHGamepadButton.R3);
            layout.MapKey(keyBits, 0x220, GHGamepadButton.DPadUp);
            layout.MapKey(keyBits, 0x221, GHGamepadButton.DPadDown);
            layout.MapKey(keyBits, 0x222, GHGamepadButton.DPadLeft);
            layout.MapKey(keyBits, 0x223, GHGamepadButton.DPadRight);
            // Back grips: BTN_GRIPL, BTN_GRIPR, BTN_GRIPL2, BTN_GRIPR2, and the paddles P1..P4 that
            // Xbox Elite drivers report as BTN_TRIGGER_HAPPY5..8.
            bool grips = layout.MapKey(keyBits, 0x224, GHGamepadButton.L4);
            grips |= layout.MapKey(keyBits, 0x225, GHGamepadButton.R4);
            grips |= layout.MapKey(keyBits, 0x226, GHGamepadButton.L5);
            grips |= layout.MapKey(keyBits, 0x227, GHGamepadButton.R5);
            grips |= layout.MapKey(keyBits, 0x2C4, GHGamepadButton.R4);
            grips |= layout.MapKey(keyBits, 0x2C5, GHGamepadButton.R5);
            grips |= layout.MapKey(keyBits, 0x2C6, GHGamepadButton.L4);
            grips |= layout.MapKey(keyBits, 0x2C7, GHGamepadButton.L5);

            GHGamepadCapabilities capabilities = new GHGamepadCapabilities();
            capabilities.HasTriggers = triggers;
            capabilities.HasGrips = grips;
            layout.Capabilities = capabilities;
            return layout;
        }

        public bool TryGetButton(int code, out GHGamepadButton button)
        {
            return _buttons.TryGetValue(code, out button);
        }

        public AxisRole GetRole(int code)
        {
            return code >= 0 && code < _roles.Length ? _roles[code] : AxisRole.None;
        }

        public bool HasAxis(int code)
        {
            return GetRole(code) != AxisRole.None;
        }

        /// <summary>A stick axis value as -1..1, a trigger as 0..1, a hat as -1, 0 or 1.</summary>
        public float Normalize(int code, int value)
        {
            switch (GetRole(code))
            {
                case AxisRole.None:
                    return 0f;
                case AxisRole.LeftTrigger:
                case AxisRole.RightTrigger:
                    return GHGamepadMath.NormalizeTrigger(value, _minimum[code], _maximum[code]);
                case AxisRole.HatX:
                case AxisRole.HatY:
                    return Math.Sign(value);
                default:
                    return GHGamepadMath.NormalizeAxis(value, _minimum[code], _maximum[code]);
            }
        }

        /// <summary>True only for a stick axis within the deadzone around its centre.</summary>
        public bool IsStickAxisAtRest(int code, int value, float deadzone)
        {
            AxisRole role = GetRole(code);
            if (role != AxisRole.LeftX && role != AxisRole.LeftY && role != AxisRole.RightX && role != AxisRole.RightY)
                return false;
            return Math.Abs(Normalize(code, value)) <= deadzone;
        }

        private void SetAxis(int code, AxisRole role, Func<int, bool> hasAbs, GHEvdevAbsInfo[] absInfo)
        {
            if (!hasAbs(code))
                return;
            _roles[code] = role;
            if (absInfo != null && code < absInfo.Length)
            {
                _minimum[code] = absInfo[code].Minimum;
                _maximum[code] = absInfo[code].Maximum;
            }
        }

        private bool MapKey(byte[] keyBits, int code, GHGamepadButton button)
        {
            if (!GHEvdevProtocol.TestBit(keyBits, code))
                return false;
            _buttons[code] = button;
            return true;
        }
    }
}
