/*
 * Defines the base of all parsed CSS values and the value kinds kept ahead of the cascade.
 * CSS-wide keywords are shared singletons, and precomputed values are carried unchanged. Token
 * streams are kept for values waiting on substitution, including the shorthand and custom-property
 * forms. PropertyValue pairs a property id with one of these values. Keyword instances are reached
 * through Of or TryParse, and the token-based kinds serialize back through
 * CssComponentValue.ToCss.
 */
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>CSS value base. Values are built once at parse and stored in the declaration.</summary>
public abstract class CssValue
{
    /// <summary>
    /// private protected allows only derived types inside this assembly to subclass it.
    /// </summary>
    private protected CssValue() { }
}

/// <summary>property-id + value pair.</summary>
public readonly struct PropertyValue
{
    public PropertyValue(CssPropertyId id, CssValue value) { Id = id; Value = value; }
    public CssPropertyId Id { get; }
    public CssValue Value { get; }
}

/// <summary>A value computed ahead of the cascade and carried as is.</summary>
internal abstract class PrecomputedValue : CssValue
{
    private protected PrecomputedValue() { }
}

internal sealed class PrecomputedValue<T> : PrecomputedValue
{
    public PrecomputedValue(T value) => Value = value;

    /// <summary>
    /// The one-argument constructor leaves DependsOnColorScheme false.
    /// </summary>
    public PrecomputedValue(T value, bool dependsOnColorScheme)
    {
        Value = value;
        DependsOnColorScheme = dependsOnColorScheme;
    }

    public T Value { get; }

    public bool DependsOnColorScheme { get; }

    public override string ToString() => Value?.ToString() ?? string.Empty;
}

/// <summary>Global keywords shared by all properties.</summary>
public sealed class CssWideKeywordValue : CssValue
{
    public static readonly CssWideKeywordValue Initial = new CssWideKeywordValue(CssWideKeyword.Initial);
    public static readonly CssWideKeywordValue Inherit = new CssWideKeywordValue(CssWideKeyword.Inherit);
    public static readonly CssWideKeywordValue Unset = new CssWideKeywordValue(CssWideKeyword.Unset);
    public static readonly CssWideKeywordValue Revert = new CssWideKeywordValue(CssWideKeyword.Revert);
    public static readonly CssWideKeywordValue RevertLayer = new CssWideKeywordValue(CssWideKeyword.RevertLayer);

    private CssWideKeywordValue(CssWideKeyword keyword) => Keyword = keyword;

    public CssWideKeyword Keyword { get; }

    /// <summary>
    /// Any keyword past the first four falls through to RevertLayer. Each call therefore returns
    /// one of the five shared instances, and since the constructor is private, instances can be
    /// compared by reference.
    /// </summary>
    public static CssWideKeywordValue Of(CssWideKeyword k) => k switch
    {
        CssWideKeyword.Initial => Initial,
        CssWideKeyword.Inherit => Inherit,
        CssWideKeyword.Unset => Unset,
        CssWideKeyword.Revert => Revert,
        _ => RevertLayer,
    };

    public static bool TryParse(string ident, out CssWideKeyword keyword)
    {
        // Matching folds ASCII case, so INHERIT and Inherit both succeed. On failure the out value
        // is set to Initial, and callers must ignore it.
        switch (CssSerializer.ToAsciiLower(ident))
        {
            case "initial": keyword = CssWideKeyword.Initial; return true;
            case "inherit": keyword = CssWideKeyword.Inherit; return true;
            case "unset": keyword = CssWideKeyword.Unset; return true;
            case "revert": keyword = CssWideKeyword.Revert; return true;
            case "revert-layer": keyword = CssWideKeyword.RevertLayer; return true;
            default:
                keyword = CssWideKeyword.Initial;
                return false;
        }
    }

    public override string ToString() => Keyword switch
    {
        CssWideKeyword.Initial => "initial",
        CssWideKeyword.Inherit => "inherit",
        CssWideKeyword.Unset => "unset",
        CssWideKeyword.Revert => "revert",
        _ => "revert-layer",
    };
}

/// <summary>
/// A <c>var()</c>-bearing value kept as tokens; substitution re-parses <see cref="Tokens"/>
/// in the property's grammar.
/// </summary>
public sealed class UnparsedValue : CssValue
{
    internal UnparsedValue(IReadOnlyList<CssComponentValue> tokens) => Tokens = tokens;
    public IReadOnlyList<CssComponentValue> Tokens { get; }
    public override string ToString() => CssComponentValue.ToCss(Tokens);
    }

/// <summary>
/// A shorthand's <c>var()</c>-bearing value, pending substitution.
/// </summary>
public sealed class PendingSubstitutionValue : CssValue
{
    internal PendingSubstitutionValue(CssPropertyId shorthand, UnparsedValue value)
    { Shorthand = shorthand; Value = value; }
    public CssPropertyId Shorthand { get; }
    public UnparsedValue Value { get; }
    public override string ToString() => Value.ToString();

    }

/// <summary>Value of a custom property (<c>--name</c>) as a token stream.</summary>
public sealed class CustomPropertyValue : CssValue
{
    internal CustomPropertyValue(IReadOnlyList<CssComponentValue> tokens, bool hasReferences)
    { Tokens = tokens; HasReferences = hasReferences; }

    public IReadOnlyList<CssComponentValue> Tokens { get; }

    /// <summary>True when Tokens contain a substitution reference.</summary>
    public bool HasReferences { get; }

    internal bool AttrTainted { get; set; }

    /// <summary>Component-value count, computed lazily and capped.</summary>
    int _weight = -1;

    /// <summary>
    /// _weight starts at -1, so the first read computes and stores the count and later reads reuse
    /// it. For example, tokens [a, f(b, c)] count 1 for a, 2 for f, then 3 and 4 for its arguments,
    /// a weight of 4.
    /// </summary>
    internal int Weight => _weight < 0 ? _weight = Count(Tokens, 0) : _weight;

    /// <summary>
    /// Counts every component value depth first, including those nested in function arguments and
    /// simple blocks. Once the running total passes 65,536 the loop stops, and each enclosing level
    /// stops at its next item, so the result ends just above that bound instead of growing with the
    /// input.
    /// </summary>
    static int Count(IReadOnlyList<CssComponentValue> list, int acc)
    {
        foreach (var v in list)
        {
            if (++acc > 65_536) break;
            if (v is CssFunction f) acc = Count(f.Arguments, acc);
            else if (v is CssSimpleBlock b) acc = Count(b.Values, acc);
        }
        return acc;
    }

    public override string ToString() => CssComponentValue.ToCss(Tokens);
    }
