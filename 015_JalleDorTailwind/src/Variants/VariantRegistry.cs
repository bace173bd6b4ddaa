using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;

namespace JalleDor.Tailwind.Variants;

/// <summary>Which kinds of rules a variant produces, and so which compound variants may wrap it.</summary>
[Flags]
internal enum Compounds
{
    Never = 0,
    AtRules = 1 << 0,
    StyleRules = 1 << 1,
    All = AtRules | StyleRules,
}

/// <summary>A registered variant: its kind, sort order and apply function.</summary>
internal sealed class VariantEntry
{
    public VariantKind Kind;
    public int Order;
    /// <summary>Rewrites the node for the variant; false when the variant does not apply.</summary>
    public Func<AstNode, Variant, bool> ApplyFn = null!;
    /// <summary>For compound variants: which inner variants they accept.</summary>
    public Compounds CompoundsWith;
    /// <summary>What this variant produces, checked against a compound's CompoundsWith.</summary>
    public Compounds Compounds;
}

/// <summary>
/// The variants a design system knows, in registration order. Order decides how variant rules
/// sort; variants registered inside one <see cref="Group"/> share an order and are sorted by the
/// group's compare function.
/// </summary>
internal sealed class VariantRegistry
{
    private readonly Dictionary<string, VariantEntry> _variants = new(StringComparer.Ordinal);
    private readonly List<string> _keys = new();
    private readonly Dictionary<int, Comparison<Variant>> _compareFns = new();
    private int? _groupOrder;
    private int _lastOrder;

    public IReadOnlyList<string> Keys => _keys;

    public void Static(string name, Action<AstNode> apply, Compounds compounds = Compounds.StyleRules)
        => Set(name, VariantKind.Static, (node, _) => { apply(node); return true; }, Compounds.Never, compounds);

    /// <summary>A static variant whose apply function may reject the node.</summary>
    public void Static(string name, Func<AstNode, Variant, bool> apply, Compounds compounds = Compounds.StyleRules)
        => Set(name, VariantKind.Static, apply, Compounds.Never, compounds);

    public void Functional(string name, Func<AstNode, Variant, bool> apply, Compounds compounds = Compounds.StyleRules)
        => Set(name, VariantKind.Functional, apply, Compounds.Never, compounds);

    public void Compound(string name, Compounds compoundsWith, Func<AstNode, Variant, bool> apply, Compounds compounds = Compounds.StyleRules)
        => Set(name, VariantKind.Compound, apply, compoundsWith, compounds);

    /// <summary>Registers the variants that <paramref name="register"/> adds under one shared order.</summary>
    public void Group(Action register, Comparison<Variant>? compare = null)
    {
        _groupOrder = NextOrder();
        if (compare is not null)
            _compareFns[_groupOrder.Value] = compare;
        register();
        _groupOrder = null;
    }

    public bool Has(string name) => _variants.ContainsKey(name);

    public VariantEntry? Get(string name) => _variants.TryGetValue(name, out VariantEntry? entry) ? entry : null;

    public VariantKind? Kind(string name) => Get(name)?.Kind;

    public bool CompoundsWith(string parent, string child) => CompoundsWith(parent, Get(child)?.Compounds);

    public bool CompoundsWith(string parent, Variant child)
        => CompoundsWith(parent, child.Kind == VariantKind.Arbitrary ? GetCompounds(new[] { child.Selector }) : Get(child.Root)?.Compounds);

    private bool CompoundsWith(string parent, Compounds? childCompounds)
    {
        VariantEntry? parentInfo = Get(parent);
        if (parentInfo is null || childCompounds is null || parentInfo.Kind != VariantKind.Compound)
            return false;
        if (childCompounds == Compounds.Never || parentInfo.CompoundsWith == Compounds.Never)
            return false;
        return (parentInfo.CompoundsWith & childCompounds.Value) != 0;
    }

    /// <summary>
    /// Orders two variants: by registration order, arbitrary variants last, compound variants by
    /// their inner variant, then by the group's compare function or by root and value.
    /// </summary>
    public int Compare(Variant? a, Variant? z)
    {
        if (ReferenceEquals(a, z)) return 0;
        if (a is null) return -1;
        if (z is null) return 1;

        if (a.Kind == VariantKind.Arbitrary && z.Kind == VariantKind.Arbitrary)
            return string.CompareOrdinal(a.Selector, z.Selector) < 0 ? -1 : 1;
        if (a.Kind == VariantKind.Arbitrary) return 1;
        if (z.Kind == VariantKind.Arbitrary) return -1;

        int aOrder = _variants[a.Root].Order;
        int zOrder = _variants[z.Root].Order;
        int byVariant = aOrder - zOrder;
        if (byVariant != 0) return byVariant;

        if (a.Kind == VariantKind.Compound && z.Kind == VariantKind.Compound)
        {
            int order = Compare(a.Inner, z.Inner);
            if (order != 0) return order;
            if (a.Modifier is not null && z.Modifier is not null)
                return string.CompareOrdinal(a.Modifier.Value, z.Modifier.Value) < 0 ? -1 : 1;
            if (a.Modifier is not null) return 1;
            if (z.Modifier is not null) return -1;
            return 0;
        }

        if (_compareFns.TryGetValue(aOrder, out Comparison<Variant>? compareFn))
            return compareFn(a, z);

        if (a.Root != z.Root)
            return string.CompareOrdinal(a.Root, z.Root) < 0 ? -1 : 1;

        // Variants without a value first, arbitrary values last.
        if (a.Value is null) return z.Value is null ? 0 : -1;
        if (z.Value is null) return 1;
        if (a.Value.IsArbitrary && !z.Value.IsArbitrary) return 1;
        if (!a.Value.IsArbitrary && z.Value.IsArbitrary) return -1;
        int c = string.CompareOrdinal(a.Value.Value, z.Value.Value);
        return c == 0 ? 0 : c < 0 ? -1 : 1;
    }

    /// <summary>Nothing is cached per candidate here yet; kept for the design system's trim.</summary>
    public void ClearCaches()
    {
    }

    /// <summary>
    /// What a list of selectors produces: conditional at-rules (@media, @supports, @container)
    /// and plain style rules compound; other at-rules and pseudo-elements never do.
    /// </summary>
    public static Compounds GetCompounds(IEnumerable<string> selectors)
    {
        Compounds compounds = Compounds.Never;
        foreach (string sel in selectors)
        {
            if (sel.Length > 0 && sel[0] == '@')
            {
                if (!sel.StartsWith("@media", StringComparison.Ordinal)
                    && !sel.StartsWith("@supports", StringComparison.Ordinal)
                    && !sel.StartsWith("@container", StringComparison.Ordinal))
                    return Compounds.Never;
                compounds |= Compounds.AtRules;
                continue;
            }
            if (sel.Contains("::", StringComparison.Ordinal))
                return Compounds.Never;
            compounds |= Compounds.StyleRules;
        }
        return compounds;
    }

    private void Set(string name, VariantKind kind, Func<AstNode, Variant, bool> apply, Compounds compoundsWith, Compounds compounds)
    {
        if (_variants.TryGetValue(name, out VariantEntry? existing))
        {
            // Re-registering (e.g. @custom-variant over a core variant) keeps the original order.
            existing.Kind = kind;
            existing.ApplyFn = apply;
            existing.Compounds = compounds;
            existing.CompoundsWith = compoundsWith;
            return;
        }

        _lastOrder = NextOrder();
        _variants[name] = new VariantEntry
        {
            Kind = kind,
            Order = _lastOrder,
            ApplyFn = apply,
            CompoundsWith = compoundsWith,
            Compounds = compounds,
        };
        _keys.Add(name);
    }

    private int NextOrder() => _groupOrder ?? _lastOrder + 1;
}
