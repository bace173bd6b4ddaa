using System;
using System.Runtime.CompilerServices;
using JalleDor.Render.Gpu.Atlas;

namespace JalleDor.Render.Raster;

/// <summary>
/// A cached glyph coverage mask: one byte of coverage per device pixel, placed at pixel
/// <c>(<see cref="Left"/>, <see cref="Top"/>)</c>. A mask without coverage stands for a glyph
/// without ink. Masks may carry an atlas slot while they are resident on a page.
/// </summary>
internal sealed class GlyphMask
{
    /// <summary>Approximate bookkeeping bytes per cached entry.</summary>
    public const int Overhead = 96;

    /// <summary>
    /// Atlas placement while the glyph is resident; the cache resets it to the default once
    /// it is no longer valid.
    /// </summary>
    internal AtlasSlot Slot;

    // Intrusive LRU links, maintained by GlyphCache. The node is the cache entry itself so a
    // hit moves the list without allocating.
    internal GlyphMask? Prev;
    /// <summary>
    /// Both links are null while the mask is not in a cache list.
    /// </summary>
    internal GlyphMask? Next;

    /// <summary>
    /// IsEmpty is true when coverage is null; Bytes then counts only the overhead.
    /// </summary>
    public GlyphMask(GlyphKey key, byte[] coverage, int left, int top, int width, int height, bool tooLarge = false)
    {
        Key = key;
        Coverage = coverage;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        TooLarge = tooLarge;
    }

    public GlyphKey Key { get; }

    /// <summary>Row-major coverage, <see cref="Width"/>×<see cref="Height"/>.</summary>
    public byte[] Coverage { get; }

    /// <summary>Device pixel column the mask's first column lands on.</summary>
    public int Left { get; }

    /// <summary>Device pixel row the mask's first row lands on.</summary>
    public int Top { get; }

    public int Width { get; }

    /// <summary>
    /// A 10×12 mask accounts for 120 + 96 = 216 bytes; an empty mask for 96.
    /// </summary>
    public int Height { get; }

    /// <summary>Set when the glyph was flagged as too large.</summary>
    public bool TooLarge { get; }

    /// <summary>No ink (whitespace): cache the miss, blend nothing.</summary>
    public bool IsEmpty => Coverage is null;

    /// <summary>Bytes this entry accounts for: coverage plus bookkeeping overhead.</summary>
    public long Bytes => (Coverage?.Length ?? 0) + Overhead;
}

/// <summary>
/// Checked coverage access.
/// </summary>
internal static class GlyphMaskExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref byte get_Item(GlyphMask mask, int x, int y)
    {
        // The unsigned casts also reject negative x and y; an empty mask throws for every
        // position.
        if ((uint)x >= (uint)mask.Width || (uint)y >= (uint)mask.Height || mask.Coverage is not { } pixels)
            throw new ArgumentOutOfRangeException((uint)x >= (uint)mask.Width ? nameof(x) : nameof(y));

        // Row-major: x 3 and y 2 in a 10-wide mask read index 23.
        return ref pixels[y * mask.Width + x];
    }
}
