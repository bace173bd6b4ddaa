using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A comma-separated list of complex selectors — the prelude of a rule.
/// </summary>
public sealed class SelectorList
{
    /// <summary>
    /// Shared list with no selectors: Zero specificity, depth 0 and no memo.
    /// </summary>
    internal static readonly SelectorList EmptyList = new(System.Array.Empty<ComplexSelector>());

    /// <summary>
    /// Aggregates are computed once here. An empty list yields Specificity.Zero, depth 0 and
    /// NeedsMemo false.
    /// </summary>
    internal SelectorList(IReadOnlyList<ComplexSelector> selectors)
    {
        Selectors = selectors;

        var max = Specificity.Zero;
        var depth = 0;
        var memo = false;

        foreach (var selector in selectors)
        {
            max = Specificity.Max(max, selector.Specificity);
            depth = Math.Max(depth, selector.MatchDepth);

            // Any selector with a combinator (more than one compound) sets NeedsMemo for the whole
            // list.
            if (selector.Compounds.Count > 1)
            {
                memo = true;
            }
        }

        MaxSpecificity = max;
        MatchDepth = depth;
        NeedsMemo = memo;
    }

    internal int MatchDepth { get; }

    internal bool NeedsMemo { get; }

    /// <summary>
    /// All complex selectors. Order is only meaningful within one rule (cascade-for-untouched).
    /// </summary>
    public IReadOnlyList<ComplexSelector> Selectors { get; }

    /// <summary>
    /// The number of complex selectors in this list.
    /// </summary>
    public int Count => Selectors.Count;

    /// <summary>
    /// The complex selector at the specified index.
    /// </summary>
    /// <param name="index">
    /// The zero-based index of the selector to retrieve.
    /// </param>
    /// <returns>
    /// The selector at <paramref name="index"/>.
    /// </returns>
    public ComplexSelector this[int index] => Selectors[index];

    /// <summary>
    /// The maximum specificity across the selectors in the list.
    /// </summary>
    public Specificity MaxSpecificity { get; }

    /// <summary>
    /// Builds a one-selector list whose single compound is the explicit scope-root selector. The
    /// nesting specificity is stored beside it rather than added to the compound, so MaxSpecificity
    /// comes only from the scope-root selector.
    /// </summary>
    internal static SelectorList CreateScopeRoot(Specificity nestingSpecificity)
    {
        var root = new CompoundSelector(
            new SimpleSelector[] { ScopeRootSelector.Explicit },
            null,
            CompoundSelector.NoSelectors,
            isImplicit: false);
        var complex = new ComplexSelector(
            new[] { root },
            System.Array.Empty<Combinator>(),
            implicitNesting: false,
            explicitLeadingCombinator: false,
            default);
        // IsScopeRoot and ScopeNestingSpecificity have private setters and are set only by this
        // initializer.
        return new SelectorList(new[] { complex })
        {
            IsScopeRoot = true,
            ScopeNestingSpecificity = nestingSpecificity,
        };
    }

    internal bool IsScopeRoot { get; private set; }

    internal Specificity ScopeNestingSpecificity { get; private set; }

    /// <summary>
    /// Serializes this selector list to CSS selector syntax.
    /// </summary>
    /// <param name="sb">
    /// The string builder to write into.
    /// </param>
    public void WriteCss(StringBuilder sb)
    {
        // ", " is written only between entries, so an empty list writes nothing.
        for (var i = 0; i < Selectors.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            Selectors[i].WriteCss(sb);
        }
    }

    /// <summary>
    /// Returns the CSS selector text for this selector list.
    /// </summary>
    /// <returns>
    /// The serialized selector list.
    /// </returns>
    public override string ToString()
    {
        var sb = new StringBuilder();
        this.WriteCss(sb);
        return sb.ToString();
    }
}
