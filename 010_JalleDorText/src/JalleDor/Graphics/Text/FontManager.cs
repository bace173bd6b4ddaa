namespace JalleDor.Graphics.Text;

/// <summary>
/// Registers font files and resolves queries to faces; <c>JalleDor.Text.FontCollection</c> is the
/// concrete manager.
/// </summary>
public abstract class FontManager
{
    /// <summary>The registered family names.</summary>
    public abstract IReadOnlyList<string> FamilyNames { get; }

    /// <summary>Registers the faces of <paramref name="source"/>, optionally under another descriptor.</summary>
    public abstract FontRegistration Register(FontSource source, in FontDescriptor? overrideDescriptor = null);

    /// <summary>The best face for <paramref name="query"/>, or null when no family matches.</summary>
    public abstract FontFace? Match(in FontQuery query);

    /// <summary>A face that has a glyph for <paramref name="codePoint"/>, or null.</summary>
    public abstract FontFace? Fallback(int codePoint, in FontQuery query, string? locale);

    /// <summary>Raised when no face has a glyph for a code point: the code point and the locale.</summary>
    public event Action<int, string?>? MissingGlyph;

    protected void RaiseMissingGlyph(int codePoint, string? locale) => MissingGlyph?.Invoke(codePoint, locale);
}

/// <summary>What to match: families in preference order, weight, style and stretch.</summary>
public readonly struct FontQuery
{
    public FontQuery(IReadOnlyList<string> families, FontWeight weight = default, FontStyle style = FontStyle.Normal, FontStretch stretch = FontStretch.Normal)
    {
        Families = families ?? Array.Empty<string>();
        Weight = weight;
        Style = style;
        Stretch = stretch == default ? FontStretch.Normal : stretch;
    }

    public FontQuery(string family, FontWeight weight = default, FontStyle style = FontStyle.Normal, FontStretch stretch = FontStretch.Normal)
        : this(new[] { family }, weight, style, stretch)
    {
    }

    public IReadOnlyList<string> Families { get; }
    public FontWeight Weight { get; }
    public FontStyle Style { get; }
    public FontStretch Stretch { get; }
}

/// <summary>Font file bytes, in memory or on disk; a negative face index means every face.</summary>
public sealed class FontSource
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly string? _path;

    private FontSource(ReadOnlyMemory<byte> data, string? path, int faceIndex)
    {
        _data = data;
        _path = path;
        FaceIndex = faceIndex;
    }

    public static FontSource FromMemory(ReadOnlyMemory<byte> data, int faceIndex = -1) => new(data, null, faceIndex);

    public static FontSource FromFile(string path, int faceIndex = -1) =>
        new(default, path ?? throw new ArgumentNullException(nameof(path)), faceIndex);

    public int FaceIndex { get; }

    /// <summary>The file path, or null for in-memory data.</summary>
    public string? Path => _path;

    /// <summary>The font bytes; a file is read on each call.</summary>
    public ReadOnlyMemory<byte> GetData() => _path is null ? _data : File.ReadAllBytes(_path);
}

/// <summary>The result of a registration: the faces read and the descriptors they were registered under.</summary>
public sealed class FontRegistration
{
    public FontRegistration(FontSource? source, FontFace[] faces, FontDescriptor[] descriptors)
    {
        Source = source;
        Faces = faces;
        Descriptors = descriptors;
    }

    public FontSource? Source { get; }
    public IReadOnlyList<FontFace> Faces { get; }
    public IReadOnlyList<FontDescriptor> Descriptors { get; }
}

public static class FontStretchExtensions
{
    /// <summary>CSS percentage of a stretch keyword: 50% (ultra-condensed) to 200% (ultra-expanded).</summary>
    public static float ToPercentage(this FontStretch stretch) => stretch switch
    {
        FontStretch.UltraCondensed => 50f,
        FontStretch.ExtraCondensed => 62.5f,
        FontStretch.Condensed => 75f,
        FontStretch.SemiCondensed => 87.5f,
        FontStretch.SemiExpanded => 112.5f,
        FontStretch.Expanded => 125f,
        FontStretch.ExtraExpanded => 150f,
        FontStretch.UltraExpanded => 200f,
        _ => 100f,
    };
}
