using System.Collections.Generic;
using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// One or more simple selectors that must all match the same element — e.g.
/// <c>button.primary:hover</c>. Order, as written.
/// </summary>
public sealed class CompoundSelector
{
    /// <summary>
    /// The cached empty list returned by <see cref="PseudoElementStates"/> when none are present.
    /// </summary>
    internal static readonly IReadOnlyList<SimpleSelector> NoSelectors = System.Array.Empty<SimpleSelector>();

    /// <summary>
    /// Specificity adds the regular selectors, the pseudo-element and the pseudo-element's states.
    /// For example, "button.primary:hover" is (0,0,1) + (0,1,0) + (0,1,0) = (0,2,1).
    /// </summary>
    internal CompoundSelector(IReadOnlyList<SimpleSelector> selectors, PseudoElementSelector? pseudoElement, IReadOnlyList<SimpleSelector> pseudoElementStates, bool isImplicit)
    {
        Selectors = selectors;
        PseudoElement = pseudoElement;
        PseudoElementStates = pseudoElementStates;
        IsImplicit = isImplicit;

        var specificity = Specificity.Zero;
        foreach (var s in selectors)
        {
            specificity += s.Specificity;
        }

        if (pseudoElement is not null)
        {
            specificity += pseudoElement.Specificity;
        }

        // States attached to the pseudo-element count toward this same compound's specificity.
        foreach (var state in pseudoElementStates)
        {
            specificity += state.Specificity;
        }

        Specificity = specificity;
    }

    /// <summary>
    /// The regular (non-pseudo-element) selectors, in source order. May be empty only
    /// for an implicit <c>&amp;</c> compound.
    /// </summary>
    public IReadOnlyList<SimpleSelector> Selectors { get; }

    /// <summary>
    /// The pseudo-element, if this compound targets one (always the subject compound).
    /// </summary>
    public PseudoElementSelector? PseudoElement { get; }

    /// <summary>
    /// State pseudo-classes attached to the pseudo-element (<c>::thumb:hover</c>),
    /// in source order, possibly empty. Kept apart from <see cref="Selectors"/>.
    /// </summary>
    public IReadOnlyList<SimpleSelector> PseudoElementStates { get; }

    /// <summary>
    /// True for the synthesized <c>&amp;</c> inserted by nesting when a complex
    /// selector begins with a combinator (e.g. <c>&gt; .item</c>).
    /// </summary>
    public bool IsImplicit { get; }

    /// <summary>
    /// The compound's specificity.
    /// </summary>
    public Specificity Specificity { get; }

    /// <summary>
    /// Serializes this compound selector to parser-accepted CSS syntax.
    /// </summary>
    /// <param name="sb">
    /// The string builder to write into.
    /// </param>
    public void WriteCss(StringBuilder sb)
    {
        // Output order is regular selectors, then the pseudo-element, then its states. This keeps
        // ":hover" after "::thumb" so the text parses back the same way.
        foreach (var s in Selectors)
        {
            s.WriteCss(sb);
        }

        PseudoElement?.WriteCss(sb);
        foreach (var state in PseudoElementStates)
        {
            state.WriteCss(sb);
        }
    }

    /// <summary>
    /// Returns the CSS selector text for this compound selector.
    /// </summary>
    /// <returns>
    /// The serialized selector.
    /// </returns>
    public override string ToString()
    {
        var sb = new StringBuilder();
        this.WriteCss(sb);
        return sb.ToString();
    }
}
