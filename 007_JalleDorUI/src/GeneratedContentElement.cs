using JalleDor.Css;
using JalleDor.Css.Selectors;

namespace JalleDor.UI;

/// <summary>
/// A generated element box: an element with no node of its own except for
/// <see cref="Text"/>. It lives in two places at once.
/// <list type="bullet">
/// <item>The child <b>chains</b> are the spine of the text run: the box's
/// characters are children of the enclosing element, sequenced by whether each
/// is wrapped in a generated span — the mechanism running head-line dots and a
/// colon take.</item>
/// <item>During <b>layout</b> an <b>ordered collection</b> owns exactly the
/// boxes whose box attaches to it with the originator as a direct parent —
/// markers first, then the leading ::before, in box-registration order. A
/// box whose parent is not that originator is nested in some other owner's
/// generated subtree, where that owner owns it: a generated element does not
/// shed a ::before, so the weak tag holds there exactly as on real elements.
/// Paint and hit-testing stay on the chains, which hold exactly the actual
/// in-flow boxes once the collection has been made current — nested ones
/// reached by both the element's own lines and their owner's.
/// </item>
/// </list>
///
/// <para>A ::marker is a <b>single-anchor</b> variant: its originator must
/// be a list item (<see cref="Element.IsListItem"/>), which is the only
/// place a compliant renderer generates one — anywhere else the
/// pseudo-element is discarded at selector evaluation too, so its styles
/// never match off a list item at all. A fallback that fired niche would
/// put content where no other renderer renders it (the usual trigger being
/// only a mid-cascade margin-box flag or a display move of the item past
/// the declaring elements, which leaves the selector obsolete).
/// Configurations the anchor cannot replicate — any <c>::pseudo-element</c>
/// selector with an ancestor component — are rejected at the cascade
/// instead (see SelectorMatcher.Matches).</para>
/// </summary>
internal sealed class GeneratedContentElement : Element {
    /// <summary>
    /// A box generated from <paramref name="originating"/>; its tag is the pseudo-element's
    /// selector text, e.g. <c>::before</c>, and its text starts empty.
    /// </summary>
    public GeneratedContentElement(Element originating, PseudoElementKind kind)
        : base(kind switch {
            PseudoElementKind.Before => "::before",
            PseudoElementKind.After => "::after",
            PseudoElementKind.Marker => "::marker",
            PseudoElementKind.FirstLetter => "::first-letter",
            _ => "::" + kind.ToString().ToLowerInvariant(),
        }) {
        Originating = originating;
        Kind = kind;
        Text = "";
    }

    /// <summary>The characters in the box's single text node.</summary>
    public string Text = null!;

    /// <summary>Whether the enclosing element's shaped text must be reshaped.</summary>
    public bool LayoutDirty;

    /// <summary>
    /// Whether this element's shaped text must be repainted, with its
    /// <see cref="LayoutDirty"/> flag and line backgrounds false — a counter
    /// marker whose number changes but whose glyph advances do not, or a
    /// colour change.
    /// </summary>
    public bool PaintDirty;

    /// <summary>Whether the text uses <c>counter()</c>/<c>counters()</c>.</summary>
    public bool UsesCounters;

    /// <summary>
    /// Whether the box is a <c>::marker</c> outside the principal box.<br/>
    /// The border box owns the principal box hanging anywhere rather than a
    /// leading strip, so an outside marker is never walked in.
    /// </summary>
    public bool Outside;

    /// <summary>
    /// The element whose line box carries the text, resolved by
    /// <see cref="RenderPipeline.ResolveHost"/>.<br/>
    /// Known when the box lays out; editing nests correct it when their own
    /// line boxes are created, so a seed composition sees the new host instead of
    /// dropping the preedit into the growable suffix.<br/>
    /// Contaminates once a shape change lets the styles move the box out of that
    /// line box, while the host stays its containment ancestor;
    /// <see cref="CounterContent"/> verifies and recomputes under the
    /// injection guard.
    /// </summary>
    public Element? Host;

    /// <summary>
    /// The list-symbol kind, for an element built by the sequence builders —
    /// <c>0</c> a <c>::before</c> with <c>content: '\A'</c> (a line break), in which
    /// the content format as a canned choice; otherwise a
    /// <see cref="ListStyleMarkerAttacher"/> kind for its single-character
    /// rune.
    /// A glyph declaration replaces such an element's computed <c>content</c>,
    /// so the marker stays paintable while its back-reference is dropped.
    /// </summary>
    public byte Symbol;

    /// <summary>
    /// A list item's <c>url()</c> bullet: the host box's cache claim plus its
    /// resolved use. Aspect-preserving — a gradient generalizes a pixel
    /// image, whose cache entry holds the marker's strong reference to
    /// it exactly like an image element's host — its gradient
    /// references (§3.7), bounded by this element's presence in its
    /// originating item's chain. A structural change that lets the pair
    /// run out of that chain cuts the image: <c>list-style-type: none</c>
    /// or <c>list-style-image: none</c> kills the claim outright, and
    /// each of content/glyph/style/<c>dir</c> changes re-resolve the use,
    /// releasing or replacing the claim as the targets change.
    /// </summary>
    public MarkerImageSlot? ListImage;

    /// <summary>ListImage's resolved use: which content and dimensions it is rasterized at.</summary>
    public MarkerImageUse? ImageUse;

    /// <summary>The element the box was generated from, for identification.</summary>
    public Element? Originating { get; }

    public PseudoElementKind Kind { get; }

    /// <summary>
    /// Originating is formatted ahead of the tag. When it is null, the interpolation yields just
    /// the tag.
    /// </summary>
    public override string ToString() => $"{Originating}{Tag}";
}
