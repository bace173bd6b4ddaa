using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace JalleDor.Graphics.Text;

// ─────────────────────────────────────────────────────────────────────────────
//  The backend-agnostic font seam: font identity, resolved faces, metrics,
//  weights, variation settings and color glyph payloads, all as managed
//  value types and abstractions.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// Family + weight + style + stretch: the logical identity of a font.
/// Family names compare case-insensitively.
/// </summary>
public readonly struct FontDescriptor : IEquatable<FontDescriptor>
{
    private readonly string _family;
    private readonly FontStretch _stretch;

    public FontDescriptor(string familyName, FontWeight weight = default, FontStyle style = FontStyle.Normal, FontStretch stretch = FontStretch.Normal)
    {
        // Only the constructor rejects null. default(FontDescriptor) keeps a null _family, which
        // FamilyName reads as empty.
        _family = familyName ?? throw new ArgumentNullException(nameof(familyName));
        Weight = weight;
        Style = style;
        _stretch = stretch;
    }

    public string FamilyName => _family ?? string.Empty;
    public FontWeight Weight { get; }
    public FontStyle Style { get; }

    /// <summary>CSS <c>font-stretch</c>, defaulting to <see cref="FontStretch.Normal"/> for zero-initialized descriptors.</summary>
    public FontStretch Stretch => _stretch == default ? FontStretch.Normal : _stretch;

    /// <summary>
    /// Compares through the normalized getters: "Arial" equals "ARIAL", and a default weight equals
    /// FontWeight.Normal.
    /// </summary>
    public bool Equals(FontDescriptor other) =>
        string.Equals(FamilyName, other.FamilyName, StringComparison.OrdinalIgnoreCase)
        && Weight == other.Weight && Style == other.Style && Stretch == other.Stretch;

    public override bool Equals(object? obj) => obj is FontDescriptor other && Equals(other);

    public override int GetHashCode() =>
        HashCodeCompat.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(FamilyName),
            Weight.Value, (int)Style, (int)Stretch);

    public static bool operator ==(FontDescriptor a, FontDescriptor b) => a.Equals(b);
    public static bool operator !=(FontDescriptor a, FontDescriptor b) => !a.Equals(b);

    public override string ToString() => $"{FamilyName} {Weight} {Style} {Stretch}";
}

/// <summary>
/// What renderers may consult about a resolved font face: metrics for layout
/// and rasterization, raw sfnt tables, and cmap/outline access.
/// </summary>
public abstract class FontFace
{
    /// <summary>The descriptor this face was resolved from.</summary>
    public abstract FontDescriptor Descriptor { get; }

    /// <summary>Vertical, underline, strike, italic, and fixed-pitch metrics.</summary>
    public abstract FontMetrics Metrics { get; }

    /// <summary>Number of glyphs in the face.</summary>
    public abstract int GlyphCount { get; }

    /// <summary>The kind of outlines that back this face.</summary>
    public abstract OutlineFormat OutlineFormat { get; }

    /// <summary>
    /// Raw bytes of the sfnt table identified by <paramref name="tag"/>, or an
    /// empty memory if the table is absent.
    /// </summary>
    public abstract ReadOnlyMemory<byte> GetTable(uint tag);

    /// <summary>
    /// Maps a Unicode code point to a glyph through the face's cmap.
    /// </summary>
    public abstract bool TryGetGlyph(int codePoint, out ushort glyph);

    /// <summary>Horizontal advance width for <paramref name="glyph"/>, expressed in font units. 0 for unknown glyphs.</summary>
    public abstract int GetAdvance(ushort glyph);

    /// <summary>
    /// Horizontal kerning adjustment for the ordered pair <paramref name="left"/>,
    /// <paramref name="right"/>, in font units; 0 unless a face overrides it.
    /// </summary>
    public virtual int GetKerning(ushort left, ushort right) => 0;

    /// <summary>
    /// Appends the outline of <paramref name="glyph"/> to <paramref name="sink"/>,
    /// placing every coordinate through <paramref name="transform"/>, and returns
    /// true when this face has outline data for the glyph at all.
    /// </summary>
    public abstract bool GetOutline(ushort glyph, in FontVariation variation, PathBuilder sink, in Matrix3x2 transform);

    /// <summary>The color bitmap for <paramref name="glyph"/> at <paramref name="size"/> pixels, or null.</summary>
    public abstract GlyphImage? GetColorGlyph(ushort glyph, float size);

    /// <summary>Variation axes; empty for non-variable faces.</summary>
    public abstract IReadOnlyList<VariationAxis> Axes { get; }

    /// <summary>
    /// Tight bounds for <paramref name="glyph"/>, when the face can measure
    /// them. The base implementation returns false.
    /// </summary>
    public virtual bool TryGetGlyphBounds(ushort glyph, out Rect bounds)
    {
        bounds = default;
        return false;
    }

    /// <summary>Identity-transform convenience over <see cref="GetOutline(ushort, in FontVariation, PathBuilder, in Matrix3x2)"/>.</summary>
    public bool GetOutline(ushort glyph, in FontVariation variation, PathBuilder sink) =>
        GetOutline(glyph, in variation, sink, Matrix3x2.Identity);

    public override string ToString() => Descriptor.ToString();
}

/// <summary>Defines a set of vertical line metrics: ascender, descender, and line gap, all in font units.</summary>
public readonly struct VerticalMetrics
{
    public VerticalMetrics(int ascender, int descender, int lineGap)
    {
        Ascender = ascender;
        Descender = descender;
        LineGap = lineGap;
    }

    /// <summary>Height above the baseline, in font units.</summary>
    public int Ascender { get; }

    /// <summary>Depth below the baseline, in font units.</summary>
    public int Descender { get; }

    /// <summary>Additional spacing between lines, in font units.</summary>
    public int LineGap { get; }

    public override string ToString() => $"{Ascender} {Descender} {LineGap}";
}

/// <summary>
/// The vertical-metric set of a face: the effective values used for line
/// boxes, plus the <c>hhea</c>, <c>OS/2</c> <c>sTypo*</c> and <c>usWin*</c>
/// sources, and further <c>OS/2</c>, <c>post</c>, <c>head</c> and
/// <c>hhea</c> fields.
/// </summary>
public readonly struct FontMetrics
{
    /// <summary>Font units per em square (<c>head.unitsPerEm</c>), typically 1000 or 2048.</summary>
    public int UnitsPerEm { get; init; }

    /// <summary>Effective ascender, in font units.</summary>
    public int Ascender { get; init; }

    /// <summary>Effective descender, in font units.</summary>
    public int Descender { get; init; }

    /// <summary>Effective line gap, in font units.</summary>
    public int LineGap { get; init; }

    /// <summary><c>hhea</c> table's own ascender/descender/lineGap, preserved separately from the effective values.</summary>
    public VerticalMetrics Hhea { get; init; }

    /// <summary><c>OS/2.sTypo*</c> table's ascender/descender/lineGap, preserved separately from the effective values.</summary>
    public VerticalMetrics Typo { get; init; }

    /// <summary><c>OS/2.usWin*</c> table's ascent/descent, preserved separately from the effective values.</summary>
    public VerticalMetrics Win { get; init; }

    /// <summary><c>OS/2.sxHeight</c>, in font units.</summary>
    public int XHeight { get; init; }

    /// <summary><c>OS/2.sCapHeight</c>, in font units.</summary>
    public int CapHeight { get; init; }

    /// <summary>Underline offset below the baseline, in font units.</summary>
    public int UnderlinePosition { get; init; }

    /// <summary>Underline stroke thickness, in font units.</summary>
    public int UnderlineThickness { get; init; }

    /// <summary>Strikeout offset above the baseline, in font units.</summary>
    public int StrikeoutPosition { get; init; }

    /// <summary>Strikeout stroke thickness, in font units.</summary>
    public int StrikeoutThickness { get; init; }

    /// <summary><c>post.italicAngle</c>, degrees.</summary>
    public float ItalicAngle { get; init; }

    /// <summary><c>post.isFixedPitch</c>.</summary>
    public bool IsFixedPitch { get; init; }

    /// <summary><c>head.xMin</c> in font units.</summary>
    public int XMin { get; init; }

    /// <summary><c>head.yMin</c> in font units.</summary>
    public int YMin { get; init; }

    /// <summary><c>head.xMax</c> in font units.</summary>
    public int XMax { get; init; }

    /// <summary><c>head.yMax</c> in font units.</summary>
    public int YMax { get; init; }

    /// <summary><c>hhea.advanceWidthMax</c> in font units.</summary>
    public int AdvanceWidthMax { get; init; }

    /// <summary>Ascender minus descender plus line gap: the recommended single-line box, in font units.</summary>
    public int LineHeight => Ascender - Descender + LineGap;

    /// <summary>Scale factor from font units to pixels at <paramref name="size"/> pixels. 0 when <see cref="UnitsPerEm"/> is unset.</summary>
    public float GetScale(float size) => UnitsPerEm != 0 ? size / UnitsPerEm : 0f;
}

/// <summary>
/// CSS-style numeric font weight between 1 and 1000. A zero-initialized
/// weight reads as 400.
/// </summary>
public readonly struct FontWeight : IEquatable<FontWeight>, IComparable<FontWeight>
{
    private readonly int _value;

    public FontWeight(int value)
    {
        // Zero is rejected here yet reads as 400 when defaulted, so new FontWeight(0) throws while
        // default(FontWeight) equals Normal.
        if (value is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(value), "Font weight must be between 1 and 1000.");
        _value = value;
    }

    /// <summary>
    /// Every comparison and hash goes through Value, keeping the default and 400 interchangeable.
    /// </summary>
    public int Value => _value != 0 ? _value : 400;

    public static FontWeight Thin => new(100);
    public static FontWeight ExtraLight => new(200);
    public static FontWeight Light => new(300);
    public static FontWeight Normal => new(400);
    public static FontWeight Medium => new(500);
    public static FontWeight SemiBold => new(600);
    public static FontWeight Bold => new(700);
    public static FontWeight ExtraBold => new(800);
    public static FontWeight Black => new(900);

    /// <summary>
    /// The implicit conversion validates too: assigning 0 or 1001 throws.
    /// </summary>
    public static implicit operator FontWeight(int value) => new(value);

    public bool Equals(FontWeight other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FontWeight other && Equals(other);
    public override int GetHashCode() => Value;
    public int CompareTo(FontWeight other) => Value.CompareTo(other.Value);
    public static bool operator ==(FontWeight a, FontWeight b) => a.Value == b.Value;
    public static bool operator !=(FontWeight a, FontWeight b) => a.Value != b.Value;
    /// <summary>
    /// Invariant culture keeps the text the same in every locale.
    /// </summary>
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Sets one font variation axis value by its 4-byte sfnt tag packed big-endian into a <see cref="uint"/> (e.g. <c>'wght'</c>).</summary>
public readonly struct VariationSetting
{
    public VariationSetting(uint tag, float value)
    {
        // The tag packs the first character into the high byte: 'wght' is 0x77676874.
        Tag = tag;
        Value = value;
    }

    /// <summary>The 4-byte axis tag, packed big-endian (e.g. <c>'wght'</c>).</summary>
    public uint Tag { get; }

    /// <summary>The axis value to apply.</summary>
    public float Value { get; }
}

/// <summary>
/// Per-instance font variation settings. Default (empty) means "the face's
/// own default instance" and holds no array.
/// </summary>
[CollectionBuilder(typeof(FontVariationBuilder), nameof(FontVariationBuilder.Create))]
public readonly partial struct FontVariation : IEquatable<FontVariation>
{
    private readonly VariationSetting[]? _settings;

    public FontVariation(ReadOnlySpan<VariationSetting> settings) =>
        _settings = settings.Length > 0 ? settings.ToArray() : null;

    public FontVariation(params VariationSetting[] settings) =>
        _settings = settings is { Length: > 0 } ? (VariationSetting[])settings.Clone() : null;

    public static FontVariation Default => default;

    public bool IsDefault => _settings is null;

    /// <summary>
    /// A null array converts to an empty span, so Settings can be enumerated on Default.
    /// </summary>
    public ReadOnlySpan<VariationSetting> Settings => _settings;

    /// <summary>Enumerates the settings; also what lets a collection expression build a FontVariation.</summary>
    public ReadOnlySpan<VariationSetting>.Enumerator GetEnumerator() => Settings.GetEnumerator();

    public override bool Equals(object? obj) => obj is FontVariation other && Equals(other);

    /// <summary>Equal when both list the same settings in the same order; Default equals an empty list.</summary>
    public bool Equals(FontVariation other)
    {
        ReadOnlySpan<VariationSetting> a = Settings, b = other.Settings;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].Tag != b[i].Tag || !a[i].Value.Equals(b[i].Value)) return false;
        return true;
    }

    public override int GetHashCode()
    {
        int h = 0;
        // Folded in order, so the same settings listed in another order hash differently; Default
        // hashes to 0.
        foreach (var s in Settings) h = HashCodeCompat.Combine(h, (int)s.Tag, s.Value.GetHashCode());
        return h;
    }

    public static bool operator ==(FontVariation a, FontVariation b) => a.Equals(b);
    public static bool operator !=(FontVariation a, FontVariation b) => !a.Equals(b);
}

/// <summary>One axis from a variable font's <c>fvar</c> table.</summary>
public sealed class VariationAxis
{
    public VariationAxis(uint tag, string name, float minValue, float defaultValue, float maxValue, bool isHidden = false)
    {
        Tag = tag;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        MinValue = minValue;
        DefaultValue = defaultValue;
        MaxValue = maxValue;
        IsHidden = isHidden;
    }

    /// <summary>The 4-byte axis tag, packed big-endian (e.g. <c>'wght'</c>, <c>'opsz'</c>).</summary>
    public uint Tag { get; }

    /// <summary>The axis' name.</summary>
    public string Name { get; }

    /// <summary>The minimum value accepted by this axis.</summary>
    public float MinValue { get; }

    /// <summary>The font's default value for this axis.</summary>
    public float DefaultValue { get; }

    /// <summary>The maximum value accepted by this axis.</summary>
    public float MaxValue { get; }

    /// <summary>Whether the font marks this axis hidden (not surfaced for end-user tuning).</summary>
    public bool IsHidden { get; }
}

/// <summary>
/// <see cref="CollectionBuilderAttribute"/> backing <see cref="FontVariation"/>'s
/// collection-expression construction.
/// </summary>
public static class FontVariationBuilder
{
    /// <summary>
    /// An empty collection expression produces Default.
    /// </summary>
    public static FontVariation Create(ReadOnlySpan<VariationSetting> settings) => new(settings);
}

/// <summary>A color-bitmap glyph payload.</summary>
public sealed class GlyphImage
{
    public GlyphImage(Bitmap bitmap, Point origin, float scale)
    {
        // A null bitmap throws; Origin and Scale are stored as given.
        Bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
        Origin = origin;
        Scale = scale;
    }

    /// <summary>The glyph's pixel data.</summary>
    public Bitmap Bitmap { get; }

    /// <summary>Pixel offset of the bitmap's top-left corner from the glyph's origin.</summary>
    public Point Origin { get; }

    /// <summary>Logical-pixel scale of one bitmap pixel, for resizing the payload to the requested size.</summary>
    public float Scale { get; }
}
