using System;
using System.Runtime.CompilerServices;
using JalleDor.Graphics.Text;

namespace JalleDor.Render.Raster;

/// <summary>
/// Identity of one cached glyph coverage mask: the face, its variation, the glyph, the
/// quantized device size bucket, the horizontal subpixel step, the style and the
/// synthetic-bold bucket.
/// </summary>
internal readonly struct GlyphKey : IEquatable<GlyphKey>
{
    /// <summary>Device size is bucketed to 1/64 px.</summary>
    public const int SizeScale = 64;

    /// <summary>Four horizontal subpixel steps.</summary>
    public const int SubpixelSteps = 4;

    /// <summary>Synthetic-bold extent is bucketed to 1/256 px.</summary>
    public const int BoldScale = 1 << 8;

    public GlyphKey(FontFace face, FontVariation variation, ushort glyph, int sizeBucket, byte subpixelX, GlyphStyle style, int boldBucket = 0)
    {
        Face = face;
        Variation = variation;
        Glyph = glyph;
        SizeBucket = sizeBucket;
        SubpixelX = subpixelX;
        Style = style;
        // Only synthetic-bold glyphs keep a bold bucket, so other glyphs share one entry.
        BoldBucket = (style & GlyphStyle.SyntheticBold) != 0 ? boldBucket : 0;
    }

    public FontFace Face { get; }

    public FontVariation Variation { get; }

    public ushort Glyph { get; }

    /// <summary>
    /// Device size times SizeScale; 768 means 12 px.
    /// </summary>
    public int SizeBucket { get; }

    /// <summary>Horizontal subpixel origin bucket in [0, <see cref="SubpixelSteps"/>).</summary>
    public byte SubpixelX { get; }

    public GlyphStyle Style { get; }

    /// <summary>Synthetic-bold extent bucket in 1/<see cref="BoldScale"/> px; 0 when the glyph is unbolded.</summary>
    public int BoldBucket { get; }

    /// <summary>The device size that produced <see cref="SizeBucket"/>.</summary>
    public float DeviceSize => SizeBucket / (float)SizeScale;

    /// <summary>The bold extent that produced <see cref="BoldBucket"/>.</summary>
    public float BoldExtent => BoldBucket / (float)BoldScale;

    /// <summary>
    /// Faces compare by reference, matching the identity hash below, so two distinct face objects
    /// never share an entry.
    /// </summary>
    public bool Equals(GlyphKey other) => ReferenceEquals(Face, other.Face)
        && Glyph == other.Glyph
        && SizeBucket == other.SizeBucket
        && SubpixelX == other.SubpixelX
        && Style == other.Style
        && BoldBucket == other.BoldBucket
        && Variation.Equals(other.Variation);

    public override bool Equals(object? obj) => obj is GlyphKey other && Equals(other);

    public override int GetHashCode()
    {
        // Packs subpixel, style and bold into one int; overlapping bits only cost collisions.
        // Example: subpixel 3, style 1 and bold 2 give 3 | 256 | 131072 = 131331.
        int hash = HashCodeCompat.Combine(
            HashCodeCompat.Combine(KeyHash.Seed, RuntimeHelpers.GetHashCode(Face)),
            Glyph,
            SizeBucket,
            SubpixelX | (byte)Style << 8 | BoldBucket << 16);
        // Keys with the default variation skip the variation hash.
        return Variation.IsDefault ? hash : HashCodeCompat.Combine(hash, Variation.GetHashCode());
    }
}
