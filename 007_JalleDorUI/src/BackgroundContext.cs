using JalleDor.Graphics;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// Geometry, images and culling evidence used while painting a box background.
/// A background is intentionally independent from an ordinary child: text or
/// image children are culled normally, while backgrounds own their entire
/// geometry.
/// </summary>
internal readonly struct BackgroundContext
{
    /// <summary>
    /// Canvas and viewport are optional. Content and cull are required, so both of their flags
    /// start true here and every copy keeps them.
    /// </summary>
    public BackgroundContext(Rect content, BackgroundImageSet images, Rect cull, Rect? canvas = null, Rect? viewport = null,
        Point scrollOffset = default, bool isScrollContainer = false)
    {
        Content = content;
        HasContent = true;
        Images = images;
        Cull = cull;
        HasCull = true;
        // An absent canvas or viewport is stored as a default rect. Read the Has flag first,
        // because a default rect cannot be told apart from a real one.
        Canvas = canvas ?? default;
        HasCanvas = canvas.HasValue;
        Viewport = viewport ?? default;
        HasViewport = viewport.HasValue;
        ScrollOffset = scrollOffset;
        IsScrollContainer = isScrollContainer;
        // A context built here never carries a text mask. Only WithTextMask attaches one, and it
        // replaces any mask already set.
        TextMask = null;
        TextMaskBox = null;
        TextMaskDx = TextMaskDy = 0f;
    }

    /// <summary>
    /// Copies keep the flags, images, scroll offset and container flag; only the geometry and mask
    /// change. At moves only Content (x=5, y=3 turns (10,10) into (15,13)) and returns the same
    /// value for a zero offset. LocalTo leaves Content alone and subtracts the offset from cull,
    /// canvas, viewport and mask offsets (x=20 turns cull x 100 into 80 and TextMaskDx 0 into -20).
    /// </summary>
    private BackgroundContext(in BackgroundContext o, Rect content, Rect cull, Rect canvas, Rect viewport,
        ITextMaskPainter? mask, RenderBox? maskBox, float maskDx, float maskDy)
    {
        Content = content;
        HasContent = o.HasContent;
        Images = o.Images;
        Cull = cull;
        HasCull = o.HasCull;
        Canvas = canvas;
        HasCanvas = o.HasCanvas;
        Viewport = viewport;
        HasViewport = o.HasViewport;
        ScrollOffset = o.ScrollOffset;
        IsScrollContainer = o.IsScrollContainer;
        TextMask = mask;
        TextMaskBox = maskBox;
        TextMaskDx = maskDx;
        TextMaskDy = maskDy;
    }

    public Rect Content { get; }
    public bool HasContent { get; }
    public BackgroundImageSet Images { get; }
    /// <summary>
    /// Rectangle whose intersection decides whether the background should be
    /// submitted. This is not a clip rectangle: after culling, the painter still
    /// receives the complete original <see cref="Content"/> for geometry.
    /// </summary>
    public Rect Cull { get; }
    public bool HasCull { get; }
    public Rect Canvas { get; }
    public bool HasCanvas { get; }
    public Rect Viewport { get; }
    public bool HasViewport { get; }
    public Point ScrollOffset { get; }
    public bool IsScrollContainer { get; }
    /// <summary>
    /// Optional shape-aware text showthrough. When set, the built-in element
    /// delegates into the declared painter for a soft-edge, anti-aliased knockout.
    /// </summary>
    public ITextMaskPainter? TextMask { get; }

    /// <summary>
    /// The caller's live element <see cref="RenderBox"/>. Null outside an element
    /// background paint.
    /// </summary>
    public RenderBox? TextMaskBox { get; }

    /// <summary>
    /// Extra translation from the painter's local space into the element's content
    /// space (zero for an unscrolled element). Used to map mask utilities'
    /// element-relative rects onto this painter's geometry.
    /// </summary>
    public float TextMaskDx { get; }
    public float TextMaskDy { get; }

    /// <summary>
    /// Returns a copy carrying a shape-aware text mask plus the caller context
    /// needed to paint it: the live <paramref name="box"/> and the content-space
    /// offset (<paramref name="dx"/>, <paramref name="dy"/>) to map
    /// element-relative mask rects through.
    /// </summary>
    public BackgroundContext WithTextMask(ITextMaskPainter painter, RenderBox box, float dx = 0f, float dy = 0f)
        => new(in this, Content, Cull, Canvas, Viewport, painter, box, dx, dy);

    /// <summary>Translates the geometry into child/content coordinates.</summary>
    public BackgroundContext At(float x, float y)
        => (x == 0 && y == 0)
            ? this
            : new BackgroundContext(in this, Content.Offset(x, y), Cull,
                Canvas, Viewport, TextMask, TextMaskBox, TextMaskDx, TextMaskDy);

    /// <summary>
    /// Translates an already local painter coordinate across a scroll transition.
    /// Unlike <see cref="At"/>, which maps local to parent space, this maps parent
    /// local space into child local space.
    /// </summary>
    public BackgroundContext LocalTo(float x, float y)
        => new(in this, Content, Cull.Offset(-x, -y),
            Canvas.Offset(-x, -y), Viewport.Offset(-x, -y), TextMask, TextMaskBox, TextMaskDx - x, TextMaskDy - y);
}
