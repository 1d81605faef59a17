using SkiaSharp;

namespace GnollHackX.Performance
{
    /// <summary>
    /// High-contrast squares painted at the top-left of the canvas on every frame. They are used
    /// to read frame timing off a slow-motion video of the device display:
    ///   * Sweep row : a black strip across the top of the canvas. A white square moves through it
    ///               from left to right and completes one pass every 2 * targetFps frames. The jump
    ///               in its position between captured frames gives the inter-frame spacing, so any
    ///               dip or gap shows up as a visible jump.
    ///   * Code row  : placed below the sweep row on a black backing with a margin, made of 10 cells:
    ///     - Cell 0     : an anchor that is always white.
    ///     - Cells 1..8 : an 8-bit Gray code of frameId, with the MSB on the left. Exactly one bit
    ///                    flips between consecutive frameIds, so a missed frame is visually obvious
    ///                    as a code mismatch in the captured image.
    ///     - Cell 9     : an anchor that is always white, so the code row can be located in the
    ///                    captured video.
    /// Cheap: a few DrawRect calls per frame, no allocations.
    /// </summary>
    public static class GHFrameMarker
    {
        public const int Bits = 8; // frameId is taken modulo 2^Bits, so the code wraps.

        // Cached paints to avoid per-frame allocation.
        private static readonly SKPaint _white = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = false };
        private static readonly SKPaint _black = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false };

        public static volatile bool Suppressed = false;

        /// <summary>
        /// Paint the marker. <paramref name="width"/> and <paramref name="height"/> are in
        /// physical pixels (the canvas dimensions). <paramref name="frameId"/> selects which bit
        /// pattern to draw, <paramref name="mainCounter"/> drives the horizontal sweep, and
        /// <paramref name="targetFps"/> sets the sweep period to 2 * targetFps counter steps.
        /// </summary>
        public static void Draw(SKCanvas canvas, float width, float height, long frameId, long mainCounter, int targetFps, float density)
        {
            if (canvas == null || width <= 0 || height <= 0)
                return;

            // Square edge length: 10 dp, but never less than 8 pixels.
            float s = System.Math.Max(8f, 10f * density);
            // A zero or negative target falls back to 60, which also keeps period above zero for
            // the modulo below.
            int fps = targetFps > 0 ? targetFps : 60;

            // ---- Sweep row: a single square whose position sweeps continuously across the width ----
            long period = 2L * fps;
            long phaseCounter = mainCounter % period;
            // C# % keeps the sign of the dividend, so a negative counter gives a negative
            // remainder; shifting it by one period keeps x inside 0..distance. Example: -1 % 120
            // is -1, which becomes 119.
            if (phaseCounter < 0) phaseCounter += period;
            // Clamped at zero so a canvas narrower than one square does not push the square to a
            // negative x.
            float distance = System.Math.Max(0f, (width - s));
            // At 60 fps the period is 120 steps, so counter 30 on a 1000 px canvas with s = 10
            // puts the square at 0.25 * 990 = 247.5 px.
            float x = (float)phaseCounter / period * distance;
            canvas.DrawRect(0, 0, width, s, _black);
            canvas.DrawRect(x, 0, s, s, _white);

            // ---- Code row: black backing with a margin, below the sweep row ----
            float left = s;
            // Leaves half a square of gap under the sweep row, and the quarter-square margin above
            // it still fits inside that gap.
            float top = s * 1.5f;
            float margin = s / 4f;
            // The backing is ten cells wide plus a margin on each side, so the anchors have black
            // around them.
            canvas.DrawRect(left - margin, top - margin, 10f * s + 2f * margin, s + 2f * margin, _black);

            // ---- 8 code squares (one per bit), MSB-to-LSB left-to-right starting at cell 1 ----
            uint bits = (uint)(frameId & ((1L << Bits) - 1L));
            // Binary to Gray: x ^ (x >> 1). Example: 5 (00000101) becomes 7 (00000111), and 6
            // (00000110) becomes 5 (00000101), so only one cell changes between 6 and 7.
            uint gray = bits ^ (bits >> 1);
            canvas.DrawRect(left, top, s, s, _white);
            for (int i = 0; i < Bits; i++)
            {
                // Shifts start at Bits - 1, so cell 1 shows the most significant bit.
                bool isWhite = (((gray >> (Bits - 1 - i)) & 1u) != 0);
                canvas.DrawRect(left + (i + 1) * s, top, s, s, isWhite ? _white : _black);
            }
            canvas.DrawRect(left + 9f * s, top, s, s, _white);
        }
    }
}
