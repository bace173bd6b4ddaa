using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A complex selector: one or more compound selectors joined by combinators. The
/// rightmost compound is the subject — the thing that matches the element; everything
/// to its left is tested against ancestors/siblings.
///
/// A pseudo-element compound is kept as a regular compound in this list and also
/// exposed through <see cref="PseudoElement"/>; it is always the subject.
/// </summary>
public sealed class ComplexSelector
{
    private AncestorFilterHashes _ancestorHashes;
    private bool _ancestorHashesComputed;
    /// <summary>
    /// -1 means not yet computed. 0 and 1 hold the cached false and true.
    /// </summary>
    private int _containsHas = -1;

    /// <summary>
    /// Specificity is the sum over the compounds. MatchDepth is the compound count plus the deepest
    /// InnerMatchDepth of any simple or pseudo-element-state selector. For example, two compounds
    /// whose deepest inner selector reports 3 give 5.
    /// </summary>
    internal ComplexSelector(IReadOnlyList<CompoundSelector> compounds, IReadOnlyList<Combinator> combinators, bool implicitNesting, bool explicitLeadingCombinator, SourceRange range)
    {
        Compounds = compounds;
        Combinators = combinators;
        HasImplicitNesting = implicitNesting;
        HasExplicitLeadingCombinator = explicitLeadingCombinator;
        Range = range;

        var specificity = Specificity.Zero;
        var matchDepth = 0;

        foreach (var compound in compounds)
        {
            specificity += compound.Specificity;

            foreach (var simple in compound.Selectors)
            {
                matchDepth = Math.Max(matchDepth, simple.InnerMatchDepth);
            }

            foreach (var state in compound.PseudoElementStates)
            {
                matchDepth = Math.Max(matchDepth, state.InnerMatchDepth);
            }
        }

        Specificity = specificity;

        MatchDepth = compounds.Count + matchDepth;
    }

    internal int MatchDepth { get; }

    /// <summary>
    /// Whether this complex selector contains a :has() anywhere. Cached alongside
    /// <see cref="AncestorHashes"/> — the selector is immutable once parsed.
    /// </summary>
    public bool ContainsHas
    {
        get
        {
            if (_containsHas < 0)
            {
                _containsHas = SelectorFeatures.ContainsHas(this, 0) ? 1 : 0;
            }

            return _containsHas == 1;
        }
    }

    /// <summary>
    /// Extracted on first read and then kept. A separate flag is used so that a computed default
    /// value is not extracted again.
    /// </summary>
    internal AncestorFilterHashes AncestorHashes
    {
        get
        {
            if (!_ancestorHashesComputed)
            {
                _ancestorHashes = AncestorFilterHashes.Extract(this);
                _ancestorHashesComputed = true;
            }

            return _ancestorHashes;
        }
    }

    /// <summary>
    /// The compounds, left to right.
    /// </summary>
    public IReadOnlyList<CompoundSelector> Compounds { get; }

    /// <summary>
    /// One combinator between each adjacent pair; <c>Compounds.Count - 1</c> of them.
    /// </summary>
    public IReadOnlyList<Combinator> Combinators { get; }

    /// <summary>
    /// The rightmost compound. The only part that matches the matched element itself.
    /// </summary>
    public CompoundSelector Subject => Compounds[Compounds.Count - 1];

    /// <summary>
    /// The pseudo-element this selector targets, if any. It is always the subject's
    /// pseudo-element.
    /// </summary>
    public PseudoElementSelector? PseudoElement => Subject.PseudoElement;

    /// <summary>
    /// The computed specificity: the sum of the compounds' specificities.
    /// </summary>
    public Specificity Specificity { get; }

    /// <summary>
    /// Set when nesting synthesized an <c>&amp;</c> in front of this selector.
    /// </summary>
    public bool HasImplicitNesting { get; }

    /// <summary>
    /// Whether the source wrote the combinator itself (e.g. <c>&gt; .item</c>) rather
    /// than it being implied.
    /// </summary>
    public bool HasExplicitLeadingCombinator { get; }

    /// <summary>The range in the stylesheet.</summary>
    public SourceRange Range { get; }

    /// <summary>
    /// Serializes this complex selector to parser-accepted CSS syntax.
    /// </summary>
    /// <param name="sb">
    /// The string builder to write into.
    /// </param>
    public void WriteCss(StringBuilder sb) => Write(sb, false);

    /// <summary>
    /// Serializes this complex selector with its implicit nesting root made explicit
    /// (for debug output and conformance assertions).
    /// </summary>
    /// <returns>
    /// The serialized selector, including explicit nesting syntax where applicable.
    /// </returns>
    public string ToResolvedString()
    {
        var sb = new StringBuilder();
        // Writing starts at the first compound, including the synthesized one, so every combinator
        // lands between two compounds.
        Write(sb, resolved: true);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, bool resolved)
    {
        // In source form the synthesized leading compound is skipped, and writing starts at the
        // second compound.
        var first = 0;

        if (HasImplicitNesting && !resolved)
        {
            first = 1;

            // Only a combinator the source wrote is emitted, so "> .item" comes back as "> .item".
            // Trim drops the padding of " > " and a single space follows.
            if (HasExplicitLeadingCombinator)
            {
                sb.Append(CombinatorText(Combinators[0]).Trim());
                sb.Append(' ');
            }
        }

        for (var i = first; i < Compounds.Count; i++)
        {
            // Combinators[i - 1] sits between compounds i - 1 and i.
            if (i > first)
            {
                sb.Append(CombinatorText(Combinators[i - 1]));
            }

            Compounds[i].WriteCss(sb);
        }
    }

    /// <summary>
    /// Descendant and any unlisted value write a single space. The others are padded with one space
    /// on each side.
    /// </summary>
    internal static string CombinatorText(Combinator c) => c switch
    {
        Combinator.Child => " > ",
        Combinator.NextSibling => " + ",
        Combinator.SubsequentSibling => " ~ ",
        _ => " ",
    };

    /// <summary>
    /// Returns the CSS selector text for this complex selector.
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
