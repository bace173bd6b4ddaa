using System;
using System.Collections.Generic;
using JalleDor.Svg.Model;
using JalleDor.Svg.Xml;

namespace JalleDor.Svg.Css;

/// <summary>
/// A simple selector ("compound") as written between combinators: an optional element-type
/// test and a set of id/class tests, all of which must hold. <c>element.class</c> is
/// <c>Type="element" Classes=["class"]</c>; a bare <c>.class</c> has no type test.
/// </summary>
internal sealed class CssCompound
{
    public string? Type;            // null = any element (universal); a name otherwise
    public string? Id;              // null = no id test
    public List<string>? Classes;   // null or empty = no class tests

    public bool Matches(SvgNode node)
    {
        // Element names compare case-sensitively.
        if (Type is not null && !Type.Equals(node.Name, StringComparison.Ordinal))
            return false;
        // A node without an id never passes an id test.
        if (Id is not null && !Id.Equals(node.Id, StringComparison.Ordinal))
            return false;
        if (Classes is not null)
            foreach (var c in Classes)
                if (!node.HasClass(c))
                    return false;
        return true;
    }

    /// One unit for the compound plus one per class test.
    public int Cost => 1 + (Classes?.Count ?? 0);
}

/// All compounds of a compound selector, ordered root-to-subject, joined by the matching
/// number of combinators between consecutive ones.
internal sealed class CssSelector
{
    public CssSelector(CssCompound[] compounds, CssCombinator[] combinators)
    {
        Compounds = compounds;
        Combinators = combinators;

        // CSS2 §6.4.3: ids, then classes, then types, each capped at 255 so the packed value
        // keeps the ordering without overflowing into the neighbouring byte.
        int ids = 0, classes = 0, types = 0;
        foreach (var c in compounds)
        {
            if (c.Id is not null)
                ++ids;
            classes += c.Classes?.Count ?? 0;
            if (c.Type is not null)
                ++types;
        }

        // Example: "#a .b.c rect" has 1 id, 2 classes and 1 type, giving 0x010201. The caps keep
        // each count inside its own byte.
        Specificity = (Math.Min(ids, 255) << 16) | (Math.Min(classes, 255) << 8) | Math.Min(types, 255);
    }

    public CssCompound[] Compounds { get; }
    /// <summary>
    /// Combinators[i] joins Compounds[i] to Compounds[i + 1].
    /// </summary>
    public CssCombinator[] Combinators { get; }   // Compounds.Length - 1
    /// The selected element — the last compound.
    public CssCompound Subject => Compounds[Compounds.Length - 1];
    /// The packed CSS2 specificity: ids, classes and types, one byte each.
    public int Specificity { get; }
}

/// <summary>
/// Written in CSS as ' ', '&gt;', '+' and '~' respectively.
/// </summary>
internal enum CssCombinator : byte { Descendant, Child, NextSibling, SubsequentSibling }

/// One rule: its selector list expanded into one entry per selector (sharing the body), so
/// cascading never splits a selector list again. Preserving the CSS2 cascade (§6.4.3):
/// specificity decides, then document order.
internal sealed class CssRule
{
    /// <summary>
    /// The entries of one selector list share the same declarations array.
    /// </summary>
    public CssRule(CssSelector selector, CssDeclaration[] declarations, int order)
    {
        Selector = selector;
        Declarations = declarations;
        Order = order;
    }

    public CssSelector Selector { get; }
    public CssDeclaration[] Declarations { get; }
    /// Document-order rank within the sheet; later rules win ties.
    public int Order { get; }
}
