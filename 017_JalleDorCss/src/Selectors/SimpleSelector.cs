using System;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A single selector component. Immutable; shared between rules and across threads.
/// </summary>
public closed class SimpleSelector
{
    /// <summary>
    /// This simple selector's specificity contribution.
    /// </summary>
    public abstract Specificity Specificity { get; }

    /// <summary>
    /// Serializes the selector to CSS selector syntax.
    /// </summary>
    /// <param name="sb">
    /// The string builder to write into.
    /// </param>
    public abstract void WriteCss(StringBuilder sb);

    // Tests only this component against the given element. The context supplies the scoping root
    // for :scope and is handed on to the of-type checks.
    internal abstract bool Matches(StyleElement element, ref MatchContext context);

    // 0 for selectors with no nested selector list. ComplexSelector adds the largest value to its
    // compound count.
    internal virtual int InnerMatchDepth => 0;

    /// <summary>
    /// Returns the CSS selector text for this simple selector.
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

/// <summary>
/// A type (element name) selector, e.g. <c>div</c>.
/// Matched against the element's tag ignoring ASCII case.
/// </summary>
public sealed class TypeSelector : SimpleSelector
{
    internal TypeSelector(string name) => Name = name;

    /// <summary>
    /// The matched element type name.
    /// </summary>
    public string Name { get; }
    public override Specificity Specificity => new(0, 0, 1);

    public override void WriteCss(StringBuilder sb) => CssSerializer.WriteIdent(sb, Name);

    /// <summary>
    /// ASCII case-insensitive, so "DIV" matches a div element.
    /// </summary>
    internal override bool Matches(StyleElement element, ref MatchContext context) => AsciiCase.EqualsIgnoreCase(element.Tag, Name);
}

/// <summary>
/// The universal selector, <c>*</c>.
/// </summary>
public sealed class UniversalSelector : SimpleSelector
{
    /// <summary>
    /// Single shared instance, since the constructor is private.
    /// </summary>
    internal static readonly UniversalSelector Instance = new();

    private UniversalSelector()
    {
    }

    /// <summary>
    /// * adds nothing to specificity.
    /// </summary>
    public override Specificity Specificity => Specificity.Zero;

    public override void WriteCss(StringBuilder sb) => sb.Append('*');

    internal override bool Matches(StyleElement element, ref MatchContext context) => true;
}

/// <summary>
/// An ID selector, <c>#name</c>, with the hash value.
/// </summary>
public sealed class IdSelector : SimpleSelector
{
    internal IdSelector(string id) => Id = id;

    /// <summary>
    /// The matched id, without the leading <c>#</c>.
    /// </summary>
    public string Id { get; }

    public override Specificity Specificity => new(1, 0, 0);

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append('#');
        CssSerializer.WriteIdent(sb, Id);
    }

    /// <summary>
    /// Ordinal comparison, so ids are case-sensitive, unlike type selectors. A null element Id
    /// never equals a non-null Id.
    /// </summary>
    internal override bool Matches(StyleElement element, ref MatchContext context) => string.Equals(element.Id, Id, StringComparison.Ordinal);
}

/// <summary>
/// A class selector, <c>.name</c>.
/// </summary>
public sealed class ClassSelector : SimpleSelector
{
    internal ClassSelector(string name) => Name = name;

    /// <summary>
    /// The matched class name.
    /// </summary>
    public string Name { get; }

    public override Specificity Specificity => new(0, 1, 0);

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append('.');
        CssSerializer.WriteIdent(sb, Name);
    }

    internal override bool Matches(StyleElement element, ref MatchContext context) => element.HasClass(Name);
}

/// <summary>
/// An attribute selector. Name exists-only matching is <see cref="AttributeOperator.Exists"/>;
/// the operator serializes without surrounding spaces (canonical output).
/// </summary>
public sealed class AttributeSelector : SimpleSelector
{
    internal AttributeSelector(string name, AttributeOperator op, string? value, AttributeCaseSensitivity caseSensitivity)
    {
        Name = name;
        Operator = op;
        Value = value;
        CaseSensitivity = caseSensitivity;
    }

    /// <summary>
    /// The matched attribute name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The matching operator.
    /// </summary>
    public AttributeOperator Operator { get; }

    /// <summary>
    /// The attribute value to compare, or <see langword="null"/> for existence-only selectors.
    /// </summary>
    public string? Value { get; }

    /// <summary>
    /// The requested case-sensitivity flag.
    /// </summary>
    public AttributeCaseSensitivity CaseSensitivity { get; }

    public override Specificity Specificity => new(0, 1, 0);

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append('[');
        CssSerializer.WriteIdent(sb, Name);
        // Exists writes only the name, e.g. "[href]". Every other operator is followed by its
        // value, always quoted by WriteString.
        if (Operator != AttributeOperator.Exists)
        {
            sb.Append(Operator switch
            {
                AttributeOperator.Equals => "=",
                AttributeOperator.Includes => "~=",
                AttributeOperator.DashMatch => "|=",
                AttributeOperator.Prefix => "^=",
                AttributeOperator.Suffix => "$=",
                _ => "*=",
            });

            CssSerializer.WriteString(sb, Value!);
            // The flag follows after a space, e.g. [type="a" i]. Any other CaseSensitivity value
            // writes no flag.
            if (CaseSensitivity == AttributeCaseSensitivity.Insensitive)
            {
                sb.Append(" i");
            }
            else if (CaseSensitivity == AttributeCaseSensitivity.Sensitive)
            {
                sb.Append(" s");
            }
        }

        sb.Append(']');
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        var actual = element.GetAttribute(Name);
        // A missing attribute fails every operator, Exists included. An attribute whose value is
        // empty still exists.
        if (actual is null)
        {
            return false;
        }

        // Only the explicit i flag turns on case-insensitive comparison. Any other value compares
        // exactly.
        var caseInsensitive = CaseSensitivity == AttributeCaseSensitivity.Insensitive;

        // Equals checks the length before comparing the region. An empty or whitespace-containing
        // value never matches ~=, and an empty value never matches ^=, $= or *=. |= matches the
        // value alone or followed by '-': [lang|=en] matches "en" and "en-US" but not "english".
        return Operator switch
        {
            AttributeOperator.Exists => true,
            AttributeOperator.Equals => actual.Length == Value!.Length && AsciiCase.RegionEquals(actual, 0, Value, 0, Value.Length, caseInsensitive),

            // Whitespace-separated list membership (ASCII whitespace: space, tab,
            // LF, CR, FF).
            AttributeOperator.Includes =>
                Value!.Length > 0 && !ContainsWhitespace(Value) && ContainsWord(actual, Value, caseInsensitive),

            AttributeOperator.DashMatch => AsciiCase.StartsWith(actual, Value!, caseInsensitive) && (actual.Length == Value!.Length || actual[Value.Length] == '-'),
            AttributeOperator.Prefix => Value!.Length > 0 && AsciiCase.StartsWith(actual, Value, caseInsensitive),
            AttributeOperator.Suffix => Value!.Length > 0 && AsciiCase.EndsWith(actual, Value, caseInsensitive),
            _ => Value!.Length > 0 && AsciiCase.Contains(actual, Value, caseInsensitive),
        };
    }

    /// <summary>
    /// Walks the whitespace-separated words, so "a  b" with needle "b" matches. An empty or
    /// all-whitespace haystack returns false.
    /// </summary>
    private static bool ContainsWord(string haystack, string needle, bool caseInsensitive)
    {
        for (var i = 0; i < haystack.Length; i++)
        {
            while (i < haystack.Length && IsWhitespace(haystack[i]))
            {
                i++;
            }

            var start = i;
            while (i < haystack.Length && !IsWhitespace(haystack[i]))
            {
                i++;
            }

            // The length check keeps "a" from matching the longer word "ab".
            if (i - start == needle.Length && AsciiCase.RegionEquals(haystack, start, needle, 0, needle.Length, caseInsensitive))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only these five ASCII characters separate words. Other Unicode spaces count as part of a
    /// word.
    /// </summary>
    private static bool IsWhitespace(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';

    private static bool ContainsWhitespace(string s)
    {
        foreach (var c in s)
        {
            if (IsWhitespace(c))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// A pseudo-class selector, e.g. <c>:hover</c>. Interaction pseudo-classes match against
/// <see cref="StyleElement.States"/>; structural pseudo-classes (<c>:first-child</c>,
/// <c>:only-of-type</c>, <c>:empty</c>, <c>:root</c>, ...) are evaluated against the element's
/// position; <c>:scope</c> matches the context's scoping root; <c>:host</c> never matches
/// here; every other pseudo-class is answered by the element itself.
/// </summary>
public sealed class PseudoClassSelector : SimpleSelector
{
    internal PseudoClassSelector(PseudoClass pseudoClass)
    {
        PseudoClass = pseudoClass;
    }

    /// <summary>
    /// The matched pseudo-class.
    /// </summary>
    public PseudoClass PseudoClass { get; }

    public override Specificity Specificity => new(0, 1, 0);

    /// <summary>
    /// Whether this pseudo-class reads a dynamic state (interaction, form, validity,
    /// open/closed, target, link or media state) rather than the element's structural
    /// position, <c>:scope</c> or <c>:host</c>.
    /// </summary>
    public bool IsStatePseudoClass => PseudoClass <= PseudoClass.PlaceholderShown || PseudoClass >= PseudoClass.Required;

    /// <summary>
    /// IsStatePseudoClass and IsHookedState compare enum values, and anything strictly between
    /// PlaceholderShown and Required counts as non-state. A member's position in PseudoClass
    /// therefore decides how it is classed. Any value without its own arm here is written as
    /// "paused".
    /// </summary>
    internal static string NameOf(PseudoClass pc) => pc switch
    {
        PseudoClass.Hover => "hover",
        PseudoClass.Active => "active",
        PseudoClass.Focus => "focus",
        PseudoClass.FocusVisible => "focus-visible",
        PseudoClass.FocusWithin => "focus-within",
        PseudoClass.Disabled => "disabled",
        PseudoClass.Enabled => "enabled",
        PseudoClass.Checked => "checked",
        PseudoClass.PlaceholderShown => "placeholder-shown",
        PseudoClass.FirstChild => "first-child",
        PseudoClass.LastChild => "last-child",
        PseudoClass.OnlyChild => "only-child",
        PseudoClass.FirstOfType => "first-of-type",
        PseudoClass.LastOfType => "last-of-type",
        PseudoClass.OnlyOfType => "only-of-type",
        PseudoClass.Empty => "empty",
        PseudoClass.Root => "root",
        PseudoClass.Scope => "scope",
        PseudoClass.Host => "host",
        PseudoClass.Required => "required",
        PseudoClass.Optional => "optional",
        PseudoClass.Valid => "valid",
        PseudoClass.Invalid => "invalid",
        PseudoClass.UserValid => "user-valid",
        PseudoClass.UserInvalid => "user-invalid",
        PseudoClass.ReadOnly => "read-only",
        PseudoClass.ReadWrite => "read-write",
        PseudoClass.Indeterminate => "indeterminate",
        PseudoClass.Default => "default",
        PseudoClass.InRange => "in-range",
        PseudoClass.OutOfRange => "out-of-range",
        PseudoClass.Autofill => "autofill",
        PseudoClass.Open => "open",
        PseudoClass.Closed => "closed",
        PseudoClass.PopoverOpen => "popover-open",
        PseudoClass.Modal => "modal",
        PseudoClass.Fullscreen => "fullscreen",
        PseudoClass.Target => "target",
        PseudoClass.TargetWithin => "target-within",
        PseudoClass.Visited => "visited",
        PseudoClass.Link => "link",
        PseudoClass.AnyLink => "any-link",
        PseudoClass.LocalLink => "local-link",
        PseudoClass.Defined => "defined",
        PseudoClass.Playing => "playing",
        _ => "paused",
    };

    /// <summary>
    /// True for the pseudo-classes from <c>:required</c> onward (form, validity,
    /// open/closed, target, link and media states), which the element itself answers.
    /// </summary>
    public bool IsHookedState => PseudoClass >= PseudoClass.Required;

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(':');
        sb.Append(NameOf(PseudoClass));
    }

    /// <summary>
    /// :enabled requires CanBeDisabled, so an element that cannot be disabled never matches it,
    /// whatever its states.
    /// </summary>
    internal override bool Matches(StyleElement e, ref MatchContext context)
    {
        // First, last and only child look at sibling links only. The of-type forms go to
        // NthSelector, and :only-of-type checks both directions. With no ScopeRoot, the comparison
        // with null fails and :scope falls back to IsRoot. :host never matches here.
        return PseudoClass switch
        {
            PseudoClass.Hover => (e.States & PseudoStates.Hover) != 0,
            PseudoClass.Active => (e.States & PseudoStates.Active) != 0,
            PseudoClass.Focus => (e.States & PseudoStates.Focus) != 0,
            PseudoClass.FocusVisible => (e.States & PseudoStates.FocusVisible) != 0,
            PseudoClass.FocusWithin => (e.States & PseudoStates.FocusWithin) != 0,
            PseudoClass.Disabled => (e.States & PseudoStates.Disabled) != 0,
            PseudoClass.Enabled => e.CanBeDisabled && (e.States & PseudoStates.Disabled) == 0,
            PseudoClass.Checked => (e.States & PseudoStates.Checked) != 0,
            PseudoClass.PlaceholderShown => (e.States & PseudoStates.PlaceholderShown) != 0,
            PseudoClass.FirstChild => e.PreviousSibling is null,
            PseudoClass.LastChild => e.NextSibling is null,
            PseudoClass.OnlyChild => e.PreviousSibling is null && e.NextSibling is null,
            PseudoClass.FirstOfType => NthSelector.HasNoSameTypeSibling(e, forward: false, ref context),
            PseudoClass.LastOfType => NthSelector.HasNoSameTypeSibling(e, forward: true, ref context),
            PseudoClass.OnlyOfType =>
                NthSelector.HasNoSameTypeSibling(e, forward: false, ref context)
                && NthSelector.HasNoSameTypeSibling(e, forward: true, ref context),
            PseudoClass.Empty => e.IsEmpty,
            PseudoClass.Root => e.IsRoot,

            // :scope — the context's scoping root; without one it matches the
            // document root, which is indistinguishable from :root.
            PseudoClass.Scope => e == context.ScopeRoot || (context.ScopeRoot is null && e.IsRoot),

            PseudoClass.Host => false,

            // Remaining state pseudo-classes are answered by the element.
            _ => e.MatchesStatePseudoClass(PseudoClass),
        };
    }
}
