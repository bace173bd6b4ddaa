using JalleDor.Graphics.Text;

namespace JalleDor.Render.Raster;

/// <summary>
/// A glyph run prepared for drawing: its device transform, the size, style and bold buckets
/// used to key its masks, and the cull rectangle in device space.
/// </summary>
internal readonly struct GlyphRunPlan
{
    /// <summary>
    /// The buckets are stored as given; GlyphKey and FaceFastBucket keep a bold bucket only when
    /// the style includes SyntheticBold. Cull edges are in device space.
    /// </summary>
    public GlyphRunPlan(GlyphRun run, float scale, float translateX, float translateY, int sizeBucket, GlyphStyle style, int boldBucket, float cullLeft, float cullTop, float cullRight, float cullBottom)
    {
        Run = run;
        Scale = scale;
        TranslateX = translateX;
        TranslateY = translateY;
        SizeBucket = sizeBucket;
        Style = style;
        BoldBucket = boldBucket;
        CullLeft = cullLeft;
        CullTop = cullTop;
        CullRight = cullRight;
        CullBottom = cullBottom;
    }

    public GlyphRun Run { get; }

    public float Scale { get; }

    public float TranslateX { get; }

    public float TranslateY { get; }

    public int SizeBucket { get; }

    public GlyphStyle Style { get; }

    public int BoldBucket { get; }

    public float CullLeft { get; }

    public float CullTop { get; }

    public float CullRight { get; }

    public float CullBottom { get; }
}
