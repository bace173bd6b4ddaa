/*
 * Defines the data a compile passes around, plus two helpers used while compiling utilities.
 * CompileResult holds the emitted rule nodes beside a per-node NodeSorting, and NodeSorting
 * carries the property sort, variant bits and candidate that order those nodes. FunctionalOptions
 * configures how a functional utility turns a candidate value into declarations: theme namespaces,
 * bare-value hooks, static values and a default. PropertyOrder ranks a CSS property by its
 * position in one fixed list. AtRules rewrites `@variant` at-rules inside a utility's AST by
 * wrapping each body in the named variant.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

/// <summary>The sorted rule nodes of a compile, and each node's sort key.</summary>
internal sealed class CompileResult
{
    public readonly List<AstNode> AstNodes = new();
    /// <summary>
    /// Keyed by reference identity, so two structurally equal nodes still get separate sort keys. A
    /// lookup only succeeds with the exact node instances that were added to AstNodes.
    /// </summary>
    public readonly Dictionary<AstNode, NodeSorting> Sorting = new(ReferenceEqualityComparer<AstNode>.Instance);
}

/// <summary>What orders a compiled node: its properties, its variants and its candidate.</summary>
internal sealed class NodeSorting
{
    /// <summary>
    /// The property part of the node's sort key.
    /// </summary>
    public PropertySort Properties;
    /// <summary>
    /// The variant part of the node's sort key.
    /// </summary>
    public BitSet Variants;
    /// <summary>
    /// Nullable, so a node may carry no candidate string.
    /// </summary>
    public string? Candidate;
}

/// <summary>How a functional utility resolves its value (functionalUtility options).</summary>
internal sealed class FunctionalOptions
{
    /// <summary>
    /// Empty by default, so no theme namespace is searched unless the utility sets one.
    /// </summary>
    public string[] ThemeKeys = Array.Empty<string>();
    /// <summary>Builds the declarations from the resolved value and its data type.</summary>
    public Func<string, string?, List<AstNode>?> Handle = null!;
    /// <summary>
    /// Turns a bare value into a CSS value, or returns null to reject it. In
    /// MakeOrientationHandler, for example, a bare "4" becomes "--spacing(4)" when a spacing theme
    /// value exists.
    /// </summary>
    public Func<CandidateValue, string?>? HandleBareValue;
    /// <summary>
    /// The negative form of HandleBareValue. MakeOrientationHandler, for example, yields
    /// "--spacing(-4)" for a bare "4".
    /// </summary>
    public Func<CandidateValue, string?>? HandleNegativeBareValue;
    /// <summary>
    /// Maps a value name directly to ready-made declarations.
    /// </summary>
    public Dictionary<string, List<AstNode>>? StaticValues;
    public bool SupportsNegative;
    public bool SupportsFractions;
    /// <summary>When set, the bare utility uses DefaultValue (even null) instead of the theme's.</summary>
    public bool HasDefaultValue;
    /// <summary>
    /// Read only when HasDefaultValue is true. A null here is then a deliberate choice, not the
    /// same as leaving the default unset.
    /// </summary>
    public string? DefaultValue;
}

/// <summary>The order properties sort in: rules setting earlier properties come first.</summary>
internal static class PropertyOrder
{
    /// <summary>
    /// A property's rank is its zero-based position in this list: "container-type" is 0,
    /// "pointer-events" is 1 and "visibility" is 2. Names must be separated by exactly one space. A
    /// doubled space would yield an empty name that takes up a position and shifts every later rank
    /// by one.
    /// </summary>
    private const string Order =
        "container-type pointer-events visibility position inset inset-inline inset-block inset-inline-start inset-inline-end " +
        "top right bottom left isolation z-index order grid-column grid-column-start grid-column-end grid-row grid-row-start " +
        "grid-row-end float clear --tw-container-component margin margin-inline margin-block margin-inline-start " +
        "margin-inline-end margin-top margin-right margin-bottom margin-left box-sizing display field-sizing aspect-ratio " +
        "height max-height min-height width max-width min-width flex flex-shrink flex-grow flex-basis table-layout " +
        "caption-side border-collapse border-spacing transform-origin translate --tw-translate-x --tw-translate-y " +
        "--tw-translate-z scale --tw-scale-x --tw-scale-y --tw-scale-z rotate --tw-rotate-x --tw-rotate-y --tw-rotate-z " +
        "--tw-skew-x --tw-skew-y transform animation cursor touch-action --tw-pan-x --tw-pan-y --tw-pinch-zoom resize " +
        "scroll-snap-type --tw-scroll-snap-strictness scroll-snap-align scroll-snap-stop scroll-margin scroll-margin-inline " +
        "scroll-margin-block scroll-margin-inline-start scroll-margin-inline-end scroll-margin-top scroll-margin-right " +
        "scroll-margin-bottom scroll-margin-left scroll-padding scroll-padding-inline scroll-padding-block " +
        "scroll-padding-inline-start scroll-padding-inline-end scroll-padding-top scroll-padding-right scroll-padding-bottom " +
        "scroll-padding-left list-style-position list-style-type list-style-image appearance columns break-before " +
        "break-inside break-after grid-auto-columns grid-auto-flow grid-auto-rows grid-template-columns grid-template-rows " +
        "flex-direction flex-wrap place-content place-items align-content align-items justify-content justify-items gap " +
        "column-gap row-gap --tw-space-x-reverse --tw-space-y-reverse divide-x-width divide-y-width --tw-divide-y-reverse " +
        "divide-style divide-color place-self align-self justify-self overflow overflow-x overflow-y overscroll-behavior " +
        "overscroll-behavior-x overscroll-behavior-y scroll-behavior border-radius border-start-radius border-end-radius " +
        "border-top-radius border-right-radius border-bottom-radius border-left-radius border-start-start-radius " +
        "border-start-end-radius border-end-end-radius border-end-start-radius border-top-left-radius " +
        "border-top-right-radius border-bottom-right-radius border-bottom-left-radius border-width border-inline-width " +
        "border-block-width border-inline-start-width border-inline-end-width border-top-width border-right-width " +
        "border-bottom-width border-left-width border-style border-inline-style border-block-style " +
        "border-inline-start-style border-inline-end-style border-top-style border-right-style border-bottom-style " +
        "border-left-style border-color border-inline-color border-block-color border-inline-start-color " +
        "border-inline-end-color border-top-color border-right-color border-bottom-color border-left-color " +
        "background-color background-image --tw-gradient-position --tw-gradient-stops --tw-gradient-via-stops " +
        "--tw-gradient-from --tw-gradient-from-position --tw-gradient-via --tw-gradient-via-position --tw-gradient-to " +
        "--tw-gradient-to-position mask-image --tw-mask-top --tw-mask-top-from-color --tw-mask-top-from-position " +
        "--tw-mask-top-to-color --tw-mask-top-to-position --tw-mask-right --tw-mask-right-from-color " +
        "--tw-mask-right-from-position --tw-mask-right-to-color --tw-mask-right-to-position --tw-mask-bottom " +
        "--tw-mask-bottom-from-color --tw-mask-bottom-from-position --tw-mask-bottom-to-color --tw-mask-bottom-to-position " +
        "--tw-mask-left --tw-mask-left-from-color --tw-mask-left-from-position --tw-mask-left-to-color " +
        "--tw-mask-left-to-position --tw-mask-linear --tw-mask-linear-position --tw-mask-linear-from-color " +
        "--tw-mask-linear-from-position --tw-mask-linear-to-color --tw-mask-linear-to-position --tw-mask-radial " +
        "--tw-mask-radial-shape --tw-mask-radial-size --tw-mask-radial-position --tw-mask-radial-from-color " +
        "--tw-mask-radial-from-position --tw-mask-radial-to-color --tw-mask-radial-to-position --tw-mask-conic " +
        "--tw-mask-conic-position --tw-mask-conic-from-color --tw-mask-conic-from-position --tw-mask-conic-to-color " +
        "--tw-mask-conic-to-position box-decoration-break background-size background-attachment background-clip " +
        "background-position background-repeat background-origin mask-composite mask-mode mask-type mask-size mask-clip " +
        "mask-position mask-repeat mask-origin fill stroke stroke-width object-fit object-position padding padding-inline " +
        "padding-block padding-inline-start padding-inline-end padding-top padding-right padding-bottom padding-left " +
        "text-align text-indent vertical-align font-family font-size line-height font-weight letter-spacing text-wrap " +
        "overflow-wrap word-break text-overflow hyphens white-space color text-transform font-style font-stretch " +
        "font-variant-numeric text-decoration-line text-decoration-color text-decoration-style text-decoration-thickness " +
        "text-underline-offset -webkit-font-smoothing placeholder-color caret-color accent-color color-scheme opacity " +
        "background-blend-mode mix-blend-mode box-shadow --tw-shadow --tw-shadow-color --tw-ring-shadow --tw-ring-color " +
        "--tw-inset-shadow --tw-inset-shadow-color --tw-inset-ring-shadow --tw-inset-ring-color --tw-ring-offset-width " +
        "--tw-ring-offset-color outline outline-width outline-offset outline-color --tw-blur --tw-brightness --tw-contrast " +
        "--tw-drop-shadow --tw-grayscale --tw-hue-rotate --tw-invert --tw-saturate --tw-sepia filter --tw-backdrop-blur " +
        "--tw-backdrop-brightness --tw-backdrop-contrast --tw-backdrop-grayscale --tw-backdrop-hue-rotate " +
        "--tw-backdrop-invert --tw-backdrop-opacity --tw-backdrop-saturate --tw-backdrop-sepia backdrop-filter " +
        "transition-property transition-behavior transition-delay transition-duration transition-timing-function " +
        "will-change contain content forced-color-adjust";

    /// <summary>
    /// Built once, when the class is first used, and only read after that.
    /// </summary>
    private static readonly Dictionary<string, int> s_index = Build();

    /// <summary>
    /// Maps each name in Order to its index.
    /// </summary>
    private static Dictionary<string, int> Build()
    {
        // Ordinal comparison makes lookups exact and case-sensitive, so "Color" is not found and
        // IndexOf returns -1.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        string[] names = Order.Split(' ');
        for (int i = 0; i < names.Length; i++)
            map.TryAdd(names[i], i);
        return map;
    }

    /// <summary>The property's position, or -1 for a property outside the order.</summary>
    public static int IndexOf(string property) => s_index.TryGetValue(property, out int i) ? i : -1;
}

/// <summary>At-rules resolved inside compiled utilities.</summary>
internal static class AtRules
{
    /// <summary>
    /// Replaces each <c>@variant name { ... }</c> with the body wrapped by that variant, e.g.
    /// <c>@variant hover { color: red }</c> becomes the hover rule around <c>color: red</c>.
    /// </summary>
    public static void SubstituteAtVariant(List<AstNode> ast, DesignSystem ds)
    {
        // Each `@variant` node is swapped in place for the rule built from it. All other nodes
        // pass through unchanged.
        AstNode.Walk(ast, (node, _) =>
        {
            // Only at-rules named exactly "@variant" are rewritten.
            if (node.Kind != AstKind.AtRule || node.Name != "@variant")
                return WalkAction<AstNode>.Continue;

            // The body becomes a rule with selector "&", giving the variant a rule to wrap
            // relative to the enclosing selector.
            AstNode rule = AstNode.Rule("&", node.Nodes);
            // Params holds the variant text, e.g. "hover". A name ds cannot parse stops the whole
            // compile with an exception that quotes it.
            Variant variant = ds.ParseVariant(node.Params)
                ?? throw new TailwindException("Cannot use `@variant` with unknown variant: " + node.Params);
            // ApplyVariant returns false when the parsed variant cannot wrap this rule. That
            // failure also throws rather than leaving the at-rule in place.
            if (!CandidateCompiler.ApplyVariant(rule, variant, ds.Variants, 0))
                throw new TailwindException("Cannot use `@variant` with variant: " + node.Params);
            return WalkAction<AstNode>.Replace(rule);
        });
    }
}
