/*
 * Draws a gamepad radial menu from a GHRadialMenuState on every Paint call, and keeps between
 * calls only caches derived from geometry, definition and typefaces. Paint clears the canvas and
 * updates the geometry. It rebuilds the Skia effects and slice paths when the geometry version
 * changes, and refits every text size when the definition, style, geometry version or any typeface
 * changes. It then draws the backdrop, vignette, page header, page chips, hint strip, one or two
 * rings of slices, and the hub. Measuring and drawing share one text paint, so every step sets the
 * typeface and size it needs before it measures or draws. Slice outlines are built once per slot
 * count around the origin and moved to the ring centre when drawn. After Dispose, Paint does
 * nothing.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GnollHackX
{
    /// <summary>
    /// Draws a gamepad radial menu layout description into a Skia canvas.
    /// </summary>
    /// <remarks>
    /// The renderer is pure drawing: it holds no animation state. Everything animated - the highlight,
    /// the flash, the wedge - is read from the GHRadialMenuState passed to Paint.
    /// </remarks>
    public sealed partial class GHRadialMenuRenderer : IDisposable
    {
        /// <summary>
        /// Measured once per layout into the width field for this prefix; the hub status line draws
        /// On or Off at that offset, so the pair reads as one centred string.
        /// </summary>
        public static readonly string CurrentlyText = "Currently: ";
        public static readonly string OnText = "On";
        public static readonly string OffText = "Off";

        /// <summary>
        /// Their widths are measured at the pill font size in EnsureLayouts, and DrawPill sizes the
        /// capsule from them.
        /// </summary>
        public static readonly string PillOnText = "ON";
        public static readonly string PillOffText = "OFF";

        /// <summary>
        /// Called with the item's icon path for its on/off state, and only when CustomIconDrawer is
        /// null or returns false; a null result leaves the slot as a label centred on the slice's
        /// mid-radius.
        /// </summary>
        public Func<string, SKImage> IconLookup;

        /// <summary>
        /// Draws an icon at the given bounds and returns true, to be used instead of the
        /// plain bitmap drawn from <see cref="IconLookup"/> (tile composition, painted glyphs, and
        /// the active gamepad button art).
        /// </summary>
        public Func<SKCanvas, GHRadialItem, SKRect, bool, bool, bool> CustomIconDrawer;

        /// <summary>
        /// Compared by reference in EnsureLayouts, so assigning any of these four triggers a full
        /// remeasure on the next Paint.
        /// </summary>
        public SKTypeface TitleTypeface;
        public SKTypeface LabelTypeface;
        public SKTypeface BoldTypeface;
        public SKTypeface DescriptionTypeface;

        /// <summary>
        /// The gold and violet sets below are copied into the accent fields by ResolveAccent at the
        /// start of each Paint.
        /// </summary>
        private static readonly SKColor Gold = new SKColor(0xD4, 0xA0, 0x17);
        private static readonly SKColor GoldHighlightFill = new SKColor(0x3A, 0x2E, 0x0A, 230);
        private static readonly SKColor GoldFlashFill = new SKColor(0x80, 0x66, 0x1A, 240);
        private static readonly SKColor Violet = new SKColor(0xA8, 0x7B, 0xFF);
        private static readonly SKColor VioletHighlightFill = new SKColor(0x2C, 0x1E, 0x4A, 230);
        private static readonly SKColor VioletFlashFill = new SKColor(0x54, 0x3A, 0x8C, 240);
        private static readonly SKColor VioletTitle = new SKColor(0xD8, 0xC8, 0xFF);
        /// <summary>
        /// Replace the alpha of the accent highlight and flash fills on see-through menus, so the
        /// wedges stay faint over the game view.
        /// </summary>
        private const byte SeeThroughHighlightAlpha = 41;
        private const byte SeeThroughFlashAlpha = 77;
        private static readonly SKColor SeeThroughSliceFill = new SKColor(0x26, 0x26, 0x26, 20);
        private static readonly SKColor SeeThroughHubFill = new SKColor(0x00, 0x00, 0x00, 85);
        /// <summary>
        /// The opaque-mode slice fill; each highlighted slice blends from this toward the accent
        /// highlight fill by its eased weight.
        /// </summary>
        private static readonly SKColor SliceFill = new SKColor(0x26, 0x26, 0x26, 217);
        private static readonly SKColor SliceBorder = new SKColor(0xFF, 0xFF, 0xFF, 64);
        private static readonly SKColor EmptyOutline = new SKColor(0xFF, 0xFF, 0xFF, 32);
        private static readonly SKColor DisabledBorder = new SKColor(0x80, 0x80, 0x80, 0xFF);
        private static readonly SKColor HubFill = new SKColor(0x00, 0x00, 0x00, 191);
        private static readonly SKColor LighterGray = new SKColor(0xCC, 0xCC, 0xCC);
        private static readonly SKColor TextGray = new SKColor(0x80, 0x80, 0x80);
        private static readonly SKColor OnGreen = SKColors.LightGreen;
        private static readonly SKColor PillDarkText = new SKColor(0x14, 0x14, 0x14);
        private static readonly SKColor StickGhostColor = new SKColor(0xFF, 0xFF, 0xFF, 80);
        /// <summary>
        /// Inner and outer stops of the radial vignette gradient; the paint's alpha is set to the
        /// menu opacity each frame and scales the whole gradient.
        /// </summary>
        private static readonly SKColor VignetteInner = new SKColor(0x00, 0x00, 0x00, 64);
        private static readonly SKColor VignetteOuter = new SKColor(0x00, 0x00, 0x00, 0);
        private static readonly string Ellipsis = "\u2026";
        /// <summary>
        /// Only the space character splits words in WrapText; tabs and line breaks stay inside
        /// words.
        /// </summary>
        private static readonly char[] WordSeparators = new[] { ' ' };

        /// <summary>
        /// Shared by every measurement and every draw call, so each user must set Typeface and
        /// TextSize first instead of relying on what the previous caller left.
        /// </summary>
        private readonly GnollHackM.GHSkiaFontPaint _textPaint = new GnollHackM.GHSkiaFontPaint(512, 128, 65536);
        private readonly SKPaint _plainFill = new SKPaint();
        private readonly SKPaint _plainStroke = new SKPaint();
        private readonly SKPaint _sliceFill = new SKPaint();
        private readonly SKPaint _sliceStroke = new SKPaint();
        private readonly SKPaint _emptyStroke = new SKPaint();
        private readonly SKPaint _glowPaint = new SKPaint();
        private readonly SKPaint _vignettePaint = new SKPaint();
        /// <summary>
        /// Carries only an alpha, used as the layer paint when the ring, or one ring during a page
        /// change, is drawn partly transparent.
        /// </summary>
        private readonly SKPaint _layerPaint = new SKPaint();
        private readonly SKPaint _iconPaint = new SKPaint();
        /// <summary>
        /// Linear filtering with linear mipmaps keeps icons smooth when a bitmap is drawn well
        /// below its native size.
        /// </summary>
        private static readonly SKSamplingOptions IconSampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

        // Pooled per slot count, built for a unit circle and mapped with a translation at draw time.
        private const int MaxCachedSlotCount = 32;
        /// <summary>
        /// Indexed directly by slot count, 0 to 32; an entry stays null until GetSlicePaths first
        /// builds it and is cleared again on each geometry change.
        /// </summary>
        private readonly SKPath[][] _slicePaths = new SKPath[MaxCachedSlotCount + 1][];
        /// <summary>
        /// Starts at -1 so the first Paint builds resources for any geometry version other than -1.
        /// </summary>
        private int _resourceVersion = -1;

        /// <summary>
        /// Owned by this renderer: EnsureResources replaces them when the geometry version changes
        /// and disposes the old ones only after the paints point at the new ones.
        /// </summary>
        private SKPathEffect _cornerEffect, _dashEffect, _emptyEffect;
        private SKMaskFilter _glowFilter;
        private SKShader _vignette;
        private SKPath _wedgePath;
        /// <summary>
        /// Square around the ring centre, used as the bounds of each SaveLayer so the offscreen
        /// layer covers only the ring area.
        /// </summary>
        private SKRect _ringBounds;

        // ---- Text measurement cache ---------------------------------------------------------
        //
        // Labels and descriptions are measured and wrapped once per layout change (geometry
        // version, definition, typefaces) and per slot count - never per item per frame.
        private sealed class ItemLayout
        {
            /// <summary>
            /// A cached layout is reused only at this slot count; an item shown on pages of
            /// different sizes is measured again each time the count differs from the stored one.
            /// </summary>
            public int SlotCount;
            public string Label;
            public float LabelSize;
            public string HubTitle;
            public float HubTitleSize;
            public int DescriptionLineCount;
            /// <summary>
            /// Fixed capacity of HubDescriptionMaxLines; only the first DescriptionLineCount
            /// entries hold current text.
            /// </summary>
            public readonly string[] DescriptionLines = new string[GHRadialTuning.HubDescriptionMaxLines];
        }

        /// <summary>
        /// The inputs of the last EnsureLayouts run; any difference from the current values drops
        /// every cached fit and remeasures.
        /// </summary>
        private GHRadialMenuDefinition _layoutDefinition;
        private GHGamepadStyle _layoutStyle;
        private int _layoutVersion = -1;
        private SKTypeface _layoutTitleTypeface;
        private SKTypeface _layoutLabelTypeface;
        private SKTypeface _layoutBoldTypeface;
        private SKTypeface _layoutDescriptionTypeface;
        /// <summary>
        /// Filled lazily by GetItemLayout and emptied whenever EnsureLayouts remeasures.
        /// </summary>
        private readonly Dictionary<GHRadialItem, ItemLayout> _itemLayouts = new Dictionary<GHRadialItem, ItemLayout>();

        // Hub positional hints (page title, "Up / Down", empty-page message, ...) are fitted to the
        // hub width once here, so no measuring happens while drawing.
        private bool _chipsVisible;
        /// <summary>
        /// Fitted once per layout for the idle hub hints, for stick mode and pointer mode.
        /// </summary>
        private float _stickTextSize;
        private float _pointerTextSize;
        /// <summary>
        /// Both the starting size and the fallback size for idle and empty-page text.
        /// </summary>
        private float _idleTextBaseSize;
        /// <summary>
        /// Page-indexed arrays sized to the page count when the layout was last built; readers
        /// check the index and fall back to a geometry size when it is out of range.
        /// </summary>
        private float[] _pageTitleSizes = new float[0];
        private float[] _hubIdleTitleSizes = new float[0];
        private float[] _hubCounterSizes = new float[0];
        private float[] _emptyTextSizes = new float[0];
        /// <summary>
        /// Ellipsized neighbour-page titles for the chips; every entry is null while the chips are
        /// hidden.
        /// </summary>
        private string[] _chipTitles = new string[0];

        // An active prompt replaces the hub's contents with the pending question: the verb over
        // its object text.
        private bool _hasPrompt;
        /// <summary>
        /// Null when there is no prompt; otherwise the prompt verb already ellipsized to the hub
        /// width.
        /// </summary>
        private string _promptVerb;
        private float _promptVerbSize;
        /// <summary>
        /// One size for the top line, shared by every text it can show, so switching highlight
        /// never changes its size.
        /// </summary>
        private float _promptTopSize;
        private int _promptObjectLineCount;
        /// <summary>
        /// Only the first _promptObjectLineCount entries are valid.
        /// </summary>
        private readonly string[] _promptObjectLines = new string[GHRadialTuning.HubPromptObjectMaxLines];

        /// <summary>Scale applied to the context-hint text and badges (user setting).</summary>
        public float HintScale = 1f;

        /// <summary>
        /// Pill, status-prefix and On/Off widths, measured in EnsureLayouts at the pill and status
        /// sizes and read while drawing.
        /// </summary>
        private float _pillOnWidth, _pillOffWidth, _currentlyWidth, _onWidth, _offWidth, _statusSize;

        // Pre-measured context strips for each set page, rebuilt with the layout.
        private sealed class HintBar
        {
            /// <summary>
            /// Number of valid entries; AddHint fills at most six and silently drops any more.
            /// </summary>
            public int Count;
            /// <summary>
            /// Sum of all badges, labels and gaps at FontSize, as laid out by DrawHintBar; it is
            /// used to centre the strip.
            /// </summary>
            public float TotalWidth;
            public float FontSize;
            public readonly GHGamepadHint[] Hints = new GHGamepadHint[6];
            public readonly string[] Labels = new string[6];
            public readonly float[] BadgeWidths = new float[6];
            public readonly float[] LabelWidths = new float[6];
        }

        /// <summary>
        /// The strip for pages of the main set; the other strip serves pages of the switched set
        /// and differs only in its secondary-button label.
        /// </summary>
        private readonly HintBar _hintsMain = new HintBar();
        private readonly HintBar _hintsSwitched = new HintBar();
        /// <summary>
        /// Created lazily by BeginBadgePaint, which Paint calls before EnsureLayouts so the badge
        /// measurements there find a renderer.
        /// </summary>
        private GHGamepadHintRenderer _badgeRenderer;
        /// <summary>
        /// Badge and label widths of the secondary-button hint shown on an empty hub page, measured
        /// once per layout.
        /// </summary>
        private float _hubSecondaryBadgeWidth, _hubSecondaryLabelWidth;
        /// <summary>
        /// Per-frame accent and fill choices; ResolveAccent and Paint set them again from the
        /// definition before anything is drawn.
        /// </summary>
        private SKColor _accent = Gold;
        private SKColor _accentHighlightFill = GoldHighlightFill;
        private SKColor _accentFlashFill = GoldFlashFill;
        private SKColor _accentTitle = SKColors.White;
        private SKColor _sliceBaseFill = SliceFill;
        private SKColor _hubBaseFill = HubFill;
        private bool _sliceGlow = true;
        /// <summary>
        /// Set by Dispose; once true, Paint returns before touching the canvas.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Fixes each paint's style and antialiasing once; colors, stroke widths, effects and
        /// shaders are set later per frame or per geometry.
        /// </summary>
        public GHRadialMenuRenderer()
        {
            _plainFill.IsAntialias = true;
            _plainFill.Style = SKPaintStyle.Fill;
            _plainStroke.IsAntialias = true;
            _plainStroke.Style = SKPaintStyle.Stroke;
            _sliceFill.IsAntialias = true;
            _sliceFill.Style = SKPaintStyle.Fill;
            _sliceStroke.IsAntialias = true;
            _sliceStroke.Style = SKPaintStyle.Stroke;
            _emptyStroke.IsAntialias = true;
            _emptyStroke.Style = SKPaintStyle.Stroke;
            _glowPaint.IsAntialias = true;
            _glowPaint.Style = SKPaintStyle.Fill;
            _vignettePaint.IsAntialias = true;
            _vignettePaint.Style = SKPaintStyle.Fill;
            _layerPaint.IsAntialias = false;
            _iconPaint.IsAntialias = true;
            _textPaint.IsAntialias = true;
            _textPaint.Style = SKPaintStyle.Fill;
        }

        /// <summary>
        /// The order below matters: the badge renderer must exist before EnsureLayouts measures
        /// badges, resources and layouts must be current before any drawing, and the accent must be
        /// resolved before the see-through alphas are applied to it.
        /// </summary>
        public void Paint(SKCanvas canvas, SKImageInfo info, GHRadialMenuState state, float dipScale)
        {
            if (canvas == null || _disposed)
                return;

            // The canvas is cleared even when nothing is shown, so a hidden menu leaves a fully
            // transparent surface.
            canvas.Clear(SKColors.Transparent);
            if (state == null || !state.IsVisible || state.Definition == null || state.CurrentPage == null)
                return;

            // Pushes the blob-cache setting to the text paint every frame, so a change to
            // UseTextBlobCaching takes effect on the next Paint.
            _textPaint.SyncBlobCache(UseTextBlobCaching);
            BeginBadgePaint();

            var g = state.Geometry;
            // If the geometry reports itself invalid for this size, the frame ends with only the
            // cleared canvas.
            g.Update(info.Width, info.Height, dipScale, HintScale);
            if (!g.IsValid)
                return;

            EnsureResources(g);

            var def = state.Definition;
            ResolveAccent(def.Accent);
            // See-through menus use faint slice and hub fills and drop the slice glow.
            _sliceBaseFill = def.SeeThrough ? SeeThroughSliceFill : SliceFill;
            _hubBaseFill = def.SeeThrough ? SeeThroughHubFill : HubFill;
            _sliceGlow = !def.SeeThrough;
            if (def.SeeThrough)
            {
                // ResolveAccent has just reset these from the palette, so the alpha override is
                // applied fresh each frame and never stacks.
                _accentHighlightFill = _accentHighlightFill.WithAlpha(SeeThroughHighlightAlpha);
                _accentFlashFill = _accentFlashFill.WithAlpha(SeeThroughFlashAlpha);
            }
            EnsureLayouts(def, g);

            // Text is snapped to whole pixels only while nothing animates; during motion it keeps
            // fractional positions so it moves smoothly.
            float o = state.Opacity;
            bool snap = !state.IsAnimating;

            // Backdrop.
            _plainFill.Color = new SKColor(0, 0, 0, ToByte(state.BackdropOpacity));
            // The backdrop dims the whole surface by the state's backdrop opacity, separately from
            // the menu opacity.
            canvas.DrawRect(0, 0, g.Width, g.Height, _plainFill);
            if (!def.SeeThrough)
            {
                // White with the menu opacity as alpha, so the paint only scales the gradient
                // shader.
                _vignettePaint.Color = new SKColor(255, 255, 255, ToByte(o));
                canvas.DrawCircle(g.CenterX, g.CenterY, (float)(GHRadialTuning.VignetteRadius * g.OuterRadius), _vignettePaint);
            }

            DrawHeader(canvas, state, def, g, o, snap);
            DrawChips(canvas, state, def, g, o, snap);
            // The switched set's strip differs only in its secondary-button label.
            HintBar bar = def.IsSwitchedSetPage(state.PageIndex) ? _hintsSwitched : _hintsMain;
            float barCenter = g.HintCenterY;
            // A scaled-up context hint may need the bar raised to stay on screen.
            if (bar.FontSize > g.HintFontSize)
            {
                float margin = (float)(GHRadialTuning.ScreenMarginDip * g.DipScale);
                // For example, with height 1000, margin 16 and a strip font of 20, the badge is
                // 28.8 tall, so the centre is kept at or above 1000 - 16 - 14.4 = 969.6.
                barCenter = Math.Min(barCenter, g.Height - margin - BadgeHeightAt(bar.FontSize) / 2f);
            }
            DrawHintBar(canvas, bar, def.Style, g, barCenter, o, snap);

            // Ring, with the radial scale applied. The page change is a counter-rotating pair of
            // rings cross-fading during a turn.
            _layerPaint.Color = new SKColor(255, 255, 255, ToByte(o));
            // Near-opaque values skip the offscreen layer; the plain Save keeps the closing
            // Restore balanced either way.
            bool ringLayer = o < 0.997f;
            if (ringLayer)
                canvas.SaveLayer(_ringBounds, _layerPaint);
            else
                canvas.Save();

            float rs = state.RingScale;
            // Scaled about the ring centre, so the hub and slices grow or shrink in place.
            if (rs != 1f)
                canvas.Scale(rs, rs, g.CenterX, g.CenterY);

            // A non-null previous page means a page turn is in progress and both rings are drawn.
            var previous = def.GetPage(state.PreviousPageIndex);
            if (previous != null)
            {
                // With e the eased progress, the old ring fades from 1 to 0 while turning from 0
                // to -amount, and the new ring fades in while turning from +amount to 0; at e =
                // 0.5 both are half visible, at -amount/2 and +amount/2.
                float e = GHRadialMenuState.SmoothStep(state.PageTransition);
                float amount = (float)GHRadialTuning.PageChangeRotationDegrees * state.PageDirection;
                DrawRing(canvas, state, g, previous, false, 1f - e, -amount * e, state.GetPageHighlight(state.PreviousPageIndex), false);
                DrawRing(canvas, state, g, state.CurrentPage, true, e, amount * (1f - e), state.HighlightedSlot, false);
            }
            else
            {
                // Snapping is also turned off while the ring is scaled, because scaled coordinates
                // would no longer land on whole pixels.
                DrawRing(canvas, state, g, state.CurrentPage, true, 1f, 0f, state.HighlightedSlot, snap && rs == 1f);
            }

            // The hub is drawn inside the same layer and scale as the ring, so it fades and grows
            // with it; the Restore closes the Save or SaveLayer opened above.
            DrawHub(canvas, state, def, g, snap && rs == 1f);
            canvas.Restore();
        }

        /// <summary>
        /// Draws one page's slices at the given alpha and rotation, with empty slots first, then
        /// plain slices, then highlighted ones on top.
        /// </summary>
        private void DrawRing(SKCanvas canvas, GHRadialMenuState state, GHRadialGeometry g,
            GHRadialPage page, bool isCurrent, float alpha, float rotation, int highlightSlot, bool snap)
        {
            // A ring this faint is skipped entirely, which also avoids allocating an offscreen
            // layer for it.
            if (alpha <= 0.003f)
                return;

            // Pages larger than the path cache draw only their first 32 slots.
            int n = Math.Min(page.SlotCount, MaxCachedSlotCount);
            // Paths are centred on the origin, so each one is drawn under a translation to the
            // ring centre.
            var paths = GetSlicePaths(n, g);

            bool ringLayer = alpha < 0.997f;
            if (ringLayer)
            {
                _layerPaint.Color = new SKColor(255, 255, 255, ToByte(alpha));
                canvas.SaveLayer(_ringBounds, _layerPaint);
            }
            else
                canvas.Save();

            if (rotation != 0f)
                canvas.RotateDegrees(rotation, g.CenterX, g.CenterY);

            // Empty slots as faint dashed outlines.
            for (int i = 0; i < n; i++)
            {
                if (page.Slots[i] == null)
                {
                    canvas.Save();
                    canvas.Translate(g.CenterX, g.CenterY);
                    canvas.DrawPath(paths[i], _emptyStroke);
                    canvas.Restore();
                }
            }

            // The highlighted slice is drawn last so its border overlaps its neighbours, and an
            // active page-change blend can have two highlighted slices at the same time.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    var item = page.Slots[i];
                    if (item == null)
                        continue;
                    // The current page reads animated weights from the state; the outgoing page
                    // uses a fixed 1 for its remembered highlight slot and 0 for the rest.
                    float w = isCurrent ? state.GetHighlightWeight(i) : (i == highlightSlot ? 1f : 0f);
                    // Pass 0 draws the slices with zero weight and pass 1 draws those with
                    // positive weight, so any highlighted slice is drawn over its neighbours.
                    if ((pass == 0) == (w > 0f))
                        continue;
                    DrawSlice(canvas, state, g, paths[i], item, i, n, w, isCurrent, snap);
                }
            }

            canvas.Restore();
        }

        /// <summary>
        /// Draws one slice pushed outward along its centre direction by the eased highlight weight,
        /// then draws its contents at the same offset.
        /// </summary>
        private void DrawSlice(SKCanvas canvas, GHRadialMenuState state, GHRadialGeometry g, SKPath path,
            GHRadialItem item, int slot, int n, float weight, bool isCurrent, bool snap)
        {
            float e = GHRadialMenuState.SmoothStep(weight);

            // Compass degrees: 0 points up and angles grow clockwise, so 90 gives a direction of
            // (1, 0) and 180 gives (0, 1) in screen coordinates.
            double rad = GHRadialGeometry.SlotCenterDegrees(slot, n) * Math.PI / 180.0;
            float dirX = (float)Math.Sin(rad);
            float dirY = (float)-Math.Cos(rad);
            // At full weight the slice moves out by the geometry's highlight offset; at weight 0
            // it stays in place.
            float offset = g.HighlightOffset * e;
            bool enabled = item.IsEnabled;

            canvas.Save();
            canvas.Translate(g.CenterX + dirX * offset, g.CenterY + dirY * offset);

            if (e > 0f && enabled && _sliceGlow)
            {
                // The alpha works out to e times 96, so a fully highlighted slice glows at 96 of
                // 255.
                _glowPaint.Color = _accent.WithAlpha(ToByte(e * 96f / 255f));
                canvas.DrawPath(path, _glowPaint);
            }

            // Disabled items move only halfway toward the highlight fill, so a disabled highlight
            // reads weaker.
            SKColor fill = LerpColor(_sliceBaseFill, _accentHighlightFill, enabled ? e : e * 0.5f);
            // The flash applies only to the current page, and it blends on top of the highlight
            // colour already chosen.
            float f = isCurrent && state.FlashSlot == slot ? state.FlashIntensity : 0f;
            if (f > 0f)
                fill = LerpColor(fill, _accentFlashFill, f);
            _sliceFill.Color = fill;
            canvas.DrawPath(path, _sliceFill);

            _sliceStroke.Color = LerpColor(SliceBorder, enabled ? _accent : DisabledBorder, e);
            // The width runs from 1 dip to HighlightBorderDip dips; with a dip scale of 3,
            // HighlightBorderDip of 2 and e = 0.5, it is 3 × 1.5 = 4.5 pixels.
            _sliceStroke.StrokeWidth = g.DipScale * (1f + ((float)GHRadialTuning.HighlightBorderDip - 1f) * e);
            canvas.DrawPath(path, _sliceStroke);

            canvas.Restore();

            // Contents are drawn after the Restore in absolute coordinates, so they apply the same
            // offset themselves.
            DrawSlotContents(canvas, g, item, n, dirX, dirY, offset, e, enabled, snap);
        }

        private void DrawSlotContents(SKCanvas canvas, GHRadialGeometry g, GHRadialItem item, int n,
            float dirX, float dirY, float offset, float e, bool enabled, bool snap)
        {
            bool toggle = item.IsToggle;
            bool isOn = toggle && item.IsOn;

            var layout = GetItemLayout(item, n, g);

            // Toggle content is pulled in toward the hub, so it clears the on/off pill docked
            // near the outer ring line.
            float r = g.MidRadius + offset - (toggle ? (float)(GHRadialTuning.ToggleContentInset * g.OuterRadius) : 0f);
            float cx = g.CenterX + dirX * r;
            float cy = g.CenterY + dirY * r;

            // Tiles and painted glyphs carry their own color, so the gray-out / white-on-highlight
            // filters only touch content drawn with the plain bitmap fallback below.
            float icon = g.GetIconSize(n) * (1f + ((float)GHRadialTuning.HighlightIconScale - 1f) * e);

            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = layout.LabelSize;
            // Font ascent is negative in Skia, so it is negated to get a downward distance from
            // the line top to the baseline.
            float ascent = -_textPaint.FontMetrics.Ascent;
            // FontSpacing includes the font's own line gap, which pads a single label above and
            // below the text. A tight line height for the measurement centers the ink on the
            // slice's mid-radius line once the highlight offset is applied.
            float labelLineHeight = layout.LabelSize * (float)GHRadialTuning.LabelLineHeight;

            // Top of the icon-plus-label block, placing the block's vertical middle on the content
            // centre.
            float y = cy - (icon + labelLineHeight) / 2f;
            var iconRect = new SKRect(cx - icon / 2f, y, cx + icon / 2f, y + icon);

            // The drawer receives the enabled flag and whether the highlight is more than half on;
            // returning true skips the bitmap lookup.
            bool drew = CustomIconDrawer != null
                && CustomIconDrawer(canvas, item, iconRect, enabled, e > 0.5f);
            SKImage bitmap = !drew && IconLookup != null ? IconLookup(item.GetIconPath(isOn)) : null;
            // After an icon the label starts directly beneath it; with no icon the label alone is
            // centred on the content centre.
            if (drew)
                y += icon;
            else if (bitmap != null)
            {
                // Grayed for disabled items, highlight-tinted past half weight, and unfiltered
                // otherwise.
                _iconPaint.ColorFilter = !enabled ? UIUtils.GrayedColorFilter
                    : (e > 0.5f ? UIUtils.HighlightColorFilter : null);
                _iconPaint.Color = SKColors.White;
                canvas.DrawImage(bitmap, iconRect, IconSampling, _iconPaint);
                y += icon;
            }
            else
            {
                y = cy - labelLineHeight / 2f;
            }

            if (!string.IsNullOrEmpty(layout.Label))
            {
                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = layout.LabelSize;
                // Disabled labels are drawn at half alpha.
                _textPaint.Color = enabled ? SKColors.White : SKColors.White.WithAlpha(128);
                float tx = cx;
                float ty = y + ascent;
                if (snap)
                {
                    tx = Snap(tx);
                    ty = Snap(ty);
                }
                _textPaint.DrawTextOnCanvas(canvas, layout.Label, tx, ty, SKTextAlign.Center);
            }

            if (toggle)
                DrawPill(canvas, g, dirX, dirY, offset, isOn, snap);
        }

        private void DrawPill(SKCanvas canvas, GHRadialGeometry g, float dirX, float dirY, float offset, bool isOn, bool snap)
        {
            // The pill sits just inside the outer ring line, a fixed fraction of the outer radius
            // in from it, and moves out with the highlight offset.
            float r = g.OuterRadius + offset - (float)(GHRadialTuning.PillInset * g.OuterRadius);
            float cx = g.CenterX + dirX * r;
            float cy = g.CenterY + dirY * r;

            float size = g.PillFontSize;
            // The height is 1.5 times the font size and the width adds 1.2 times the font size of
            // padding; with size 10 and text 14 wide the pill is 26 by 15 with corner radius 7.5,
            // a full capsule.
            float height = size * 1.5f;
            float textWidth = isOn ? _pillOnWidth : _pillOffWidth;
            string text = isOn ? PillOnText : PillOffText;

            float width = textWidth + size * 1.2f;
            var rect = new SKRect(cx - width / 2f, cy - height / 2f, cx + width / 2f, cy + height / 2f);

            // On is a filled green capsule; off is a gray outline one pixel dip thick.
            if (isOn)
            {
                _plainFill.Color = OnGreen;
                canvas.DrawRoundRect(rect, height / 2f, height / 2f, _plainFill);
            }
            else
            {
                _plainStroke.Color = TextGray;
                _plainStroke.StrokeWidth = g.DipScale;
                canvas.DrawRoundRect(rect, height / 2f, height / 2f, _plainStroke);
            }

            _textPaint.Typeface = BoldTypeface;
            _textPaint.TextSize = size;
            _textPaint.Color = isOn ? PillDarkText : TextGray;
            var fm = _textPaint.FontMetrics;
            // Centres the ink vertically: with ascent -8 and descent 2, the baseline is cy + 3.
            float baseline = cy - (fm.Ascent + fm.Descent) / 2f;
            float tx = cx;
            if (snap)
            {
                tx = Snap(tx);
                baseline = Snap(baseline);
            }
            _textPaint.DrawTextOnCanvas(canvas, text, tx, baseline, SKTextAlign.Center);
        }

        /// <summary>
        /// Draws the hub disc and border, the direction wedge and stick dot when active, then
        /// exactly one content block.
        /// </summary>
        private void DrawHub(SKCanvas canvas, GHRadialMenuState state, GHRadialMenuDefinition def, GHRadialGeometry g, bool snap)
        {
            float cx = g.CenterX;
            float cy = g.CenterY;

            _plainFill.Color = _hubBaseFill;
            canvas.DrawCircle(cx, cy, g.HubRadius, _plainFill);

            _plainStroke.Color = _accent;
            _plainStroke.StrokeWidth = (float)(GHRadialTuning.HubBorderDip * g.DipScale);
            canvas.DrawCircle(cx, cy, g.HubRadius, _plainStroke);

            // The wedge is rotated about the centre by WedgeAngle and then anchored on the hub's
            // top edge, so it points outward in the selected direction.
            if (state.WedgeOpacity > 0f)
            {
                canvas.Save();
                canvas.RotateDegrees(state.WedgeAngle, cx, cy);
                canvas.Translate(cx, cy - g.HubRadius);
                _plainFill.Color = _accent.WithAlpha(ToByte(state.WedgeOpacity));
                canvas.DrawPath(_wedgePath, _plainFill);
                canvas.Restore();
            }

            // The dot follows the raw stick position, scaled to a fraction of the hub radius.
            if (state.ShowStickGhost)
            {
                float gr = (float)(GHRadialTuning.StickGhostOfHub * g.HubRadius);
                _plainFill.Color = StickGhostColor;
                canvas.DrawCircle(cx + state.StickX * gr, cy + state.StickY * gr, (float)(GHRadialTuning.StickGhostDotOfHub * g.HubRadius), _plainFill);
            }

            var page = state.CurrentPage;
            var item = state.HighlightedItem;

            // A pending prompt takes priority over the highlighted item, which takes priority over
            // the idle page text.
            if (_hasPrompt)
                DrawHubPrompt(canvas, state, def, g, snap);
            else if (item != null)
                DrawHubItem(canvas, def, g, item, GetItemLayout(item, page.SlotCount, g), snap);
            else
                DrawHubIdle(canvas, state, def, g, page, snap);
        }

        /// <summary>
        /// An active prompt owns the hub: the highlighted item's label (or the positional hint) in
        /// the accent title color at the top, the pending verb in white, and the prompt's object
        /// text beneath it. The top line is fitted to the hub chord at its height in
        /// EnsurePromptLayout.
        /// </summary>
        private void DrawHubPrompt(SKCanvas canvas, GHRadialMenuState state, GHRadialMenuDefinition def, GHRadialGeometry g, bool snap)
        {
            var item = state.HighlightedItem;
            // With nothing highlighted, the top line shows the positional hint for the current
            // input mode.
            string hint = item != null ? item.Label
                : (state.IsPointerMode ? def.NoHighlightPointerText : def.NoHighlightStickText);

            float cx = g.CenterX;
            GetPromptPositions(g, out float verbBaseline, out float objectTop, out float topCenterY);

            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = _promptTopSize;
            _textPaint.Color = _accentTitle;
            var tm = _textPaint.FontMetrics;
            // The top line is vertically centred on topCenterY, which lies between the hub edge
            // and the verb.
            DrawCentered(canvas, hint, cx, topCenterY - (tm.Ascent + tm.Descent) / 2f, snap);

            _textPaint.Typeface = TitleTypeface;
            _textPaint.TextSize = _promptVerbSize;
            _textPaint.Color = SKColors.White;
            DrawCentered(canvas, _promptVerb, cx, verbBaseline, snap);

            if (_promptObjectLineCount > 0)
            {
                // LineHeight also leaves the text paint set to the description typeface and size,
                // which the loop below draws with.
                float lineHeight = LineHeight(DescriptionTypeface, g.HubDescriptionFontSize, out float ascent);
                float baseline = objectTop;
                _textPaint.Color = LighterGray;
                for (int i = 0; i < _promptObjectLineCount; i++)
                {
                    DrawCentered(canvas, _promptObjectLines[i], cx, baseline + ascent, snap);
                    baseline += lineHeight;
                }
            }
        }

        /// <summary>
        /// Centres the verb and its object lines as one block on the hub centre, and places the top
        /// line midway between the hub's top edge and the verb's cap line.
        /// </summary>
        private void GetPromptPositions(GHRadialGeometry g, out float verbBaseline, out float objectTop, out float topCenterY)
        {
            float ascent;
            float verbLineHeight = LineHeight(TitleTypeface, _promptVerbSize, out ascent);
            // Read while the paint still holds the verb's typeface and size from LineHeight; a
            // missing, zero or NaN cap height falls back to the ascent.
            float capHeight = _textPaint.FontMetrics.CapHeight;
            if (!(capHeight > 0f))
                capHeight = ascent;

            float objectLineHeight = _promptObjectLineCount > 0
                ? LineHeight(DescriptionTypeface, g.HubDescriptionFontSize, out _) : 0f;
            float top = g.CenterY - (verbLineHeight + objectLineHeight * _promptObjectLineCount) / 2f;
            verbBaseline = top + ascent;
            objectTop = top + verbLineHeight;
            // For example, with centre 500, hub radius 100, verb baseline 480 and cap height 20,
            // the top line is centred at (400 + 460) / 2 = 430.
            topCenterY = (g.CenterY - g.HubRadius + verbBaseline - capHeight) / 2f;
        }

        private void DrawHubItem(SKCanvas canvas, GHRadialMenuDefinition def, GHRadialGeometry g, GHRadialItem item, ItemLayout layout, bool snap)
        {
            // Toggles show their current state; disabled items show the unavailable text on the
            // same line.
            bool hasStatus = item.IsToggle || !item.IsEnabled;
            bool disabled = !item.IsEnabled;
            // The shortcut takes an extra line below the status line, when enabled and present.
            bool showShortcut = ShowKeyboardShortcuts && !string.IsNullOrEmpty(item.ShortcutText);

            // Title, description, and status, stacked and centered as a block. The lines are
            // measured up front so the block can be centered.
            float descSize = g.HubDescriptionFontSize;
            float titleLineHeight = LineHeight(TitleTypeface, layout.HubTitleSize, out float titleAscent);
            float descLineHeight = 0f;
            float descAscent = 0f;
            if (layout.DescriptionLineCount > 0)
                descLineHeight = LineHeight(DescriptionTypeface, descSize, out descAscent);
            float statusLineHeight = 0f;
            float statusAscent = 0f;
            if (hasStatus || showShortcut)
                statusLineHeight = LineHeight(LabelTypeface, _statusSize, out statusAscent);

            // Every line height is measured before drawing so the whole block can be centred on
            // the hub centre.
            float blockHeight = titleLineHeight + descLineHeight * layout.DescriptionLineCount
                + (hasStatus ? statusLineHeight : 0f) + (showShortcut ? statusLineHeight : 0f);
            float y = g.CenterY - blockHeight / 2f;
            float cx = g.CenterX;

            _textPaint.Typeface = TitleTypeface;
            _textPaint.TextSize = layout.HubTitleSize;
            _textPaint.Color = SKColors.White;
            DrawCentered(canvas, layout.HubTitle, cx, y + titleAscent, snap);
            y += titleLineHeight;

            if (layout.DescriptionLineCount > 0)
            {
                _textPaint.Typeface = DescriptionTypeface;
                _textPaint.TextSize = descSize;
                _textPaint.Color = LighterGray;
                for (int i = 0; i < layout.DescriptionLineCount; i++)
                {
                    DrawCentered(canvas, layout.DescriptionLines[i], cx, y + descAscent, snap);
                    y += descLineHeight;
                }
            }

            if (hasStatus)
            {
                // Status line: the toggle's own current state. Disabled items show the
                // unavailable text in place of "Currently:".
                float baseline = y + statusAscent;
                if (disabled)
                {
                    _textPaint.Typeface = LabelTypeface;
                    _textPaint.TextSize = _statusSize;
                    _textPaint.Color = TextGray;
                    DrawCentered(canvas, def.UnavailableText, cx, baseline, snap);
                }
                else
                {
                // The prefix and the On/Off word are drawn left-aligned from one start point; with
                // a prefix 60 wide and On 15 wide the block is 75 wide and starts at cx - 37.5.
                bool on = item.IsOn;
                float totalWidth = _currentlyWidth + (on ? _onWidth : _offWidth);
                float x = cx - totalWidth / 2f;
                if (snap)
                {
                    x = Snap(x);
                    baseline = Snap(baseline);
                }

                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = _statusSize;
                _textPaint.Color = LighterGray;
                _textPaint.DrawTextOnCanvas(canvas, CurrentlyText, x, baseline, SKTextAlign.Left);

                _textPaint.Typeface = BoldTypeface;
                _textPaint.Color = on ? OnGreen : TextGray;
                _textPaint.DrawTextOnCanvas(canvas, on ? OnText : OffText, x + _currentlyWidth, baseline, SKTextAlign.Left);
                }
                y += statusLineHeight;
            }

            if (showShortcut)
            {
                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = _statusSize;
                _textPaint.Color = TextGray;
                DrawCentered(canvas, item.ShortcutText, cx, y + statusAscent, snap);
            }
        }

        /// <summary>
        /// Shows the page counter, the page name, a hint and, on empty pages, the secondary-button
        /// hint, as one block centred on the hub.
        /// </summary>
        private void DrawHubIdle(SKCanvas canvas, GHRadialMenuState state, GHRadialMenuDefinition def, GHRadialGeometry g, GHRadialPage page, bool snap)
        {
            int pageIndex = state.PageIndex;
            bool empty = page.FilledCount == 0;

            string text;
            float hintSize;
            if (empty)
            {
                text = page.EmptyText;
                // Out-of-range page indexes fall back to the unfitted sizes.
                hintSize = pageIndex < _emptyTextSizes.Length ? _emptyTextSizes[pageIndex] : _idleTextBaseSize;
            }
            else
            {
                text = state.IsPointerMode ? def.NoHighlightPointerText : def.NoHighlightStickText;
                hintSize = state.IsPointerMode ? _pointerTextSize : _stickTextSize;
            }

            // The secondary-button hint appears only on an empty page of the main set, when
            // switching exists and a hint text is set.
            bool hasSecondary = empty && def.SwitchSetPageIndex > 0 && !def.IsSwitchedSetPage(pageIndex)
                && !string.IsNullOrEmpty(def.SecondaryHint);
            bool hasCounter = page.HasCounter;

            // Measure the block, then center it. The counter sits above the title; both are
            // fitted to the hub width once, in EnsureLayouts.
            float titleSize = pageIndex < _hubIdleTitleSizes.Length ? _hubIdleTitleSizes[pageIndex] : g.HubTitleFontSize;
            float counterSize = pageIndex < _hubCounterSizes.Length ? _hubCounterSizes[pageIndex]
                : (float)(GHRadialTuning.HubCounterOfTitleFont * g.HubTitleFontSize);

            float titleLineHeight = LineHeight(TitleTypeface, titleSize, out float titleAscent);
            float counterLineHeight = 0f;
            float counterAscent = 0f;
            if (hasCounter)
                counterLineHeight = LineHeight(TitleTypeface, counterSize, out counterAscent);
            float hintLineHeight = 0f;
            float hintAscent = 0f;
            if (!string.IsNullOrEmpty(text))
                hintLineHeight = LineHeight(LabelTypeface, hintSize, out hintAscent);
            float secondaryLineHeight = 0f;
            if (hasSecondary)
                secondaryLineHeight = LineHeight(LabelTypeface, g.HintFontSize, out _) * 1.3f;

            float blockHeight = counterLineHeight + titleLineHeight + hintLineHeight + secondaryLineHeight;
            float y = g.CenterY - blockHeight / 2f;
            float cx = g.CenterX;

            if (hasCounter)
            {
                _textPaint.Typeface = TitleTypeface;
                _textPaint.TextSize = counterSize;
                _textPaint.Color = LighterGray;
                DrawCentered(canvas, page.Counter, cx, y + counterAscent, snap);
                y += counterLineHeight;
            }

            _textPaint.Typeface = TitleTypeface;
            _textPaint.TextSize = titleSize;
            _textPaint.Color = SKColors.White;
            DrawCentered(canvas, page.DisplayName, cx, y + titleAscent, snap);
            y += titleLineHeight;

            if (!string.IsNullOrEmpty(text))
            {
                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = hintSize;
                _textPaint.Color = LighterGray;
                DrawCentered(canvas, text, cx, y + hintAscent, snap);
                y += hintLineHeight;
            }

            if (hasSecondary)
            {
                // Badge, gap and label are centred as one row; the badge is drawn around its own
                // centre, hence half its width is added to x.
                float iconGap = g.HintFontSize * 0.4f;
                float width = _hubSecondaryBadgeWidth + iconGap + _hubSecondaryLabelWidth;
                float x = cx - width / 2f;
                float iy = y + secondaryLineHeight / 2f;
                _badgeRenderer.DrawBadge(canvas, def.SecondaryButton, def.Style,
                    x + _hubSecondaryBadgeWidth / 2f, iy, BadgeHeight(g), 1f, false);
                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = g.HintFontSize;
                _textPaint.Color = LighterGray;
                var fm = _textPaint.FontMetrics;
                float tx = x + _hubSecondaryBadgeWidth + iconGap;
                float baseline = iy - (fm.Ascent + fm.Descent) / 2f;
                if (snap)
                {
                    tx = Snap(tx);
                    baseline = Snap(baseline);
                }
                _textPaint.DrawTextOnCanvas(canvas, def.SecondaryHint, tx, baseline, SKTextAlign.Left);
            }
        }

        /// <summary>
        /// Draws the page title and, when the current set has more than one page, one dot per page
        /// with the current one green and twice as large.
        /// </summary>
        private void DrawHeader(SKCanvas canvas, GHRadialMenuState state, GHRadialMenuDefinition def,
            GHRadialGeometry g, float opacity, bool snap)
        {
            var page = state.CurrentPage;
            int pageIndex = state.PageIndex;
            byte alpha = ToByte(opacity);

            if (!string.IsNullOrEmpty(page.Title))
            {
                _textPaint.Typeface = TitleTypeface;
                _textPaint.TextSize = pageIndex < _pageTitleSizes.Length ? _pageTitleSizes[pageIndex] : g.PageTitleFontSize;
                _textPaint.Color = _accentTitle.WithAlpha(alpha);
                DrawCentered(canvas, page.Title, g.CenterX, g.PageTitleBaselineY, snap);
            }

            int firstInSet, pageCount;
            // Dots cover only the pages of the current set, not every page in the definition.
            def.GetSetRange(pageIndex, out firstInSet, out pageCount);
            if (pageCount <= 1)
                return;

            for (int k = 0; k < pageCount; k++)
            {
                g.GetDotCenter(k, pageCount, out float cx, out float cy);
                bool current = firstInSet + k == pageIndex;
                _plainFill.Color = (current ? SKColors.LightGreen : SKColors.White).WithAlpha(alpha);
                canvas.DrawCircle(cx, cy, current ? g.DotRadius * 2f : g.DotRadius, _plainFill);
            }
        }

        /// <summary>
        /// Shows the previous and next page titles beside the ring; chip titles are indexed by
        /// neighbour page, so they rely on the arrays built by the last EnsureLayouts.
        /// </summary>
        private void DrawChips(SKCanvas canvas, GHRadialMenuState state, GHRadialMenuDefinition def, GHRadialGeometry g, float opacity, bool snap)
        {
            if (!_chipsVisible)
                return;
            int pageCount = def.PageCount;
            if (pageCount <= 1)
                return;

            int i = state.PageIndex;
            if (i > 0)
                DrawChip(canvas, g, g.CenterX - g.ChipOffsetX, def.PrevPageButton, def.Style, _chipTitles[i - 1], opacity, snap);
            if (i < pageCount - 1)
                DrawChip(canvas, g, g.CenterX + g.ChipOffsetX, def.NextPageButton, def.Style, _chipTitles[i + 1], opacity, snap);
        }

        /// <summary>
        /// Draws one context strip: hint badges and labels, centered horizontally on the ring at
        /// <paramref name="centerY"/>.
        /// </summary>
        private void DrawHintBar(SKCanvas canvas, HintBar bar, GHGamepadStyle style, GHRadialGeometry g,
            float centerY, float opacity, bool snap)
        {
            // An empty strip draws nothing; AddHint skips hints without labels, so this happens
            // when every label is empty.
            if (bar.Count == 0)
                return;

            float fs = bar.FontSize;
            float iconGap = fs * 0.4f;
            float labelGap = fs * 1.4f;
            float height = BadgeHeightAt(fs);
            // Left edge of the strip, centring TotalWidth on the ring centre; the advances below
            // follow the same spacing MeasureHintBar used to compute it.
            float x = g.CenterX - bar.TotalWidth / 2f;

            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = fs;
            var fm = _textPaint.FontMetrics;
            float baseline = centerY - (fm.Ascent + fm.Descent) / 2f;

            for (int i = 0; i < bar.Count; i++)
            {
                _badgeRenderer.DrawHintBadges(canvas, bar.Hints[i], style, x, centerY, height, opacity);
                x += bar.BadgeWidths[i] + iconGap;
                _textPaint.Typeface = LabelTypeface;
                _textPaint.TextSize = fs;
                _textPaint.Color = SKColors.White.WithAlpha(ToByte(opacity));
                float tx = x;
                float ty = baseline;
                if (snap)
                {
                    tx = Snap(tx);
                    // Snaps the original baseline each time, since ty is reset on every entry.
                    ty = Snap(baseline);
                }
                _textPaint.DrawTextOnCanvas(canvas, bar.Labels[i], tx, ty, SKTextAlign.Left);
                x += bar.LabelWidths[i] + labelGap;
            }
        }

        // ------------------------------------------------------------------------------------------
        // Context strips.
        // ------------------------------------------------------------------------------------------

        private static float BadgeHeight(GHRadialGeometry g)
        {
            // Badges are 1.44 times the hint font size; at 20 they are 28.8 tall.
            return BadgeHeightAt(g.HintFontSize);
        }

        private static float BadgeHeightAt(float fontSize)
        {
            return fontSize * 1.44f;
        }

        /// <summary>
        /// Creates the badge renderer on first use and hands it the current typefaces and cache
        /// setting on every frame before drawing.
        /// </summary>
        private void BeginBadgePaint()
        {
            var renderer = _badgeRenderer;
            if (renderer == null)
            {
                renderer = new GHGamepadHintRenderer();
                _badgeRenderer = renderer;
            }
            renderer.LabelTypeface = LabelTypeface;
            renderer.BoldTypeface = BoldTypeface;
            renderer.UseTextBlobCaching = UseTextBlobCaching;
            renderer.BeginPaint();
        }

        /// <summary>
        /// Enables the text blob cache of the renderer's text paint and badge renderer
        /// (see GHSkiaFontPaint.RequestBlobCacheClear).
        /// </summary>
        public bool UseTextBlobCaching;

        /// <summary>When true, the hub shows the highlighted item's shortcut text.</summary>
        public bool ShowKeyboardShortcuts;

        /// <summary>
        /// Passes the clear request to both the text paint and the badge renderer, when one exists.
        /// </summary>
        public void RequestTextCacheClear()
        {
            _textPaint.RequestBlobCacheClear();
            var renderer = _badgeRenderer;
            if (renderer != null)
                renderer.RequestTextCacheClear();
        }

        /// <summary>
        /// Any accent other than violet gets the gold set.
        /// </summary>
        private void ResolveAccent(GHRadialAccent accent)
        {
            if (accent == GHRadialAccent.Violet)
            {
                _accent = Violet;
                _accentHighlightFill = VioletHighlightFill;
                _accentFlashFill = VioletFlashFill;
                _accentTitle = VioletTitle;
            }
            else
            {
                _accent = Gold;
                _accentHighlightFill = GoldHighlightFill;
                _accentFlashFill = GoldFlashFill;
                _accentTitle = SKColors.White;
            }
        }

        /// <summary>
        /// Draws centred at the baseline using whatever typeface, size and colour the caller
        /// already set; empty text is skipped.
        /// </summary>
        private void DrawCentered(SKCanvas canvas, string text, float x, float baseline, bool snap)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (snap)
            {
                x = Snap(x);
                baseline = Snap(baseline);
            }
            _textPaint.DrawTextOnCanvas(canvas, text, x, baseline, SKTextAlign.Center);
        }

        /// <summary>
        /// Besides returning the font spacing, this leaves the text paint set to the given typeface
        /// and size, which some callers draw with directly.
        /// </summary>
        private float LineHeight(SKTypeface typeface, float size, out float ascent)
        {
            _textPaint.Typeface = typeface;
            _textPaint.TextSize = size;
            ascent = -_textPaint.FontMetrics.Ascent;
            return _textPaint.FontSpacing;
        }

        // ------------------------------------------------------------------------------------------
        // Text fitting.
        //
        // Everything here is measured once per geometry version or definition and cached; Paint
        // only reads the results. Fitting at this point, before anything is drawn, also means the
        // layouts are sized to the real container.
        // ------------------------------------------------------------------------------------------

        /// <summary>
        /// Returns the cached layout for an item at the current size, measuring and wrapping it
        /// only when the geometry version or slot count changes.
        /// </summary>
        private ItemLayout GetItemLayout(GHRadialItem item, int slotCount, GHRadialGeometry g)
        {
            // EnsureLayouts clears this cache whenever it remeasures, so a stored layout is always
            // from the current geometry and typefaces.
            ItemLayout layout;
            if (_itemLayouts.TryGetValue(item, out layout) && layout.SlotCount == slotCount)
                return layout;

            layout = new ItemLayout();
            layout.SlotCount = slotCount;

            float sliceWidth = g.GetLabelMaxWidth(slotCount);
            // The minimum is capped at the starting size, so a minimum larger than the base font
            // cannot enlarge the label.
            layout.LabelSize = FitSize(item.Label, LabelTypeface, g.LabelFontSize,
                Math.Min(g.LabelMinFontSize, g.LabelFontSize), sliceWidth);
            // FitSize stops at the minimum, so text that still overflows there is cut with an
            // ellipsis.
            layout.Label = Ellipsize(item.Label, LabelTypeface, layout.LabelSize, sliceWidth);

            // The hub title and its description are fitted to fractions of the hub diameter.
            float hubWidth = (float)(GHRadialTuning.HubTitleWidthOfHubDiameter * 2.0 * g.HubRadius);
            float titleMin = (float)(GHRadialTuning.HubTitleMinOfFont * g.HubTitleFontSize);
            layout.HubTitleSize = FitSize(item.Label, TitleTypeface, g.HubTitleFontSize, titleMin, hubWidth);
            layout.HubTitle = Ellipsize(item.Label, TitleTypeface, layout.HubTitleSize, hubWidth);

            float descWidth = (float)(GHRadialTuning.HubDescriptionWidthOfHubDiameter * 2.0 * g.HubRadius);
            // A blank description, or one equal to the label, takes no lines.
            layout.DescriptionLineCount = IsDescriptionRedundant(item.Description, item.Label)
                ? 0
                : WrapText(item.Description, DescriptionTypeface, g.HubDescriptionFontSize, descWidth, layout.DescriptionLines);

            _itemLayouts[item] = layout;
            return layout;
        }

        /// <summary>
        /// True when the description is empty or just restates the label, surrounding white space
        /// ignored.
        /// </summary>
        private static bool IsDescriptionRedundant(string description, string label)
        {
            // Whitespace-only descriptions count as redundant; a null label with a real
            // description does not.
            if (string.IsNullOrWhiteSpace(description))
                return true;
            return label != null && string.Equals(description.Trim(), label.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebuilds all cached fits only when the definition, its style, the geometry version or a
        /// typeface has changed since the last run.
        /// </summary>
        private void EnsureLayouts(GHRadialMenuDefinition def, GHRadialGeometry g)
        {
            if (def == _layoutDefinition && def.Style == _layoutStyle && g.Version == _layoutVersion
                && TitleTypeface == _layoutTitleTypeface && LabelTypeface == _layoutLabelTypeface
                && BoldTypeface == _layoutBoldTypeface && DescriptionTypeface == _layoutDescriptionTypeface)
            {
                return;
            }

            // Item layouts depend on every input compared above, so all of them are dropped.
            _itemLayouts.Clear();
            _layoutDefinition = def;
            _layoutStyle = def.Style;
            _layoutVersion = g.Version;
            _layoutTitleTypeface = TitleTypeface;
            _layoutLabelTypeface = LabelTypeface;
            _layoutBoldTypeface = BoldTypeface;
            _layoutDescriptionTypeface = DescriptionTypeface;

            float margin = (float)(GHRadialTuning.ScreenMarginDip * g.DipScale);
            float hubWidth = (float)(GHRadialTuning.HubTitleWidthOfHubDiameter * 2.0 * g.HubRadius);
            float titleMin = (float)(GHRadialTuning.HubTitleMinOfFont * g.HubTitleFontSize);
            // Kept at least 1 so fitting never divides by a zero or negative width.
            float marginWidth = Math.Max(1f, g.Width - 2f * margin);

            // How far the chips can extend from their anchor without leaving the screen margin
            // or running under the ring.
            float chipGap = g.CenterX - g.ChipOffsetX;
            // The chip may extend by the smaller of its room to the screen margin and its room to
            // the highlighted ring; with centre 500, chip offset 400, margin 16, outer radius 300
            // and highlight offset 10, that is min(84, 82) = 82.
            float chipExtent = Math.Min(chipGap - margin, g.CenterX - g.OuterRadius - g.HighlightOffset - margin / 2f - chipGap);
            // Chips appear only if they can hold more than two hint-bar characters' height of
            // width on each side.
            _chipsVisible = chipExtent > g.HintBarFontSize * 2f;
            float chipWidth = Math.Max(1f, 2f * chipExtent);

            int pageCount = def.PageCount;
            // Reallocated to the current page count, so these arrays always match the definition
            // they were built from.
            _pageTitleSizes = new float[pageCount];
            _hubIdleTitleSizes = new float[pageCount];
            _hubCounterSizes = new float[pageCount];
            _emptyTextSizes = new float[pageCount];
            _chipTitles = new string[pageCount];

            _idleTextBaseSize = g.HubDescriptionFontSize;
            // Idle and empty-page texts may shrink to 70 percent of the description size.
            float idleTextMin = _idleTextBaseSize * 0.7f;
            float counterBase = (float)(GHRadialTuning.HubCounterOfTitleFont * g.HubTitleFontSize);
            for (int p = 0; p < pageCount; p++)
            {
                var page = def.Pages[p];
                string title = page == null ? null : page.Title;
                _pageTitleSizes[p] = FitSize(title, TitleTypeface, g.PageTitleFontSize, g.PageTitleFontSize * 0.6f, marginWidth);
                _hubIdleTitleSizes[p] = FitSize(page == null ? null : page.DisplayName,
                    TitleTypeface, g.HubTitleFontSize, titleMin, hubWidth);
                _hubCounterSizes[p] = FitSize(page == null ? null : page.Counter,
                    TitleTypeface, counterBase, counterBase * 0.6f, hubWidth);
                _emptyTextSizes[p] = FitSize(page == null ? null : page.EmptyText,
                    LabelTypeface, _idleTextBaseSize, idleTextMin, hubWidth);
                _chipTitles[p] = _chipsVisible ? Ellipsize(title, LabelTypeface, g.HintBarFontSize, chipWidth) : null;
            }

            _stickTextSize = FitSize(def.NoHighlightStickText, LabelTypeface, _idleTextBaseSize, idleTextMin, hubWidth);
            _pointerTextSize = FitSize(def.NoHighlightPointerText, LabelTypeface, _idleTextBaseSize, idleTextMin, hubWidth);

            // The prompt is fitted to the same hub width and title minimum.
            EnsurePromptLayout(def, g, hubWidth, titleMin);

            // These widths must be measured after the sizes they depend on are known and before
            // anything draws them.
            _textPaint.Typeface = BoldTypeface;
            _textPaint.TextSize = g.PillFontSize;
            _pillOnWidth = _textPaint.MeasureText(PillOnText);
            _pillOffWidth = _textPaint.MeasureText(PillOffText);

            _statusSize = g.HubDescriptionFontSize;
            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = _statusSize;
            _currentlyWidth = _textPaint.MeasureText(CurrentlyText);
            _textPaint.Typeface = BoldTypeface;
            _onWidth = _textPaint.MeasureText(OnText);
            _offWidth = _textPaint.MeasureText(OffText);

            // Needs the badge renderer, which Paint creates in BeginBadgePaint before calling this
            // method.
            _hubSecondaryBadgeWidth = _badgeRenderer.MeasureBadge(def.SecondaryButton, def.Style, BadgeHeight(g));
            _hubSecondaryLabelWidth = MeasureLabel(def.SecondaryHint, g.HintFontSize);

            // Both strips are built on every layout, so switching between sets never measures
            // during a frame.
            BuildHintBar(_hintsMain, def, g, false);
            BuildHintBar(_hintsSwitched, def, g, true);
        }

        /// <summary>
        /// Fits the prompt verb, wraps its object text, and picks one top-line size that fits the
        /// hub chord at the top line's height.
        /// </summary>
        private void EnsurePromptLayout(GHRadialMenuDefinition def, GHRadialGeometry g, float hubWidth, float titleMin)
        {
            _hasPrompt = !string.IsNullOrWhiteSpace(def.PromptVerb);
            _promptObjectLineCount = 0;
            if (!_hasPrompt)
            {
                _promptVerb = null;
                return;
            }

            _promptVerbSize = FitSize(def.PromptVerb, TitleTypeface, g.HubTitleFontSize, titleMin, hubWidth);
            _promptVerb = Ellipsize(def.PromptVerb, TitleTypeface, _promptVerbSize, hubWidth);

            float objectWidth = (float)(GHRadialTuning.HubDescriptionWidthOfHubDiameter * 2.0 * g.HubRadius);
            if (!string.IsNullOrWhiteSpace(def.PromptObject))
                _promptObjectLineCount = WrapText(def.PromptObject, DescriptionTypeface,
                    g.HubDescriptionFontSize, objectWidth, _promptObjectLines);

            // Needs the verb size and object line count set above, since the positions derive from
            // them.
            GetPromptPositions(g, out float verbBaseline, out float objectTop, out float topCenterY);
            float d = g.CenterY - topCenterY;
            // Chord width at distance d from the centre; with hub radius 100 and d = 60 it is 2 ×
            // 80 = 160, and a top line outside the hub gives 0.
            float safeChord = 2f * (float)Math.Sqrt(Math.Max(0.0, (double)g.HubRadius * g.HubRadius - (double)d * d));
            float safeWidth = Math.Max(1f, Math.Min(hubWidth, (float)(GHRadialTuning.HubTitleWidthOfHubDiameter * safeChord)));
            float statusBase = g.HubDescriptionFontSize;
            float statusMin = statusBase * 0.7f;
            // The top line size is the smallest fit among both positional hints and every label on
            // the first page, so that line keeps one size whichever text it shows.
            _promptTopSize = Math.Min(
                FitSize(def.NoHighlightStickText, LabelTypeface, statusBase, statusMin, safeWidth),
                FitSize(def.NoHighlightPointerText, LabelTypeface, statusBase, statusMin, safeWidth));

            var first = def.GetPage(0);
            if (first != null)
            {
                for (int i = 0; i < first.SlotCount; i++)
                {
                    var item = first.GetItem(i);
                    if (item != null)
                        _promptTopSize = Math.Min(_promptTopSize,
                            FitSize(item.Label, LabelTypeface, statusBase, statusMin, safeWidth));
                }
            }
        }

        /// <summary>
        /// Measures at the hint-bar size, and if the strip is too wide remeasures once at a
        /// proportionally smaller size, floored at the hub hint size.
        /// </summary>
        private void BuildHintBar(HintBar bar, GHRadialMenuDefinition def, GHRadialGeometry g, bool switched)
        {
            MeasureHintBar(bar, def, switched, g.HintBarFontSize);

            // Long game-control lists fall back toward the hub hint size instead of overflowing.
            float maxWidth = g.Width - 2f * (float)(GHRadialTuning.ScreenMarginDip * g.DipScale);
            if (bar.TotalWidth > maxWidth && bar.TotalWidth > 0f && g.HintBarFontSize > g.HintFontSize)
                MeasureHintBar(bar, def, switched, Math.Max(g.HintFontSize, g.HintBarFontSize * maxWidth / bar.TotalWidth));
        }

        /// <summary>
        /// Entries are added in a fixed order: confirm, cancel, extras, secondary button when a
        /// switched set exists, and the group pair when groups exist.
        /// </summary>
        private void MeasureHintBar(HintBar bar, GHRadialMenuDefinition def, bool switched, float fs)
        {
            bar.Count = 0;
            bar.FontSize = fs;

            AddHint(bar, new GHGamepadHint(def.ConfirmButton, null, false), def.ConfirmHint, def.Style);
            AddHint(bar, new GHGamepadHint(def.CancelButton, null, false), def.CancelHint, def.Style);
            if (def.ExtraHints != null)
            {
                for (int i = 0; i < def.ExtraHints.Length; i++)
                    AddHint(bar, new GHGamepadHint(def.ExtraHints[i].Button, null, false), def.ExtraHints[i].Label, def.Style);
            }
            if (def.SwitchSetPageIndex > 0)
                AddHint(bar, new GHGamepadHint(def.SecondaryButton, null, false),
                    switched ? def.SecondaryHintOnSwitchedSet : def.SecondaryHint, def.Style);
            if (def.HasGroups)
                AddHint(bar, GHGamepadHint.Pair(def.GroupButton, def.GroupButton2, null), def.GroupHint, def.Style);

            float total = 0f;
            for (int i = 0; i < bar.Count; i++)
            {
                // Each entry adds its badge, a gap of 0.4 font sizes and its label, with 1.4 font
                // sizes between entries; at font 10 two entries with badges of 20 and labels of 40
                // and 30 total 64 + 54 + 14 = 132.
                total += bar.BadgeWidths[i] + fs * 0.4f + bar.LabelWidths[i];
                if (i > 0)
                    total += fs * 1.4f;
            }
            bar.TotalWidth = total;
        }

        private void AddHint(HintBar bar, GHGamepadHint hint, string label, GHGamepadStyle style)
        {
            if (string.IsNullOrEmpty(label))
                return;
            if (bar.Count >= bar.Hints.Length)
                return;
            bar.Hints[bar.Count] = hint;
            bar.Labels[bar.Count] = label;
            // Badges are measured at the height matching this strip's font size, which
            // MeasureHintBar sets before adding entries.
            bar.BadgeWidths[bar.Count] = _badgeRenderer.MeasureHintBadges(hint, style, BadgeHeightAt(bar.FontSize));
            bar.LabelWidths[bar.Count] = MeasureLabel(label, bar.FontSize);
            bar.Count++;
        }

        private float MeasureLabel(string text, float size)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = size;
            return _textPaint.MeasureText(text);
        }

        /// <summary>
        /// The largest size at or below <paramref name="size"/> at which the text fits in
        /// <paramref name="maxWidth"/>, never going below <paramref name="minSize"/>.
        /// </summary>
        private float FitSize(string text, SKTypeface typeface, float size, float minSize, float maxWidth)
        {
            // Assumes width scales linearly with size: text 300 wide at 20 with 240 available gets
            // 16, unless the minimum is higher.
            if (string.IsNullOrEmpty(text))
                return size;
            _textPaint.Typeface = typeface;
            _textPaint.TextSize = size;
            float width = _textPaint.MeasureText(text);
            if (width <= maxWidth)
                return size;
            return Math.Max(minSize, size * maxWidth / width);
        }

        /// <summary>Truncates the text with an ellipsis so it fits in <paramref name="maxWidth"/>.</summary>
        private string Ellipsize(string text, SKTypeface typeface, float size, float maxWidth)
        {
            // Tries ever shorter prefixes, trailing spaces trimmed, until prefix plus ellipsis
            // fits; if none does, only the ellipsis is returned, even if it is wider than the
            // space.
            if (string.IsNullOrEmpty(text))
                return text;
            _textPaint.Typeface = typeface;
            _textPaint.TextSize = size;
            if (_textPaint.MeasureText(text) <= maxWidth)
                return text;

            for (int len = text.Length - 1; len > 0; len--)
            {
                string trial = text.Substring(0, len).TrimEnd() + Ellipsis;
                if (_textPaint.MeasureText(trial) <= maxWidth)
                    return trial;
            }
            return Ellipsis;
        }

        /// <summary>
        /// Greedy word wrap into at most <paramref name="lines"/>.Length lines. The last line is
        /// ellipsized if text remains, so the result honors the line cap.
        /// </summary>
        private int WrapText(string text, SKTypeface typeface, float size, float maxWidth, string[] lines)
        {
            // Each line takes words greedily while they fit; a single word wider than the space
            // becomes its own ellipsized line.
            if (string.IsNullOrEmpty(text) || lines.Length == 0)
                return 0;

            string[] words = text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries);
            _textPaint.Typeface = typeface;
            _textPaint.TextSize = size;

            int count = 0;
            int index = 0;
            while (index < words.Length && count < lines.Length)
            {
                string line = words[index++];
                while (index < words.Length)
                {
                    string candidate = line + " " + words[index];
                    if (_textPaint.MeasureText(candidate) > maxWidth)
                        break;
                    line = candidate;
                    index++;
                }

                // On the last allowed line any words left over are joined onto it and the whole is
                // ellipsized, so the line cap is never exceeded.
                if (count == lines.Length - 1 && index < words.Length)
                    line = Ellipsize(line + " " + string.Join(" ", words, index, words.Length - index), typeface, size, maxWidth);
                else if (_textPaint.MeasureText(line) > maxWidth)
                    line = Ellipsize(line, typeface, size, maxWidth);

                // Sets the measuring font again for the next line after the ellipsizing calls.
                _textPaint.Typeface = typeface;
                _textPaint.TextSize = size;
                lines[count++] = line;
            }
            return count;
        }

        // ------------------------------------------------------------------------------------------
        // Resources.
        // ------------------------------------------------------------------------------------------

        private void EnsureResources(GHRadialGeometry g)
        {
            // Runs once per geometry version; every path, effect and shader below depends on the
            // geometry's sizes or centre.
            if (_resourceVersion == g.Version)
                return;
            _resourceVersion = g.Version;

            // The old objects are kept until the paints point at the new ones, so no paint ever
            // holds a disposed effect.
            var oldCorner = _cornerEffect;
            var oldDash = _dashEffect;
            var oldEmpty = _emptyEffect;
            var oldGlow = _glowFilter;
            var oldVignette = _vignette;

            _cornerEffect = SKPathEffect.CreateCorner(Math.Max(0.5f, g.CornerRadius));
            // Dash and gap are each 2 percent of the outer radius, at least 2 pixels; a radius of
            // 300 gives 6-pixel dashes.
            float dash = Math.Max(2f, 0.02f * g.OuterRadius);
            _dashEffect = SKPathEffect.CreateDash(new[] { dash, dash }, 0f);
            // Rounds the corners first and then dashes the rounded outline.
            _emptyEffect = SKPathEffect.CreateCompose(_dashEffect, _cornerEffect);
            _glowFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, g.GlowBlurRadius));
            _vignette = SKShader.CreateRadialGradient(new SKPoint(g.CenterX, g.CenterY),
                (float)(GHRadialTuning.VignetteRadius * g.OuterRadius),
                new[] { VignetteInner, VignetteOuter }, null, SKShaderTileMode.Clamp);

            _sliceFill.PathEffect = _cornerEffect;
            _sliceStroke.PathEffect = _cornerEffect;
            _glowPaint.PathEffect = _cornerEffect;
            _glowPaint.MaskFilter = _glowFilter;
            _emptyStroke.PathEffect = _emptyEffect;
            _emptyStroke.Color = EmptyOutline;
            _emptyStroke.StrokeWidth = g.DipScale;
            _vignettePaint.Shader = _vignette;

            DisposeObject(oldEmpty);
            DisposeObject(oldDash);
            DisposeObject(oldCorner);
            DisposeObject(oldGlow);
            DisposeObject(oldVignette);

            float br = (float)(GHRadialTuning.RingBoundsOfOuter * g.OuterRadius);
            _ringBounds = new SKRect(g.CenterX - br, g.CenterY - br, g.CenterX + br, g.CenterY + br);

            // Cached slice outlines were built for the old radii, so every slot count is rebuilt
            // on demand.
            DisposeSlicePaths();
            DisposeObject(_wedgePath);
            float s = (float)(GHRadialTuning.WedgeSizeOfHub * g.HubRadius);
            // A triangle whose base sits slightly below the anchor, inside the hub, with its tip
            // above it; with s = 10 the base runs from (-10, 2.5) to (10, 2.5) and the tip is at
            // (0, -9).
            var wedge = new[]
            {
                new SKPoint(-s, s * 0.25f), new SKPoint(s, s * 0.25f), new SKPoint(0, -s * 0.9f)
            };
            _wedgePath = CreatePolygonPath(wedge, wedge.Length);
        }

        /// <summary>
        /// Builds each slice once per slot count as a polygon approximating an annular sector, with
        /// the gap between slices applied as an angular inset at each radius.
        /// </summary>
        private SKPath[] GetSlicePaths(int n, GHRadialGeometry g)
        {
            var cached = _slicePaths[n];
            if (cached != null)
                return cached;

            var paths = new SKPath[n];
            // The target length of each straight segment along the arcs, at least one pixel.
            float seg = (float)Math.Max(1.0, GHRadialTuning.ArcSegmentOfCorner * g.CornerRadius);
            // Half a slot's sweep; 8 slots give 22.5 degrees on each side of a slot's centre.
            double half = 180.0 / n;
            // The same gap needs a larger angle on the inner arc than on the outer, so each radius
            // gets its own inset and the gap stays an even width.
            double outerIn = GHRadialGeometry.InsetDegrees(g.SliceGap, g.OuterRadius);
            double innerIn = GHRadialGeometry.InsetDegrees(g.SliceGap, g.InnerRadius);

            for (int i = 0; i < n; i++)
            {
                // Slot 0 is centred straight up and slots go clockwise; DrawSlice offsets each
                // slice along GHRadialGeometry.SlotCenterDegrees, so both must place slot centres
                // alike.
                double center = i * 360.0 / n;
                double a1 = center - half + outerIn;
                double a2 = center + half - outerIn;
                double b1 = center - half + innerIn;
                double b2 = center + half - innerIn;
                int outerSteps = ArcSegments(a2 - a1, g.OuterRadius, seg);
                int innerSteps = ArcSegments(b2 - b1, g.InnerRadius, seg);

                // The outer arc runs clockwise and the inner arc back counter-clockwise, so the
                // points trace one closed outline.
                var pts = new SKPoint[outerSteps + innerSteps + 2];
                int p = 0;
                for (int s = 0; s <= outerSteps; s++)
                    pts[p++] = PolarPoint(a1 + (a2 - a1) * s / outerSteps, g.OuterRadius);
                for (int s = 0; s <= innerSteps; s++)
                    pts[p++] = PolarPoint(b2 - (b2 - b1) * s / innerSteps, g.InnerRadius);

                paths[i] = CreatePolygonPath(pts, p);
            }

            _slicePaths[n] = paths;
            return paths;
        }

        /// <summary>
        /// Divides the arc length into segments of about the target length, at least 2: a 45-degree
        /// arc at radius 200 is about 157 long and, with segments of 10, gets 16.
        /// </summary>
        private static int ArcSegments(double sweepDegrees, float radius, float segmentLength)
        {
            double arcLength = Math.Abs(sweepDegrees) * Math.PI / 180.0 * radius;
            return Math.Max(2, (int)Math.Ceiling(arcLength / segmentLength));
        }

        /// <summary>
        /// Compass degrees to screen coordinates: 0 is up and 90 is right, since screen y grows
        /// downward.
        /// </summary>
        private static SKPoint PolarPoint(double compassDegrees, float radius)
        {
            double rad = compassDegrees * Math.PI / 180.0;
            return new SKPoint((float)(Math.Sin(rad) * radius), (float)(-Math.Cos(rad) * radius));
        }

        /// <summary>
        /// Builds a closed polygon from the first count points; the caller owns the returned path.
        /// </summary>
        private static SKPath CreatePolygonPath(SKPoint[] pts, int count)
        {
            using (var builder = new SKPathBuilder())
            {
                builder.MoveTo(pts[0].X, pts[0].Y);
                for (int i = 1; i < count; i++)
                    builder.LineTo(pts[i].X, pts[i].Y);
                builder.Close();
                return builder.Snapshot();
            }
        }

        /// <summary>
        /// Disposes every cached path and empties every slot-count entry, so the next GetSlicePaths
        /// rebuilds them.
        /// </summary>
        private void DisposeSlicePaths()
        {
            for (int i = 0; i < _slicePaths.Length; i++)
            {
                var paths = _slicePaths[i];
                if (paths == null)
                    continue;
                for (int j = 0; j < paths.Length; j++)
                    DisposeObject(paths[j]);
                _slicePaths[i] = null;
            }
        }

        private static void DisposeObject(IDisposable obj)
        {
            if (obj != null)
                obj.Dispose();
        }

        /// <summary>
        /// Interpolates each channel and rounds to the nearest value: halfway from 0 to 255 gives
        /// 128; t outside 0 to 1 returns an endpoint.
        /// </summary>
        private static SKColor LerpColor(SKColor a, SKColor b, float t)
        {
            if (t <= 0f)
                return a;
            if (t >= 1f)
                return b;
            return new SKColor(
                (byte)(a.Red + (b.Red - a.Red) * t + 0.5f),
                (byte)(a.Green + (b.Green - a.Green) * t + 0.5f),
                (byte)(a.Blue + (b.Blue - a.Blue) * t + 0.5f),
                (byte)(a.Alpha + (b.Alpha - a.Alpha) * t + 0.5f));
        }

        /// <summary>
        /// Maps 0 to 1 onto 0 to 255 with rounding, so 0.5 gives 128; zero, negatives and NaN give
        /// 0.
        /// </summary>
        private static byte ToByte(float unit)
        {
            if (!(unit > 0f))
                return 0;
            if (unit >= 1f)
                return 255;
            return (byte)(unit * 255f + 0.5f);
        }

        /// <summary>
        /// Math.Round rounds halves to the even neighbour by default, so 2.5 becomes 2 and 3.5
        /// becomes 4.
        /// </summary>
        private static float Snap(float v)
        {
            return (float)Math.Round(v);
        }

        /// <summary>
        /// Detaches effects and shaders from the paints before disposing them, then disposes the
        /// paints and the badge renderer; repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            _sliceFill.PathEffect = null;
            _sliceStroke.PathEffect = null;
            _glowPaint.PathEffect = null;
            _glowPaint.MaskFilter = null;
            _emptyStroke.PathEffect = null;
            _vignettePaint.Shader = null;

            DisposeObject(_emptyEffect);
            DisposeObject(_dashEffect);
            DisposeObject(_cornerEffect);
            DisposeObject(_glowFilter);
            DisposeObject(_vignette);
            DisposeObject(_wedgePath);
            DisposeSlicePaths();
            _textPaint.Dispose();
            _plainFill.Dispose();
            _plainStroke.Dispose();
            _sliceFill.Dispose();
            _sliceStroke.Dispose();
            _emptyStroke.Dispose();
            _glowPaint.Dispose();
            _vignettePaint.Dispose();
            _layerPaint.Dispose();
            _iconPaint.Dispose();
            DisposeObject(_badgeRenderer);
            _badgeRenderer = null;
            _itemLayouts.Clear();
        }
    }
}
