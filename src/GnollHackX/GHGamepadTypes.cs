using System;

namespace GnollHackX
{
    /// <summary>
    /// Gamepad buttons by Xbox position. 0..19 are physical buttons (the state differ keeps them as
    /// bits; 12..15 are the D-pad sides in hat order); 20..27 are stick directions made from the
    /// stick axes, the four right-stick directions last and consecutive.
    /// </summary>
    public enum GHGamepadButton
    {
        A = 0,
        B,
        X,
        Y,
        LB,
        RB,
        LT,
        RT,
        View,
        Menu,
        L3,
        R3,
        DPadUp = 12,
        DPadDown,
        DPadLeft,
        DPadRight,
        L4 = 16,
        L5,
        R4,
        R5,
        LeftStickUp = 20,
        LeftStickDown,
        LeftStickLeft,
        LeftStickRight,
        RightStickUp = 24,
        RightStickDown,
        RightStickLeft,
        RightStickRight,
    }

    public enum GHGamepadButtonEventKind
    {
        Pressed = 0,
        Released,
        ShortPressed,
        LongPressed,
        Repeat,
    }

    /// <summary>
    /// One button event made by GHGamepadButtonTracker. A class, so GHGamepadService can mark the
    /// press that makes the gamepad active (RevealsUi) before handing it on.
    /// </summary>
    public sealed class GHGamepadButtonEvent
    {
        public GHGamepadButton Button { get; set; }
        public GHGamepadButtonEventKind Kind { get; set; }
        /// <summary>Shared by all events of one press; never 0 for a real press.</summary>
        public int PressId { get; set; }
        /// <summary>Stopwatch ticks.</summary>
        public long Timestamp { get; set; }
        public double HeldSeconds { get; set; }
        public int RepeatCount { get; set; }
        /// <summary>A Released sent because the press was cancelled, not physically released.</summary>
        public bool IsCancelled { get; set; }
        /// <summary>The input that made the gamepad active: it only reveals the gamepad UI.</summary>
        public bool RevealsUi { get; set; }

        public override string ToString()
        {
            return Button + " " + Kind + (IsCancelled ? " cancelled" : "") + (RevealsUi ? " reveals" : "");
        }
    }

    /// <summary>
    /// Thresholds and delays of the button rules; callers pass null for Default.
    /// </summary>
    public sealed class GHGamepadTiming
    {
        public static readonly GHGamepadTiming Default = new GHGamepadTiming();

        public double LongPressSeconds { get; set; } = 0.5;
        public double RepeatDelaySeconds { get; set; } = 0.4;
        public double RepeatIntervalSeconds { get; set; } = 0.1;
        /// <summary>An analog trigger presses at TriggerPress and releases below TriggerRelease.</summary>
        public float TriggerPress { get; set; } = 0.5f;
        public float TriggerRelease { get; set; } = 0.3f;
        /// <summary>A stick direction presses at DirectionPress and releases below DirectionRelease.</summary>
        public float DirectionPress { get; set; } = 0.5f;
        public float DirectionRelease { get; set; } = 0.35f;
        /// <summary>The share of the stick magnitude an axis needs to press its direction.</summary>
        public float DirectionShare { get; set; } = 0.75f;
    }

    /// <summary>The label family of a controller (GHGamepadGlyphs).</summary>
    public enum GHGamepadStyle
    {
        Generic = 0,
        Xbox,
        PlayStation,
        Nintendo,
        SteamDeck,
    }

    public struct GHGamepadCapabilities
    {
        /// <summary>Analog triggers: LT and RT come from trigger values, not buttons.</summary>
        public bool HasTriggers;
        /// <summary>Back grips (L4, L5, R4, R5).</summary>
        public bool HasGrips;
    }

    public sealed class GHGamepadControllerInfo
    {
        /// <summary>Unique among the controllers of all backends.</summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string BackendName { get; set; }
        public string Details { get; set; }
        public GHGamepadStyle Style { get; set; }
        public GHGamepadCapabilities Capabilities { get; set; }
        /// <summary>
        /// An auxiliary controller adds its buttons to whichever controller is active and never
        /// becomes the active one itself (GHGamepadControllerSelector).
        /// </summary>
        public bool IsAuxiliary { get; set; }
        /// <summary>Stick magnitude below which a stick counts as centred.</summary>
        public float InnerDeadzone { get; set; }
    }

    /// <summary>
    /// Receives a backend's raw input: controllers coming and going, button edges, and stick
    /// (-1..1, y down) and trigger (0..1) values, with Stopwatch timestamps.
    /// </summary>
    public interface IGHGamepadInputSink
    {
        void ControllerAdded(GHGamepadControllerInfo info);
        void ControllerRemoved(int controllerId);
        void Button(int controllerId, GHGamepadButton button, bool down, long timestamp);
        void Stick(int controllerId, int stick, float x, float y, long timestamp);
        void Trigger(int controllerId, bool right, float value, long timestamp);
    }

    /// <summary>A source of controllers, run by GHGamepadService on the UI thread.</summary>
    public interface IGHGamepadBackend
    {
        string Name { get; }
        /// <summary>False with the reason in error when the backend cannot run here.</summary>
        bool Start(IGHGamepadInputSink sink, out string error);
        void Stop();
        /// <summary>Reads what arrived since the last call and hands it to the sink.</summary>
        void Pump(long nowTicks);
        /// <summary>Drops queued input and adopts the current state without button events.</summary>
        void Resync(long nowTicks);
    }

    /// <summary>The badge drawn for a button (GHGamepadGlyphs.GetBadgeKind).</summary>
    public enum GHGamepadBadgeKind
    {
        FaceButton = 0,
        PlayStationSymbol,
        Bumper,
        Trigger,
        StickClick,
        Grip,
        Menu,
        View,
        DPad,
        Stick,
    }

    /// <summary>A hint that names a control group rather than one button.</summary>
    public enum GHGamepadHintSymbol
    {
        DPad = 0,
        LeftStick,
        RightStick,
    }

    /// <summary>One "[slot N]" section of the Steam virtual gamepad info file.</summary>
    public sealed class GHSteamVirtualGamepadSlot
    {
        public int Slot { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public ulong Handle { get; set; }
    }

    /// <summary>Apple GameController profiles that decide a controller's style.</summary>
    public enum GHAppleGamepadProfile
    {
        Generic = 0,
        Xbox,
        DualShock,
        DualSense,
    }

    /// <summary>
    /// The right stick's position after the deadzone (-1..1, y down), which pages scroll with; the left stick reaches
    /// pages as LeftStick button events. GHGamepadService.SticksUpdated hands it out once per poll.
    /// </summary>
    public readonly struct GHGamepadSticks
    {
        public GHGamepadSticks(float rightX, float rightY)
        {
            RightX = rightX;
            RightY = rightY;
        }

        public float RightX { get; }
        public float RightY { get; }
        public bool IsNeutral => RightX == 0f && RightY == 0f;
    }

    /// <summary>
    /// A page or view that takes the gamepad while it is shown (GHFileDialogHost.ActiveView): its host hands it the
    /// button events and stick samples of GHGamepadService.
    /// </summary>
    public interface IGHGamepadHandlingPage
    {
        /// <returns>True when the page consumed the event.</returns>
        bool HandleGamepadButton(GHGamepadButtonEvent e);
        void UpdateGamepadSticks(GHGamepadSticks sticks, double dtSeconds);
    }
}
