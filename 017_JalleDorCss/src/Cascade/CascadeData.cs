/*
 * Holds two kinds of per-element cascade state: a StyleMatchRecord that collects matched rules and
 * declarations and reports which declaration is active for a property, and CustomPropertyMap, an
 * immutable chain of custom-property values. Each map link stores only its own values and points
 * to a parent. Lookups walk from the nearest link outward, and a null value stops the walk as an
 * explicit absence. Create either adds a link or, once the chain would reach MaxChainDepth,
 * flattens everything into a new root. The overload taking non-inherited names also records the
 * parent and delta, so Matches can later tell whether an existing map fits the same inputs.
 */
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// Inspectable record of the selectors that matched a node and the declarations that entered the
/// cascade for it.
/// </summary>
public sealed class StyleMatchRecord
{
    /// <summary>Rules that matched, sorted ascending by priority; the last wins.</summary>
    public IReadOnlyList<MatchedRule> MatchedRules => Rules;

    /// <summary>Declarations that passed validity, importance, and origin gates.</summary>
    public IReadOnlyList<DeclarationMatch> Declarations => Decls;

    /// <summary>The winning declaration for a known longhand, or <see langword="null"/> if none.</summary>
    public DeclarationMatch? GetWinner(CssPropertyId id)
    {
        // Linear scan in list order: if more than one Active entry has this id, the earliest one
        // is returned.
        foreach (DeclarationMatch d in Decls)
        {
            if (d.PropertyId == id && d.Status == DeclarationStatus.Active)
            {
                return d;
            }
        }

        return null;
    }

    /// <summary>The winning declaration for a custom property, or <see langword="null"/> if none.</summary>
    public DeclarationMatch? GetWinner(string customPropertyName)
    {
        foreach (DeclarationMatch d in Decls)
        {
            // A null PropertyId marks a custom property, and names are compared with ordinal
            // equality, so case must match exactly.
            if (d.PropertyId == null &&
                d.PropertyName == customPropertyName &&
                d.Status == DeclarationStatus.Active)
            {
                return d;
            }
        }

        return null;
    }

    /// <summary>
    /// Filled by internal code and exposed read-only through MatchedRules and Declarations; Clear
    /// lets one record be reused across nodes.
    /// </summary>
    internal readonly List<MatchedRule> Rules = new();
    internal readonly List<DeclarationMatch> Decls = new();

    internal void Clear()
    {
        Rules.Clear();
        Decls.Clear();
    }
}

/// <summary>
/// Immutable typed custom-property environment chained to a parent map.
/// </summary>
public sealed class CustomPropertyMap
{
    // Persistent ancestor spines are allowed to grow to this many adjacent links.
    // Parent maps stay immutable; sharing depends on matching the exact declared-change delta.
    private const int MaxChainDepth = 8;

    /// <summary>Empty environment shared by elements without custom properties.</summary>
    public static readonly CustomPropertyMap Empty = new(
        null,
        new Dictionary<string, CustomPropertyValue>(StringComparer.Ordinal),
        0);

    /// <summary>
    /// _own holds only the values declared at this link; a null value records the name as
    /// explicitly absent and hides any ancestor value.
    /// </summary>
    private readonly CustomPropertyMap? _parent;
    private readonly Dictionary<string, CustomPropertyValue> _own;
    private readonly int _depth;
    /// <summary>
    /// _base is the parent given to Create, kept even when the map was flattened and _parent is
    /// null; Matches compares against it by reference.
    /// </summary>
    private CustomPropertyMap? _base;
    /// <summary>
    /// Set only for flattened maps, whose _own holds the merged full set, so Matches can still
    /// compare against the original delta.
    /// </summary>
    private Dictionary<string, CustomPropertyValue>? _changes;

    private CustomPropertyMap(
        CustomPropertyMap? parent,
        Dictionary<string, CustomPropertyValue> own,
        int depth)
    {
        _parent = parent;
        _own = own;
        _depth = depth;
    }

    internal string[]? NonInheritedNames { get; private set; }

    internal static CustomPropertyMap CreateFlat(
        Dictionary<string, CustomPropertyValue> values)
    {
        // Empty input returns the shared Empty instance; otherwise the values are copied, so later
        // edits to the caller's dictionary do not reach the map.
        if (values.Count == 0)
        {
            return Empty;
        }
        return new CustomPropertyMap(
            null,
            new Dictionary<string, CustomPropertyValue>(values, StringComparer.Ordinal),
            0);
    }

    internal static CustomPropertyMap Create(
        CustomPropertyMap parent,
        Dictionary<string, CustomPropertyValue> changes,
        string[]? nonInherited)
    {
        // With nothing to change and no non-inherited list, the parent can be shared as is.
        if (changes.Count == 0 && nonInherited == null)
        {
            return parent;
        }
        // With only a non-inherited list, an empty link is added so the list has a map of its own
        // to live on.
        CustomPropertyMap map = changes.Count == 0
            ? new CustomPropertyMap(
                parent,
                new Dictionary<string, CustomPropertyValue>(StringComparer.Ordinal),
                parent._depth + 1)
            : Create(parent, changes);
        // Ensures the assignments below never touch the parent, which other elements may share.
        if (ReferenceEquals(map, parent))
        {
            map = new CustomPropertyMap(
                parent,
                new Dictionary<string, CustomPropertyValue>(StringComparer.Ordinal),
                parent._depth + 1);
        }
        // These are written only here, before the map is returned, so the map is fixed once
        // callers see it.
        map.NonInheritedNames = nonInherited;
        map._base = parent;
        if (map._parent == null)
        {
            map._changes = new Dictionary<string, CustomPropertyValue>(changes, StringComparer.Ordinal);
        }
        return map;
    }

    internal bool Matches(
        CustomPropertyMap parent,
        Dictionary<string, CustomPropertyValue> changes,
        IReadOnlyList<string> nonInherited)
    {
        // Reference comparison: a map built from an equal but different parent object does not
        // match.
        if (!ReferenceEquals(_base, parent))
        {
            return false;
        }
        Dictionary<string, CustomPropertyValue> own = _changes ?? _own;
        if (own.Count != changes.Count)
        {
            return false;
        }
        foreach (KeyValuePair<string, CustomPropertyValue> change in changes)
        {
            // Each key of the delta must exist with a structurally equal value; since the counts
            // are equal, both sides then hold the same key set.
            if (!own.TryGetValue(change.Key, out CustomPropertyValue? existing) ||
                !SameValue(existing, change.Value))
            {
                return false;
            }
        }
        string[]? names = NonInheritedNames;
        if (names == null || nonInherited is null)
        {
            // Both lists must be absent together; otherwise they are compared element by element,
            // in order and ordinally.
            return names == null && nonInherited is null;
        }
        if (names.Length != nonInherited.Count)
        {
            return false;
        }
        for (int i = 0; i < names.Length; i++)
        {
            if (!string.Equals(names[i], nonInherited[i], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    internal static bool SameValue(CustomPropertyValue a, CustomPropertyValue b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        // HasReferences must agree before the token lists are compared.
        if (a == null || b == null || a.HasReferences != b.HasReferences)
        {
            return false;
        }
        return SameTokens(a.Tokens, b.Tokens);
    }

    private static bool SameTokens(
        IReadOnlyList<JalleDor.Css.Syntax.CssComponentValue> a,
        IReadOnlyList<JalleDor.Css.Syntax.CssComponentValue> b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (!SameComponent(a[i], b[i]))
            {
                return false;
            }
        }
        return true;
    }

    private static bool SameComponent(
        JalleDor.Css.Syntax.CssComponentValue a,
        JalleDor.Css.Syntax.CssComponentValue b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        switch (a)
        {
            case JalleDor.Css.Syntax.CssToken tokenA when b is JalleDor.Css.Syntax.CssToken tokenB:
                // Url and BadUrl tokens never compare equal here, so a value containing one
                // matches only when it is the very same object.
                return tokenA.Type == tokenB.Type &&
                    tokenA.Type is not (JalleDor.Css.Syntax.CssTokenType.Url
                        or JalleDor.Css.Syntax.CssTokenType.BadUrl) &&
                    tokenA.Delim == tokenB.Delim &&
                    tokenA.Number.Equals(tokenB.Number) &&
                    tokenA.NumberType == tokenB.NumberType &&
                    tokenA.HasSign == tokenB.HasSign &&
                    tokenA.HashType == tokenB.HashType &&
                    string.Equals(tokenA.Value, tokenB.Value, StringComparison.Ordinal) &&
                    string.Equals(tokenA.Unit, tokenB.Unit, StringComparison.Ordinal);
            case JalleDor.Css.Syntax.CssFunction functionA when b is JalleDor.Css.Syntax.CssFunction functionB:
                // Functions named url, matched case-insensitively, are likewise never equal unless
                // the references are identical.
                return string.Equals(functionA.Name, functionB.Name, StringComparison.Ordinal) &&
                    functionA.IsClosed == functionB.IsClosed &&
                    !string.Equals(functionA.Name, "url", StringComparison.OrdinalIgnoreCase) &&
                    SameTokens(functionA.Arguments, functionB.Arguments);
            case JalleDor.Css.Syntax.CssSimpleBlock blockA when b is JalleDor.Css.Syntax.CssSimpleBlock blockB:
                return blockA.Open == blockB.Open &&
                    blockA.IsClosed == blockB.IsClosed &&
                    SameTokens(blockA.Values, blockB.Values);
            // Any other pair, including two components of different kinds, is unequal.
            default:
                return false;
        }
    }

    internal static CustomPropertyMap Create(
        CustomPropertyMap parent,
        Dictionary<string, CustomPropertyValue> changes)
    {
        if (changes.Count == 0)
        {
            return parent;
        }
        // Root and flattened maps have depth 0, so at most eight links are chained; for example, a
        // parent at depth 6 gets a child at depth 7, while a parent at depth 7 triggers
        // flattening.
        if (parent._depth + 1 < MaxChainDepth)
        {
            return new CustomPropertyMap(
                parent,
                new Dictionary<string, CustomPropertyValue>(changes, StringComparer.Ordinal),
                parent._depth + 1);
        }

        Dictionary<string, CustomPropertyValue> flat = new(StringComparer.Ordinal);
        // Enumerate already resolves shadowing and drops absent entries, so flat starts from the
        // effective inherited values.
        foreach (KeyValuePair<string, CustomPropertyValue> ancestor in parent.Enumerate())
        {
            flat[ancestor.Key] = ancestor.Value;
        }
        foreach (KeyValuePair<string, CustomPropertyValue> change in changes)
        {
            // A null change removes the name instead of being stored, since the new root has no
            // ancestors left to hide.
            if (change.Value == null)
            {
                flat.Remove(change.Key);
            }
            else
            {
                flat[change.Key] = change.Value;
            }
        }
        // The flattened map restarts at depth 0 with no parent, which bounds later lookup walks.
        return new CustomPropertyMap(null, flat, 0);
    }

    /// <summary>Lookup a custom property value, including explicit keyword state.</summary>
    public bool TryGetValue(string name, out CustomPropertyValue? value)
    {
        for (CustomPropertyMap? map = this; map != null; map = map._parent)
        {
            // The nearest link holding the name decides; for example, with parent --a=x and child
            // --a=null, the lookup returns false with value null.
            if (map._own.TryGetValue(name, out CustomPropertyValue? own))
            {
                value = own;
                return own != null;
            }
        }
        value = null;
        return false;
    }

    /// <summary>The authored text of a custom property.</summary>
    public string? GetText(string name)
    {
        // Yields null when the name is missing or explicitly absent.
        return TryGetValue(name, out CustomPropertyValue? value) ? value!.ToString() : null;
    }

    /// <summary>Deterministic enumeration of present custom properties, inherited first.</summary>
    public IReadOnlyList<KeyValuePair<string, CustomPropertyValue>> Enumerate()
    {
        Dictionary<string, CustomPropertyValue> all = new(StringComparer.Ordinal);
        for (CustomPropertyMap? map = this; map != null; map = map._parent)
        {
            foreach (KeyValuePair<string, CustomPropertyValue> item in map._own)
            {
                // Walking nearest first, the first value seen for a name wins, including null
                // markers.
                if (!all.ContainsKey(item.Key))
                {
                    all.Add(item.Key, item.Value);
                }
            }
        }
        var list = new List<KeyValuePair<string, CustomPropertyValue>>(all.Count);
        foreach (KeyValuePair<string, CustomPropertyValue> item in all)
        {
            // Names whose winning value is null are left out.
            if (item.Value != null)
            {
                list.Add(new KeyValuePair<string, CustomPropertyValue>(item.Key, item.Value));
            }
        }
        // Sorting by ordinal key makes the order independent of dictionary insertion order.
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }

    /// <summary>Total number of present custom properties, including inherited values.</summary>
    public int Count => Enumerate().Count;
}
