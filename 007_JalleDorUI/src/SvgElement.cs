/*
 * Shows an SVG document as a replaced element. SetDocument swaps the document and builds a content
 * view, which the render pipeline obtains through GetContent. The view reports the document's
 * intrinsic size and view-box ratio. When painted, it places the picture by object-fit and
 * object-position, clips only if the placed rectangle overflows the content box, and draws with
 * the resolved current colour.
 */
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>A document-backed replaced element. Vector; no raster.</summary>
public sealed class SvgElement : ReplacedElement
{
    private SvgContentView? _view;

    public SvgElement() : base("svg")
    {
    }

    public SvgDocument? Document { get; private set; }
    /// <summary>
    /// Zero when no document is set; a new document brings a new view, so the count restarts.
    /// </summary>
    public int Recordings => _view?.Picture.Recordings ?? 0;

    internal void SetDocument(SvgDocument? document)
    {
        // Setting the same document again is a no-op and marks nothing dirty.
        if (ReferenceEquals(Document, document))
            return;
        Document = document;
        _view = document is not null ? new SvgContentView(document) { Owner = this } : null;
        PropertyChanged("src", ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    internal void SetSizeHints(float? width, float? height) => SetHints(width, height);

    internal override ReplacedContent? GetContent(RenderPipeline pipeline) => _view;

    /// <summary>Scales and positions the document's own record into the content box.</summary>
    private sealed class SvgContentView(SvgDocument doc) : ReplacedContent
    {
        public readonly SvgPicture Picture = new();
        public SvgElement? Owner;

        public override Size NaturalSize => doc.IntrinsicSize;

        /// <summary>
        /// A ratio exists only with a view box that is positive in both dimensions: 200×100 gives
        /// 2.
        /// </summary>
        public override float? NaturalRatio =>
            doc.HasViewBox && doc.ViewBox.Width > 0f && doc.ViewBox.Height > 0f
                ? doc.ViewBox.Width / doc.ViewBox.Height
                : null;

        public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale)
        {
            // The owner's measured natural size takes precedence over the document's intrinsic
            // size.
            Size size = Owner?.Measure.NaturalSize ?? doc.IntrinsicSize;
            var dest = ObjectFitting.Place(style.ObjectFit, style.ObjectPosition, size, NaturalRatio, contentBox);
            if (!(dest.Width > 0f) || !(dest.Height > 0f))
                return;
            var current = style.ResolveColor(style.Color);
            // Restore runs only when BeginContentClip reports it clipped, keeping Save/Restore
            // balanced.
            bool clipped = BeginContentClip(dc, contentBox, style, Owner, Overflows(dest, contentBox));
            Picture.Draw(dc, doc, dest, current);
            if (clipped)
                dc.Restore();
        }
    }
}
