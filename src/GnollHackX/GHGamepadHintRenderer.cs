/*
 * Draws gamepad button badges with SkiaSharp and lays out the badges of a hint, one badge or a
 * pair with a gap of a fifth of the height between them. MeasureBadge and MeasureHintBadges
 * compute widths from the same numbers the draw methods use, so a strip laid out from the measures
 * matches the paint. The private DrawBadge works in three steps: it fills the shape for the badge
 * kind, then adds ink detail for some kinds, then draws the centred text. One text paint and two
 * shape paints are reused and changed on every call, so all calls share that state, and BeginPaint
 * should run at the start of each paint.
 */
using System;
using SkiaSharp;

namespace GnollHackX
{
    /// <summary>
    /// Draws gamepad button badges (the shape and text GHGamepadGlyphs gives for a button and
    /// style) and the badges of a GHGamepadHint. Widths from the Measure methods match what the
    /// Draw methods paint, so callers can lay out hint strips in advance.
    /// </summary>
    public sealed class GHGamepadHintRenderer : IDisposable
    {
        private static readonly SKColor BadgeFill = new SKColor(0xE6, 0xE6, 0xE6);
        private static readonly SKColor BadgeHighlightFill = new SKColor(0xFF, 0xD2, 0x4A);
        private static readonly SKColor BadgeInk = new SKColor(0x14, 0x14, 0x14);

        public SKTypeface LabelTypeface;
        public SKTypeface BoldTypeface;
        /// <summary>Keeps badge texts as text blobs (see GnollHackM.GHSkiaFontPaint).</summary>
        public bool UseTextBlobCaching;

        /// <summary>
        /// One text paint serves both measuring and drawing; its typeface and size are set again
        /// before each use, so earlier calls leave nothing behind.
        /// </summary>
        private readonly GnollHackM.GHSkiaFontPaint _textPaint = new GnollHackM.GHSkiaFontPaint(128, 32, 4096);
        private readonly SKPaint _fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        private readonly SKPaint _stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };

        public GHGamepadHintRenderer()
        {
            _textPaint.IsAntialias = true;
        }

        /// <summary>Called once at the start of each paint, on the drawing thread.</summary>
        public void BeginPaint()
        {
            // Passes the current UseTextBlobCaching on every paint, so a change to the flag takes
            // effect at the next paint.
            _textPaint.SyncBlobCache(UseTextBlobCaching);
        }

        public void RequestTextCacheClear()
        {
            _textPaint.RequestBlobCacheClear();
        }

        /// <summary>
        /// Round kinds are one height wide. Pills are padded by 0.6 heights; for example, at height
        /// 20 a text 18 wide gives max(28, 30) = 30, and a text 10 wide gives 28.
        /// </summary>
        public float MeasureBadge(GHGamepadButton button, GHGamepadStyle style, float height)
        {
            switch (GHGamepadGlyphs.GetBadgeKind(button, style))
            {
                case GHGamepadBadgeKind.Bumper:
                case GHGamepadBadgeKind.Trigger:
                case GHGamepadBadgeKind.Grip:
                    // Shoulder and grip badges are pills sized to their text, never narrower than 1.4 heights.
                    return Math.Max(height * 1.4f, MeasureBadgeText(GHGamepadGlyphs.GetBadgeText(button, style), height) + height * 0.6f);
                default:
                    return height;
            }
        }

        /// <summary>The badge, or both badges of a pair with the gap between them.</summary>
        public float MeasureHintBadges(GHGamepadHint hint, GHGamepadStyle style, float height)
        {
            // A symbol badge (the D-pad, a stick) is round, one height wide.
            float width = hint.Symbol != null ? height : MeasureBadge(hint.Button, style, height);
            // At height 20, two round badges give 20 + 4 + 20 = 44, the same spacing
            // DrawHintBadges uses.
            if (hint.HasButton2)
                width += height * 0.2f + MeasureBadge(hint.Button2, style, height);
            return width;
        }

        /// <summary>Draws the hint's badges from the left edge x, centred on centerY.</summary>
        public void DrawHintBadges(SKCanvas canvas, GHGamepadHint hint, GHGamepadStyle style, float x, float centerY, float height, float opacity)
        {
            // A symbol badge is centred half a height in from x, matching the one-height width
            // MeasureHintBadges gives it; the hint's Button is passed only for the kinds drawn per
            // button.
            if (hint.Symbol is GHGamepadHintSymbol symbol)
            {
                DrawBadge(canvas, GHGamepadGlyphs.GetSymbolBadgeKind(symbol), GHGamepadGlyphs.GetSymbolBadgeText(symbol),
                    hint.Button, style, x + height / 2f, centerY, height, opacity, hint.Highlight);
                return;
            }
            // Each badge is centred half its measured width from its left edge; then x advances by
            // that width plus the 0.2-height gap.
            float width = MeasureBadge(hint.Button, style, height);
            DrawBadge(canvas, hint.Button, style, x + width / 2f, centerY, height, opacity, hint.Highlight);
            if (!hint.HasButton2)
                return;
            x += width + height * 0.2f;
            width = MeasureBadge(hint.Button2, style, height);
            DrawBadge(canvas, hint.Button2, style, x + width / 2f, centerY, height, opacity, hint.Highlight);
        }

        /// <summary>Draws one badge centred on (centerX, centerY); highlight fills it in gold.</summary>
        public void DrawBadge(SKCanvas canvas, GHGamepadButton button, GHGamepadStyle style,
            float centerX, float centerY, float height, float opacity, bool highlight)
        {
            DrawBadge(canvas, GHGamepadGlyphs.GetBadgeKind(button, style), GHGamepadGlyphs.GetBadgeText(button, style),
                button, style, centerX, centerY, height, opacity, highlight);
        }

        /// <summary>Draws a badge of the kind with its text; the button only shapes the kinds drawn per button.</summary>
        private void DrawBadge(SKCanvas canvas, GHGamepadBadgeKind kind, string text, GHGamepadButton button, GHGamepadStyle style,
            float centerX, float centerY, float height, float opacity, bool highlight)
        {
            // The negated comparisons also skip a NaN height or opacity, not just zero or negative
            // values.
            if (canvas == null || !(height > 0f) || !(opacity > 0f))
                return;
            // Opacity above 1 is clamped and the result is rounded; an opacity of 0.5 gives alpha
            // 128.
            byte alpha = (byte)(Math.Min(1f, opacity) * 255f + 0.5f);
            SKColor fill = (highlight ? BadgeHighlightFill : BadgeFill).WithAlpha(alpha);
            SKColor ink = BadgeInk.WithAlpha(alpha);
            float r = height / 2f;
            _fill.Color = fill;
            // Both colours and the stroke width are set on every call, which also undoes the stick
            // case's recolouring of the stroke.
            _stroke.Color = ink;
            // The stroke is 8% of the height but at least one pixel; at height 10 that is 1, and
            // at height 30 it is 2.4.
            _stroke.StrokeWidth = Math.Max(1f, height * 0.08f);

            switch (kind)
            {
                case GHGamepadBadgeKind.Bumper:
                case GHGamepadBadgeKind.Trigger:
                case GHGamepadBadgeKind.Grip:
                {
                    // The half width comes from MeasureBadge, so the painted pill is exactly as
                    // wide as the measured one.
                    float w = MeasureBadge(button, style, height) / 2f;
                    // Bumpers are flatter than the badge height, triggers fully rounded, grips squarer.
                    float h = kind == GHGamepadBadgeKind.Bumper ? r * 0.8f : r;
                    // With r = 10, the corner radius is 10 for a trigger, 5 for a bumper and 3 for
                    // a grip; a bumper's half height is 8.
                    float corner = kind == GHGamepadBadgeKind.Trigger ? r : kind == GHGamepadBadgeKind.Bumper ? r * 0.5f : r * 0.3f;
                    canvas.DrawRoundRect(new SKRect(centerX - w, centerY - h, centerX + w, centerY + h), corner, corner, _fill);
                    // The pill's whole width is the limit for its text.
                    DrawBadgeText(canvas, text, centerX, centerY, height, 2f * w, ink);
                    return;
                }
                case GHGamepadBadgeKind.DPad:
                {
                    // The cross is two bars 0.68 r thick, each spanning the full diameter; break
                    // leads on to the text step.
                    float arm = r * 0.34f;
                    canvas.DrawRect(centerX - r, centerY - arm, 2f * r, 2f * arm, _fill);
                    canvas.DrawRect(centerX - arm, centerY - r, 2f * arm, 2f * r, _fill);
                    break;
                }
                case GHGamepadBadgeKind.Stick:
                    // A stick is a ring around a smaller thumb pad carrying L or R.
                    _stroke.Color = fill;
                    canvas.DrawCircle(centerX, centerY, r - _stroke.StrokeWidth / 2f, _stroke);
                    canvas.DrawCircle(centerX, centerY, r * 0.62f, _fill);
                    DrawBadgeText(canvas, text, centerX, centerY, height * 0.8f, r, ink);
                    return;
                default:
                    canvas.DrawCircle(centerX, centerY, r, _fill);
                    break;
            }

            // Only these kinds get ink detail over the circle; other kinds go straight to the
            // text.
            switch (kind)
            {
                case GHGamepadBadgeKind.StickClick:
                    canvas.DrawCircle(centerX, centerY, r * 0.82f, _stroke);
                    break;
                case GHGamepadBadgeKind.Menu:
                    for (int i = -1; i <= 1; i++)
                        canvas.DrawLine(centerX - r * 0.45f, centerY + i * r * 0.3f, centerX + r * 0.45f, centerY + i * r * 0.3f, _stroke);
                    break;
                case GHGamepadBadgeKind.View:
                    // Two equal outlined rectangles, the second offset by 0.4 r right and down, so
                    // the two overlap.
                    canvas.DrawRect(centerX - r * 0.5f, centerY - r * 0.4f, r * 0.6f, r * 0.5f, _stroke);
                    canvas.DrawRect(centerX - r * 0.1f, centerY - r * 0.1f, r * 0.6f, r * 0.5f, _stroke);
                    break;
                case GHGamepadBadgeKind.PlayStationSymbol:
                    // The symbol is drawn at 0.45 r, inside the circle.
                    DrawPlayStationSymbol(canvas, button, centerX, centerY, r * 0.45f);
                    break;
            }
            // Text on round badges may be up to 0.84 heights wide before it shrinks.
            DrawBadgeText(canvas, text, centerX, centerY, height, height * 0.84f, ink);
        }

        private void DrawPlayStationSymbol(SKCanvas canvas, GHGamepadButton button, float cx, float cy, float s)
        {
            // A draws a cross, B a circle, X a square, and every other button a triangle with its
            // apex at the top and its base 0.75 s below the centre.
            switch (button)
            {
                case GHGamepadButton.A:
                    canvas.DrawLine(cx - s, cy - s, cx + s, cy + s, _stroke);
                    canvas.DrawLine(cx - s, cy + s, cx + s, cy - s, _stroke);
                    break;
                case GHGamepadButton.B:
                    canvas.DrawCircle(cx, cy, s, _stroke);
                    break;
                case GHGamepadButton.X:
                    canvas.DrawRect(cx - s * 0.85f, cy - s * 0.85f, s * 1.7f, s * 1.7f, _stroke);
                    break;
                default:
                    canvas.DrawLine(cx, cy - s, cx + s, cy + s * 0.75f, _stroke);
                    canvas.DrawLine(cx + s, cy + s * 0.75f, cx - s, cy + s * 0.75f, _stroke);
                    canvas.DrawLine(cx - s, cy + s * 0.75f, cx, cy - s, _stroke);
                    break;
            }
        }

        private float MeasureBadgeText(string text, float height)
        {
            // This uses the same typeface and size rule as DrawBadgeText, so pill widths agree
            // with the unshrunk text.
            _textPaint.Typeface = BoldTypeface;
            _textPaint.TextSize = BadgeTextSize(text, height);
            return _textPaint.MeasureText(text);
        }

        private void DrawBadgeText(SKCanvas canvas, string text, float cx, float cy, float height, float maxWidth, SKColor ink)
        {
            if (string.IsNullOrEmpty(text))
                return;
            _textPaint.Typeface = BoldTypeface;
            _textPaint.TextSize = BadgeTextSize(text, height);
            _textPaint.Color = ink;
            SKFontMetrics fm = _textPaint.FontMetrics;
            // Round badges hold about two letters; longer texts shrink to stay inside the circle.
            float scale = Math.Min(1f, maxWidth / Math.Max(1f, _textPaint.MeasureText(text)));
            if (scale < 1f)
            {
                _textPaint.TextSize *= scale;
                fm = _textPaint.FontMetrics;
            }
            // The vertical centre comes from the metrics, since the ascent is negative; with an
            // ascent of -9 and a descent of 3, the baseline is cy + 3.
            _textPaint.DrawTextOnCanvas(canvas, text, cx, cy - (fm.Ascent + fm.Descent) / 2f, SKTextAlign.Center);
        }

        private static float BadgeTextSize(string text, float height)
        {
            // At height 20, a single character gets size 11.2 and a longer text gets 9.2; null
            // counts as short.
            return height * (text != null && text.Length > 1 ? 0.46f : 0.56f);
        }

        public void Dispose()
        {
            // The renderer owns all three paints and frees them here.
            _textPaint.Dispose();
            _fill.Dispose();
            _stroke.Dispose();
        }
    }
}
