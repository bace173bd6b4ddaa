using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Svg;

/// <summary>Decodes images referenced by SVG content into bitmaps.</summary>
public abstract class SvgImageResolver
{
    /// <summary>Decodes embedded image data of the given media type.</summary>
    public abstract Bitmap? Decode(ReadOnlySpan<byte> data, string mediaType);

    /// <summary>Resolves an external image reference; the default returns <c>null</c>.</summary>
    public virtual Bitmap? ResolveExternal(string href) => null;
}

/// <summary>Parsing policy and resource limits for untrusted SVG content.</summary>
/// <remarks>Does not carry document data, so one instance can be reused across documents.</remarks>
public sealed class SvgParseOptions
{
    public SvgParseOptions() { }

    /// <summary>
    /// Shared instance used when callers pass null; all settings are init-only, so it cannot be
    /// changed after construction.
    /// </summary>
    public static SvgParseOptions Default { get; } = new();

    /// <summary>Raw input limit in characters or bytes; <see cref="SvgDocument.Parse(string, SvgParseOptions)"/> rejects longer inputs.</summary>
    public int MaxInputLength { get; init; } = 16 * 1024 * 1024;

    /// <summary>Element nesting limit.</summary>
    public int MaxDepth { get; init; } = 256;

    /// <summary>Element count limit.</summary>
    public int MaxElements { get; init; } = 200_000;

    /// <summary>Per-element attribute count limit.</summary>
    public int MaxAttributesPerElement { get; init; } = 256;

    /// <summary>Path segment count limit.</summary>
    public int MaxPathSegments { get; init; } = 4_000_000;

    /// <summary>Render node count limit.</summary>
    public int MaxRenderNodes { get; init; } = 100_000;

    /// <summary><c>&lt;use&gt;</c> nesting limit.</summary>
    public int MaxUseDepth { get; init; } = 32;

    /// <summary>
    /// Both limits are read elsewhere; the defaults are 4,000,000 points and 100,000 dash segments.
    /// </summary>
    public int MaxFlattenedPoints { get; init; } = 4_000_000;
    public int MaxDashSegments { get; init; } = 100_000;

    /// <summary>CSS selector matching work limit per document.</summary>
    public int MaxSelectorWork { get; init; } = 20_000_000;

    /// <summary>Decoded pixel limit of one referenced image (width × height).</summary>
    public long MaxImagePixels { get; init; } = 1L << 26;

    /// <summary>Diagnostic list size limit; beyond it they are not collected.</summary>
    public int MaxDiagnostics { get; init; } = 100;

    public bool Svg11FocalPoint { get; init; }

    /// <summary>Optional decoder for referenced images.</summary>
    public SvgImageResolver? ImageResolver { get; init; }

    /// <summary>Optional text renderer.</summary>
    public SvgTextRenderer? TextRenderer { get; init; }

    /// <summary>
    /// MaxDepth is clamped to 1..1024 regardless of the configured value, e.g. 0 gives 1 and 5000
    /// gives 1024.
    /// </summary>
    internal int EffectiveMaxDepth => Math.Max(1, Math.Min(MaxDepth, 1024));
}

/// <summary>Rendering options for <see cref="SvgDocument.Draw(DrawingContext, Rect, SvgRenderOptions)"/>.</summary>
public sealed class SvgRenderOptions
{
    /// <summary>Overrides the document's <c>preserveAspectRatio</c> for this rendering; <c>null</c> keeps the document value.</summary>
    public SvgPreserveAspectRatio? PreserveAspectRatio { get; init; }

    /// <summary>Resolves <c>currentColor</c>; <see cref="Color.Black"/> when absent.</summary>
    public Color CurrentColor { get; init; } = Color.Black;

    /// <remarks>Values ≥ 1 are drawn inline; smaller ones go to a composite layer.</remarks>
    public float Opacity { get; init; } = 1f;

    /// <summary>Clips output to the destination (SVG viewport clipping); enabled by default.</summary>
    public bool ClipToViewport { get; init; } = true;

    /// <summary>Text renderer used for this rendering.</summary>
    public SvgTextRenderer? TextRenderer { get; init; }

    /// <summary>
    /// Shared instance used when Draw or ToDisplayList receive null options.
    /// </summary>
    public static SvgRenderOptions Default { get; } = new();
}
