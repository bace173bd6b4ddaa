/*
 * Defines one shared, read-only KeywordTable per CSS property, or per group of properties, that
 * takes a fixed set of keywords. Each table is built from a string array of that property's
 * allowed words. The fields are static readonly, so the type initializer builds each table once
 * and every caller reads the same instance. Every word here is lowercase, and the same word can
 * appear in several tables, such as normal, auto or none. Only the image-rendering table passes a
 * second list, which pairs extra names with integers.
 */
namespace JalleDor.Css.Values;

/// <summary>
/// Pre-built <see cref="KeywordTable"/> instances for standard CSS properties.
/// </summary>
internal static class KeywordTables
{
    /// <summary>
    /// Besides the single-word display values, this list carries the prefixed -webkit-box and
    /// -webkit-inline-box as entries of their own, which pair with the legacy values in
    /// CssBoxOrient.
    /// </summary>
    public static readonly KeywordTable CssDisplay = new(new[] { "inline", "block", "flex", "inline-flex", "grid", "inline-grid", "inline-block", "flow-root", "contents", "none", "table", "inline-table", "table-row-group", "table-header-group", "table-footer-group", "table-row", "table-cell", "table-column-group", "table-column", "table-caption", "list-item", "-webkit-box", "-webkit-inline-box" });
    public static readonly KeywordTable CssBoxSizing = new(new[] { "content-box", "border-box" });
    /// <summary>
    /// The words visible and hidden also appear in CssVisibility and CssBackfaceVisibility, but
    /// each field is a separate table, so editing one list leaves the others unchanged.
    /// </summary>
    public static readonly KeywordTable CssOverflow = new(new[] { "visible", "hidden", "clip", "scroll", "auto" });
    public static readonly KeywordTable CssVisibility = new(new[] { "visible", "hidden", "collapse" });
    public static readonly KeywordTable CssPosition = new(new[] { "static", "relative", "absolute", "fixed", "sticky" });
    public static readonly KeywordTable CssFlexDirection = new(new[] { "row", "row-reverse", "column", "column-reverse" });
    public static readonly KeywordTable CssDirection = new(new[] { "ltr", "rtl" });
    public static readonly KeywordTable CssFlexWrap = new(new[] { "nowrap", "wrap", "wrap-reverse" });
    /// <summary>
    /// last-baseline is stored as one hyphenated word, as in every alignment table here, so the
    /// two-word form "last baseline" does not equal any entry as written.
    /// </summary>
    public static readonly KeywordTable CssJustifyContent = new(new[] { "normal", "flex-start", "flex-end", "start", "end", "center", "left", "right", "space-between", "space-around", "space-evenly", "stretch", "baseline", "last-baseline" });
    public static readonly KeywordTable CssAlignItems = new(new[] { "normal", "stretch", "flex-start", "flex-end", "start", "end", "center", "baseline", "self-start", "self-end", "last-baseline" });
    /// <summary>
    /// Matches CssAlignItems word for word and in the same order, with auto added in front. Keep
    /// the two lists in step when editing either one.
    /// </summary>
    public static readonly KeywordTable CssAlignSelf = new(new[] { "auto", "normal", "stretch", "flex-start", "flex-end", "start", "end", "center", "baseline", "self-start", "self-end", "last-baseline" });
    public static readonly KeywordTable CssAlignContent = new(new[] { "normal", "flex-start", "flex-end", "start", "end", "center", "space-between", "space-around", "space-evenly", "stretch", "baseline", "last-baseline" });
    /// <summary>
    /// Named for a kind of value rather than one property, so any border or outline style reader
    /// can share this single table.
    /// </summary>
    public static readonly KeywordTable CssLineStyle = new(new[] { "none", "hidden", "dotted", "dashed", "solid", "double", "groove", "ridge", "inset", "outset" });
    public static readonly KeywordTable CssTextOverflow = new(new[] { "clip", "ellipsis" });
    public static readonly KeywordTable CssFontStyle = new(new[] { "normal", "italic", "oblique" });
    public static readonly KeywordTable CssTextAlign = new(new[] { "start", "end", "left", "right", "center", "justify", "match-parent" });
    public static readonly KeywordTable CssWhiteSpace = new(new[] { "normal", "pre", "nowrap", "pre-wrap", "break-spaces", "pre-line" });
    /// <summary>
    /// break-word appears both here and in CssOverflowWrap. A caller must pick the table for the
    /// property it is reading, because the word alone does not say which property it belongs to.
    /// </summary>
    public static readonly KeywordTable CssWordBreak = new(new[] { "normal", "break-all", "keep-all", "break-word" });
    public static readonly KeywordTable CssOverflowWrap = new(new[] { "normal", "break-word", "anywhere" });
    /// <summary>
    /// Holds bare keywords only, so a cursor value built from a function such as url() cannot equal
    /// any of these strings.
    /// </summary>
    public static readonly KeywordTable CssCursor = new(new[] { "auto", "default", "none", "context-menu", "help", "pointer", "progress", "wait", "cell", "crosshair", "text", "vertical-text", "alias", "copy", "move", "no-drop", "not-allowed", "grab", "grabbing", "all-scroll", "col-resize", "row-resize", "n-resize", "e-resize", "s-resize", "w-resize", "ne-resize", "nw-resize", "se-resize", "sw-resize", "ew-resize", "ns-resize", "nesw-resize", "nwse-resize", "zoom-in", "zoom-out" });
    public static readonly KeywordTable CssPointerEvents = new(new[] { "auto", "none" });
    public static readonly KeywordTable CssObjectFit = new(new[] { "fill", "contain", "cover", "none", "scale-down" });
    /// <summary>
    /// The only table given a second argument. Each pair adds a lowercase name with an integer. If
    /// the integers are zero-based positions in the first array, 1 picks smooth and 4 picks
    /// crisp-edges. Changing the order of the first array would then change what these names
    /// resolve to.
    /// </summary>
    public static readonly KeywordTable CssImageRendering = new(new[] { "auto", "smooth", "high-quality", "pixelated", "crisp-edges" }, new (string, int)[] { ("optimizequality", 1), ("optimizespeed", 4), });
    /// <summary>
    /// Identical to CssJustifySelf except for its first word, legacy here and auto there. An edit
    /// to the shared words belongs in both lists.
    /// </summary>
    public static readonly KeywordTable CssJustifyItems = new(new[] { "legacy", "normal", "stretch", "start", "end", "center", "left", "right", "flex-start", "flex-end", "self-start", "self-end", "baseline", "last-baseline" });
    public static readonly KeywordTable CssJustifySelf = new(new[] { "auto", "normal", "stretch", "start", "end", "center", "left", "right", "flex-start", "flex-end", "self-start", "self-end", "baseline", "last-baseline" });
    public static readonly KeywordTable CssFieldSizing = new(new[] { "fixed", "content" });
    public static readonly KeywordTable CssContainerType = new(new[] { "normal", "size", "inline-size" });
    /// <summary>
    /// Holds the words for the legacy box orientation that goes with the -webkit-box display values
    /// in CssDisplay.
    /// </summary>
    public static readonly KeywordTable CssBoxOrient = new(new[] { "horizontal", "vertical", "inline-axis", "block-axis" });
    public static readonly KeywordTable CssTableLayout = new(new[] { "auto", "fixed" });
    /// <summary>
    /// Mixes the general none and auto with widget names such as textfield and checkbox.
    /// base-select also sits in the same flat list.
    /// </summary>
    public static readonly KeywordTable CssAppearance = new(new[] { "none", "auto", "menulist-button", "textfield", "base-select", "button", "checkbox", "radio", "listbox", "menulist", "meter", "progress-bar", "searchfield", "textarea", "push-button", "slider-horizontal", "square-button" });
    public static readonly KeywordTable CssResize = new(new[] { "none", "both", "horizontal", "vertical", "block", "inline" });
    public static readonly KeywordTable CssIsolation = new(new[] { "auto", "isolate" });
    /// <summary>
    /// Ends with plus-darker and plus-lighter after the separable and non-separable blend words.
    /// Any code that relies on positions would see those two last.
    /// </summary>
    public static readonly KeywordTable CssBlendMode = new(new[] { "normal", "multiply", "screen", "overlay", "darken", "lighten", "color-dodge", "color-burn", "hard-light", "soft-light", "difference", "exclusion", "hue", "saturation", "color", "luminosity", "plus-darker", "plus-lighter" });
    public static readonly KeywordTable CssTextDecorationStyle = new(new[] { "solid", "double", "dotted", "dashed", "wavy" });
    public static readonly KeywordTable CssTransformBox = new(new[] { "view-box", "content-box", "border-box", "fill-box", "stroke-box" });
    public static readonly KeywordTable CssBackfaceVisibility = new(new[] { "visible", "hidden" });
    public static readonly KeywordTable CssTransformStyle = new(new[] { "flat", "preserve-3d" });
    public static readonly KeywordTable CssTransitionBehavior = new(new[] { "normal", "allow-discrete" });
    public static readonly KeywordTable CssAnimationDirection = new(new[] { "normal", "reverse", "alternate", "alternate-reverse" });
    public static readonly KeywordTable CssAnimationFillMode = new(new[] { "none", "forwards", "backwards", "both" });
    public static readonly KeywordTable CssAnimationPlayState = new(new[] { "running", "paused" });
    public static readonly KeywordTable CssAnimationComposition = new(new[] { "replace", "add", "accumulate" });
    public static readonly KeywordTable CssUserSelect = new(new[] { "auto", "text", "none", "contain", "all" });
    public static readonly KeywordTable CssScrollBehavior = new(new[] { "auto", "smooth" });
    public static readonly KeywordTable CssOverscrollBehavior = new(new[] { "auto", "contain", "none" });
    public static readonly KeywordTable CssScrollSnapStop = new(new[] { "normal", "always" });
    public static readonly KeywordTable CssScrollbarWidth = new(new[] { "auto", "thin", "none" });
    public static readonly KeywordTable CssScrollbarGutter = new(new[] { "auto", "stable", "stable-both-edges" });
    /// <summary>
    /// Holds only wrap and nowrap. The fuller whitespace handling words live in CssWhiteSpace, and
    /// nowrap appears in both tables.
    /// </summary>
    public static readonly KeywordTable CssTextWrapMode = new(new[] { "wrap", "nowrap" });
    public static readonly KeywordTable CssTextWrapStyle = new(new[] { "auto", "balance", "stable", "pretty" });
    public static readonly KeywordTable CssTextTransform = new(new[] { "none", "capitalize", "uppercase", "lowercase", "full-width", "full-size-kana" });
    public static readonly KeywordTable CssHyphens = new(new[] { "manual", "none", "auto" });
    public static readonly KeywordTable CssListStylePosition = new(new[] { "outside", "inside" });
    public static readonly KeywordTable CssBorderCollapse = new(new[] { "separate", "collapse" });
    public static readonly KeywordTable CssCaptionSide = new(new[] { "top", "bottom" });
    public static readonly KeywordTable CssEmptyCells = new(new[] { "show", "hide" });
    public static readonly KeywordTable CssForcedColorAdjust = new(new[] { "auto", "none", "preserve-parent-color" });
    public static readonly KeywordTable CssFontVariantCaps = new(new[] { "normal", "small-caps", "all-small-caps", "petite-caps", "all-petite-caps", "unicase", "titling-caps" });
    public static readonly KeywordTable CssFontKerning = new(new[] { "auto", "normal", "none" });
    public static readonly KeywordTable CssFontOpticalSizing = new(new[] { "auto", "none" });
    /// <summary>
    /// Kept separate from CssOsxFontSmoothing, although both contain auto, because the two
    /// properties allow different second words.
    /// </summary>
    public static readonly KeywordTable CssFontSmoothing = new(new[] { "auto", "none", "antialiased", "subpixel-antialiased" });
    public static readonly KeywordTable CssOsxFontSmoothing = new(new[] { "auto", "grayscale" });
    public static readonly KeywordTable CssMaskType = new(new[] { "luminance", "alpha" });
    public static readonly KeywordTable CssMaskMode = new(new[] { "match-source", "alpha", "luminance" });
    public static readonly KeywordTable CssMaskComposite = new(new[] { "add", "subtract", "intersect", "exclude" });
    /// <summary>
    /// Holds the same seven box words as CssMaskOrigin in the same order, plus no-clip at the end.
    /// A change to the shared part likely belongs in both.
    /// </summary>
    public static readonly KeywordTable CssMaskClip = new(new[] { "border-box", "padding-box", "content-box", "margin-box", "fill-box", "stroke-box", "view-box", "no-clip" });
    public static readonly KeywordTable CssMaskOrigin = new(new[] { "border-box", "padding-box", "content-box", "margin-box", "fill-box", "stroke-box", "view-box" });
    public static readonly KeywordTable CssBackgroundAttachment = new(new[] { "scroll", "fixed", "local" });
    public static readonly KeywordTable CssBackgroundOrigin = new(new[] { "border-box", "padding-box", "content-box" });
    /// <summary>
    /// Holds the three CssBackgroundOrigin words in the same order, plus text. The clip property
    /// accepts text while the origin property does not.
    /// </summary>
    public static readonly KeywordTable CssBackgroundClip = new(new[] { "border-box", "padding-box", "content-box", "text" });
    /// <summary>
    /// The last table. numeric-only comes first and allow-keywords second, in the same single-word,
    /// lowercase form as every other entry.
    /// </summary>
    public static readonly KeywordTable CssInterpolateSize = new(new[] { "numeric-only", "allow-keywords" });
}
