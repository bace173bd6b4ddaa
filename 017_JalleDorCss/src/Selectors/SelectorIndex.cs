using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// Selector-keyed indexes around a consumer stylesheet, yielding candidate rules for an element in
/// essentially constant time instead of looping through all of them.
///
/// Each selector is filed by its "selector subject": the rightmost compound a matching element
/// must itself satisfy, which is what pins an element to an index bucket. The subject is placed
/// under the most specific constraint it carries, in part name &gt; id &gt; class &gt; tag &gt; parent class &gt; universal order
/// (a selector matching #footer must be claimed by the #footer bucket or it is never even tested -
/// a parent-class constraint (.frame &gt; UTF) is deliberately ranked below that and above the
/// universal bucket).
/// Lookup vends the buckets an element could possibly match: its id bucket, each of its classes,
/// its type, each part name it exposes, its parent's classes (for direct-child
/// selectors) and every universal-subject selector. Distinct buckets are disjoint, so every
/// candidate surfaces exactly once; the caller still applies the usual specificity and source
/// order resolution. Candidates come back in ascending source order, the order every consumer expects.
/// </summary>
public sealed class SelectorIndex<T>
{
    private enum BucketKind
    {
        Id,
        Class,
        Tag,
        Part,
        ParentClass,
        Universal
    }

    /// <summary>
    /// One stored rule. Add computes its flags once, and MatchSpan reads them as pre-filters before
    /// the selector matcher.
    /// </summary>
    public sealed class Entry
    {
        internal readonly AncestorFilterHashes AncestorHashes;
        internal readonly PseudoStates RequiredStates;
        internal readonly PseudoElementKind TargetPseudo;
        internal readonly bool ExactBucketMatch;
        internal readonly bool ContainsHas;
        internal readonly bool RequiresRoot;
        internal readonly bool RequiresNonClassAttr;
        internal Entry(
            ComplexSelector selector,
            T value,
            int order,
            PseudoStates requiredStates,
            PseudoElementKind targetPseudo,
            bool exactBucketMatch,
            bool requiresRoot,
            bool requiresNonClassAttr)
        {
            this.Selector = selector;
            this.Value = value;
            this.Order = order;
            // AncestorHashes and ContainsHas are read from the selector at construction, so the
            // matching loop uses plain fields.
            this.AncestorHashes = selector.AncestorHashes;
            this.RequiredStates = requiredStates;
            this.TargetPseudo = targetPseudo;
            this.ExactBucketMatch = exactBucketMatch;
            this.RequiresRoot = requiresRoot;
            this.RequiresNonClassAttr = requiresNonClassAttr;
            this.ContainsHas = selector.ContainsHas;
        }
        public ComplexSelector Selector { get; }
        public T Value { get; }
        public int Order { get; }
        public Specificity Specificity => this.Selector.Specificity;
    }

    /// <summary>
    /// One partition of the rules: those that apply to the element itself (including "<c>::part()</c>"
    /// subjects) and those targeting a pseudo-element. Lookup only ever asks about one element at a time -
    /// either the real one or a specific pseudo-element box - so splitting by that essential property
    /// keeps each live query away from the other partition's rules. The two buckets behave exactly alike;
    /// only the pseudo-element filter differs.
    /// </summary>
    private sealed class Buckets
    {
        public readonly Dictionary<string, List<Entry>> Ids = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Entry>> Classes = new(StringComparer.Ordinal);
        /// <summary>
        /// Tag names compare ASCII case-insensitively, and every other key compares ordinally.
        /// </summary>
        public readonly Dictionary<string, List<Entry>> Tags = new(AsciiCase.Comparer);
        public readonly Dictionary<string, List<Entry>> Parts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, List<Entry>> ParentClasses = new(StringComparer.Ordinal);
        public readonly List<Entry> Universal = new();

        private HashSet<string>? _classBreakers, _tagBreakers, _parentClassBreakers;
        private FrozenSet<string>? _frozenClassBreakers, _frozenTagBreakers, _frozenParentClassBreakers;
        private bool _universalBreaker;

        public void Add(BucketKind kind, string key, Entry entry, bool isSharingBreaker)
        {
            // Adding after Freeze drops the frozen copies. Lookups then fall back to the live
            // dictionaries and see the new entry at once, and the next Freeze rebuilds the copies.
            // The mutable maps and breaker sets hold the real data throughout.
            if (_frozen)
            {
                _frozen = false;
                _frozenIds = _frozenClasses = _frozenTags = _frozenParts = _frozenParentClasses = null;
                _frozenUniversal = null;
                _frozenClassBreakers = _frozenTagBreakers = _frozenParentClassBreakers = null;
            }
            switch (kind)
            {
                case BucketKind.Id:
                    AddTo(this.Ids, key, entry);
                    break;
                case BucketKind.Class:
                    AddTo(this.Classes, key, entry);
                    // Breakers are recorded only for class, tag, parent-class and universal keys.
                    // Id and Part entries never mark one, whatever isSharingBreaker says.
                    if (isSharingBreaker)
                        (_classBreakers ??= new HashSet<string>(StringComparer.Ordinal)).Add(key);
                    break;
                case BucketKind.Tag:
                    AddTo(this.Tags, key, entry);
                    if (isSharingBreaker)
                        (_tagBreakers ??= new HashSet<string>(AsciiCase.Comparer)).Add(key);
                    break;
                case BucketKind.Part:
                    AddTo(this.Parts, key, entry);
                    break;
                case BucketKind.ParentClass:
                    AddTo(this.ParentClasses, key, entry);
                    if (isSharingBreaker)
                        (_parentClassBreakers ??= new HashSet<string>(StringComparer.Ordinal)).Add(key);
                    break;
                default:
                    this.Universal.Add(entry);
                    if (isSharingBreaker)
                        _universalBreaker = true;
                    break;
            }
        }

        private bool _frozen;
        private FrozenDictionary<string, Entry[]>? _frozenIds, _frozenClasses, _frozenTags, _frozenParts, _frozenParentClasses;
        private Entry[]? _frozenUniversal;

        public void Freeze()
        {
            // After an Add has reset _frozen, calling Freeze again rebuilds everything.
            if (_frozen) return;
            // Empty maps freeze to null, so lookups skip them with a single test.
            _frozenIds = Ids.Count > 0 ? FreezeMap(Ids, StringComparer.Ordinal) : null;
            _frozenClasses = Classes.Count > 0 ? FreezeMap(Classes, StringComparer.Ordinal) : null;
            _frozenTags = Tags.Count > 0 ? FreezeMap(Tags, AsciiCase.Comparer) : null;
            _frozenParts = Parts.Count > 0 ? FreezeMap(Parts, StringComparer.Ordinal) : null;
            _frozenParentClasses = ParentClasses.Count > 0 ? FreezeMap(ParentClasses, StringComparer.Ordinal) : null;
            // The universal bucket always gets an array, empty when it holds no rules.
            _frozenUniversal = Universal.Count > 0 ? Universal.ToArray() : Array.Empty<Entry>();
            _frozenClassBreakers = _classBreakers is { Count: > 0 } cb ? cb.ToFrozenSet(StringComparer.Ordinal) : null;
            _frozenTagBreakers = _tagBreakers is { Count: > 0 } tb ? tb.ToFrozenSet(AsciiCase.Comparer) : null;
            _frozenParentClassBreakers = _parentClassBreakers is { Count: > 0 } pb ? pb.ToFrozenSet(StringComparer.Ordinal) : null;
            _frozen = true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CanShareStyle(StyleElement element)
        {
            // A breaking rule in the universal bucket applies to every element, so no element may
            // share.
            if (_universalBreaker) return false;
            if (_frozen)
            {
                // Only tag, class and parent-class breakers can block sharing here, since Id and
                // Part keys never record any.
                if (_frozenTagBreakers is not null && _frozenTagBreakers.Contains(element.Tag))
                    return false;
                if (_frozenClassBreakers is not null && HasAnyBreaker(_frozenClassBreakers, element.Classes))
                    return false;
                if (_frozenParentClassBreakers is not null)
                {
                    var p = element.Parent;
                    if (p is not null && HasAnyBreaker(_frozenParentClassBreakers, p.Classes))
                        return false;
                }
                return true;
            }
            if (_tagBreakers is not null && _tagBreakers.Contains(element.Tag))
                return false;
            if (_classBreakers is not null && HasAnyBreaker(_classBreakers, element.Classes))
                return false;
            if (_parentClassBreakers is not null)
            {
                var p = element.Parent;
                if (p is not null && HasAnyBreaker(_parentClassBreakers, p.Classes))
                    return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool HasAnyBreaker(FrozenSet<string> breakers, IReadOnlyList<string> classes)
        {
            // An array is walked directly to avoid an interface call per item, while other lists
            // go through IReadOnlyList. Both overloads do the same work, one for the frozen sets
            // and one for the live sets.
            if (classes is string[] a)
            {
                for (int i = 0; i < a.Length; i++)
                    if (breakers.Contains(a[i]))
                        return true;
                return false;
            }
            int n = classes.Count;
            for (int i = 0; i < n; i++)
                if (breakers.Contains(classes[i]))
                    return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool HasAnyBreaker(HashSet<string> breakers, IReadOnlyList<string> classes)
        {
            if (classes is string[] a)
            {
                for (int i = 0; i < a.Length; i++)
                    if (breakers.Contains(a[i]))
                        return true;
                return false;
            }
            int n = classes.Count;
            for (int i = 0; i < n; i++)
                if (breakers.Contains(classes[i]))
                    return true;
            return false;
        }

        private static FrozenDictionary<string, Entry[]> FreezeMap(Dictionary<string, List<Entry>> map, IEqualityComparer<string> comparer)
        {
            var pairs = new KeyValuePair<string, Entry[]>[map.Count];
            int i = 0;
            foreach (var kv in map)
                pairs[i++] = new KeyValuePair<string, Entry[]>(kv.Key, kv.Value.ToArray());
            return pairs.ToFrozenDictionary(comparer);
        }

        public void Collect(StyleElement element, List<Entry> result)
        {
            if (_frozen)
            {
                if (_frozenIds is not null)
                {
                    var id = element.Id;
                    if (id is not null && _frozenIds.TryGetValue(id, out var arr))
                        result.AddRange(arr);
                }
                if (_frozenClasses is not null)
                {
                    var classes = element.Classes;
                    int n = classes.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var cls = classes[i];
                        // The i == 0 test skips the scan because the first value has nothing
                        // before it. Without the duplicate check, class="a a" would add bucket "a"
                        // twice.
                        if (_frozenClasses.TryGetValue(cls, out var arr) &&
                            (i == 0 || !IsDuplicate(classes, i)))
                            result.AddRange(arr);
                    }
                }
                if (_frozenTags is not null && _frozenTags.TryGetValue(element.Tag, out var tagArr))
                    result.AddRange(tagArr);
                if (_frozenParts is not null)
                {
                    var parts = element.Parts;
                    int n = parts.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var part = parts[i];
                        if (_frozenParts.TryGetValue(part, out var arr) &&
                            (i == 0 || !IsDuplicate(parts, i)))
                            result.AddRange(arr);
                    }
                }
                if (_frozenParentClasses is not null)
                {
                    var parent = element.Parent;
                    if (parent is not null)
                    {
                        var parentClasses = parent.Classes;
                        int n = parentClasses.Count;
                        for (int i = 0; i < n; i++)
                        {
                            var cls = parentClasses[i];
                            if (_frozenParentClasses.TryGetValue(cls, out var arr) &&
                                (i == 0 || !IsDuplicate(parentClasses, i)))
                                result.AddRange(arr);
                        }
                    }
                }
                var universal = _frozenUniversal;
                if (universal is not null && universal.Length > 0)
                    result.AddRange(universal);
                return;
            }

            if (this.Ids.Count > 0 && element.Id is { } elementId &&
                this.Ids.TryGetValue(elementId, out var idBucket))
            {
                result.AddRange(idBucket);
            }
            if (this.Classes.Count > 0)
            {
                var classes = element.Classes;
                int n = classes.Count;
                for (int i = 0; i < n; i++)
                {
                    var cls = classes[i];
                    if (this.Classes.TryGetValue(cls, out var bucket) &&
                        (i == 0 || !IsDuplicate(classes, i)))
                    {
                        result.AddRange(bucket);
                    }
                }
            }
            if (this.Tags.Count > 0 && this.Tags.TryGetValue(element.Tag, out var tagBucket))
                result.AddRange(tagBucket);
            if (this.Parts.Count > 0)
            {
                var parts = element.Parts;
                int n = parts.Count;
                for (int i = 0; i < n; i++)
                {
                    var part = parts[i];
                    if (this.Parts.TryGetValue(part, out var bucket) &&
                        (i == 0 || !IsDuplicate(parts, i)))
                    {
                        result.AddRange(bucket);
                    }
                }
            }
            if (this.ParentClasses.Count > 0)
            {
                var parent = element.Parent;
                if (parent is not null)
                {
                    var parentClasses = parent.Classes;
                    int n = parentClasses.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var cls = parentClasses[i];
                        if (this.ParentClasses.TryGetValue(cls, out var bucket) &&
                            (i == 0 || !IsDuplicate(parentClasses, i)))
                        {
                            result.AddRange(bucket);
                        }
                    }
                }
            }
            if (this.Universal.Count > 0)
                result.AddRange(this.Universal);
        }

        /// <summary>
        /// Walk every member bucket, keeping only the rules whose pseudo-element filter accepts the
        /// element: a rule whose subject targets a pseudo-element belongs to it alone, while the rest
        /// apply to the real element and to nothing else.
        /// </summary>
        public void CollectMatches<TFilter>(
            StyleElement element,
            List<Entry> result,
            PseudoElementKind pseudoElement,
            ref HasMatchCache? hasCache,
            AncestorBloomFilter? ancestorBloom,
            ref TFilter filter,
            out bool evaluatedHas)
            where TFilter : struct, IEntryFilter<T>
        {
            evaluatedHas = false;
            var states = element.States;
            if (_frozen)
            {
                if (_frozenIds is not null)
                {
                    var id = element.Id;
                    if (id is not null && _frozenIds.TryGetValue(id, out var arr))
                        MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                }
                if (_frozenClasses is not null)
                {
                    var classes = element.Classes;
                    // List<string> and string[] class lists are walked as spans, and any other
                    // list goes through the indexer. The list must not change during the walk.
                    if (classes is List<string> classList)
                    {
                        var span = CollectionsMarshal.AsSpan(classList);
                        for (int i = 0; i < span.Length; i++)
                        {
                            var cls = span[i];
                            if (_frozenClasses.TryGetValue(cls, out var arr) &&
                                (i == 0 || !IsDuplicateSpan(span, i)))
                                MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                        }
                    }
                    else if (classes is string[] array)
                    {
                        var span = (ReadOnlySpan<string>)array;
                        for (int i = 0; i < span.Length; i++)
                        {
                            var cls = span[i];
                            if (_frozenClasses.TryGetValue(cls, out var arr) &&
                                (i == 0 || !IsDuplicateSpan(span, i)))
                                MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                        }
                    }
                    else
                    {
                        int n = classes.Count;
                        for (int i = 0; i < n; i++)
                        {
                            var cls = classes[i];
                            if (_frozenClasses.TryGetValue(cls, out var arr) &&
                                (i == 0 || !IsDuplicate(classes, i)))
                                MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                        }
                    }
                }
                if (_frozenTags is not null && _frozenTags.TryGetValue(element.Tag, out var tagArr))
                    MatchSpan(tagArr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                if (_frozenParts is not null)
                {
                    var parts = element.Parts;
                    int n = parts.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var part = parts[i];
                        if (_frozenParts.TryGetValue(part, out var arr) &&
                            (i == 0 || !IsDuplicate(parts, i)))
                            MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                    }
                }
                if (_frozenParentClasses is not null)
                {
                    var parent = element.Parent;
                    if (parent is not null)
                    {
                        var parentClasses = parent.Classes;
                        if (parentClasses is string[] array)
                        {
                            var span = (ReadOnlySpan<string>)array;
                            for (int i = 0; i < span.Length; i++)
                            {
                                var cls = span[i];
                                if (_frozenParentClasses.TryGetValue(cls, out var arr) &&
                                    (i == 0 || !IsDuplicateSpan(span, i)))
                                    MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                            }
                        }
                        else
                        {
                            int n = parentClasses.Count;
                            for (int i = 0; i < n; i++)
                            {
                                var cls = parentClasses[i];
                                if (_frozenParentClasses.TryGetValue(cls, out var arr) &&
                                    (i == 0 || !IsDuplicate(parentClasses, i)))
                                    MatchSpan(arr, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                            }
                        }
                    }
                }
                var universalRules = _frozenUniversal;
                if (universalRules is not null && universalRules.Length > 0)
                    MatchSpan(universalRules, element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                return;
            }

            if (this.Ids.Count > 0 && element.Id is { } elementId &&
                this.Ids.TryGetValue(elementId, out var idBucket))
            {
                // The span views the live bucket list itself, so Add must not run while a lookup
                // is in progress.
                MatchSpan(CollectionsMarshal.AsSpan(idBucket), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
            }
            if (this.Classes.Count > 0)
            {
                var classes = element.Classes;
                int n = classes.Count;
                for (int i = 0; i < n; i++)
                {
                    var cls = classes[i];
                    if (this.Classes.TryGetValue(cls, out var bucket) &&
                        (i == 0 || !IsDuplicate(classes, i)))
                    {
                        MatchSpan(CollectionsMarshal.AsSpan(bucket), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                    }
                }
            }
            if (this.Tags.Count > 0 && this.Tags.TryGetValue(element.Tag, out var tagBucket))
                MatchSpan(CollectionsMarshal.AsSpan(tagBucket), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
            if (this.Parts.Count > 0)
            {
                var parts = element.Parts;
                int n = parts.Count;
                for (int i = 0; i < n; i++)
                {
                    var part = parts[i];
                    if (this.Parts.TryGetValue(part, out var bucket) &&
                        (i == 0 || !IsDuplicate(parts, i)))
                    {
                        MatchSpan(CollectionsMarshal.AsSpan(bucket), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                    }
                }
            }
            if (this.ParentClasses.Count > 0)
            {
                var parent = element.Parent;
                if (parent is not null)
                {
                    var parentClasses = parent.Classes;
                    int n = parentClasses.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var cls = parentClasses[i];
                        if (this.ParentClasses.TryGetValue(cls, out var bucket) &&
                            (i == 0 || !IsDuplicate(parentClasses, i)))
                        {
                            MatchSpan(CollectionsMarshal.AsSpan(bucket), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
                        }
                    }
                }
            }
            if (this.Universal.Count > 0)
                MatchSpan(CollectionsMarshal.AsSpan(this.Universal), element, states, pseudoElement, result, ref hasCache, ancestorBloom, ref filter, ref evaluatedHas);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void MatchSpan<TFilter>(
            ReadOnlySpan<Entry> entries,
            StyleElement element,
            PseudoStates states,
            PseudoElementKind pseudoElement,
            List<Entry> result,
            ref HasMatchCache? hasCache,
            AncestorBloomFilter? ancestorBloom,
            ref TFilter filter,
            ref bool evaluatedHas)
            where TFilter : struct, IEntryFilter<T>
        {
            // These are read once per bucket rather than once per entry.
            bool isRoot = element.IsRoot;
            bool plainForSharing = element.IsPlainForStyleSharing;
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                // The cheapest checks come first, and the full matcher runs only for entries that
                // pass all of them.
                if (!filter.Accept(entry.Value))
                    continue;
                // Every required state bit must be set. Example: RequiredStates = Hover|Focus with
                // an element only in Hover gives Hover, which differs, so the entry is skipped
                // before any matching.
                if ((states & entry.RequiredStates) != entry.RequiredStates)
                    continue;
                // The target must match exactly. A real-element query (None) rejects ::before
                // rules, and a ::before query rejects real-element rules.
                if (entry.TargetPseudo != pseudoElement)
                    continue;
                if (entry.RequiresRoot && !isRoot)
                    continue;
                // The entry is skipped without matching when the element reports itself plain for
                // style sharing. This is correct only while such an element can never satisfy a
                // non-class attribute selector in the subject.
                if (entry.RequiresNonClassAttr && plainForSharing)
                    continue;
                // An exact entry holds nothing beyond its bucket key, universal selectors and
                // state pseudo-classes, all in one compound. The bucket lookup and the state and
                // pseudo-element checks above already prove the match, so the ancestor filter and
                // the matcher are skipped.
                if (entry.ExactBucketMatch)
                {
                    result.Add(entry);
                    continue;
                }
                // An H0 of zero means the selector recorded no ancestor hashes, so there is
                // nothing to test. A false answer from the filter proves a required ancestor is
                // absent. A true answer may be wrong, so the entry still goes to the matcher.
                if (ancestorBloom is not null && entry.AncestorHashes.H0 != 0 &&
                    !ancestorBloom.MayContainAll(entry.AncestorHashes))
                {
                    continue;
                }
                bool matched;
                if (entry.ContainsHas)
                {
                    // The cache is created only when a :has() rule reaches the matcher. Because it
                    // is passed by ref, later buckets of the same lookup reuse it. The public
                    // overloads take it by value, so a cache created here never reaches their
                    // caller.
                    hasCache ??= new HasMatchCache();
                    matched = SelectorMatcher.Matches(entry.Selector, element, pseudoElement, hasCache, out bool evaluated);
                    if (evaluated)
                        evaluatedHas = true;
                }
                else
                {
                    matched = SelectorMatcher.Matches(entry.Selector, element, pseudoElement, hasCache);
                }
                if (matched)
                    result.Add(entry);
            }
        }
    }

    private readonly Buckets _normal = new();
    private readonly Buckets _pseudo = new();

    public int Count { get; private set; }
    /// <summary>
    /// Becomes true once any entry records ancestor hashes, and stays true.
    /// </summary>
    internal bool HasAncestorHashes { get; private set; }
    /// <summary>
    /// Counts universal rules in both partitions.
    /// </summary>
    public int UniversalCount => _normal.Universal.Count + _pseudo.Universal.Count;

    /// <summary>
    /// Each partition rebuilds its frozen view only if an Add has happened since its last Freeze.
    /// </summary>
    internal void Freeze()
    {
        _normal.Freeze();
        _pseudo.Freeze();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool CanShareStyle(StyleElement element)
    {
        // Only the real-element partition is asked, because pseudo-element rules never record
        // breakers.
        return _normal.CanShareStyle(element);
    }

    public Entry Add(ComplexSelector selector, T value)
    {
        if (selector is null) throw new ArgumentNullException(nameof(selector));

        var (kind, key) = KeyOf(selector);
        var subjectPseudo = selector.PseudoElement?.PseudoElement ?? PseudoElementKind.None;
        // ::part() rules style the element that exposes the part. They are stored with no target
        // pseudo-element, so they answer queries for the real element.
        var effectiveTargetPseudo = subjectPseudo == PseudoElementKind.Part
            ? PseudoElementKind.None
            : subjectPseudo;
        ExtractSubjectFastPath(
            selector,
            kind,
            key,
            effectiveTargetPseudo,
            out var requiredStates,
            out var exactBucketMatch,
            out var requiresRoot,
            out var requiresNonClassAttr);
        // Count doubles as source order. Each entry takes the next value, so orders are unique and
        // rise in the order rules are added.
        var entry = new Entry(selector, value, this.Count++, requiredStates, effectiveTargetPseudo, exactBucketMatch, requiresRoot, requiresNonClassAttr);
        if (entry.AncestorHashes.H0 != 0)
            HasAncestorHashes = true;
        bool targetsPseudoElement = TargetsPseudoElement(selector);
        // Pseudo-element rules go to _pseudo and never record a breaker, because CanShareStyle
        // consults only _normal.
        bool isBreaker = !targetsPseudoElement && IsSharingBreaker(selector);
        (targetsPseudoElement ? _pseudo : _normal).Add(kind, key, entry, isBreaker);
        return entry;
    }

    private static bool SubjectImpossibleForPlainElement(CompoundSelector subject)
    {
        if (subject.PseudoElement is { PseudoElement: PseudoElementKind.Part })
            return true;
        var pseudos = subject.Selectors;
        for (int i = 0; i < pseudos.Count; i++)
        {
            var pseudo = pseudos[i];
            if (pseudo is IdSelector)
                return true;
            if (pseudo is PseudoClassSelector { PseudoClass: PseudoClass.Root })
                return true;
            if (pseudo is not AttributeSelector attr)
                continue;
            // A class attribute selector does not rule out a plain element.
            if (AsciiCase.EqualsIgnoreCase(attr.Name, "class"))
                continue;
            if (IsScopedCssAttribute(attr))
                continue;
            return true;
        }
        return false;
    }

    private static bool IsScopedCssAttribute(AttributeSelector attr)
    {
        // Example: "aw-" followed by eight more characters is 11 long. Any other length, or any
        // operator other than Exists, does not qualify.
        return attr.Operator == AttributeOperator.Exists &&
               attr.Name.Length == "aw-".Length + 8 &&
               attr.Name.StartsWith("aw-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSharingBreaker(ComplexSelector selector)
    {
        // Selectors whose subject can never match a plain element (#x, :root, [any non-class attr],
        // ::part()) are unreachable from CollectMatches for StyleElement and therefore "lock" is
        // irrelevant. Their booleans would otherwise poison every unrelated rule with the same key.
        if (SubjectImpossibleForPlainElement(selector.Subject))
            return false;
        return IsSharingBreakerInner(selector, 0);
    }

    private static bool IsSharingBreakerInner(ComplexSelector selector, int depth)
    {
        // Nesting deeper than this counts as breaking. The cost is lost sharing, never a wrong
        // shared style.
        if (depth > 8) return true;
        var combs = selector.Combinators;
        for (int i = 0; i < combs.Count; i++)
        {
            var c = combs[i];
            // Sibling combinators make a style depend on neighbours, which elements sharing a
            // style need not have in common. Descendant and child combinators do not break by
            // themselves, but their compounds are still checked below.
            if (c == Combinator.NextSibling || c == Combinator.SubsequentSibling)
                return true;
        }
        var compounds = selector.Compounds;
        for (int i = 0; i < compounds.Count; i++)
        {
            if (CompoundHasSharingBreaker(compounds[i], depth))
                return true;
        }
        return false;
    }

    /// <summary>True if the compound makes an element's style depend on more than the keys its bucket shares.
    /// <list type="bullet">
    /// <item>Never breaking: <see cref="TypeSelector"/>, <see cref="UniversalSelector"/>,
    ///   <see cref="IdSelector"/>, <see cref="ClassSelector"/>, <see cref="AttributeSelector"/> on any
    ///   attribute other than "<c>class</c>", state pseudo-classes and "<c>:root</c>".</item>
    /// <item>Breaking: a pseudo-element, a "<c>class</c>" attribute selector, any other pseudo-class,
    ///   a <see cref="LogicalSelector"/> or <see cref="NestingSelector"/> with a breaking argument
    ///   (or a nesting selector without a parent), and any other simple selector.</item>
    /// </list></summary>
    private static bool CompoundHasSharingBreaker(CompoundSelector compound, int depth)
    {
        if (compound.PseudoElement is { PseudoElement: not PseudoElementKind.None })
            return true;
        var selectors = compound.Selectors;
        for (int i = 0; i < selectors.Count; i++)
        {
            switch (selectors[i])
            {
                case TypeSelector:
                case UniversalSelector:
                case IdSelector:
                case ClassSelector:
                    continue;
                case AttributeSelector attr:
                    if (!AsciiCase.EqualsIgnoreCase(attr.Name, "class"))
                        continue;
                    return true;
                case PseudoClassSelector pseudo:
                    // This relies on the PseudoClass enum declaring the state pseudo-classes (the
                    // ones ToStateBit maps) at or before PlaceholderShown. A member declared ahead
                    // of PlaceholderShown would be treated as never breaking.
                    if (pseudo.PseudoClass <= PseudoClass.PlaceholderShown
                        || pseudo.PseudoClass == PseudoClass.Root)
                        continue;
                    return true;
                case LogicalSelector logical:
                    // Each branch is checked at depth + 1, so the cap of 8 bounds recursion
                    // through nested lists.
                    foreach (var branch in logical.Arguments.Selectors)
                    {
                        if (IsSharingBreakerInner(branch, depth + 1))
                            return true;
                    }
                    continue;
                case NestingSelector nesting:
                    if (nesting.Parent is null)
                        return true;
                    foreach (var branch in nesting.Parent.Selectors)
                    {
                        if (IsSharingBreakerInner(branch, depth + 1))
                            return true;
                    }
                    continue;
                default:
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Add every branch of a selector list.
    /// </summary>
    public void Add(SelectorList list, T value)
    {
        if (list is null) throw new ArgumentNullException(nameof(list));
        foreach (var selector in list.Selectors)
            Add(selector, value);
    }

    private static void AddTo(Dictionary<string, List<Entry>> map, string key, Entry entry)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = new List<Entry>();
        list.Add(entry);
    }

    private static PseudoStates ToStateBit(PseudoClass pc) => pc switch
    {
        PseudoClass.Hover => PseudoStates.Hover,
        PseudoClass.Active => PseudoStates.Active,
        PseudoClass.Focus => PseudoStates.Focus,
        PseudoClass.FocusVisible => PseudoStates.FocusVisible,
        PseudoClass.FocusWithin => PseudoStates.FocusWithin,
        PseudoClass.Disabled => PseudoStates.Disabled,
        PseudoClass.Checked => PseudoStates.Checked,
        PseudoClass.PlaceholderShown => PseudoStates.PlaceholderShown,
        _ => PseudoStates.None
    };

    /// Extracts the requiredStates and exactBucketMatch flags for the entry based on the selector structure.
    /// The fast path applies only when the selector contains exactly ONE compound and that
    /// compound's selectors are limited to the same constraint that formed the bucket key
    /// (universal / state-pseudo / exact-value class|id|type).
    /// Everything else (:is, :not, :has, :root, attributes, combinators, multiple classes etc.) falls back to full matching.
    private static void ExtractSubjectFastPath(
        ComplexSelector selector,
        BucketKind kind,
        string key,
        PseudoElementKind targetPseudo,
        out PseudoStates requiredStates,
        out bool exactBucketMatch,
        out bool requiresRoot,
        out bool requiresNonClassAttr)
    {
        requiredStates = PseudoStates.None;
        requiresRoot = false;
        requiresNonClassAttr = false;
        var subject = selector.Subject;
        // The fast path needs a single compound, with no ancestors or siblings to check, and a
        // bucket key the subject itself carries. A ParentClass key lives on the parent and a Part
        // key on ::part(), so the lookup proves neither. Vendor pseudo-elements and pseudo-element
        // states always go to the matcher.
        bool twoCoreTransitions = selector.Compounds.Count == 1
            && subject.PseudoElementStates.Count == 0
            && (subject.PseudoElement is null || subject.PseudoElement.PseudoElement != PseudoElementKind.Part)
            && kind != BucketKind.ParentClass
            && targetPseudo != PseudoElementKind.Vendor
            && kind != BucketKind.Part;
        var sels = subject.Selectors;
        for (int i = 0; i < sels.Count; i++)
        {
            var s = sels[i];
            if (s is PseudoClassSelector pc)
            {
                if (pc.PseudoClass == PseudoClass.Root)
                {
                    requiresRoot = true;
                    twoCoreTransitions = false;
                    continue;
                }
                // Only top-level pseudo-classes of the subject add bits. A state inside :not() or
                // :is() is part of a LogicalSelector, contributes no bit, and ends the fast path,
                // leaving the check to the matcher.
                var bit = ToStateBit(pc.PseudoClass);
                if (bit != PseudoStates.None)
                {
                    requiredStates |= bit;
                }
                else
                {
                    twoCoreTransitions = false;
                }
                continue;
            }
            if (s is AttributeSelector a && !AsciiCase.EqualsIgnoreCase(a.Name, "class"))
            {
                requiresNonClassAttr = true;
                twoCoreTransitions = false;
                continue;
            }
            // From here on only the fast path is at stake. State bits, requiresRoot and
            // requiresNonClassAttr above are still gathered for every entry, because MatchSpan
            // uses them as pre-filters whether or not the entry is exact.
            if (!twoCoreTransitions) continue; 
            if (s is UniversalSelector)
                continue;
            if (s is ClassSelector c && kind == BucketKind.Class && string.Equals(c.Name, key, StringComparison.Ordinal))
                continue;
            if (s is IdSelector id && kind == BucketKind.Id && string.Equals(id.Id, key, StringComparison.Ordinal))
                continue;
            if (s is TypeSelector tp && kind == BucketKind.Tag && AsciiCase.EqualsIgnoreCase(tp.Name, key))
                continue;
            // Anything else the bucket lookup cannot vouch for ends the fast path. Example: ".a.b"
            // filed under "a" still needs "b" checked. "[class~=x]" also lands here.
            twoCoreTransitions = false;
        }
        exactBucketMatch = twoCoreTransitions;
    }

    private static bool TargetsPseudoElement(ComplexSelector selector)
    {
        var pseudoElement = selector.PseudoElement?.PseudoElement;
        return pseudoElement is not null and not PseudoElementKind.Part and not PseudoElementKind.None;
    }

    private static bool TargetsPseudoElement(PseudoElementKind pseudoElement)
        => pseudoElement != PseudoElementKind.None;

    /// <summary>
    /// Choose the bucket for a selector's subject. An "::part()" subject joins the bucket of its
    /// first part name; otherwise the key comes from the
    /// rightmost compound, preferring id, then a class, then a type - the most selective of
    /// the constraints there - and, failing those, a class on a direct parent. The pseudo-element
    /// the selector targets is not part of the key: it goes in as a filter at lookup, which keeps
    /// pseudo rules out of the real element's list (and out of this key's matching work) altogether.
    /// </summary>
    private static (BucketKind kind, string key) KeyOf(ComplexSelector selector)
    {
        var subject = selector.Subject;
        var pseudo = subject.PseudoElement;
        // Only the first part name becomes the key, and an element reaches the rule when one of
        // its parts equals that name. With no part names, the subject is keyed like any other
        // compound.
        if (pseudo is { PseudoElement: PseudoElementKind.Part } && pseudo.PartNames.Count > 0)
            return (BucketKind.Part, pseudo.PartNames[0]);
        var keyMatch = KeyOfCompound(subject, 0);
        if (keyMatch.kind != BucketKind.Universal)
            return keyMatch;
        // Only a subject with no id, class or type of its own falls back to a parent class. That
        // is why this key ranks below all of them and above the universal bucket.
        var parentClassKey = ExtractDirectParentClass(selector, 0);
        if (parentClassKey is not null)
            return (BucketKind.ParentClass, parentClassKey);
        return keyMatch;
    }

    /// <summary>
    /// If the rightmost compound is preceded by a child combinator whose left neighbor declares a
    /// class, return the first such class for bucketing. Children of an element with that class - the dominant
    /// authoring style (".frame > UTF") - then reach the rule through their parent's class list
    /// instead of the universal fallback.
    ///
    /// A depth guard limits recursion, since a lone ":is(...)"/":where(...)" argument is searched
    /// by calling back into this method.
    /// </summary>
    private static string? ExtractDirectParentClass(ComplexSelector selector, int depth)
    {
        // Past eight nested ":is()" levels no parent-class key is sought, and the rule stays
        // universal.
        if (depth > 8)
            return null;
        int n = selector.Compounds.Count;
        // Combinators[i] joins Compounds[i] and Compounds[i + 1], so index n - 2 is the combinator
        // just left of the subject. Example: ".frame > *" has n = 2 and Combinators[0] = Child,
        // giving the key "frame".
        if (n >= 2 && selector.Combinators[n - 2] == Combinator.Child)
        {
            var neighbors = selector.Compounds[n - 2].Selectors;
            for (int i = 0; i < neighbors.Count; i++)
                if (neighbors[i] is ClassSelector cs)
                    return cs.Name;
        }
        if (n == 1)
        {
            // A lone ":is(X)" with one X carries the same key as X itself (the matcher unwraps it).
            var subjectSelectors = selector.Subject.Selectors;
            for (int i = 0; i < subjectSelectors.Count; i++)
            {
                if (subjectSelectors[i] is LogicalSelector
                    {
                        LogicalKind: LogicalKind.Is or LogicalKind.Where,
                        Arguments: { Selectors.Count: 1 } inner
                    } && inner.Selectors[0].PseudoElement is null)
                {
                    var nested = ExtractDirectParentClass(inner.Selectors[0], depth + 1);
                    if (nested is not null) return nested;
                }
            }
        }
        return null;
    }

    private static (BucketKind kind, string? key) KeyOfCompound(CompoundSelector compound, int depth)
    {
        string? firstClass = null;
        string? firstTag = null;
        foreach (var simple in compound.Selectors)
        {
            switch (simple)
            {
                // An id wins even after a class or type has been seen, because it narrows the
                // bucket most.
                case IdSelector id:
                    return (BucketKind.Id, id.Id);
                case ClassSelector cls:
                    // Only the first class is kept. Every class in the compound is required, so
                    // any of them would be a correct key.
                    if (firstClass is null)
                        firstClass = cls.Name;
                    break;
                case TypeSelector tp:
                    if (firstTag is null)
                        firstTag = tp.Name;
                    break;
                case LogicalSelector { LogicalKind: LogicalKind.Is or LogicalKind.Where } logical when depth < 8 && logical.Arguments.Selectors.Count > 0:
                    // A single argument's subject can anchor the ":is()" rule in the right bucket.
                    {
                        var argSelectors = logical.Arguments.Selectors;
                        if (argSelectors.Count == 1)
                        {
                            var arg = argSelectors[0];
                            if (arg.PseudoElement is null)
                            {
                                var inner = KeyOfCompound(arg.Subject, depth + 1);
                                if (inner.kind == BucketKind.Id) return (inner.kind, inner.key);
                                // A class or type inside a single-argument ":is()" is required of
                                // the element just like a direct one, and it counts only if none
                                // was seen earlier. Example: ":is(.a).b" is keyed under "a", while
                                // ".b:is(.a)" is keyed under "b".
                                if (inner.kind == BucketKind.Class) { firstClass ??= inner.key; }
                                else if (inner.kind == BucketKind.Tag) { firstTag ??= inner.key; }
                            }
                        }
                        else
                        {
                            // Multiple-branch ":is()"/":where()": anchor on a class/type only if
                            // every branch subject collapses to the same key. (An id branch
                            // would need the matcher to hop buckets, so it falls through to universal instead.)
                            var common = CommonBranchKey(argSelectors, depth + 1);
                            if (common.kind == BucketKind.Class)
                            {
                                firstClass ??= common.key;
                            }
                            else if (common.kind == BucketKind.Tag)
                            {
                                firstTag ??= common.key;
                            }
                        }
                    }
                    break;
            }
        }
        if (firstClass is not null)
            return (BucketKind.Class, firstClass);
        if (firstTag is not null)
            return (BucketKind.Tag, firstTag);
        // A "NestingSelector" with a single parent selector takes that parent's subject key.
        if (depth < 8)
        {
            // This is reached only when the compound has no id, class or type, either direct or
            // through ":is()".
            foreach (var simple in compound.Selectors)
            {
                if (simple is NestingSelector { Parent: { } parent } &&
                    parent.Count == 1 && parent[0].PseudoElement is null)
                {
                    var inner = KeyOfCompound(parent[0].Subject, depth + 1);
                    if (inner.kind != BucketKind.Universal) return inner;
                }
            }
        }
        return (BucketKind.Universal, null);
    }

    /// <summary>Bucket key shared by <i>every</i> branch of a ":is()"/":where()" argument
    /// list, or "Universal" if there are none - or if the branches don't agree / one of them
    /// has a pseudo-element or no class/type at its subject.</summary>
    private static (BucketKind kind, string? key) CommonBranchKey(System.Collections.Generic.IReadOnlyList<ComplexSelector> branches, int depth)
    {
        // An empty branch list yields Universal with a null key.
        var kind = BucketKind.Universal;
        string? key = null;
        for (int i = 0; i < branches.Count; i++)
        {
            var branch = branches[i];
            if (branch.PseudoElement is not null) return (BucketKind.Universal, null);
            var sub = KeyOfCompound(branch.Subject, depth);
            // A branch without a class or type at its subject does not constrain the element to
            // one key, so the whole list falls back to universal.
            if (sub.kind != BucketKind.Class && sub.kind != BucketKind.Tag || sub.key is null)
                return (BucketKind.Universal, null);
            if (i == 0)
            {
                kind = sub.kind;
                key = sub.key;
            }
            else if (sub.kind != kind
                || (kind == BucketKind.Tag
                    ? !AsciiCase.EqualsIgnoreCase(key, sub.key)
                    : !string.Equals(key, sub.key, StringComparison.Ordinal)))
                return (BucketKind.Universal, null);
        }
        return (kind, key);
    }

    /// <summary>
    /// Appends to <paramref name="result"/> every entry whose selector could match
    /// <paramref name="element"/>. A selector lives in exactly one bucket, but elements can repeat a
    /// class ("class="a a""): walking a repeated class's bucket twice would surface that selector
    /// twice, so a repeat is skipped if an equal class precedes it.
    /// </summary>
    public void CollectCandidates(StyleElement element, List<Entry> result)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (result is null) throw new ArgumentNullException(nameof(result));

        int start = result.Count;
        // Both partitions are collected, so pseudo-element rules mix with the rest, and the sort
        // interleaves them by source order.
        _normal.Collect(element, result);
        _pseudo.Collect(element, result);
        SortByOrder(result, start);
    }

    /// <summary>
    /// Collect and order only the candidates of the partition <paramref name="pseudoElement"/> belongs to,
    /// for callers that would otherwise discard most of a full-bucket sort.
    /// </summary>
    internal void CollectCandidates(StyleElement element, List<Entry> result, PseudoElementKind pseudoElement)
    {
        // Any kind other than None selects _pseudo. Otherwise only _normal is walked.
        int start = result.Count;
        (TargetsPseudoElement(pseudoElement) ? _pseudo : _normal).Collect(element, result);
        SortByOrder(result, start);
    }

    private static void SortByOrder(List<Entry> result, int start)
    {
        // Only the range this call appended is sorted. Entries already in result before start keep
        // their place.
        int count = result.Count - start;
        if (count <= 1)
            return;
        var span = CollectionsMarshal.AsSpan(result).Slice(start, count);
        // Short runs use insertion sort and longer ones Span.Sort. Each entry is appended at most
        // once per lookup and orders are unique, so the unstable sort gives the same result.
        if (count <= 24)
        {
            for (int i = 1; i < count; i++)
            {
                var value = span[i];
                int order = value.Order;
                int j = i - 1;
                while (j >= 0 && span[j].Order > order)
                {
                    span[j + 1] = span[j];
                    j--;
                }
                span[j + 1] = value;
            }
            return;
        }
        span.Sort(ByOrderComparison);
    }

    /// <summary>
    /// Held in a static field, so sorting does not allocate a new delegate per call.
    /// </summary>
    private static readonly Comparison<Entry> ByOrderComparison = (a, b) => a.Order.CompareTo(b.Order);

    /// <summary>
    /// Append to <paramref name="result"/> only the entries that match
    /// <paramref name="element"/> <i>as a <paramref name="pseudoElement"/></i>, in source order -
    /// every rule targeting another pseudo-element (or none, for a real element) is skipped without
    /// ever being compared against. Consumers that resolve each pseudo-element in turn get the same
    /// result pass by pass, while never paying for the rules that can't match.
    /// </summary>
    public void CollectMatches(StyleElement element, List<Entry> result, PseudoElementKind pseudoElement = PseudoElementKind.None)
    {
        // The default None queries the real element. No cache is passed, so any :has() cache lasts
        // for this call only.
        CollectMatches(element, result, pseudoElement, hasCache: null, out _);
    }

    public void CollectMatches(StyleElement element, List<Entry> result, PseudoElementKind pseudoElement, HasMatchCache? hasCache, out bool evaluatedHas)
    {
        CollectMatches(element, result, pseudoElement, hasCache, null, out evaluatedHas);
    }

    /// <summary>
    /// Ancestor-filtered collection. When <paramref name="ancestorBloom"/> reports that the
    /// ancestors of <paramref name="element"/> cannot supply an entry's required ancestor hashes,
    /// the entry is skipped BEFORE the full selector matcher runs. evaluatedHas is set to true only
    /// if a ":has()" selector went through the matcher (and thus cached subtree walks).
    /// </summary>
    internal void CollectMatches(
        StyleElement element,
        List<Entry> result,
        PseudoElementKind pseudoElement,
        HasMatchCache? hasCache,
        AncestorBloomFilter? ancestorBloom,
        out bool evaluatedHas)
    {
        // AcceptAllFilter keeps every entry, leaving only the built-in checks.
        var filter = default(AcceptAllFilter<T>);
        CollectMatches(element, result, pseudoElement, hasCache, ancestorBloom, ref filter, out evaluatedHas);
    }

    /// <summary>
    /// Generic collect (closure-free): the filter struct is specialized per instantiation, and its
    /// callvirt-free <see cref="IEntryFilter{T}.Accept"/> lets the JIT de-virtualize and inline
    /// into <see cref="Buckets.MatchSpan{TFilter}"/> instead of paying a delegate indirect call per
    /// descendant candidate.
    /// </summary>
    internal void CollectMatches<TFilter>(
        StyleElement element,
        List<Entry> result,
        PseudoElementKind pseudoElement,
        HasMatchCache? hasCache,
        AncestorBloomFilter? ancestorBloom,
        ref TFilter filter,
        out bool evaluatedHas)
        where TFilter : struct, IEntryFilter<T>
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        if (result is null) throw new ArgumentNullException(nameof(result));

        // Only one partition is matched, chosen the same way as in CollectCandidates.
        int start = result.Count;
        (TargetsPseudoElement(pseudoElement) ? _pseudo : _normal).CollectMatches(element, result, pseudoElement, ref hasCache, ancestorBloom, ref filter, out evaluatedHas);
        SortByOrder(result, start);
    }

    /// <summary>
    /// True if an ordinally equal string precedes <paramref name="index"/> in <paramref name="list"/>.
    /// </summary>
    private static bool IsDuplicate(IReadOnlyList<string> list, int index)
    {
        // The cost grows with index, but this runs only for a value that has a bucket and is not
        // first.
        var value = list[index];
        for (int i = 0; i < index; i++)
        {
            if (StringComparer.Ordinal.Equals(list[i], value))
                return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsDuplicateSpan(ReadOnlySpan<string> span, int index)
    {
        var value = span[index];
        for (int i = 0; i < index; i++)
        {
            if (StringComparer.Ordinal.Equals(span[i], value))
                return true;
        }
        return false;
    }
}
