using System;

namespace GnollHackX
{
    /// <summary>Where a point lies on the radial menu (GHRadialGeometry.HitTest).</summary>
    public enum GHRadialHitZone
    {
        Outside = 0,
        Hub,
        Ring,
    }

    /// <summary>The life cycle of one GHRadialMenuState.</summary>
    public enum GHRadialPhase
    {
        Closed = 0,
        Opening,
        Open,
        Closing,
    }

    /// <summary>The discrete inputs GHRadialMenuState.Apply takes; stick and pointer have their own methods.</summary>
    public enum GHRadialInput
    {
        Confirm = 0,
        Cancel,
        /// <summary>The button that opened the menu, pressed again.</summary>
        OpenerPressed,
        /// <summary>The button that opened the menu, let go (hold-to-choose menus).</summary>
        OpenerReleased,
        PrevPage,
        NextPage,
        SwitchSet,
        PrevGroup,
        NextGroup,
        StepClockwise,
        StepCounterClockwise,
        JumpNorth,
        JumpSouth,
    }

    /// <summary>What one input did (GHRadialApplyResult.Effects).</summary>
    [Flags]
    public enum GHRadialEffects
    {
        None = 0,
        HighlightChanged = 1,
        PageChanged = 2,
        Activated = 4,
        Refused = 8,
        Closed = 16,
    }

    public enum GHRadialCloseReason
    {
        Cancelled = 0,
        Confirmed,
    }

    /// <summary>The menu's highlight colour; Gold unless a definition asks for Violet.</summary>
    public enum GHRadialAccent
    {
        Gold = 0,
        Violet,
    }

    public enum GHRadialItemKind
    {
        Command = 0,
        /// <summary>Shows an on/off pill read from GHRadialItem.IsOnGetter.</summary>
        Toggle,
    }
}
