using System;
using System.Collections.Generic;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;

namespace JalleDor.Text;

/// <summary>Text backend that owns font discovery, shaping, and shape caching.</summary>
public abstract class TextEngine
{
    private readonly ShapeCache _cache;

    /// <summary>Gets the font manager.</summary>
    public abstract FontManager Fonts { get; }

    /// <summary>Gets the text shaper.</summary>
    public abstract TextShaper Shaper { get; }

    /// <summary>Initializes the base engine with its per-run shape cache.</summary>
    /// <remarks><paramref name="shapeCacheEntries"/> sizes the cache; zero disables caching.</remarks>
    protected TextEngine(int shapeCacheEntries = ShapeCache.DefaultMaxEntries)
    {
        // A negative entry count is treated as zero, which makes Add a no-op and so disables
        // caching.
        _cache = new ShapeCache(Math.Max(0, shapeCacheEntries),
            ShapeCache.DefaultMaxChars);
    }

    /// <summary>Gets the default font family list.</summary>
    public virtual IReadOnlyList<string?> DefaultFontFamilies => s_defaultFamilies;

    /// <summary>
    /// Creates a mutable paragraph builder for this text engine.
    /// </summary>
    /// <param name="style">Paragraph style.</param>
    /// <returns>A new paragraph builder.</returns>
    public ParagraphBuilder CreateParagraphBuilder(ParagraphStyle style)
        => new(style, this);

    /// <summary>Builds a paragraph of plain text and lays it out against a wrapping width.</summary>
    public TextLayout CreateLayout(string text, ParagraphStyle style, float maxWidth = float.PositiveInfinity)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // A null style is rejected by the ParagraphBuilder constructor.
        var builder = new ParagraphBuilder(style, this);
        builder.AddText(text);
        TextLayout result = builder.Build();
        result.Layout(maxWidth);
        return result;
    }

    /// <summary>Returns a snapshot of this engine's shape-cache statistics.</summary>
    public ShapeCacheStatistics ShapeCacheStatistics => _cache.GetStatistics();

    /// <summary>Clears the shape cache.</summary>
    public void ClearCaches() => _cache.Clear();

    /// <summary>Gets the color glyph layers of a glyph.</summary>
    public bool TryGetColorGlyphLayers(FontFace face, ushort glyph, out IReadOnlyList<ColorGlyphLayer>? layers, int paletteIndex = 0)
        => face.TryGetColorGlyphLayers(glyph, out layers, paletteIndex);

    /// <summary>Gets the bitmap data of a glyph.</summary>
    public bool TryGetBitmapGlyph(FontFace face, ushort glyph, float size, out BitmapGlyphData bitmap)
        => face.TryGetBitmapGlyph(glyph, size, out bitmap);

    /// <summary>Shapes one word, consulting the shape cache. Only a word that fits the
    /// cache's storable length is keyed and stored.</summary>
    internal ShapedRun ShapeWord(ReadOnlyMemory<char> word, FontFace face, float size,
        bool rightToLeft, Unicode.Script script, string? language, FontVariation variation,
        FontFeature[]? features, ReadOnlySpan<char> before = default,
        ReadOnlySpan<char> after = default)
    {
        // Without surrounding context the key is 0.
        int context = before.IsEmpty && after.IsEmpty
            ? 0
            : JalleDor.Text.Shaping.ArabicShaping.ContextKey(before, after);
        // Longer words skip the cache in both directions and do not count as hits or misses.
        bool storable = word.Length <= ShapeCache.MaxWordLength;
        ShapeKey key = new(word, face, size, rightToLeft, script, language, variation, features, context);
        if (storable && _cache.TryGet(in key, out ShapedRun? run))
        {
            return run!;
        }

        ShapedRun result;
        if (context == 0)
        {
            var request = new ShapeRequest(word.Span, face, size)
            {
                RightToLeft = rightToLeft,
                Script = script,
                Language = language,
                Variation = variation,
                Features = features,
            };
            result = Shaper.Shape(in request);
        }
        else
        {
            // The word is shaped inside its neighbours so that joining forms see the context. Only
            // the word's range is requested.
            char[] window = new char[before.Length + word.Length + after.Length];
            before.CopyTo(window);
            word.Span.CopyTo(window.AsSpan(before.Length));
            after.CopyTo(window.AsSpan(before.Length + word.Length));
            var request = new ShapeRequest(window,
                new TextRange(before.Length, before.Length + word.Length), face, size)
            {
                RightToLeft = rightToLeft,
                Script = script,
                Language = language,
                Variation = variation,
                Features = features,
            };
            ShapedRun shaped = Shaper.Shape(in request);
            var offsets = shaped.Clusters.ToArray();
            for (int i = 0; i < offsets.Length; i++)
            {
                // Example: with 2 context chars before the word, a cluster at window index 5
                // becomes 3.
                offsets[i] -= before.Length; // clusters relative to the word
            }

            // The run is rebuilt to cover 0..word.Length, matching what a context-free shape
            // returns.
            result = new ShapedRun(shaped.Face, shaped.Size, new TextRange(0, word.Length),
                shaped.RightToLeft, shaped.Glyphs.ToArray(), offsets, shaped.Advances.ToArray(),
                shaped.Offsets.ToArray(), shaped.Flags.ToArray(), true);
        }

        if (storable)
        {
            // Detach gives the stored key its own text, since word may point into memory that is
            // later overwritten.
            _cache.Add(key.Detach(), result);
        }

        return result;
    }

    internal float GetBoundaryKerning(FontFace face, float size, bool rightToLeft,
        Unicode.Script script, string? language, FontVariation variation,
        FontFeature[]? features, ushort first, ushort second)
    {
        // The empty text only carries the shaping parameters; the kerning is between the two glyph
        // ids given.
        var request = new ShapeRequest(ReadOnlySpan<char>.Empty, face, size)
        {
            RightToLeft = rightToLeft,
            Script = script,
            Language = language,
            Variation = variation,
            Features = features,
        };
        // NaN and infinity are treated as zero.
        float kern = Shaper.GetBoundaryKerning(in request, first, second);
        return float.IsNaN(kern) || float.IsInfinity(kern) ? 0f : kern;
    }

    private static readonly string[] s_defaultFamilies = { "sans-serif" };
}

/// <summary>Default text engine composed from a font manager and a shaper.</summary>
public sealed class DefaultTextEngine : TextEngine
{
    private readonly IReadOnlyList<string?>? _defaultFamilies;

    /// <summary>Initializes the engine with its font manager and shaper.</summary>
    /// <param name="fonts">The font manager.</param>
    /// <param name="shaper">The shaper, or null for the built-in OpenType shaper.</param>
    /// <param name="defaultFontFamilies">Families for an empty name, or null for the standard
    /// generic families.</param>
    /// <param name="shapeCacheEntries">The shape cache's entry limit.</param>
    public DefaultTextEngine(FontManager? fonts, TextShaper? shaper = null,
        IReadOnlyList<string?>? defaultFontFamilies = null,
        int shapeCacheEntries = ShapeCache.DefaultMaxEntries)
        : base(shapeCacheEntries)
    {
        Fonts = fonts ?? throw new ArgumentNullException(nameof(fonts));
        // A null shaper falls back to the built-in OpenType shaper; a null font manager throws.
        Shaper = shaper ?? OpenTypeShaper.Instance;
        _defaultFamilies = defaultFontFamilies;
    }

    /// <inheritdoc/>
    public override FontManager Fonts { get; }

    /// <inheritdoc/>
    public override TextShaper Shaper { get; }

    /// <inheritdoc/>
    public override IReadOnlyList<string?> DefaultFontFamilies => _defaultFamilies ?? base.DefaultFontFamilies;
}
