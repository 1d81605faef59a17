/*
 * Holds the radial menu's fixed tuning numbers and turns them into pixel geometry.
 * GHRadialGeometry.Update derives every radius, font size and offset from one outer radius, cached
 * until the size or scales change; the hit tests and point helpers then read those cached values.
 * The static helpers work in compass degrees, north 0 and clockwise, on a y-down screen, and split
 * the circle into equal slots with slot 0 centred on north.
 */
using System;

namespace GnollHackX;

/// <summary>All radial-menu tuning constants.</summary>
public static class GHRadialTuning
{
	// Animation
	public static readonly double OpenDuration = 0.14;
	public static readonly double CloseDuration = 0.09;
	public static readonly double ConfirmFlashDuration = 0.07;
	public static readonly double PageChangeDuration = 0.14;
	public static readonly double HighlightEaseDuration = 0.08;
	public static readonly double OpenStartScale = 0.85;
	public static readonly double CloseEndScale = 0.92;
	public static readonly double BackdropMaxOpacity = 0.6;
	/// <summary>Backdrop alpha when the radial is open over a see-through inventory page.</summary>
	public static readonly double SeeThroughBackdropOpacity = 0.0;
	public static readonly double PageChangeRotationDegrees = 10.0;
	/// <summary>Animation tick dt clamp.</summary>
	public static readonly double MaxTickStep = 0.25;
	/// <summary>Gamepad highlight-tick minimum interval.</summary>
	public static readonly double HighlightSoundMinInterval = 0.045;

	// Selection
	public static readonly double EngageMagnitude = 0.55;
	/// <summary>
	/// With EngageMagnitude 0.55 this forms a band: a selection starts at 0.55, ends below 0.35 and
	/// holds in between; dropping below 0.35 also arms an unarmed selector.
	/// </summary>
	public static readonly double CenterMagnitude = 0.35;
	/// <summary>
	/// A magnitude falling faster than this per second freezes selection: 0.9 to 0.8 over 0.016 s
	/// is a rate of -6.25, so the highlight stays put while the stick springs back.
	/// </summary>
	public static readonly double ReleaseFreezeRate = 3.0;
	/// <summary>
	/// After Reset(true) the stick arms once this much frame time has passed, even if it never
	/// returns to centre.
	/// </summary>
	public static readonly double ArmingDelay = 0.25;
	/// <summary>
	/// Hysteresis is this fraction of half a slot, clamped to the two limits below: 8 slots give
	/// 0.25 × 22.5 = 5.625 degrees, while 6 slots give 7.5, clamped to 6.
	/// </summary>
	public static readonly double HysteresisFraction = 0.25;
	public static readonly double HysteresisMinDegrees = 3.0;
	public static readonly double HysteresisMaxDegrees = 6.0;
	public static readonly double StickGhostMinMove = 0.01;
	public static readonly double StickGhostMinMagnitude = 0.02;

	// Slot budgets
	public static readonly int ContextSlotCount = 8;
	public static readonly int CrowdedSlotCount = 8;
	public static readonly int MaxSlotCount = 12;
	public static readonly int[] FixedPageSlotCounts = { 6, 8, 12 };
	public static readonly int FixedPageMinSlotCount = 8;
	public static readonly int MorePageSlotCount = 12;
	public static readonly int CommandPageSlotCount = 8;
	public static readonly int MoreColumns = 4;
	public static readonly int MoreRows = 6;
	/// <summary>Rows of the More list shown on each radial More sub-page.</summary>
	public static readonly int MoreRowsPerRadialPage = 3;
	public static readonly int SlotMemoryCapacity = 512;

	// Compass angles, page-frame degrees.
	public static readonly double North = 0.0;
	public static readonly double NorthEast = 45.0;
	public static readonly double East = 90.0;
	public static readonly double SouthEast = 135.0;
	public static readonly double South = 180.0;
	public static readonly double SouthWest = 225.0;
	public static readonly double West = 270.0;
	public static readonly double NorthWest = 315.0;
	/// <summary>Command page: Skills=W, Polearm=NW, WieldLast=SW.</summary>
	public static readonly double SkillsAngle = 270.0;
	public static readonly double PolearmAngle = 315.0;
	public static readonly double WieldLastAngle = 225.0;
	public static readonly double ExtendedStatusBarAngle = 0.0;
	public static readonly double AutoCenterAngle = 60.0;
	public static readonly double CenterOnHeroAngle = 90.0;
	public static readonly double MaxHitPointsAngle = 90.0;
	public static readonly double LookModeAngle = 120.0;
	public static readonly double MoreMessagesAngle = 180.0;
	public static readonly double IgnoreStoppingAngle = 240.0;
	public static readonly double MaxManaAngle = 270.0;
	public static readonly double AutoDigAngle = 300.0;
	public static readonly double[] ContextPreferredAngles = { 90.0, 45.0, 135.0, 0.0, 180.0 };

	// Geometry
	public static readonly double OuterRadiusOfShortSide = 0.40;
	public static readonly double OuterRadiusMaxDip = 430.0;
	/// <summary>
	/// The hub takes 0.36 of the outer radius and the ring starts 0.05 further out, at 0.41.
	/// </summary>
	public static readonly double HubRadius = 0.36;
	public static readonly double HubToRingGap = 0.05;
	public static readonly double SliceGap = 0.012;
	public static readonly double CornerRadius = 0.02;
	public static readonly double IconOfRingWidth = 0.42;
	public static readonly double IconOfArc = 0.55;
	public static readonly double LabelFont = 0.047;
	public static readonly double LabelFontMinDip = 14.0;
	public static readonly double LabelMaxWidthOfArc = 0.92;
	public static readonly double LabelLineHeight = 1.25;
	public static readonly double HubTitleFont = 0.085;
	public static readonly double HubTitleMinOfFont = 0.6;
	public static readonly double HubCounterOfTitleFont = 0.7;
	public static readonly double HubTitleWidthOfHubDiameter = 0.86;
	public static readonly double HubDescriptionFont = 0.052;
	public static readonly double HubDescriptionWidthOfHubDiameter = 0.80;
	public static readonly int HubDescriptionMaxLines = 3;
	public static readonly int HubPromptObjectMaxLines = 3;
	public static readonly double HubBorderDip = 1.5;
	public static readonly double PageTitleFont = 0.070;
	public static readonly double PageTitleOffset = 0.120;
	public static readonly double DotsOffset = 0.045;
	public static readonly double DotRadius = 0.0125;
	public static readonly double DotSpacing = 0.060;
	public static readonly double HintFont = 0.050;
	public static readonly double HintOffset = 0.140;
	/// <summary>
	/// Page chips sit 1.45 outer radii left and right of the centre, at its height.
	/// </summary>
	public static readonly double ChipOffset = 0.45;
	public static readonly double ChipHitRadius = 0.20;
	public static readonly double HighlightOffset = 0.025;
	public static readonly double HighlightIconScale = 1.12;
	public static readonly double HighlightBorderDip = 2.0;
	public static readonly double GlowBlur = 0.02;
	/// <summary>
	/// The ring's pointer hit band reaches 10% beyond the drawn outer radius.
	/// </summary>
	public static readonly double PointerBandOuter = 1.10;
	public static readonly double StickGhostOfHub = 0.5;
	public static readonly double StickGhostDotOfHub = 0.045;
	public static readonly double WedgeSizeOfHub = 0.11;
	public static readonly double VignetteRadius = 1.35;
	public static readonly double PillFont = 0.036;
	public static readonly double PillInset = 0.085;
	public static readonly double ToggleContentInset = 0.03;
	public static readonly double ArcSegmentOfCorner = 3.0;
	public static readonly double RingBoundsOfOuter = 1.2;
	public static readonly double ScreenMarginDip = 16.0;
}

/// <summary>Device-independent radial geometry; every radius is a fraction of the short screen side,
/// capped in DIPs.</summary>
public sealed class GHRadialGeometry
{
	public float Width { get; private set; }
	public float Height { get; private set; }
	public float DipScale { get; private set; }
	public float CenterX { get; private set; }
	public float CenterY { get; private set; }
	public float OuterRadius { get; private set; }
	public float HubRadius { get; private set; }
	public float InnerRadius { get; private set; }
	public float MidRadius { get; private set; }
	public float SliceGap { get; private set; }
	public float CornerRadius { get; private set; }
	public float LabelFontSize { get; private set; }
	public float LabelMinFontSize { get; private set; }
	public float HubTitleFontSize { get; private set; }
	public float HubDescriptionFontSize { get; private set; }
	public float PageTitleFontSize { get; private set; }
	public float HintFontSize { get; private set; }
	public float HintScale { get; private set; }
	public float HintBarFontSize { get; private set; }
	public float PillFontSize { get; private set; }
	public float PageTitleBaselineY { get; private set; }
	public float DotsCenterY { get; private set; }
	public float DotRadius { get; private set; }
	public float DotSpacing { get; private set; }
	public float HintCenterY { get; private set; }
	public float ChipOffsetX { get; private set; }
	public float ChipHitRadius { get; private set; }
	public float HighlightOffset { get; private set; }
	public float GlowBlurRadius { get; private set; }

	/// <summary>Layout version; bumps when Update changes geometry.</summary>
	public int Version { get; private set; }

	/// <summary>
	/// False until Update has seen a positive width and height; until then HitTest returns Outside,
	/// HitTestDot -1 and HitTestChip 0.
	/// </summary>
	public bool IsValid => OuterRadius > 0;

	public bool Update(float width, float height, float dipScale)
	{
		return Update(width, height, dipScale, 1.0f);
	}

	/// <summary>hintScale scales only the hint bar text.</summary>
	public bool Update(float width, float height, float dipScale, float hintScale)
	{
		// !(x > 0) also catches NaN, so a non-positive or NaN scale falls back to 1.
		if (!(dipScale > 0)) dipScale = 1f;
		if (!(hintScale > 0)) hintScale = 1f;
		// A bad size becomes 0 by 0, which yields outer radius 0 and an invalid geometry.
		if (!(width > 0) || !(height > 0)) { width = 0; height = 0; }
		// Unchanged input returns false without bumping Version, so callers can skip relayout.
		if (width == Width && height == Height && dipScale == DipScale && hintScale == HintScale && Version != 0)
			return false;
		Width = width;
		Height = height;
		DipScale = dipScale;
		HintScale = hintScale;
		// For 1080 by 1920 at dipScale 2.75, outer is min(432, 1182.5) = 432, giving hub 155.52,
		// inner 177.12 and mid 304.56.
		float shortSide = MathF.Min(width, height);
		float outer = (float)Math.Min(GHRadialTuning.OuterRadiusOfShortSide * shortSide,
			GHRadialTuning.OuterRadiusMaxDip * dipScale);
		if (!(outer > 0)) outer = 0;
		CenterX = width / 2f;
		CenterY = height / 2f;
		OuterRadius = outer;
		HubRadius = (float)(GHRadialTuning.HubRadius * outer);
		InnerRadius = HubRadius + (float)(GHRadialTuning.HubToRingGap * outer);
		MidRadius = (InnerRadius + outer) / 2f;
		SliceGap = (float)(GHRadialTuning.SliceGap * outer);
		CornerRadius = (float)(GHRadialTuning.CornerRadius * outer);
		LabelMinFontSize = (float)(GHRadialTuning.LabelFontMinDip * dipScale);
		// Labels never drop below 14 DIPs: in that example 0.047 × 432 = 20.3 is raised to 38.5.
		LabelFontSize = Math.Max((float)(GHRadialTuning.LabelFont * outer), LabelMinFontSize);
		HubTitleFontSize = (float)(GHRadialTuning.HubTitleFont * outer);
		HubDescriptionFontSize = (float)(GHRadialTuning.HubDescriptionFont * outer);
		PageTitleFontSize = (float)(GHRadialTuning.PageTitleFont * outer);
		HintFontSize = (float)(GHRadialTuning.HintFont * outer);
		// Only the hint bar text follows hintScale; HintFontSize stays unscaled.
		HintBarFontSize = HintFontSize * hintScale;
		PillFontSize = (float)(GHRadialTuning.PillFont * outer);
		// Screen y grows downward, so the page title and dots sit above the ring and the hint
		// below it.
		PageTitleBaselineY = CenterY - outer - (float)(GHRadialTuning.PageTitleOffset * outer);
		DotsCenterY = CenterY - outer - (float)(GHRadialTuning.DotsOffset * outer);
		DotRadius = (float)(GHRadialTuning.DotRadius * outer);
		DotSpacing = (float)(GHRadialTuning.DotSpacing * outer);
		HintCenterY = CenterY + outer + (float)(GHRadialTuning.HintOffset * outer);
		ChipOffsetX = outer + (float)(GHRadialTuning.ChipOffset * outer);
		ChipHitRadius = (float)(GHRadialTuning.ChipHitRadius * outer);
		HighlightOffset = (float)(GHRadialTuning.HighlightOffset * outer);
		GlowBlurRadius = (float)(GHRadialTuning.GlowBlur * outer);
		Version++;
		return true;
	}

	/// <summary>Arc length of one slot: 2πR / slotCount.</summary>
	public static float GetArcLength(float radius, int slotCount)
	{
		// At radius 304.56, 8 slots give an arc of about 239.2 and 12 slots about 159.5.
		return slotCount > 0 ? (float)(Math.PI * 2.0 * radius / slotCount) : 0f;
	}

	/// <summary>Icon size = min(IconOfRingWidth·ringWidth, IconOfArc·arcLength).</summary>
	public float GetIconSize(int slotCount)
	{
		// In the example the ring-width term is 0.42 × 254.88 = 107.1; with 8 slots the arc term
		// is 131.6, so 107.1 wins, while 12 slots give 87.7.
		float ringWidth = (float)(GHRadialTuning.IconOfRingWidth * (OuterRadius - InnerRadius));
		float arc = (float)(GHRadialTuning.IconOfArc * GetArcLength(MidRadius, slotCount));
		return Math.Max(0f, MathF.Min(ringWidth, arc));
	}

	public float GetLabelMaxWidth(int slotCount)
	{
		return (float)(GHRadialTuning.LabelMaxWidthOfArc * GetArcLength(MidRadius, slotCount));
	}

	/// <summary>Compass point at the given radius (compass math: north=0, clockwise).</summary>
	public void GetPoint(double compassDegrees, float radius, out float x, out float y)
	{
		double rad = compassDegrees * Math.PI / 180.0;
		// Sine feeds x and minus cosine feeds y because screen y points down: 90 degrees lands at
		// (CenterX + radius, CenterY).
		x = CenterX + (float)(Math.Sin(rad) * radius);
		y = CenterY - (float)(Math.Cos(rad) * radius);
	}

	public GHRadialHitZone HitTest(float x, float y, out float radius, out double compassDegrees)
	{
		float dx = x - CenterX;
		float dy = y - CenterY;
		radius = MathF.Sqrt(dx * dx + dy * dy);
		// Radius and angle are reported even when the geometry is invalid.
		compassDegrees = CompassAngleDegrees(dx, dy);
		if (!IsValid) return GHRadialHitZone.Outside;
		// The gap between hub and ring counts as hub.
		if (radius < InnerRadius) return GHRadialHitZone.Hub;
		if (radius <= GHRadialTuning.PointerBandOuter * OuterRadius) return GHRadialHitZone.Ring;
		return GHRadialHitZone.Outside;
	}

	public void GetDotCenter(int index, int count, out float x, out float y)
	{
		// Dots are centred on CenterX: with 3 dots the offsets are -1, 0 and +1 spacing.
		x = CenterX + (index - (count - 1) / 2f) * DotSpacing;
		y = DotsCenterY;
	}

	public int HitTestDot(float x, float y, int count)
	{
		// Fewer than two dots never hit.
		if (count <= 1 || !IsValid) return -1;
		// Each dot's zone spans half a spacing either side, so neighbouring zones touch and the
		// first match wins.
		float r = DotSpacing / 2f;
		if (MathF.Abs(y - DotsCenterY) > r) return -1;
		for (int i = 0; i < count; i++)
		{
			GetDotCenter(i, count, out float cx, out float cy);
			if (MathF.Abs(x - cx) <= r) return i;
		}
		return -1;
	}

	/// <returns>-1 = prev chip, +1 = next chip, 0 = neither.</returns>
	public int HitTestChip(float x, float y)
	{
		if (!IsValid) return 0;
		float dy = y - CenterY;
		float dxL = x - (CenterX - ChipOffsetX);
		float dxR = x - (CenterX + ChipOffsetX);
		float r2 = ChipHitRadius * ChipHitRadius;
		// The left chip is tested first, so it wins where both circles overlap.
		if ((dxL * dxL + dy * dy) <= r2) return -1;
		if ((dxR * dxR + dy * dy) <= r2) return 1;
		return 0;
	}

	// ----- pure angle math -----

	/// <summary>Normalizes to [0, 360).</summary>
	public static double NormalizeDegrees(double degrees)
	{
		if (double.IsNaN(degrees) || double.IsInfinity(degrees)) return 0.0;
		double d = degrees % 360.0;
		if (d < 0) d += 360.0;
		// A tiny negative input such as -1e-20 plus 360 rounds to exactly 360, which this folds
		// back to 0.
		if (d >= 360.0) d -= 360.0;
		return d;
	}

	/// <summary>Signed difference a−b in (−180, 180].</summary>
	public static double AngleDelta(double a, double b)
	{
		double d = NormalizeDegrees(a - b);
		// a = 350, b = 10 normalizes to 340 and becomes -20; exactly 180 stays 180.
		if (d > 180.0) d -= 360.0;
		return d;
	}

	/// <summary>Compass angle from a dy-down vector: atan2(x, −y) in degrees.</summary>
	public static double CompassAngleDegrees(double x, double y)
	{
		// A zero vector reports north instead of whatever Atan2 returns for it.
		if (x == 0.0 && y == 0.0) return 0.0;
		// Passing -y turns the y-down vector into compass form: (0, -1), straight up, gives 0, and
		// (1, 0) gives 90.
		return NormalizeDegrees(Math.Atan2(x, -y) * 180.0 / Math.PI);
	}

	public static double SlotCenterDegrees(int slot, int slotCount)
	{
		if (slotCount <= 0) return 0.0;
		// Slot 0 is centred on north; with 8 slots slot 2 sits at 90.
		return NormalizeDegrees(slot * 360.0 / slotCount);
	}

	/// <summary>floor((normalize(θ) + k/2) / k), k = slot size in degrees.</summary>
	public static int SlotAt(double compassDegrees, int slotCount)
	{
		if (slotCount <= 0) return -1;
		double slotSize = 360.0 / slotCount;
		// Shifting by half a slot maps each slot's centred range to one integer: with 8 slots, 350
		// gives floor(372.5 / 45) = 8, wrapped to 0, and exactly 22.5 goes to slot 1.
		int slot = (int)Math.Floor((NormalizeDegrees(compassDegrees) + slotSize / 2.0) / slotSize);
		return Mod(slot, slotCount);
	}

	/// <summary>Slot whose center is nearest the angle; exact ties take the one nearest the
	/// bias angle.</summary>
	public static int NearestSlot(double compassDegrees, int slotCount, double biasDegrees)
	{
		if (slotCount <= 0) return -1;
		double slotSize = 360.0 / slotCount;
		// s is the angle in slot units; only the slots just below and above it can be nearest.
		double s = NormalizeDegrees(compassDegrees) / slotSize;
		int floor = (int)Math.Floor(s);
		int above = floor + 1;
		double fDown = s - floor;
		double fUp = above - s;
		int result;
		// A tie means the angle sits exactly on a boundary: with 8 slots, 22.5 with a bias of 40
		// picks slot 1, centred at 45.
		if (Math.Abs(fDown - fUp) < 1e-9)
		{
			double dDown = Math.Abs(AngleDelta(floor * slotSize, biasDegrees));
			double dUp = Math.Abs(AngleDelta(above * slotSize, biasDegrees));
			result = dUp < dDown ? above : floor;
		}
		else
		{
			result = fUp < fDown ? above : floor;
		}
		// above can equal slotCount, such as 8 for 350 degrees with 8 slots, and wraps to 0.
		return Mod(result, slotCount);
	}

	/// <summary>Hysteresis width: 25% of half a slot, clamped to [3, 6] degrees.</summary>
	public static double HysteresisDegrees(int slotCount)
	{
		if (slotCount <= 0) return 0.0;
		// 12 slots give 0.25 × 15 = 3.75 degrees, inside the limits.
		double raw = GHRadialTuning.HysteresisFraction * (180.0 / slotCount);
		return ClampDouble(raw, GHRadialTuning.HysteresisMinDegrees, GHRadialTuning.HysteresisMaxDegrees);
	}

	/// <summary>Angular half-inset of a slice gap at the given radius.</summary>
	public static double InsetDegrees(float gap, float radius)
	{
		if (!(radius > 0) || !(gap > 0)) return 0.0;
		// Half the gap subtends asin(gap / 2 / radius); the ratio is capped at 1 so asin stays
		// defined. A gap of 5.184 at radius 177.12 gives about 0.84 degrees.
		double a = Math.Min(1.0, gap / 2.0 / radius);
		return Math.Asin(a) * 180.0 / Math.PI;
	}

	public static int Mod(int a, int n)
	{
		// C# remainder keeps the dividend's sign, so -1 % 8 is -1 and becomes 7; n must be
		// positive.
		int r = a % n;
		return r < 0 ? r + n : r;
	}

	public static double ClampDouble(double v, double min, double max)
	{
		if (v < min) return min;
		if (v > max) return max;
		return v;
	}

	public static double Clamp01(double v)
	{
		// ClampDouble would pass NaN through, since every comparison with NaN is false.
		if (double.IsNaN(v)) return 0.0;
		return ClampDouble(v, 0.0, 1.0);
	}
}
