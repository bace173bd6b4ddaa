/*
 * Builds Tailwind class strings from a base class, variant axes and compound rules, and memoizes
 * them. The untyped Cva takes string-keyed props: Invoke derives a cache key from them, on a miss
 * builds base, axis and compound classes with Compose and passes the result through
 * TailwindMerge.Cn, then merges any className on top without caching that last step. The generic
 * Cva classes do the same over one to three enum axes. Their constructors wrap the composition in
 * a closure, and each distinct argument combination is computed once under a lock.
 */
using System.Text;

namespace JalleDor.Tailwind;

/// <summary>
/// Runtime class-variance-authority: a base class plus named variant axes
/// and compound variants (applied when <i>all</i> their conditions match).
/// The final merge resolves conflicts (e.g. <c>px-3</c> vs <c>px-4</c>).
/// </summary>
public sealed class Cva
{
    private readonly string _base;
    /// <summary>
    /// Snapshot of the axes in the dictionary's enumeration order; this order fixes both the order
    /// classes are appended in Compose and the segment order in CacheKey.
    /// </summary>
    private readonly KeyValuePair<string, IReadOnlyDictionary<string, string>>[] _variants;
    private readonly IReadOnlyList<CompoundVariant> _compounds;
    private readonly IReadOnlyDictionary<string, string> _defaults;
    /// <summary>
    /// False only when no variants dictionary was given; Compose then yields the base alone and
    /// every call shares the empty cache key.
    /// </summary>
    private readonly bool _hasVariants;
    /// <summary>
    /// Maps a CacheKey string to the composed and merged class string; guarded by _gate because
    /// Invoke may run on several threads.
    /// </summary>
    private readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public Cva(
        string @base,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? variants = null,
        IReadOnlyList<CompoundVariant>? compoundVariants = null,
        IReadOnlyDictionary<string, string>? defaultVariants = null)
    {
        _base = @base;
        // A passed but empty variants dictionary still counts as having variants, so compounds and
        // defaults are still evaluated.
        _hasVariants = variants is not null;
        var listed = new List<KeyValuePair<string, IReadOnlyDictionary<string, string>>>();
        if (variants is not null)
            foreach (var axis in variants) listed.Add(axis);
        _variants = listed.ToArray();
        _compounds = compoundVariants ?? Array.Empty<CompoundVariant>();
        _defaults = defaultVariants ?? new Dictionary<string, string>();
    }

    /// <param name="props">Variant axes to apply (default when null).</param>
    /// <param name="className">Extra class, appended last and merged in.</param>
    public string Invoke(IReadOnlyDictionary<string, string>? props = null, string? className = null)
    {
        // A cva composes its segments itself, so the cached string is merged
        // already and the trailing pass only runs for a real `className`.
        var key = CacheKey(props);
        string? cached;
        // The lookup and the store take the lock separately, so Compose runs unlocked and two
        // threads missing the same key may both compute it; the later write replaces the earlier
        // one.
        lock (_gate) { _ = _cache.TryGetValue(key, out cached); }
        if (cached is null)
        {
            // Only cached values pass through this merge; className is merged afterwards, so the
            // cache never depends on it.
            cached = TailwindMerge.Cn(Compose(props));
            lock (_gate)
            {
                // Bounded so high-cardinality props can't grow it without limit.
                if (_cache.Count < 4096) _cache[key] = cached;
            }
        }

        // An empty or null className returns the cached string as is; otherwise a second Cn call
        // puts className last.
        return string.IsNullOrEmpty(className) ? cached : TailwindMerge.Cn(cached, className);
    }

    /// <summary>
    /// The key records, per axis in _variants order, the prop value, a distinct marker for a
    /// present null, or another for an absent axis, each followed by a NUL separator. Then it adds
    /// key=value for every compound condition key present in props. With axes size and tone and
    /// props {size:"sm"}, the axis part is "sm", NUL, the absent marker, NUL.
    /// </summary>
    private string CacheKey(IReadOnlyDictionary<string, string>? props)
    {
        // Null, empty props or no variants all compose to the same defaults-only string, so they
        // share one key.
        if (props is null || props.Count == 0 || !_hasVariants) return "";

        var sb = new StringBuilder();
        foreach (var axis in _variants)
        {
            // A null value and an absent key get different markers because Compose treats them
            // differently: null suppresses the axis class, while absence falls back to the
            // default.
            sb.Append(props.TryGetValue(axis.Key, out var v) ? v ?? "\u0001" : "\u0002").Append('\0');
        }

        foreach (var compound in _compounds)
            foreach (var cond in compound.Conditions)
            {
                // Condition keys that are not axes still influence Compose, so they must be part
                // of the key; repeated keys across compounds are simply appended again.
                if (props.TryGetValue(cond.Key, out var v))
                    sb.Append(cond.Key).Append('=').Append(v ?? "\u0001").Append('\0');
            }

        return sb.ToString();
    }

    private string Compose(IReadOnlyDictionary<string, string>? props)
    {
        var sb = new StringBuilder();
        // Skips null or empty fragments and puts exactly one space between the ones it keeps.
        static void Add(string? s, StringBuilder b)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (b.Length > 0) b.Append(' ');
            b.Append(s);
        }

        Add(_base, sb);
        if (!_hasVariants) return sb.ToString();

        foreach (var axis in _variants)
        {
            // For a key that is present, null means no class for this axis and an empty string
            // means use the default; an absent key also uses the default. A value with no entry in
            // the axis dictionary adds nothing.
            var value = props is not null && props.TryGetValue(axis.Key, out var v)
                ? (v is null ? null : v.Length == 0 ? _defaults.GetValueOrDefault(axis.Key) : v)
                : _defaults.GetValueOrDefault(axis.Key);
            if (value is not null && axis.Value.TryGetValue(value, out var cls))
                Add(cls, sb);
        }

        // Compounds are checked in list order and append after all axis classes. A compound with
        // no conditions always matches.
        foreach (var compound in _compounds)
        {
            var all = true;
            foreach (var cond in compound.Conditions)
            {
                string? value = null;
                // Unlike the axis lookup, a key present in props is used even when it is null or
                // empty, so only absent keys fall back to defaults, and a null value makes the
                // compound fail.
                if (props is null || !props.TryGetValue(cond.Key, out value))
                    _defaults.TryGetValue(cond.Key, out value);
                // cond.Value lists the accepted values; the condition holds when the resolved
                // value is one of them.
                if (value is null || Array.IndexOf(cond.Value, value) < 0)
                {
                    all = false;
                    break;
                }
            }

            if (all) Add(compound.Class, sb);
        }

        return sb.ToString();
    }
}

/// <summary>
/// Typed cva over one enum axis; each value's merged class string is computed once.
/// </summary>
public sealed class Cva<T1> where T1 : struct, Enum
{
    /// <summary>
    /// Built once by the constructor, capturing the base, the axis dictionary and the compound
    /// list, and called at most once per enum value.
    /// </summary>
    private readonly Func<T1, string> _compute;
    private readonly Dictionary<T1, string> _cache = new();
    private readonly object _gate = new();

    public Cva(string @base, IReadOnlyDictionary<T1, string> first,
        IReadOnlyList<(Func<T1, bool> When, string Class)>? compound = null)
    {
        // Only the axis dictionary is required; a null compound list just means no compound
        // classes.
        if (first is null) throw new ArgumentNullException(nameof(first));

        _compute = a =>
        {
            // An enum value missing from the dictionary contributes null, which Join drops.
            var parts = new List<string?> { @base, first.TryGetValue(a, out var c) ? c : null };
            if (compound is not null)
                foreach (var (when, cls) in compound)
                    if (when(a)) parts.Add(cls);
            return TailwindMerge.Cn(Join(parts));
        };
    }

    public string Of(T1 first, string? className = null)
    {
        string? value;
        lock (_gate)
        {
            // Computation happens inside the lock, so concurrent callers with the same value wait
            // and exactly one result is stored per value.
            if (!_cache.TryGetValue(first, out value))
            {
                value = _compute(first);
                _cache[first] = value;
            }
        }

        // className is merged per call and never cached, as in the untyped Invoke.
        return string.IsNullOrEmpty(className) ? value : TailwindMerge.Cn(value, className);
    }

    /// <summary>
    /// Shared with the two- and three-axis forms; null or empty parts are skipped and the kept ones
    /// are joined with single spaces.
    /// </summary>
    internal static string Join(List<string?> parts)
    {
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(part);
        }

        return sb.ToString();
    }
}

/// <summary>
/// Typed cva over two enum axes; each combination's merged class string is computed once.
/// </summary>
public sealed class Cva<T1, T2> where T1 : struct, Enum where T2 : struct, Enum
{
    /// <summary>
    /// Closure over base, both axis dictionaries and the compound list; it runs once per (first,
    /// second) pair.
    /// </summary>
    private readonly Func<T1, T2, string> _compute;
    private readonly Dictionary<(T1, T2), string> _cache = new();
    private readonly object _gate = new();

    /// <summary>
    /// Each axis is looked up separately, so a missing entry on one axis only drops that axis's
    /// class.
    /// </summary>
    public Cva(string @base, IReadOnlyDictionary<T1, string> first, IReadOnlyDictionary<T2, string> second,
        IReadOnlyList<(Func<T1, T2, bool> When, string Class)>? compound = null)
    {
        if (first is null) throw new ArgumentNullException(nameof(first));
        if (second is null) throw new ArgumentNullException(nameof(second));

        _compute = (a, b) =>
        {
            var parts = new List<string?>
            {
                @base,
                first.TryGetValue(a, out var c1) ? c1 : null,
                second.TryGetValue(b, out var c2) ? c2 : null,
            };
            if (compound is not null)
                foreach (var (when, cls) in compound)
                    if (when(a, b)) parts.Add(cls);
            // Reuses the one-axis Join so empty parts are skipped in the same way.
            return TailwindMerge.Cn(Cva<T1>.Join(parts));
        };
    }

    public string Of(T1 first, T2 second, string? className = null)
    {
        string? value;
        lock (_gate)
        {
            // The tuple of both enum values is the cache key; the lock covers both lookup and
            // computation.
            if (!_cache.TryGetValue((first, second), out value))
            {
                value = _compute(first, second);
                _cache[(first, second)] = value;
            }
        }

        return string.IsNullOrEmpty(className) ? value : TailwindMerge.Cn(value, className);
    }
}

/// <summary>
/// Typed cva over three enum axes; each combination's merged class string is computed once.
/// </summary>
public sealed class Cva<T1, T2, T3> where T1 : struct, Enum where T2 : struct, Enum where T3 : struct, Enum
{
    /// <summary>
    /// Closure over base, three axis dictionaries and the compound list; it runs once per (first,
    /// second, third) combination.
    /// </summary>
    private readonly Func<T1, T2, T3, string> _compute;
    private readonly Dictionary<(T1, T2, T3), string> _cache = new();
    private readonly object _gate = new();

    public Cva(string @base, IReadOnlyDictionary<T1, string> first, IReadOnlyDictionary<T2, string> second,
        IReadOnlyDictionary<T3, string> third,
        IReadOnlyList<(Func<T1, T2, T3, bool> When, string Class)>? compound = null)
    {
        if (first is null) throw new ArgumentNullException(nameof(first));
        if (second is null) throw new ArgumentNullException(nameof(second));
        if (third is null) throw new ArgumentNullException(nameof(third));

        // Builds base plus up to three axis classes, then every compound class whose predicate
        // holds, and passes the joined string to Cn.
        _compute = (a, b, c) =>
        {
            var parts = new List<string?>
            {
                @base,
                first.TryGetValue(a, out var c1) ? c1 : null,
                second.TryGetValue(b, out var c2) ? c2 : null,
                third.TryGetValue(c, out var c3) ? c3 : null,
            };
            if (compound is not null)
                foreach (var (when, cls) in compound)
                    if (when(a, b, c)) parts.Add(cls);
            return TailwindMerge.Cn(Cva<T1>.Join(parts));
        };
    }

    public string Of(T1 first, T2 second, T3 third, string? className = null)
    {
        string? value;
        lock (_gate)
        {
            // Same pattern as the smaller forms: compute inside the lock, store under the tuple of
            // all three values.
            if (!_cache.TryGetValue((first, second, third), out value))
            {
                value = _compute(first, second, third);
                _cache[(first, second, third)] = value;
            }
        }

        return string.IsNullOrEmpty(className) ? value : TailwindMerge.Cn(value, className);
    }
}
