using SkiaSharp;

namespace GnollHackX
{
    public sealed partial class GHRadialMenuRenderer
    {
        /// <summary>
        /// One page chip beside the ring: the page-turn button's badge over the title of the page
        /// it turns to, centred as a block on (<paramref name="x"/>, the ring centre). The title
        /// was ellipsized to the chip width in EnsureLayouts.
        /// </summary>
        private void DrawChip(SKCanvas canvas, GHRadialGeometry g, float x, GHGamepadButton button, GHGamepadStyle style,
            string title, float opacity, bool snap)
        {
            float fs = g.HintBarFontSize;
            float badgeHeight = BadgeHeightAt(fs);
            float gap = fs * 0.3f;
            float lineHeight = string.IsNullOrEmpty(title) ? 0f : LineHeight(LabelTypeface, fs, out _);
            float top = g.CenterY - (badgeHeight + (lineHeight > 0f ? gap + lineHeight : 0f)) / 2f;

            _badgeRenderer.DrawBadge(canvas, button, style, x, top + badgeHeight / 2f, badgeHeight, opacity, false);
            if (lineHeight <= 0f)
                return;

            _textPaint.Typeface = LabelTypeface;
            _textPaint.TextSize = fs;
            _textPaint.Color = LighterGray.WithAlpha(ToByte(opacity));
            DrawCentered(canvas, title, x, top + badgeHeight + gap - _textPaint.FontMetrics.Ascent, snap);
        }
    }
}
