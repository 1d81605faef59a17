/*
 * Loads the packaged font files from the app's Avalonia assets and adds each one to a single
 * shared font collection. Maui registers names through Register, and GetFont turns a filename or
 * alias into a font family name of the form "fonts:GnollHack#Family". Before a font is added, its
 * hhea ascender, descender and line gap are rewritten in a byte copy of the font. The collection
 * is created and added to the FontManager on the first lookup of a registered name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform;

using Microsoft.Maui;

namespace GnollHackM;

// Registers the packaged fonts in an Avalonia font collection of their own. Before a font is added,
// its hhea line metrics are replaced by the Windows ascent and descent of its OS/2 table, unless the
// font sets USE_TYPO_METRICS.
internal sealed class GHAvaloniaFontRegistrar : IFontRegistrar
{
    /// <summary>
    /// Guards both dictionaries and the lazy creation of the collection, since Register and GetFont
    /// may run on different threads.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _fileNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches the result for each requested name, including null when loading failed, so each font
    /// is read and added at most once and a failure is not retried.
    /// </summary>
    private readonly Dictionary<string, string> _resolved = new(StringComparer.Ordinal);

    public void Register(string filename, string alias, Assembly assembly)
    {
        Register(filename, alias);
    }

    public void Register(string filename, string alias)
    {
        lock (_lock)
        {
            // The filename maps to itself, so both the filename and the alias are accepted by
            // GetFont.
            _fileNames[filename] = filename;
            if (!string.IsNullOrWhiteSpace(alias))
                _fileNames[alias] = filename;
        }
    }

    public string? GetFont(string font)
    {
        if (string.IsNullOrWhiteSpace(font))
            return null;

        lock (_lock)
        {
            if (_resolved.TryGetValue(font, out string? resolved))
                return resolved;

            if (!_fileNames.TryGetValue(font, out string? fileName))
                return null;

            if (_collection == null)
            {
                _collection = new GHFontCollection(new Uri(CollectionKey, UriKind.Absolute));
                Avalonia.Media.FontManager.Current.AddFontCollection(_collection);
            }

            resolved = Resolve(_collection, fileName);
            // A null result is stored too; TryGetValue then returns it directly on later calls.
            _resolved[font] = resolved;
            return resolved;
        }
    }

    private const string CollectionKey = "fonts:GnollHack";

    private sealed class GHFontCollection : FontCollectionBase
    {
        private readonly Uri _key;

        public GHFontCollection(Uri key) => _key = key;

        public override Uri Key => _key;
    }

    private GHFontCollection? _collection;

    private static string? Resolve(GHFontCollection collection, string fileName)
    {
        string uri = "avares://" + typeof(GHAvaloniaFontRegistrar).Assembly.GetName().Name
                     + "/Assets/Fonts/" + fileName;
        try
        {
            // Read into memory, so that the metrics can be rewritten before the font is added.
            byte[] content;
            using (Stream source = AssetLoader.Open(new Uri(uri)))
            {
                using var buffer = new MemoryStream();
                source.CopyTo(buffer);
                content = buffer.ToArray();
            }

            UseWindowsMetrics(content);

            // The stream is read-only over the rewritten bytes, so the collection sees the changed
            // metrics.
            if (!collection.TryAddGlyphTypeface(new MemoryStream(content, false), out GlyphTypeface glyphTypeface)
                || string.IsNullOrEmpty(glyphTypeface.FamilyName))
            {
                GnollHackX.GHApp.MaybeWriteGHLog("GHAvaloniaFontRegistrar: cannot load " + fileName);
                return null;
            }

            return CollectionKey + "#" + glyphTypeface.FamilyName;
        }
        catch (Exception ex)
        {
            GnollHackX.GHApp.MaybeWriteGHLog("GHAvaloniaFontRegistrar: cannot read " + fileName + ": " + ex.Message);
            return null;
        }
    }

    private static void UseWindowsMetrics(byte[] font)
    {
        int hhea = FindTable(font, "hhea");
        int os2 = FindTable(font, "OS/2");
        // The bounds make sure every field read or written below lies inside the array: hhea up to
        // its line gap, and OS/2 up to usWinDescent.
        if (hhea < 0 || os2 < 0 || hhea + 10 > font.Length || os2 + 78 > font.Length)
            return;

        // Fonts that set USE_TYPO_METRICS are left as they are.
        if ((ReadUInt16(font, os2 + 62) & (1 << 7)) != 0)
            return;

        int winAscent = ReadUInt16(font, os2 + 74);
        int winDescent = ReadUInt16(font, os2 + 76);
        if (winAscent == 0 && winDescent == 0)
            return;

        int hheaAscender = ReadInt16(font, hhea + 4);
        int hheaDescender = ReadInt16(font, hhea + 6);
        int hheaLineGap = ReadInt16(font, hhea + 8);
        // The line gap keeps the old total line height when the Windows metrics are smaller.
        // Example: hhea 800, -200, 200 (total 1200) and Windows 900, 250 give a gap of 50, so the
        // total stays 1200. When the Windows metrics are larger, the gap becomes 0.
        int lineGap = Math.Max(0, hheaAscender - hheaDescender + hheaLineGap - winAscent - winDescent);

        // The Windows values are unsigned 16-bit and may exceed a signed field, so they are
        // clamped to short.MaxValue.
        WriteInt16(font, hhea + 4, Math.Min(winAscent, short.MaxValue));
        WriteInt16(font, hhea + 6, -Math.Min(winDescent, short.MaxValue));
        WriteInt16(font, hhea + 8, Math.Min(lineGap, short.MaxValue));
    }

    private static int FindTable(byte[] font, string tag)
    {
        if (font.Length < 12)
            return -1;

        // numTables sits at offset 4; table records of 16 bytes (tag, checksum, offset, length)
        // start at offset 12, so the offset is at record + 8.
        int tables = ReadUInt16(font, 4);
        for (int i = 0; i < tables; i++)
        {
            int record = 12 + 16 * i;
            if (record + 16 > font.Length)
                return -1;
            if (font[record] != tag[0] || font[record + 1] != tag[1]
                || font[record + 2] != tag[2] || font[record + 3] != tag[3])
                continue;

            long offset = ((long)font[record + 8] << 24) | ((long)font[record + 9] << 16)
                          | ((long)font[record + 10] << 8) | font[record + 11];
            return offset < font.Length ? (int)offset : -1;
        }

        return -1;
    }

    private static int ReadUInt16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];

    /// <summary>
    /// The cast to short restores the sign of the big-endian field; for example, 0xFF38 gives -200.
    /// </summary>
    private static int ReadInt16(byte[] data, int offset) => (short)ReadUInt16(data, offset);

    private static void WriteInt16(byte[] data, int offset, int value)
    {
        data[offset] = (byte)((value >> 8) & 0xFF);
        data[offset + 1] = (byte)(value & 0xFF);
    }
}
