/*
 * Holds computed values of counter-reset, counter-increment and counter-set, and parses them from
 * tokens. CounterParsers.Parse reads a ValueReader into CssCounterOp entries and fills in a
 * default integer for each property: 0 for reset and set, 1 for increment. It wraps the list in a
 * PrecomputedValue, and a null return marks the declaration as invalid. CssCounterList keeps
 * entries in source order, and TryGet and IsShadowed look toward the end so that the last entry
 * for a name is the one honoured. Equality compares entries pairwise in order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>One entry of counter-reset, counter-increment or counter-set.</summary>
public readonly struct CssCounterOp : IEquatable<CssCounterOp>
{
    public CssCounterOp(string name, int value, bool hasValue = true, bool isReversed = false)
    {
        Name = name;
        Value = value;
        HasValue = hasValue;
        IsReversed = isReversed;
    }

    public string Name { get; }

    public int Value { get; }

    /// <summary>False for a counter-reset entry that gave no integer (reversed counters take their start from the list).</summary>
    public bool HasValue { get; }

    /// <summary>True for <c>reversed(name)</c> in counter-reset.</summary>
    public bool IsReversed { get; }

    /// <summary>
    /// Names are compared with ==, which is ordinal and case-sensitive.
    /// </summary>
    public bool Equals(CssCounterOp o) => Name == o.Name && Value == o.Value && HasValue == o.HasValue && IsReversed == o.IsReversed;

    public override bool Equals(object? obj) => obj is CssCounterOp o && Equals(o);

    public override int GetHashCode() => HashCode.Combine(Name, Value, HasValue, IsReversed);

    /// <summary>
    /// Example: reversed(items) with no integer prints "reversed(items)", and items with 3 prints
    /// "items 3".
    /// </summary>
    public override string ToString()
    {
        string name = IsReversed ? "reversed(" + Name + ")" : Name;
        return HasValue ? name + " " + Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : name;
    }
}

/// <summary>
/// Computed value of counter-reset, counter-increment and counter-set: the entries in source
/// order. Per CSS Lists 3 only the last entry of a name is honoured; earlier ones are shadowed.
/// </summary>
public sealed class CssCounterList : IEquatable<CssCounterList>
{
    /// <summary>
    /// This is the shared empty list for the keyword none.
    /// </summary>
    public static readonly CssCounterList None = new CssCounterList(Array.Empty<CssCounterOp>());

    /// <summary>
    /// The caller's array is stored itself, so it must not be changed afterwards.
    /// </summary>
    public CssCounterList(CssCounterOp[] items) => Items = items;

    public IReadOnlyList<CssCounterOp> Items { get; }

    public int Count => Items.Count;

    public bool IsNone => Items.Count == 0;

    /// <summary>True when a later entry names the same counter.</summary>
    public bool IsShadowed(int index)
    {
        // Example: for entries a, b, a, IsShadowed(0) is true and IsShadowed(2) is false.
        for (int i = index + 1; i < Items.Count; i++)
            if (Items[i].Name == Items[index].Name) return true;
        return false;
    }

    /// <summary>Finds the honoured (last) entry for <paramref name="name"/>.</summary>
    public bool TryGet(string name, ref CssCounterOp op)
    {
        // The search runs backward so the honoured last entry is found first. When nothing
        // matches, op is left as the caller passed it.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            if (Items[i].Name == name)
            {
                op = Items[i];
                return true;
            }
        }

        return false;
    }

    public bool Equals(CssCounterList? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // Lists of different lengths are unequal. The same entries in a different order are also
        // unequal, because the loop compares by position.
        if (other is null || other.Count != Count) return false;
        for (int i = 0; i < Count; i++)
            if (!Items[i].Equals(other.Items[i])) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is CssCounterList o && Equals(o);

    public override int GetHashCode()
    {
        // Entries are added in order, which keeps the hash consistent with the positional Equals.
        var h = new HashCode();
        foreach (var op in Items) h.Add(op);
        return h.ToHashCode();
    }

    public override string ToString() => IsNone ? "none" : string.Join(" ", Items);
}

/// <summary>Parsers for counter-reset, counter-increment and counter-set.</summary>
internal static class CounterParsers
{
    /// <summary>
    /// counter-reset and counter-set default a missing integer to 0, counter-increment to 1. Only
    /// counter-reset accepts reversed().
    /// </summary>
    public static CssValue? CounterReset(ref ValueReader r) => Parse(ref r, 0, allowReversed: true);

    public static CssValue? CounterIncrement(ref ValueReader r) => Parse(ref r, 1, allowReversed: false);

    public static CssValue? CounterSet(ref ValueReader r) => Parse(ref r, 0, allowReversed: false);

    /// <summary>
    /// <c>none | [ &lt;counter-name&gt; &lt;integer&gt;? ]+</c>; counter-reset also takes
    /// <c>reversed(&lt;counter-name&gt;)</c>, whose missing integer stays unset.
    /// </summary>
    private static CssValue? Parse(ref ValueReader r, int defaultValue, bool allowReversed)
    {
        // The keyword none must be the entire value, so "none a" is rejected with null.
        if (r.TryIdent("none"))
            return r.AtEnd ? new PrecomputedValue<CssCounterList>(CssCounterList.None) : null;

        var items = new List<CssCounterOp>();
        while (!r.AtEnd)
        {
            string name;
            bool reversed = false;
            switch (r.Next())
            {
                case CssToken { Type: CssTokenType.Ident } t when IsCounterName(t.Value):
                    name = t.Value;
                    break;
                case CssFunction f when allowReversed && CssSerializer.EqualsIgnoreAsciiCase(f.Name, "reversed"):
                    var inner = new ValueReader(f.Arguments);
                    // reversed() must hold exactly one identifier that is a valid counter name.
                    // Anything else rejects the whole value.
                    if (inner.Next() is not CssToken { Type: CssTokenType.Ident } n || !inner.AtEnd || !IsCounterName(n.Value))
                        return null;
                    name = n.Value;
                    reversed = true;
                    break;
                default:
                    return null;
            }

            // The integer is optional. A number that is not an integer is left unread, then fails
            // the switch on the next pass and rejects the value.
            if (r.Peek() is CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer } num)
            {
                r.Advance();
                // Out-of-range integers are clamped rather than rejected. For example, 3000000000
                // becomes int.MaxValue.
                int value = num.Number > int.MaxValue ? int.MaxValue : num.Number < int.MinValue ? int.MinValue : (int)num.Number;
                items.Add(new CssCounterOp(name, value, true, reversed));
            }
            else
            {
                // A plain name gets the property default with HasValue true. A reversed name also
                // stores defaultValue, but with HasValue false.
                items.Add(new CssCounterOp(name, defaultValue, !reversed, reversed));
            }
        }

        // Empty input leaves no entries and is rejected.
        return items.Count > 0 ? new PrecomputedValue<CssCounterList>(new CssCounterList(items.ToArray())) : null;
    }

    private static bool IsCounterName(string name)
    {
        // Only the check is case-insensitive. The stored name keeps its original case.
        var word = CssSerializer.ToAsciiLower(name);
        return word != "none" && !CssWideKeywordValue.TryParse(word, out _);
    }
}
