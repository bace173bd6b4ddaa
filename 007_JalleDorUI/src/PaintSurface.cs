using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// Direct-paint composition primitive: <see cref="Draw"/> is invoked during paint, at the
/// size layout distributed to the element.
/// <para>
/// <b>Redraw contract:</b> every reconcile hands the current delegate to the element and marks
/// it for paint; <see cref="Width"/> and <see cref="Height"/> also re-measure when they change.
/// </para>
/// </summary>
public sealed class PaintSurface : ElementNode {
    /// <summary>Initializes an empty paint surface.</summary>
    public PaintSurface() { }

    /// <summary>Initializes a paint surface with its draw callback.</summary>
    public PaintSurface(Action<DrawingContext, Rect> draw) => Draw = draw;

    /// <summary>Gets or sets the callback that paints the surface.</summary>
    public Action<DrawingContext, Rect>? Draw { get; set; }

    /// <summary>
    /// Optional intrinsic width the layout engine measures instead of zero (an unsized
    /// paint surface is otherwise 0×0 and invisible).
    /// </summary>
    public float? Width { get; set; }

    /// <summary>Optional intrinsic height. See <see cref="Width"/>.</summary>
    public float? Height { get; set; }

    /// <inheritdoc />
    protected internal override Element CreateElement() => new PaintElement();

    /// <inheritdoc />
    protected internal override void Diff(ElementNode oldNode, Element element) {
        // Base props first; the draw callback always repaints, size changes also re-measure.
        base.Diff(oldNode, element);
        var old = (PaintSurface)oldNode;
        var paint = (PaintElement)element;

        // Set on every reconcile, even with the same delegate, because the redraw contract
        // repaints on each render.
        paint.SetDraw(Draw);
        // A null width or height measures as 0. PaintElement.SetNaturalSize also ignores unchanged
        // cleaned sizes.
        if (old is null || old.Width != Width || old.Height != Height) paint.SetNaturalSize(Width ?? 0, Height ?? 0);
    }
}

/// <summary>Concrete <see cref="ReplacedElement"/> composition layer backing <see cref="PaintSurface"/>.</summary>
internal sealed class PaintElement : ReplacedElement {
    private readonly PaintContent _content = new();

    public PaintElement() : base("paint") => _content.Owner = this;

    internal void SetDraw(Action<DrawingContext, Rect>? draw) {
        _content.Draw = draw;
        // Always dirties paint, with no equality check; this is what makes every reconcile redraw.
        PropertyChanged("paint", ElementDirtyFlags.Paint);
    }

    internal void SetNaturalSize(float width, float height) {
        var next = new Size(Clean(width), Clean(height));
        if (_content.Size.Equals(next)) return;
        _content.Size = next;
        PropertyChanged("size",
            ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// Same clamp as the native host: non-finite or non-positive becomes 0, capped at 10,000,000.
    /// </summary>
    private static float Clean(float value) =>
        value > 0 && !float.IsNaN(value) && !float.IsInfinity(value)
            ? MathF.Min(value, 10_000_000f) : 0;

    internal override ReplacedContent GetContent(RenderPipeline pipeline) => _content;

    private sealed class PaintContent : ReplacedContent {
        public PaintElement? Owner;
        public Action<DrawingContext, Rect>? Draw;
        public Size Size;

        public override Size NaturalSize => Size;

        public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style,
            float scale) {
            // Read once, so a SetDraw during this pass cannot mix two callbacks.
            Action<DrawingContext, Rect>? draw = Draw; // captured once for this paint pass
            if (draw is null || contentBox.Width <= 0 || contentBox.Height <= 0) return;
            bool clipped = BeginContentClip(dc, contentBox, style, Owner, needRect: true);
            try {
                draw(dc, contentBox);
            } finally {
                if (clipped) dc.Restore();
            }
        }
    }
}
