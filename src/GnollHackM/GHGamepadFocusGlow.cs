/*
 * Paints SkiaSharp focus highlights in two forms. For images, it renders a warm two-layer glow
 * offscreen from the image's alpha and keeps it in a small most-recently-used cache keyed by
 * image, pixel size and scale. For text rows, it draws a blurred rounded rectangle that shows only
 * outside the row's shape. Both the image cache and the single row blur mask are guarded by one
 * shared lock.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GnollHackM;

/// <summary>
/// Shared paint helpers for gamepad/WIMP focus highlights: a soft warm glow
/// around focused images, and a blurred rounded glow for focused text rows.
/// </summary>
public static class GHGamepadFocusGlow
{
    private static readonly SKColor ImageGlowInnerColor = new(255, 224, 112, 240);
    private static readonly SKColor ImageGlowOuterColor = new(255, 168, 0, 255);

    /// <summary>
    /// Saturate + shadow-lift ColorFilter for drawing focused images.
    /// </summary>
    public static readonly SKColorFilter FocusedImageColorFilter =
        SKColorFilter.CreateColorMatrix(new[] {
            1.75f, 0.00f, 0.00f, 0.00f, 0.08f,
            0.00f, 1.75f, 0.00f, 0.00f, 0.04f,
            0.00f, 0.00f, 1.30f, 0.00f, 0.00f,
            0.00f, 0.00f, 0.00f, 1.00f, 0.00f });

    private const float ImageGlowInnerSigma = 1.5f;     // tighter warm edge glow
    private const float ImageGlowOuterSigma = 4.0f;     // larger soft warm outer glow
    // Extra room around the image for the soft edge halos, scaled by dpScale.
    public const float ImageGlowExtent = 10f;
    /// <summary>
    /// Upper bound on cached glow images; entries beyond it are disposed from the least recently
    /// used end.
    /// </summary>
    private const int ImageGlowCacheSize = 8;
    private const float RowGlowSigma = 5f;              // soft glow behind focused text rows

    private static readonly List<CachedGlow> _glowCache = new();
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Starts at zero with a null mask, so the first GetRowGlowMask call always builds one.
    /// </summary>
    private static float _rowGlowMaskSigma = 0;
    private static SKMaskFilter _rowGlowMask;

    /// <summary>
    /// Paints the soft edge glow around a focused image. The caller draws the image
    /// itself into dest afterwards.
    /// </summary>
    public static void DrawImageGlow(SKCanvas canvas, SKImage image, SKRect dest, float dpScale)
    {
        if (canvas is null || image is null || dest.Width < 1 || dest.Height < 1)
            return;
        // Sizes are rounded up to whole pixels, so a 40.2 by 29.5 dest asks for a 41 by 30 glow.
        // Each distinct size becomes its own cache entry.
        var glow = GetImageGlow(image, (int)Math.Ceiling(dest.Width), (int)Math.Ceiling(dest.Height), dpScale);
        if (glow is null)
            return;
        // Must equal the pad in RenderImageGlow so the glow's centre lines up with dest. At
        // dpScale 2 the extent is 20, and the glow is drawn 20 pixels up and left. Nearest
        // sampling suits drawing at native size.
        var extent = (float)Math.Ceiling(ImageGlowExtent * dpScale);
        canvas.DrawImage(glow, dest.Left - extent, dest.Top - extent, new SKSamplingOptions(SKFilterMode.Nearest));
    }

    private static SKImage GetImageGlow(SKImage image, int width, int height, float dpScale)
    {
        lock (_cacheLock)
        {
            for (var i = 0; i < _glowCache.Count; i++)
            {
                var cached = _glowCache[i];
                // The image is matched by reference and the scale by exact float equality.
                if (cached.Source == image && cached.Width == width && cached.Height == height && cached.Scale == dpScale)
                {
                    // Moving a hit to the front keeps the list ordered from most to least recently
                    // used.
                    if (i > 0)
                    {
                        _glowCache.RemoveAt(i);
                        _glowCache.Insert(0, cached);
                    }
                    return cached.Glow;
                }
            }
            var glow = RenderImageGlow(image, width, height, dpScale);
            if (glow is null)
                return null;
            _glowCache.Insert(0, new CachedGlow { Source = image, Width = width, Height = height, Scale = dpScale, Glow = glow });
            // Trims from the tail and disposes each evicted glow image, since the cache owns it.
            while (_glowCache.Count > ImageGlowCacheSize)
            {
                _glowCache[_glowCache.Count - 1].Glow.Dispose();
                _glowCache.RemoveAt(_glowCache.Count - 1);
            }
            return glow;
        }
    }

    private static SKImage RenderImageGlow(SKImage image, int width, int height, float dpScale)
    {
        var pad = (int)Math.Ceiling(ImageGlowExtent * dpScale);
        // The canvas is padded on every side. A 41 by 30 glow at dpScale 2 gets an 81 by 70
        // surface.
        var info = new SKImageInfo(width + 2 * pad, height + 2 * pad, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        if (surface is null)
            return null;
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);
        var outerSigma = ImageGlowOuterSigma * dpScale;
        var innerSigma = ImageGlowInnerSigma * dpScale;
        using var outer = SKImageFilter.CreateDropShadowOnly(0, 0, outerSigma, outerSigma, ImageGlowOuterColor);
        using var inner = SKImageFilter.CreateDropShadowOnly(0, 0, innerSigma, innerSigma, ImageGlowInnerColor);
        using var merged = SKImageFilter.CreateMerge(new[] { outer, inner });
        using var glowPaint = new SKPaint { ImageFilter = merged };
        var src = new SKRect(0, 0, image.Width, image.Height);
        var dest = new SKRect(pad, pad, pad + width, pad + height);
        // The whole source image is stretched into dest. The drop-shadow-only filters draw just
        // the merged outer and inner glows, never the image pixels.
        c.DrawImage(image, src, dest, new SKSamplingOptions(SKFilterMode.Linear), glowPaint);
        return surface.Snapshot();
    }

    /// <summary>
    /// Draws the shared warm gamepad focus-row glow around rect, using the caller's
    /// already-constructed fill paint.
    /// </summary>
    public static void DrawRowGlow(SKCanvas canvas, SKRect rect, float radius, float dpScale, SKColor glowColor, SKPaint paint)
    {
        // A fully transparent glow colour would draw nothing, so it exits early.
        if (canvas is null || paint is null || glowColor.Alpha == 0)
            return;
        // These settings overwrite the caller's paint. Clearing Shader makes the fill use
        // glowColor alone.
        paint.IsAntialias = true;
        paint.Shader = null;
        using var rounded = new SKRoundRect(rect, radius, radius);
        paint.Style = SKPaintStyle.Fill;
        paint.Color = glowColor;
        paint.MaskFilter = GetRowGlowMask(RowGlowSigma * dpScale);
        canvas.Save();
        // The difference clip hides the blur inside the rounded rectangle, so the glow appears
        // only around the row and leaves its contents untouched.
        canvas.ClipRoundRect(rounded, SKClipOperation.Difference, true);
        canvas.DrawRoundRect(rounded, paint);
        canvas.Restore();
        // Removes the mask so later uses of the paint are not blurred. The other properties stay
        // as set above.
        paint.MaskFilter = null;
    }

    private static SKMaskFilter GetRowGlowMask(float sigma)
    {
        lock (_cacheLock)
        {
            // The mask is rebuilt whenever the scaled sigma changes, for example when dpScale
            // changes.
            if (_rowGlowMask is null || _rowGlowMaskSigma != sigma)
            {
                _rowGlowMask?.Dispose();
                _rowGlowMask = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma);
                _rowGlowMaskSigma = sigma;
            }
            return _rowGlowMask;
        }
    }

    private sealed class CachedGlow
    {
        public SKImage Source;
        public int Width;
        public int Height;
        public float Scale;
        public SKImage Glow;
    }
}
