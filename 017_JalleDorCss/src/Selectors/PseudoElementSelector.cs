/*
 * Represents a pseudo-element within a compound selector. It serializes the pseudo-element under
 * its double-colon name and restricts element matching only for ::part(). Every pseudo-element
 * carries type-level specificity (0,0,1). Kinds without their own case in WriteCss are written in
 * the ::part() form. Matches lets every non-part kind through, so telling pseudo-element results
 * apart is left to code that reads PseudoElement.
 */
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A pseudo-element. Dispatchers match results by <see cref="PseudoElement"/>. The ::part
/// function also participates in ordinary element matching (the style element must carry
/// every listed part name).
/// </summary>
public sealed class PseudoElementSelector : SimpleSelector
{
    /// <summary>
    /// Shared empty name list for pseudo-elements that are not ::part().
    /// </summary>
    internal static readonly IReadOnlyList<string> NoParts = Array.Empty<string>();

    internal PseudoElementSelector(
        PseudoElementKind pseudoElement,
        IReadOnlyList<string> partNames,
        bool legacySyntax,
        string? vendorName = null)
    {
        PseudoElement = pseudoElement;
        PartNames = partNames;
        IsLegacySyntax = legacySyntax;
        VendorName = vendorName;
    }

    public PseudoElementKind PseudoElement { get; }

    public IReadOnlyList<string> PartNames { get; }

    public bool IsLegacySyntax { get; }

    /// <summary>The vendor-prefixed name (-webkit-/-moz-/-ms-) for a Vendor kind; null
    /// otherwise.</summary>
    public string? VendorName { get; }

    public override Specificity Specificity => new Specificity(0, 0, 1);

    public override void WriteCss(StringBuilder sb)
    {
        // Named kinds are always written with "::", whether or not IsLegacySyntax is set.
        switch (PseudoElement)
        {
            case PseudoElementKind.Before:
                sb.Append("::before");
                return;
            case PseudoElementKind.After:
                sb.Append("::after");
                return;
            case PseudoElementKind.Placeholder:
                sb.Append("::placeholder");
                return;
            case PseudoElementKind.Selection:
                sb.Append("::selection");
                return;
            case PseudoElementKind.Marker:
                sb.Append("::marker");
                return;
            case PseudoElementKind.Backdrop:
                sb.Append("::backdrop");
                return;
            case PseudoElementKind.FileSelectorButton:
                sb.Append("::file-selector-button");
                return;
            case PseudoElementKind.FirstLetter:
                sb.Append("::first-letter");
                return;
            case PseudoElementKind.FirstLine:
                sb.Append("::first-line");
                return;
            case PseudoElementKind.DetailsContent:
                sb.Append("::details-content");
                return;
            case PseudoElementKind.Vendor:
                // Serialized under its vendor-prefixed name.
                sb.Append("::");
                // A missing vendor name is written as an empty identifier.
                CssSerializer.WriteIdent(sb, VendorName ?? string.Empty);
                return;
        }

        // Part names are written space-separated, each escaped as an identifier.
        sb.Append("::part(");
        for (var i = 0; i < PartNames.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            CssSerializer.WriteIdent(sb, PartNames[i]);
        }

        sb.Append(')');
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        // Non-part pseudo-elements never reject an element here.
        if (PseudoElement != PseudoElementKind.Part)
        {
            return true;
        }

        // Every listed name must appear in the element's Parts under ordinal comparison, and an
        // empty name list matches. For example, ::part(label icon) matches Parts [icon, label] but
        // not [label].
        var parts = element.Parts;
        for (var i = 0; i < PartNames.Count; i++)
        {
            var wanted = PartNames[i];
            var has = false;
            for (var j = 0; j < parts.Count; j++)
            {
                if (string.Equals(parts[j], wanted, StringComparison.Ordinal))
                {
                    has = true;
                    break;
                }
            }

            if (!has)
            {
                return false;
            }
        }

        return true;
    }
}
