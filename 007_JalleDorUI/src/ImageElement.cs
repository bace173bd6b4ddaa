using System;
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Svg;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// The &lt;img&gt; element: a replaced box whose natural size comes from
/// its loaded image. Alt text is shown when there is no source or the load
/// failed.
/// </summary>
public sealed class ImageElement : ReplacedElement
{
    private ImageEntry _entry;
    private ImageContentView _view;
    private AltTextView _altOnly;

    public ImageElement() : base("img")
    {
    }

    /// <summary>Requested source, null when not set.</summary>
    public ImageSource Source { get; private set; }

    /// <summary>Attribute-declared alternative text, null when absent;
    /// aria-label overrides the accessible name.</summary>
    public string Alt { get; private set; }

    /// <summary>
    /// aria-label takes precedence over alt; with neither, the name is null.
    /// </summary>
    public string AccessibleName => AriaLabel ?? Alt;

    /// <summary>Current load state, null when no fetch is active.</summary>
    public ImageLoadState? LoadState => _entry?.State;

    /// <summary>Decoded content, null while loading (natural size 0x0).</summary>
    public ImageContent Content => _entry?.Content;

    /// <summary>Index of the current animation frame.</summary>
    public int CurrentFrame => _entry?.FrameIndex ?? 0;

    protected override string GetReflectedAttribute(string name) => name switch
    {
        "src" => Source?.ToString(),
        "alt" => Alt,
        _ => base.GetReflectedAttribute(name),
    };

    internal void SetSource(ImageSource source)
    {
        if (Source == source) return;
        Source = source;
        PropertyChanged("src", ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    internal void SetAlt(string alt)
    {
        if (string.Equals(Alt, alt, StringComparison.Ordinal)) return;
        Alt = alt;
        // Alt is presentation AND semantics (the AX name); when no source is set or
        // the load failed, the alt text is what gets laid out and painted.
        var flags = ElementDirtyFlags.Style | ElementDirtyFlags.Semantics;
        // Alt affects layout and paint only when it is what gets shown; otherwise only style and
        // semantics are dirtied.
        if (Source is null || _entry?.State is ImageLoadState.Failed)
            flags |= ElementDirtyFlags.Layout | ElementDirtyFlags.Paint;
        PropertyChanged("alt", flags);
    }

    /// <summary>Width/height attributes: presentational hints (author style
    /// always wins) that also supply the aspect ratio when both are given.</summary>
    internal void SetSizeHints(float? width, float? height) => SetHints(width, height);

    internal override ReplacedContent GetContent(RenderPipeline pipeline)
    {
        var root = Root;
        // The entry is dropped when detached, when already released, when the source changed, or
        // when the root's image cache is a different instance.
        if (_entry is not null && (root is null || _entry.Released
            || !Equals(_entry.Source, Source)
            || !ReferenceEquals(_entry.Cache, root.Images)))
            // The entry no longer matches the source or cache: release it.
            ReleaseContent();
        // An entry is acquired only while attached and a source is set; a new view wraps each new
        // entry.
        if (_entry is null && Source is not null && root is not null)
        {
            // Entries live on the root's image cache.
            _entry = root.Images.Acquire(Source, this);
            _view = new ImageContentView(this, _entry);
        }
        if (_view is not null)
        {
            // A source-backed view replaces any alt-only view.
            _altOnly = null;
            // Broken fallback only after a failed load; while loading the kind is None.
            _view.Fallback.Update(pipeline.TextEngine,
                _entry!.State == ImageLoadState.Failed ? FallbackKind.Broken : FallbackKind.None,
                Alt, Render?.Style);
            return _view;
        }
        // With no source and non-empty alt, the alt-only view is used; otherwise nothing renders.
        if (Source is null && !string.IsNullOrEmpty(Alt))
        {
            _altOnly ??= new AltTextView(this);
            _altOnly.Fallback.Update(pipeline.TextEngine, FallbackKind.AltText, Alt, Render?.Style);
            return _altOnly;
        }
        _altOnly = null;
        return null;
    }

    internal bool ShowsFallback
    {
        get
        {
            var kind = _view?.Fallback.Kind ?? _altOnly?.Fallback.Kind;
            return kind is FallbackKind.Broken or FallbackKind.AltText;
        }
    }

    /// <summary>
    /// While fallback is shown, content sync must also run on paint-only passes.
    /// </summary>
    internal override bool NeedsSyncOnPaintOnly => ShowsFallback;

    internal override void ReleaseContent()
    {
        // Fields are cleared first, and the cache release runs only for a live entry.
        var entry = _entry;
        _entry = null;
        _view = null;
        if (entry is not null && !entry.Released)
            entry.Cache.Release(entry, this);
    }

    private sealed class ImageContentView : ReplacedContent
    {
        private readonly ImageElement _owner;
        private readonly ImageEntry _entry;
        private readonly SvgPicture _svg = new();
        public readonly ImageFallback Fallback = new();

        public ImageContentView(ImageElement owner, ImageEntry entry)
        { _owner = owner; _entry = entry; }

        /// <summary>
        /// While loading or broken, the natural size comes from the fallback.
        /// </summary>
        public override Size NaturalSize => _entry.Content?.NaturalSize ?? Fallback.Size;
        /// <summary>
        /// The fallback's size never defines the ratio.
        /// </summary>
        public override bool SizeDefinesRatio => _entry.Content is not null;

        public override float? NaturalRatio
        {
            get
            {
                var vector = _entry.Content?.Vector;
                // Vector content with a positive viewBox supplies the ratio: a 200x100 viewBox
                // gives 2.
                return vector is { HasViewBox: true, ViewBox.Width: > 0, ViewBox.Height: > 0 }
                    ? vector.ViewBox.Width / vector.ViewBox.Height : null;
            }
        }

        /// <summary>
        /// Animated, unreleased content reports a paint side effect.
        /// </summary>
        internal override bool HasPaintSideEffect => !_entry.Released
            && _entry.Content?.Animation is not null;

        public override void NotePainted()
        { if (!_entry.Released) _entry.Cache.NotePainted(_entry); }

        public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale)
        {
            var content = _entry.Content;        // null while loading or when broken
            if (content is null) { Fallback.Paint(dc, contentBox, style, _owner); return; }
            // Degenerate positioning or zero natural size: like a zero-size
            // <div>, nothing to draw.
            Rect dst = ObjectFitting.Place(style.ObjectFit, style.ObjectPosition, content.NaturalSize, NaturalRatio, contentBox);
            // A zero-sized destination draws nothing.
            if (dst.Width <= 0 || dst.Height <= 0) return;
            if (content.Vector is { } svg)
            {
                // Clips when corners are rounded, or square when the image extends past the
                // content box.
                bool clipped = BeginContentClip(dc, contentBox, style, _owner, Overflows(dst, contentBox));
                // SVG images paint with black as currentColor, not the element's color.
                _svg.Draw(dc, svg, dst, Color.Black);
                if (clipped) dc.Restore();
                return;
            }
            var bitmap = content.Bitmap;
            if (bitmap is null) return; // defensive
            // Bitmaps are snapped to device pixels before cropping to the content box.
            dst = ObjectFitting.SnapToDevice(dst, scale);
            if (!ObjectFitting.Crop(dst, contentBox, bitmap.Width, bitmap.Height, out Rect srcRect, out Rect blitted))
                return; // zero-content pixels: nothing to draw
            // No square clip is requested for bitmaps, so only rounded corners clip here.
            bool pushed = BeginContentClip(dc, contentBox, style, _owner, false);
            ImagePainter.DrawBitmap(dc, bitmap, srcRect, blitted, style.ImageRendering);
            if (pushed) dc.Restore();
        }
    }
}

/// <summary>Alt text only: no source and nothing to show otherwise.</summary>
internal sealed class AltTextView : ReplacedContent
{
    private readonly ImageElement _owner;
    public readonly ImageFallback Fallback = new();

    public AltTextView(ImageElement owner) { _owner = owner; }

    public override Size NaturalSize => Fallback.Size;
    public override bool SizeDefinesRatio => false;

    public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale)
        => Fallback.Paint(dc, contentBox, style, _owner);
}
