using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GnollHackM
{
    /// <summary>
    /// A paint and a font in one object, for code that sets typeface, size and colour on one
    /// "text paint" as older SkiaSharp did. Text drawn through it can be kept as text blobs, so
    /// labels redrawn every frame are shaped once.
    /// </summary>
    public sealed class GHSkiaFontPaint : IDisposable
    {
        private sealed class CachedBlob
        {
            public SKTextBlob Blob;
            public float Width;
        }

        private readonly SKPaint _paint = new SKPaint();
        private readonly SKFont _font = new SKFont();
        private readonly Dictionary<(string, SKTypeface, float), CachedBlob> _blobs = new Dictionary<(string, SKTypeface, float), CachedBlob>();
        private readonly int _maxCachedBlobs;
        private readonly int _maxCachedTextLength;
        private readonly int _maxCachedCharacters;
        private int _cachedCharacters;
        private bool _useBlobCache;
        private volatile bool _clearRequested;

        /// <param name="maxCachedBlobs">Blobs kept before the cache starts over.</param>
        /// <param name="maxCachedTextLength">Longer texts are drawn directly, never cached.</param>
        /// <param name="maxCachedCharacters">Characters of all cached texts before the cache starts over.</param>
        public GHSkiaFontPaint(int maxCachedBlobs, int maxCachedTextLength, int maxCachedCharacters)
        {
            _maxCachedBlobs = maxCachedBlobs;
            _maxCachedTextLength = maxCachedTextLength;
            _maxCachedCharacters = maxCachedCharacters;
            _font.Subpixel = true;
            _font.Typeface = SKTypeface.Default;
        }

        public bool IsAntialias
        {
            get { return _paint.IsAntialias; }
            set
            {
                _paint.IsAntialias = value;
                _font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias;
                ClearBlobs();
            }
        }

        public SKPaintStyle Style { get { return _paint.Style; } set { _paint.Style = value; } }
        public SKColor Color { get { return _paint.Color; } set { _paint.Color = value; } }
        /// <summary>Null is the default typeface (a font without one would draw no glyphs).</summary>
        public SKTypeface Typeface { get { return _font.Typeface; } set { _font.Typeface = value ?? SKTypeface.Default; } }
        public float TextSize { get { return _font.Size; } set { _font.Size = value; } }
        public SKFontMetrics FontMetrics { get { return _font.Metrics; } }
        /// <summary>The recommended distance between baselines.</summary>
        public float FontSpacing { get { return _font.Spacing; } }

        public float MeasureText(string text)
        {
            return string.IsNullOrEmpty(text) ? 0f : _font.MeasureText(text, _paint);
        }

        /// <summary>Draws one line with its baseline at y; x is its left, centre or right by align.</summary>
        public void DrawTextOnCanvas(SKCanvas canvas, string text, float x, float y, SKTextAlign align)
        {
            if (canvas == null || string.IsNullOrEmpty(text))
                return;
            CachedBlob cached = _useBlobCache ? GetBlob(text) : null;
            if (cached == null)
            {
                canvas.DrawText(text, x, y, align, _font, _paint);
                return;
            }
            if (align == SKTextAlign.Center)
                x -= cached.Width / 2f;
            else if (align == SKTextAlign.Right)
                x -= cached.Width;
            canvas.DrawText(cached.Blob, x, y, _paint);
        }

        /// <summary>
        /// Called at the start of a paint, on the drawing thread: turns the blob cache on or off
        /// and carries out a clear asked for by RequestBlobCacheClear.
        /// </summary>
        public void SyncBlobCache(bool enabled)
        {
            if (_clearRequested || (!enabled && _blobs.Count > 0))
            {
                _clearRequested = false;
                ClearBlobs();
            }
            _useBlobCache = enabled;
        }

        /// <summary>
        /// Asks for the cached blobs to be dropped at the next SyncBlobCache (after fonts were
        /// replaced, for instance). Safe from any thread.
        /// </summary>
        public void RequestBlobCacheClear()
        {
            _clearRequested = true;
        }

        private CachedBlob GetBlob(string text)
        {
            if (text.Length > _maxCachedTextLength)
                return null;
            // Keyed by text, typeface (by reference) and size.
            var key = (text, _font.Typeface, _font.Size);
            CachedBlob cached;
            if (_blobs.TryGetValue(key, out cached))
                return cached;
            SKTextBlob blob = SKTextBlob.Create(text, _font);
            if (blob == null)
                return null;
            // A full cache starts over instead of evicting one entry at a time.
            if (_blobs.Count >= _maxCachedBlobs || _cachedCharacters + text.Length > _maxCachedCharacters)
                ClearBlobs();
            cached = new CachedBlob { Blob = blob, Width = _font.MeasureText(text, _paint) };
            _blobs[key] = cached;
            _cachedCharacters += text.Length;
            return cached;
        }

        private void ClearBlobs()
        {
            foreach (CachedBlob cached in _blobs.Values)
                cached.Blob.Dispose();
            _blobs.Clear();
            _cachedCharacters = 0;
        }

        public void Dispose()
        {
            ClearBlobs();
            _font.Dispose();
            _paint.Dispose();
        }
    }
}
