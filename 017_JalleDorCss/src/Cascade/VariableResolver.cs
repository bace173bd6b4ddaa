using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// Shared state for <c>var()</c> substitution during one element's
/// custom-property build. The same instance is reused across elements so its
/// dictionary is cleared rather than reallocated each time. Entries resolve on
/// demand, and a registered entry that fails its syntax falls back to its
/// inherited or initial value.
/// </summary>
internal sealed class VariableResolver
{
    /// <summary>
    /// Token budget for one entry's substitution, restarted for each entry that Resolve expands;
    /// expanding past it makes that entry guaranteed-invalid.
    /// </summary>
    public const int MaxTokens = 65536;
    /// <summary>
    /// Shared cap on nesting. Each expanding Resolve and each Substitute level add one to _depth,
    /// so a var() chain uses at least two levels per link, plus the nesting inside each value.
    /// </summary>
    public const int MaxDepth = 512;
    /// <summary>
    /// Budget shared by every entry of one element and restored only in Begin, so many moderately
    /// large entries still stop at this total.
    /// </summary>
    public const int MaxTokensPerElement = 1048576;
    /// <summary>
    /// An entry moves from Unresolved to InProgress while it substitutes, then to Resolved. Meeting
    /// InProgress again means the entry reaches itself through a cycle.
    /// </summary>
    private enum State : byte { Unresolved, InProgress, Resolved }

    /// <summary>
    /// A custom property's declared value plus how Resolve() reached it.
    /// Declared holds either the CustomPropertyValue source recorded by
    /// Declare or a CssWideKeywordValue for an <c>unset</c> /<c>initial</c> /
    /// <c>inherit</c> declaration; once State reaches Resolved,
    /// Result holds the assembled CustomPropertyValue or null when the
    /// entry is guaranteed-invalid. InCycle flags an entry that some
    /// active re-entrance (a back-reference past this entry on the stack) has
    /// touched, so the dependency finishing that cycle discards its own
    /// scratch Result.
    /// </summary>
    private sealed class Entry
    {
        public CssValue Declared = null!;
        public State State = State.Unresolved;
        public bool InCycle;
        public CustomPropertyValue? Result;
    }

    private CssEnvironment _environment;
    private StyleComputer? _computer;
    /// <summary>
    /// Counts both Resolve frames and Substitute levels against MaxDepth.
    /// </summary>
    private int _depth;
    private int _elementBudget;
    private bool _ownMap;
    /// <summary>
    /// Number of url() functions enclosing the token being substituted in the current entry. While
    /// it is above zero, attr() and attr-tainted values are refused.
    /// </summary>
    private int _urlDepth;
    /// <summary>
    /// Set when the entry being substituted read an attribute, directly or through a tainted
    /// dependency. It is saved and restored around each nested Resolve.
    /// </summary>
    private bool _tainted;
    /// <summary>
    /// Set only by BuildMap, so CacheSource reads null for a build that needs a map until BuildMap
    /// has run.
    /// </summary>
    private CustomPropertyMap? _built;

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly List<Entry> _stack = new();
    private CustomPropertyMap _parent = CustomPropertyMap.Empty;
    private CustomPropertyRegistry _registry = CustomPropertyRegistry.Empty;

    // Entry objects are pooled across elements: Begin resets the pool index
    // and Declare reuses the instances instead of allocating new ones.
    private readonly List<Entry> _entryPool = new();
    /// <summary>
    /// Pool entries below this index belong to the current build; later ones are free for Declare.
    /// </summary>
    private int _entryPoolUsed;

    /// <summary>
    /// Reused scratch for BuildMap, cleared at the start of each build.
    /// </summary>
    private readonly Dictionary<string, CustomPropertyValue?> _changes = new(StringComparer.Ordinal);
    private readonly List<string> _nonInherited = new();
    /// <summary>
    /// Keyed weakly on the parent map, so a parent's cached children go away with the parent.
    /// </summary>
    private ConditionalWeakTable<CustomPropertyMap, ChildMaps> _childMaps = new();

    /// <summary>
    /// Set by any env() reference, even one whose variable is missing or whose fallback was taken.
    /// </summary>
    public bool UsedEnvironment { get; private set; }
    /// <summary>
    /// Counts only attr() reads made against an actual element. BuildMap compares it before and
    /// after a build to decide whether to memoize.
    /// </summary>
    public int AttributeReads { get; private set; }

    /// <summary>
    /// Prepares the resolver for one element's custom-property build.
    /// </summary>
    /// <param name="parent">The parent element's custom-property map; used as-is when this element declares no custom properties and has no reset non-inheriting properties.</param>
    /// <param name="environment">The cascade session's environment, used for <c>env()</c> references.</param>
    public void Begin(CustomPropertyMap parent, CssEnvironment environment)
    {
        Begin(parent, environment, CustomPropertyRegistry.Empty, null);
    }

    /// <summary>
    /// Prepares the resolver for one element's custom-property build with the
    /// given registry and style computer.
    /// </summary>
    public void Begin(CustomPropertyMap parent, CssEnvironment environment, CustomPropertyRegistry registry, StyleComputer? computer)
    {
        Begin(parent, environment, registry, computer, false);
    }

    /// <summary>
    /// Prepares the resolver for one element's custom-property build; the
    /// element's declared custom properties are then recorded via
    /// <see cref="Declare"/>.
    /// </summary>
    /// <param name="ownMap">True when the built map is not shared; it is then neither memoized nor does it reset the parent's non-inheriting entries.</param>
    public void Begin(CustomPropertyMap parent, CssEnvironment environment, CustomPropertyRegistry registry, StyleComputer? computer, bool ownMap)
    {
        _ownMap = ownMap;
        _built = null;
        // Entries are cleared together with the pool index, because the next Declare calls
        // overwrite the pooled instances from the previous element.
        _entries.Clear();
        _entryPoolUsed = 0;
        _stack.Clear();
        _parent = parent;
        _environment = environment;
        _registry = registry;
        _computer = computer;
        _depth = 0;
        // The element budget restarts here and nowhere else.
        _elementBudget = MaxTokensPerElement;
        UsedEnvironment = false;
        AttributeReads = 0;
        _urlDepth = 0;
        _tainted = false;
    }

    /// <summary>
    /// Records one declared custom property, replacing any earlier declaration
    /// of the same name — the caller replays declarations in cascade order.
    /// </summary>
    public void Declare(string name, CssValue value)
    {
        Entry entry;
        if (_entryPoolUsed < _entryPool.Count)
        {
            entry = _entryPool[_entryPoolUsed];
        }
        else
        {
            // The pool only grows, so its size tracks the most declarations any one element has
            // replayed.
            _entryPool.Add(entry = new Entry());
        }
        _entryPoolUsed++;
        // Every field is reset because a pooled instance still carries the state of an earlier
        // element.
        entry.Declared = value;
        entry.State = State.Unresolved;
        entry.InCycle = false;
        entry.Result = null;
        // A replaced name leaves its earlier Entry unused in the pool until the next Begin, so the
        // pool index can exceed the entry count.
        _entries[name] = entry;
    }

    /// <summary>
    /// True when any custom-property declarations have been recorded.
    /// </summary>
    public bool HasDeclarations => _entries.Count > 0;

    /// <summary>
    /// The parent map the build was started from; <see cref="BuildMap"/>
    /// returns it when <see cref="NeedsMap"/> is false.
    /// </summary>
    public CustomPropertyMap Source => _parent;

    /// <summary>
    /// The map a sharable build produced when the build substituted nothing
    /// environment-dependent; the caller may memoize it. Null when the map
    /// must not be shared: a substitution reached for <c>env()</c>, or the
    /// map is the resolver's own.
    /// </summary>
    public CustomPropertyMap? CacheSource => UsedEnvironment
        ? null
        : NeedsMap ? (_ownMap ? null : _built) : _parent;

    /// <summary>
    /// True when this build's registered entries parse their input against
    /// a non-universal syntax and so may measure it through the element's
    /// length context, whose font sizes differ between elements.
    /// </summary>
    public bool MapDependsOnFont
    {
        get
        {
            // Without registrations every entry uses the universal syntax.
            if (_registry.Count == 0)
            {
                return false;
            }
            // Only this element's declarations are checked; inherited values are not re-parsed
            // here.
            foreach (KeyValuePair<string, Entry> entry in _entries)
            {
                if (_registry.TryGet(entry.Key, out RegisteredCustomProperty? reg) && !reg.Syntax.IsUniversal)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// True when <see cref="BuildMap"/> may produce a map other than the
    /// parent's: the element declares custom properties, or the parent carries
    /// non-inheriting entries that reset here.
    /// </summary>
    public bool NeedsMap => _entries.Count > 0 || (!_ownMap && _parent.NonInheritedNames != null);

    /// <summary>
    /// Resolves every declared entry against the parent map and builds the
    /// element's custom-property map from the resulting changes, reusing a
    /// previously built map for the same parent where one matches.
    /// <paramref name="onInvalid"/> is told about each declaration that
    /// resolves to a guaranteed-invalid value.
    /// </summary>
    public CustomPropertyMap BuildMap(Action<string>? onInvalid = null, CustomPropertyMap? previous = null)
    {
        if (!NeedsMap)
        {
            return _parent;
        }

        ChildMaps siblings = ChildrenOf(_parent);
        // A map written in place or depending on the font size is not memoized
        // by its declarations.
        bool memoize = !_ownMap && onInvalid == null && !MapDependsOnFont;
        int declHash = memoize ? ChildMaps.HashDeclarations(_entries) : 0;
        if (memoize)
        {
            // Matching is by name and by the identity of each declared CssValue, so only elements
            // sharing the very same declaration objects hit.
            CustomPropertyMap? stored = siblings.FindByDeclarations(_entries, declHash);
            if (stored != null)
            {
                // Assigning _built keeps CacheSource in step with the map returned.
                return _built = stored;
            }
        }
        // A memo result that re-reads an attribute on every rebuild must not
        // be stored: the map is keyed on values, so on a differing attribute
        // it would serve this one's value.
        int readsBefore = AttributeReads;
        Dictionary<string, CustomPropertyValue?> changes = _changes;
        changes.Clear();
        // Stays null until a registered non-inheriting entry is found, so a build with none passes
        // null rather than an empty list.
        List<string>? nonInherited = null;
        _nonInherited.Clear();
        foreach (KeyValuePair<string, Entry> pair in _entries)
        {
            Entry entry = pair.Value;
            _registry.TryGet(pair.Key, out RegisteredCustomProperty? reg);
            // Resolve may already have run for this entry through another entry's var(); in that
            // case it returns the stored Result.
            CustomPropertyValue? resolved = Resolve(pair.Key, entry);
            // An unregistered CSS-wide keyword never needs its resolved value. Inherit and unset
            // leave the parent's value in place by recording no change, and initial removes a
            // value the parent holds.
            if (entry.Declared is CssWideKeywordValue keyword && reg == null)
            {
                if (keyword.Keyword == CssWideKeyword.Initial && _parent.TryGetValue(pair.Key, out _))
                {
                    changes[pair.Key] = null;
                }
                continue;
            }
            // Keyword declarations are not reported. Neither is a registered entry whose failure
            // fell back to a non-null inherited or initial value.
            if (resolved == null && entry.Declared is not CssWideKeywordValue && onInvalid != null)
            {
                onInvalid(pair.Key);
            }
            // Names whose value is not the very initial instance are listed so that children reset
            // them; an entry already at its initial value needs no reset.
            if (reg != null && !reg.Inherits && !ReferenceEquals(resolved, reg.InitialValue))
            {
                nonInherited ??= _nonInherited;
                nonInherited.Add(pair.Key);
            }
            if (resolved == null)
            {
                // A null change removes the name, so it is recorded only when the parent has one
                // to remove.
                if (_parent.TryGetValue(pair.Key, out _))
                {
                    changes[pair.Key] = null;
                }
            }
            else
            {
                // Values are compared by reference. An inherited value comes back as the parent's
                // own instance and records no change, while an equal but separate instance still
                // does.
                if (!_parent.TryGetValue(pair.Key, out CustomPropertyValue? parentValue)
                    || !ReferenceEquals(parentValue, resolved))
                {
                    changes[pair.Key] = resolved;
                }
            }
        }
        // Non-inheriting entries the parent carried reset to their initial
        // value unless this element declares them again.
        if (!_ownMap && _parent.NonInheritedNames is { } parentNames)
        {
            foreach (string name in parentNames)
            {
                // A name no longer in the registry is not reset, and a name redeclared here has
                // already gone through the loop above.
                if (!_entries.ContainsKey(name)
                    && _registry.TryGet(name, out RegisteredCustomProperty? reg))
                {
                    // Recorded even when the parent's value is already the initial one, so such a
                    // parent is never returned unchanged as this element's map.
                    changes[name] = reg.InitialValue;
                }
            }
        }

        CustomPropertyMap? map;
        // With nothing to change, the parent's instance is shared rather than a copy built.
        if (changes.Count == 0 && nonInherited == null)
        {
            map = _parent;
        }
        else if (previous != null && previous.Matches(_parent, changes, nonInherited))
        {
            map = previous;
        }
        else
        {
            map = siblings.Find(_parent, changes, nonInherited);
            if (map == null)
            {
                // Copied to an array because _nonInherited is cleared and refilled by the next
                // build.
                map = CustomPropertyMap.Create(_parent, changes, nonInherited?.ToArray());
                // Only reached after Find missed, so the set gets no duplicate.
                siblings.Add(map, changes);
            }
        }
        // UsedEnvironment is reset only in Begin, so this check covers every env() met during this
        // element's build, including those inside dependencies.
        if (memoize && !UsedEnvironment && AttributeReads == readsBefore)
        {
            siblings.RememberDeclarations(_entries, declHash, map);
        }
        return _built = map;
    }

    private ChildMaps ChildrenOf(CustomPropertyMap parent)
    {
        // Each parent gets its table on first use.
        if (!_childMaps.TryGetValue(parent, out ChildMaps? children))
        {
            children = new ChildMaps();
            _childMaps.Add(parent, children);
        }
        return children;
    }

    // Several maps sharing a parent are worth keeping, since consecutive
    // elements often switch between the same few declaration sets.
    private const int ChildMapSets = 16;
    private const int ChildMapWays = 4;
    /// <summary>
    /// ChildMapSets must stay a power of two because a set is chosen by masking the hash with
    /// ChildMapSets - 1. That gives 16 × 4 = 64 slots per parent.
    /// </summary>
    private const int ChildMapTotal = ChildMapSets * ChildMapWays;
    /// <summary>
    /// The set-associative child-map table, holding one parent's built maps
    /// keyed by their changes signature and by their declarations.
    /// </summary>
    private sealed class ChildMaps
    {
        /// <summary>
        /// Two independent tables share this layout. _items is indexed by the changes hash, and the
        /// three declaration arrays, kept aligned by index, by the declaration hash. Within a set,
        /// way 0 is the most recently used and ways fill from the front.
        /// </summary>
        private readonly CustomPropertyMap[] _items = new CustomPropertyMap[ChildMapTotal];

        private readonly KeyValuePair<string, CssValue>[][] _declarations
            = new KeyValuePair<string, CssValue>[ChildMapTotal][];
        private readonly int[] _declHashes = new int[ChildMapTotal];
        private readonly CustomPropertyMap[] _declared = new CustomPropertyMap[ChildMapTotal];

        public static int HashDeclarations(Dictionary<string, Entry> entries)
        {
            // XOR makes the hash independent of dictionary enumeration order; the count term
            // separates declaration sets of different sizes.
            int key = entries.Count * unchecked((int)16777619);
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                // Multiplication binds tighter than ^, so each pair contributes (name hash × 397)
                // XOR the value's identity hash. Identity hashing matches the ReferenceEquals test
                // that confirms a hit.
                key ^= pair.Key.GetHashCode(StringComparison.Ordinal) * 397
                    ^ RuntimeHelpers.GetHashCode(pair.Value.Declared);
            }
            return key;
        }

        private static int HashChanges(Dictionary<string, CustomPropertyValue?> changes)
        {
            // Hashing the entry instances would rule out sharing maps between
            // elements that declare equal values, and hashes every signature's
            // values as well; hashing the names cannot rule out any match.
            int key = changes.Count * unchecked((int)16777619);
            foreach (KeyValuePair<string, CustomPropertyValue?> pair in changes)
            {
                // Also order-independent. An equal hash only shortlists a set; Matches confirms
                // the map.
                key ^= pair.Key.GetHashCode(StringComparison.Ordinal);
            }
            return key;
        }

        /// <summary>
        /// Returns an exactly matching stored map and promotes it, or null when
        /// no way holds one.
        /// </summary>
        public CustomPropertyMap? Find(
            CustomPropertyMap parent,
            Dictionary<string, CustomPropertyValue?> changes,
            IReadOnlyList<string>? names)
        {
            // The low four bits of the hash pick one of 16 sets, and the product gives that set's
            // first slot. A hash ending in 0x23 takes set 3, slots 12 to 15.
            int set = (HashChanges(changes) & (ChildMapSets - 1)) * ChildMapWays;
            for (int way = 0; way < ChildMapWays; way++)
            {
                CustomPropertyMap? storedMap = _items[set + way];
                // Ways fill contiguously from way 0, so an empty way means no later way holds a
                // map either.
                if (storedMap == null)
                {
                    return null;
                }
                if (storedMap.Matches(parent, changes, names))
                {
                    if (way > 0)
                    {
                        // Shifts the more recent ways down one and puts the hit at way 0, keeping
                        // the set in most-recent-first order.
                        for (int i = way; i > 0; i--)
                        {
                            _items[set + i] = _items[set + i - 1];
                        }
                        _items[set] = storedMap;
                    }
                    return storedMap;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores a map built for these changes as the set's most recent way,
        /// displacing the oldest on a full set.
        /// </summary>
        public void Add(CustomPropertyMap map, Dictionary<string, CustomPropertyValue?> changes)
        {
            int set = (HashChanges(changes) & (ChildMapSets - 1)) * ChildMapWays;
            // The last way's map falls off; no duplicate check is made here.
            for (int i = ChildMapWays - 1; i > 0; i--)
            {
                _items[set + i] = _items[set + i - 1];
            }
            _items[set] = map;
        }

        /// <summary>
        /// Returns a map stored for a previous element that resolved the same
        /// custom-property declarations on this parent map, promoting it; or
        /// null when no way holds one.
        /// </summary>
        public CustomPropertyMap? FindByDeclarations(Dictionary<string, Entry> entries, int hash)
        {
            int set = (hash & (ChildMapSets - 1)) * ChildMapWays;
            for (int way = 0; way < ChildMapWays; way++)
            {
                KeyValuePair<string, CssValue>[]? decls = _declarations[set + way];
                if (decls == null)
                {
                    return null;
                }
                // Hash and count are cheap rejects before each stored pair is compared.
                if (_declHashes[set + way] != hash || decls.Length != entries.Count)
                {
                    continue;
                }
                bool matches = true;
                for (int i = 0; i < decls.Length; i++)
                {
                    // Counts are equal and names unique, so finding every stored name with the
                    // identical declared instance means both declaration sets are the same.
                    if (!entries.TryGetValue(decls[i].Key, out Entry? entry)
                        || !ReferenceEquals(entry.Declared, decls[i].Value))
                    {
                        matches = false;
                        break;
                    }
                }
                if (!matches)
                {
                    continue;
                }
                CustomPropertyMap map = _declared[set + way];
                if (way > 0)
                {
                    // The three arrays move together so hash, declarations and map stay on one
                    // index.
                    for (int i = way; i > 0; i--)
                    {
                        _declarations[set + i] = _declarations[set + i - 1];
                        _declHashes[set + i] = _declHashes[set + i - 1];
                        _declared[set + i] = _declared[set + i - 1];
                    }
                    _declarations[set] = decls;
                    _declHashes[set] = hash;
                    _declared[set] = map;
                }
                return map;
            }
            return null;
        }

        /// <summary>
        /// Records that the resolver built <paramref name="map"/> for these
        /// declarations against this parent map, displacing the set's oldest
        /// way.
        /// </summary>
        public void RememberDeclarations(Dictionary<string, Entry> entries, int hash, CustomPropertyMap map)
        {
            // An existing record is kept, and this lookup has already promoted it to way 0.
            if (FindByDeclarations(entries, hash) != null)
            {
                return;
            }
            int set = (hash & (ChildMapSets - 1)) * ChildMapWays;
            // Only the last way's array may be reused, since the shift below drops it. Filling any
            // other way's array would corrupt a record still in the table.
            KeyValuePair<string, CssValue>[]? scratch = _declarations[set + ChildMapWays - 1];
            KeyValuePair<string, CssValue>[] decls = scratch != null && scratch.Length == entries.Count
                ? scratch : new KeyValuePair<string, CssValue>[entries.Count];
            int at = 0;
            // Snapshots names and declared instances, because the Entry objects are pooled and
            // rewritten for later elements.
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                decls[at++] = new KeyValuePair<string, CssValue>(pair.Key, pair.Value.Declared);
            }
            for (int i = ChildMapWays - 1; i > 0; i--)
            {
                _declarations[set + i] = _declarations[set + i - 1];
                _declHashes[set + i] = _declHashes[set + i - 1];
                _declared[set + i] = _declared[set + i - 1];
            }
            _declarations[set] = decls;
            _declHashes[set] = hash;
            _declared[set] = map;
        }
    }

    /// <summary>
    /// Drops every cached child map, used when the registry changes: a map
    /// built before a registration may differ from one built after because
    /// its entries now parse against the new syntax.
    /// </summary>
    public void ResetMapCache()
    {
        // Replacing the table drops every parent's cached maps at once.
        _childMaps = new ConditionalWeakTable<CustomPropertyMap, ChildMaps>();
    }

    /// <summary>
    /// Resolves one declared entry, substituting its references once. A
    /// CSS-wide keyword takes the inherited or initial value; a cycle or a
    /// failed substitution leaves the entry guaranteed-invalid (null), and a
    /// registered property then takes its inherited or initial value instead.
    /// </summary>
    private CustomPropertyValue? Resolve(string name, Entry entry)
    {
        switch (entry.State)
        {
            case State.InProgress:
                // Mark every entry above this one on the stack, not just the
                // back-referenced one: any of them is on the cycle, and a
                // declarer that resolves into the unmarked one takes its
                // scratch Result as a permanent fallback root.
                for (int i = _stack.Count - 1; i >= 0; i--)
                {
                    _stack[i].InCycle = true;
                    if (ReferenceEquals(_stack[i], entry))
                    {
                        break;
                    }
                }
                // A back-reference yields guaranteed-invalid, so the referencing var() takes its
                // fallback or fails.
                return null;
            case State.Resolved:
                // The stored Result, including null, is reused for the rest of this build.
                return entry.Result;
        }

        // An unregistered name is treated with the universal syntax.
        _registry.TryGet(name, out RegisteredCustomProperty? registered);

        // Anything declared other than a CustomPropertyValue is taken to be a CssWideKeywordValue;
        // the cast throws otherwise.
        if (entry.Declared is not CustomPropertyValue source)
        {
            entry.State = State.Resolved;
            CssWideKeyword keyword = ((CssWideKeywordValue)entry.Declared).Keyword;
            if (registered != null)
            {
                // For a registered non-inheriting property, unset gives the initial value while
                // inherit gives the parent's. For an inheriting one, both give the parent's.
                bool inherit = keyword == CssWideKeyword.Inherit
                    || (keyword != CssWideKeyword.Initial && registered.Inherits);
                entry.Result = inherit ? ParentValue(name) : registered.InitialValue;
                return entry.Result;
            }
            // An unregistered initial is guaranteed-invalid. Inherit and unset take the parent's
            // value, or null when the parent has none.
            entry.Result = keyword == CssWideKeyword.Initial
                ? null
                : _parent.TryGetValue(name, out CustomPropertyValue? parentValue) ? parentValue : null;
            return entry.Result;
        }

        // A value with no references costs no budget and never goes on the stack, so it cannot be
        // part of a cycle.
        if (!source.HasReferences)
        {
            entry.State = State.Resolved;
            entry.Result = registered == null || registered.Syntax.IsUniversal
                ? source
                : Typed(source, registered);
            return entry.Result;
        }
        // The entry stays Unresolved and off the stack, so a later lookup from a shallower depth
        // can still resolve it.
        if (_depth >= MaxDepth)
        {
            return null;
        }

        // Marked before substituting, so a reference back to this entry reaches the InProgress
        // case.
        entry.State = State.InProgress;
        _stack.Add(entry);
        _depth++;

        // Each expanded entry gets a fresh budget; only _elementBudget carries across entries.
        int budget = MaxTokens;
        int previousUrlDepth = _urlDepth;
        bool previousTainted = _tainted;
        // A dependency's own substitution starts outside any url() of the referencing value and
        // records its taint on its own Result. The referencing entry learns of it through
        // AttrTainted instead.
        _urlDepth = 0;
        _tainted = false;
        IReadOnlyList<CssComponentValue>? raw = Substitute(source.Tokens, ref budget);
        bool tainted = _tainted;
        // Restoring keeps the counters of an enclosing entry's substitution intact.
        _urlDepth = previousUrlDepth;
        _tainted = previousTainted;

        // Undone in reverse order of the pushes above.
        _depth--;
        _stack.RemoveAt(_stack.Count - 1);
        entry.State = State.Resolved;
        // An entry touched by a cycle is guaranteed-invalid even when its substitution succeeded.
        entry.Result = raw != null && !entry.InCycle
            ? new CustomPropertyValue(raw, false) { AttrTainted = tainted }
            : null;
        if (registered != null)
        {
            // A failed registered entry falls back as unset would: the parent's value when
            // inheriting, otherwise the initial value.
            entry.Result = entry.Result == null
                ? registered.Inherits ? ParentValue(name) : registered.InitialValue
                : registered.Syntax.IsUniversal ? entry.Result : Typed(entry.Result, registered);
        }
        return entry.Result;
    }

    /// <summary>
    /// Without a parent value, a registered name takes its initial value and an unregistered one is
    /// null.
    /// </summary>
    private CustomPropertyValue? ParentValue(string name)
        => _parent.TryGetValue(name, out CustomPropertyValue? value)
        ? value
        : _registry.TryGet(
            name,
            out RegisteredCustomProperty? registered)
        ? registered.InitialValue
        : null;

    private CustomPropertyValue? Typed(CustomPropertyValue v, RegisteredCustomProperty reg)
    {
        // Without a style computer, a fixed default context over the session environment is used.
        LengthContext context = _computer?.CurrentContext
            ?? new LengthContext(16.0, 16.0, _environment);
        IReadOnlyList<CssComponentValue>? substituted = reg.Syntax.Compute(v.Tokens, context);
        if (substituted == null)
        {
            // A value that does not match the syntax falls back the same way as a failed
            // substitution.
            return reg.Inherits ? ParentValue(reg.Name) : reg.InitialValue;
        }
        // When the syntax left the token list unchanged, v itself is returned instead of a new
        // instance.
        return ReferenceEquals(substituted, v.Tokens) ? v
            : new CustomPropertyValue(substituted, false) { AttrTainted = v.AttrTainted };
    }

    private CustomPropertyValue? Lookup(string name)
    {
        // This element's own declarations come first.
        if (_entries.TryGetValue(name, out Entry? entry))
        {
            return Resolve(name, entry);
        }
        // An undeclared non-inheriting registered name reads its initial value, matching the reset
        // BuildMap records. With an own map there is no reset, so the parent's value stands.
        if (_registry.TryGet(name, out RegisteredCustomProperty? registered)
            && !registered.Inherits && !_ownMap)
        {
            return registered.InitialValue;
        }
        // A name that is unregistered and absent from the parent gives null, which sends the var()
        // to its fallback.
        return _parent.TryGetValue(name, out CustomPropertyValue? value)
            ? value : registered?.InitialValue;
    }

    /// <summary>
    /// Substitutes references in one already-parsed token list, recursing into
    /// functions and parenthesized/bracketed blocks; a reference may name a
    /// custom property (var), an environment variable (env), or the element's
    /// own attribute (attr), and resolves to the referenced value or, without
    /// one, its fallback tokens. Every output token counts against
    /// <paramref name="budget"/> and the element's budget, including the
    /// copies referenced entries contribute, so runaway-growth chains abort;
    /// returns null for a value no reference can satisfy or an expansion over
    /// the limit.
    /// </summary>
    public IReadOnlyList<CssComponentValue>? Substitute(
        IReadOnlyList<CssComponentValue> list,
        ref int budget)
    {
        // Incremented before the check, so the early exit must undo it itself; the finally below
        // has not been entered yet.
        if (++_depth > MaxDepth)
        {
            _depth--;
            return null;
        }
        try
        {
            // Always a new list, even when nothing is substituted.
            List<CssComponentValue> result = new(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                // Every input token costs one unit before it is examined, reference functions
                // included.
                if (--budget < 0
                    || --_elementBudget < 0)
                {
                    return null;
                }
                CssComponentValue value = list[i];
                switch (value)
                {
                    case CssFunction f:
                        if (PropertyParsers.IsReferenceFunction(f.Name))
                        {
                            if (!SubstituteReference(f, result, ref budget))
                            {
                                return null;
                            }
                            continue;
                        }
                        bool urlFunction = Values
                            .AttrFunction.IsUrlFunction(f.Name);
                        // Tracks url() nesting so that attr() inside it, and values tainted by
                        // attr(), are refused.
                        if (urlFunction)
                        {
                            _urlDepth++;
                        }
                        IReadOnlyList<CssComponentValue>? arguments
                            = Substitute(f.Arguments, ref budget);
                        if (urlFunction)
                        {
                            _urlDepth--;
                        }
                        // A failure anywhere invalidates the whole list.
                        if (arguments == null)
                        {
                            return null;
                        }
                        result.Add(ReferenceEquals(arguments,
                            f.Arguments)
                            ? f
                            : new CssFunction(
                                f.Name,
                                arguments,
                                f.Range,
                                f.IsClosed));
                        break;
                    case CssSimpleBlock block:
                        IReadOnlyList<CssComponentValue>? values
                            = Substitute(block.Values, ref budget);
                        if (values == null)
                        {
                            return null;
                        }
                        result.Add(new CssSimpleBlock(
                            block.Open,
                            values, block.Range, block.IsClosed));
                        break;
                    default:
                        result.Add(value);
                        break;
                }
            }
            return result;
        }
        finally
        {
            _depth--;
        }
    }

    private bool SubstituteReference(
        CssFunction f,
        List<CssComponentValue> result,
        ref int budget)
    {
        if (AttrFunction.IsAttr(f.Name))
        {
            return SubstituteAttr(f, result, ref budget);
        }
        IReadOnlyList<CssComponentValue> arguments = f.Arguments;
        int i = 0;
        // Leading whitespace is skipped. The first other token must be the name, so var() with no
        // name fails.
        while (i < arguments.Count
            && arguments[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }
        if (i >= arguments.Count
            || arguments[i] is not CssToken { Type: CssTokenType.Ident } ident)
        {
            return false;
        }
        i++;
        while (i < arguments.Count
            && arguments[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }
        List<CssComponentValue>? fallback = null;
        // Only a comma may follow the name, so var(--a --b) fails.
        if (i < arguments.Count)
        {
            if (arguments[i]
                is not CssToken { Type: CssTokenType.Comma })
            {
                return false;
            }
            // The fallback is everything after the first comma, further commas included. var(--a,)
            // gives an empty fallback, which substitutes to nothing and succeeds.
            fallback = new List<CssComponentValue>();
            for (int argumentIndex = i + 1;
                argumentIndex < arguments.Count;
                argumentIndex++)
            {
                fallback.Add(arguments[argumentIndex]);
            }
            Trim(fallback);
        }

        // var() names are case-sensitive author identifiers. The
        // environment names are ASCII case-insensitive keywords.
        if (CssSerializer.EqualsIgnoreAsciiCase(f.Name, "var"))
        {
            // A missing value falls through to the fallback below.
            if (Lookup(ident.Value) is { } referenced)
            {
                if (referenced.AttrTainted)
                {
                    // A dependency's own attr() value must stay uncacheable,
                    // and may not be used inside a url().
                    if (_urlDepth > 0)
                    {
                        return false;
                    }
                    _tainted = true;
                }
                // A fallback's references count as used the moment
                // substitution encounters them, regardless of which branch the
                // referencing declaration takes, so their cycles must already
                // have been recorded.
                if (fallback != null && _stack.Count > 0)
                {
                    VisitFallbackReferences(fallback, 0);
                }

                // The referenced tokens are not walked again; their Weight is charged to both
                // budgets instead.
                budget -= referenced.Weight;
                _elementBudget -= referenced.Weight;
                if (budget < 0
                    || _elementBudget < 0)
                {
                    return false;
                }
                result.AddRange(referenced.Tokens);
                return true;
            }
        }
        else
        {
            // Set before the lookup, so a missing variable or a taken fallback still makes the map
            // unshareable.
            UsedEnvironment = true;
            if (_environment.TryGetEnvironmentVariable(
                CssSerializer.ToAsciiLower(ident.Value),
                out double value))
            {
                // Every environment value is emitted as a px dimension.
                result.Add(CssToken.CreateDimension(value, "px"));
                return true;
            }
        }
        // With no value and no fallback the reference fails, and the entry fails with it.
        if (fallback == null)
        {
            return false;
        }
        IReadOnlyList<CssComponentValue>? substituted = Substitute(
            fallback, ref budget);
        if (substituted == null)
        {
            return false;
        }
        result.AddRange(substituted);
        return true;
    }

    private bool SubstituteAttr(
        CssFunction f,
        List<CssComponentValue> result,
        ref int budget)
    {
        // attr() is refused inside url() and when its arguments do not parse.
        if (_urlDepth > 0 || !AttrFunction.TryParse(
            f.Arguments,
            out AttrFunction attr))
        {
            return false;
        }
        // Tainted even without an element or attribute, because the result still depends on the
        // element.
        _tainted = true;
        string? value = null;
        // Without a style computer, no attribute is read and value stays null.
        StyleElement? element = _computer?.Element;
        if (element != null)
        {
            AttributeReads++;
            // _computer is non-null here because element came from it.
            _computer!.UsedElement = true;
            value = element.GetAttribute(attr.Name);
        }

        IReadOnlyList<CssComponentValue>? substituted = attr.Substitute(value);
        if (substituted != null)
        {
            // Attribute tokens cost their count against both budgets.
            budget -= substituted.Count;
            _elementBudget -= substituted.Count;
            if (budget < 0 || _elementBudget < 0)
            {
                return false;
            }
            result.AddRange(substituted);
            return true;
        }
        // With no fallback, a typed attr() fails and an untyped one yields an empty string token.
        if (attr.FallbackStart < 0)
        {
            if (attr.HasType)
            {
                return false;
            }
            result.Add(CssToken.CreateString(string.Empty));
            return true;
        }
        List<CssComponentValue> fallback = new();
        // The fallback is the argument tail from FallbackStart, trimmed and substituted like a
        // var() fallback.
        for (int i = attr.FallbackStart; i < f.Arguments.Count; i++)
        {
            fallback.Add(f.Arguments[i]);
        }
        Trim(fallback);
        IReadOnlyList<CssComponentValue>? fallbackValues = Substitute(
            fallback, ref budget);
        if (fallbackValues == null)
        {
            return false;
        }
        result.AddRange(fallbackValues);
        return true;
    }

    /// <summary>
    /// Depth-bounded walk over a fallback's tokens that resolves every entry a
    /// nested reference names; whether a reference substitutes never depends on
    /// this.
    /// </summary>
    private void VisitFallbackReferences(
        IReadOnlyList<CssComponentValue> list,
        int depth)
    {
        // This depth is separate from _depth and only bounds the walk; the Resolve calls it makes
        // still count against _depth.
        if (depth > MaxDepth)
        {
            return;
        }
        for (int i = 0; i < list.Count; i++)
        {
            switch (list[i])
            {
                case CssFunction f:
                    // Only names declared on this element are resolved, and the results are
                    // discarded: the point is to mark cycles.
                    if (CssSerializer.EqualsIgnoreAsciiCase(f.Name, "var"))
                    {
                        ValueReader reader = new(f.Arguments);
                        if (reader.Next() is CssToken
                                { Type: CssTokenType.Ident } ident
                            && _entries.TryGetValue(ident.Value, out Entry? entry))
                        {
                            Resolve(ident.Value, entry);
                        }
                    }
                    // Recursing into var() arguments as well reaches references in nested
                    // fallbacks.
                    VisitFallbackReferences(f.Arguments, depth + 1);
                    break;
                case CssSimpleBlock block:
                    VisitFallbackReferences(block.Values, depth + 1);
                    break;
            }
        }
    }

    private static void Trim(List<CssComponentValue> list)
    {
        // Trailing whitespace goes first. Leading whitespace is then removed in one RemoveRange
        // rather than one shift per token.
        while (list.Count > 0
            && list[^1] is CssToken { Type: CssTokenType.Whitespace })
        {
            list.RemoveAt(list.Count - 1);
        }
        int removable = 0;
        while (removable < list.Count
            && list[removable] is CssToken { Type: CssTokenType.Whitespace })
        {
            removable++;
        }
        if (removable > 0)
        {
            list.RemoveRange(0, removable);
        }
    }
}
