using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// The cache claim behind a list item's generated image marker — presence in
/// the cache's hold table is the marker's strong reference (§3.7), so its
/// image and any gradient stops stay satisfied for as long as the item is
/// connected.<br/>
/// The callback hands content changes to the pipeline together with the item
/// and its marker.<br/>
/// <see cref="SvgList"/>/<see cref="SvgW"/>/<see cref="SvgH"/> are this
/// slot's contribution to the item image's prepared SVG geometry, the way
/// an image element contributes to its own; assembled aggregates live on the
/// item.
/// </summary>
internal sealed class MarkerImageSlot : IImageUser {
    private readonly RenderPipeline _pipeline;
    private readonly Element _item;
    private readonly GeneratedContentElement _marker;

    public MarkerImageSlot(RenderPipeline pipeline, Element item,
            GeneratedContentElement marker, string url) {
        _pipeline = pipeline;
        _item = item;
        _marker = marker;
        Url = url;
    }

    public string Url { get; }
    /// <summary>
    /// Must be set before Release is called, because Release dereferences it unconditionally.
    /// </summary>
    public ImageEntry? Entry { get; set; }

    /// <summary>The image's cached SVG geometry (null while still loading).</summary>
    public DisplayList? SvgList;
    public float SvgW;
    public float SvgH;

    /// <summary>
    /// Releases the cache claim, unless the entry has already been released.
    /// </summary>
    public void Release() {
        // The Released check stops a second call, or a call after the cache has already dropped
        // the entry, from releasing the claim twice.
        if (!Entry!.Released) Entry.Cache.Release(Entry, this);
    }

    /// <summary>
    /// Carries the item and its marker so the pipeline knows which list item to update. The layout
    /// flag is forwarded unchanged.
    /// </summary>
    void IImageUser.OnContentChanged(bool layout) =>
            _pipeline.OnMarkerImageChanged(_item, _marker, layout);
}

/// <summary>
/// The resolved use of a marker's image inside a gradient-image bullet —
/// what an <see cref="ImageContent"/> or <see cref="Gradient"/> value is
/// rasterized at.<br/>
/// Lives from <c>measureMarker</c> to <c>paintMarker</c> and is compared across
/// assemblies: an old one is adopted only when its use survived, which a
/// passing measurement run guarantees, so painting resolves.
/// </summary>
internal sealed class MarkerImageUse {
    public MarkerImageUse(ImageContent content, Gradient gradient, ComputedStyle style,
            float width, float height, bool rtl) {
        Content = content;
        Gradient = gradient;
        Style = style;
        Width = width;
        Height = height;
        Rtl = rtl;
    }

    public ImageContent Content { get; }
    public Gradient Gradient { get; }
    /// <summary>
    /// Style is stored but SameAs does not compare it, so uses that differ only in style count as
    /// the same.
    /// </summary>
    public ComputedStyle Style { get; }
    public float Width { get; }
    public float Height { get; }
    public bool Rtl { get; }

    /// <summary>
    /// Reference identity on the content, where the cache's or the
    /// registry's stored value is compared.
    /// </summary>
    public bool SameAs(MarkerImageUse? o) =>
            o is not null && ReferenceEquals(Content, o.Content)
            && Equals(Gradient, o.Gradient) && Width == o.Width
            && Height == o.Height && Rtl == o.Rtl;
}
