namespace JalleDor.Css.Selectors;

/// <summary>
/// Specificity vector: IDs, classes (incl. attributes and pseudo-classes), types
/// (incl. pseudo-elements).
/// </summary>
public readonly struct Specificity : IEquatable<Specificity>, IComparable<Specificity>
{
    /// <summary>Creates a specificity value.</summary>
    public Specificity(int ids, int classes, int types)
    {
        Ids = ids;
        Classes = classes;
        Types = types;
    }

    /// <summary>The zero specificity (universal selector).</summary>
    public static Specificity Zero => default;

    public int Ids { get; }
    public int Classes { get; }
    public int Types { get; }

    /// <summary>
    /// Components add independently with no carry. For example, (0,1,0) + (1,2,0) = (1,3,0).
    /// </summary>
    public static Specificity operator +(Specificity a, Specificity b) =>
        new Specificity(a.Ids + b.Ids, a.Classes + b.Classes, a.Types + b.Types);

    /// <summary>
    /// On a tie the first operand is returned.
    /// </summary>
    public static Specificity Max(Specificity a, Specificity b) => a.CompareTo(b) >= 0 ? a : b;

    /// <summary>
    /// The comparison is lexicographic: IDs, then classes, then types. So (1,0,0) beats (0,99,99).
    /// </summary>
    public int CompareTo(Specificity other)
    {
        if (Ids != other.Ids)
        {
            return Ids.CompareTo(other.Ids);
        }

        if (Classes != other.Classes)
        {
            return Classes.CompareTo(other.Classes);
        }

        return Types.CompareTo(other.Types);
    }

    public static bool operator <(Specificity a, Specificity b) => a.CompareTo(b) < 0;
    public static bool operator >(Specificity a, Specificity b) => a.CompareTo(b) > 0;
    public static bool operator <=(Specificity a, Specificity b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Specificity a, Specificity b) => a.CompareTo(b) >= 0;
    public static bool operator ==(Specificity a, Specificity b) => a.Equals(b);
    public static bool operator !=(Specificity a, Specificity b) => !a.Equals(b);

    public bool Equals(Specificity other) => Ids == other.Ids && Classes == other.Classes && Types == other.Types;

    public override bool Equals(object? obj) => obj is Specificity s && Equals(s);

    /// <summary>
    /// Hashes the same three components that Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(Ids, Classes, Types);

    public override string ToString() => FormattableString.Invariant($"({Ids},{Classes},{Types})");
}

/// <summary>
/// The DOM element view the CSS engine matches against.
/// </summary>
public abstract class StyleElement
{
    /// <summary>Lowercased local name.</summary>
    public abstract string Tag { get; }

    /// <summary>ASCII-lowercased id attribute, or null.</summary>
    public abstract string? Id { get; }

    /// <summary>ASCII-lowercased class tokens.</summary>
    public abstract IReadOnlyList<string> Classes { get; }

    /// <summary>
    /// The value of an attribute by lowercased local name, or null.
    /// </summary>
    public abstract string? GetAttribute(string name);

    /// <summary>The parent element, or null at the root.</summary>
    public abstract StyleElement? Parent { get; }

    /// <summary>The preceding element sibling, or null.</summary>
    public abstract StyleElement? PreviousSibling { get; }

    /// <summary>The following element sibling, or null.</summary>
    public abstract StyleElement? NextSibling { get; }

    /// <summary>The element's dynamic state pseudo-classes.</summary>
    public abstract PseudoStates States { get; }

    /// <summary>True when the element has no children (:empty).</summary>
    public abstract bool IsEmpty { get; }

    /// <summary>True when the element carries the given class token (ordinal comparison).</summary>
    public virtual bool HasClass(string name)
    {
        // Ordinal comparison. Callers pass names lowercased to match the lowercased tokens.
        var classes = Classes;
        for (var i = 0; i < classes.Count; i++)
        {
            if (string.Equals(classes[i], name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True if the element matches the given state pseudo-class.</summary>
    public virtual bool MatchesStatePseudoClass(PseudoClass pseudoClass)
    {
        // By default only the implicit :read-only and :defined states match.
        return pseudoClass == PseudoClass.ReadOnly || pseudoClass == PseudoClass.Defined;
    }

    /// <summary>
    /// First child element for the :has() descendant scan; null when the element cannot have
    /// children (same answer a childless element gives).
    /// </summary>
    public virtual StyleElement? FirstChild => null;

    /// <summary>True when the element itself can match :disabled/:enabled.</summary>
    public virtual bool CanBeDisabled => false;

    /// <summary>True for the document root; :root then matches.</summary>
    public virtual bool IsRoot => Parent == null;

    /// <summary>
    /// Authored ::part() names (ASCII-lowercased).
    /// </summary>
    public virtual IReadOnlyList<string> Parts => Array.Empty<string>();

    /// <summary>
    /// Nearest enclosing shadow host whose stylesheet may name this element's parts, or null.
    /// </summary>
    public virtual StyleElement? PartHost => null;

    /// <summary>
    /// The element's own inline style (style="..."), or null when absent. Applied at the
    /// "style attribute" cascade origin.
    /// </summary>
    public virtual CssInlineStyle? InlineStyle => null;

    /// <summary>
    /// The element's presentational-hint inline style, applied at the presentational-hints
    /// origin, or null.
    /// </summary>
    public virtual CssInlineStyle? PresentationalHints => null;

    /// <summary>The element's resolved direction (:dir(); direction-agnostic hosts return Ltr).</summary>
    public virtual StyleDirection Direction => StyleDirection.Ltr;

    /// <summary>
    /// The element's own language tag, or null (the nearest ancestor-or-self with one wins
    /// in :lang()).
    /// </summary>
    public virtual string? Language => null;

    /// <summary>
    /// The element's computed style, or null if not yet styled.
    /// </summary>
    public virtual ComputedStyle? CurrentStyle => null;

    /// <summary>The element's stored container size, if it establishes size containment.</summary>
    public virtual bool TryGetContainerSize(out float width, out float height)
    {
        // The out sizes are zero whenever false is returned.
        width = 0;
        height = 0;
        return false;
    }

    /// <summary>
    /// True when the node can take part in style sharing as a subject; nodes that return
    /// false take the cold matching path.
    /// </summary>
    public virtual bool IsPlainForStyleSharing => false;

    /// <summary>True when the node may be read for style-sharing pre-matching.</summary>
    public virtual bool CanPreMatchShare => IsPlainForStyleSharing;

    /// <summary>
    /// The element's style scope, or null.
    /// </summary>
    public virtual string? StyleScope => null;

    /// <summary>
    /// The extra data the style-sharing key covers: attributes, role, aria-label and
    /// tabindex. The default reports none.
    /// </summary>
    public virtual void GetStyleSharingExtras(out IReadOnlyList<KeyValuePair<string, string>>? attributes, out int role, out string? ariaLabel, out int? tabIndex)
    {
        attributes = null;
        role = 0;
        ariaLabel = null;
        tabIndex = null;
    }

    /// <summary>One-based index among all siblings (:first-child / :nth-child). O(index).</summary>
    public virtual int GetChildIndex()
    {
        // Walks every previous sibling: the first child gives 1 and the fifth gives 5.
        var i = 1;
        for (var s = PreviousSibling; s != null; s = s.PreviousSibling)
        {
            i++;
        }

        return i;
    }

    /// <summary>One-based index from the end among all siblings (:last-child / :nth-last-child).</summary>
    public virtual int GetChildIndexFromEnd()
    {
        // Mirrors GetChildIndex from the other end: the last child gives 1.
        var i = 1;
        for (var s = NextSibling; s != null; s = s.NextSibling)
        {
            i++;
        }

        return i;
    }
}
