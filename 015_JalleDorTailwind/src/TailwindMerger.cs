/*
 * Resolves conflicts in a space-separated Tailwind class list by keeping, for each class group and
 * modifier set, only the last occurrence. The constructor turns the builder's group definitions
 * into a trie keyed by dash-separated segments, with validator functions for open-ended values,
 * and copies its conflict tables. Merge walks the tokens from last to first: each one is parsed
 * into modifiers, an important flag and a base name with optional postfix, resolved to a group id
 * through the trie, and dropped if that group under the same modifiers was already claimed.
 * Results are memoized per full string and per string pair in two-generation caches under one
 * lock.
 */
using JalleDor.Tailwind.Merge;

namespace JalleDor.Tailwind;

/// <summary>
/// Port of tailwind-merge: resolves conflicting utility classes in a Tailwind
/// class list by keeping the LAST conflicting occurrence and comparing by
/// class group + modifiers (sm:, hover:, !, …).
/// </summary>
public sealed class TailwindMerger
{
    /// <summary>
    /// Trie node: Next is keyed by one dash-separated segment, Validators are tried on the
    /// remaining segments when no literal path resolves, and GroupId is set when a registered class
    /// ends exactly here.
    /// </summary>
    private sealed class ClassPart
    {
        public Dictionary<string, ClassPart>? Next;
        public List<KeyValuePair<string, Func<string, bool>>>? Validators;
        public string? GroupId;
    }

    /// <summary>
    /// Built from default options, so it uses the default configuration and a 2048-entry cache
    /// bound.
    /// </summary>
    public static TailwindMerger Default { get; } = new(new TailwindMergeOptions());

    private readonly ClassPart _root = new();
    private readonly Dictionary<string, string[]> _conflicts;
    private readonly Dictionary<string, string[]> _modifierConflicts;
    /// <summary>
    /// Maps each order-sensitive modifier to its index in the builder list; SortModifiers only
    /// checks whether a key is present.
    /// </summary>
    private readonly Dictionary<string, int> _orderSensitive = new(StringComparer.Ordinal);
    private readonly HashSet<string> _postfixLookups;
    private readonly string? _prefix;

    private readonly int _cacheSize;
    private readonly object _cacheGate = new();
    /// <summary>
    /// Current and previous generations of the full-string cache; Store swaps them when the current
    /// one exceeds _cacheSize.
    /// </summary>
    private Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private Dictionary<string, string> _previousCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Same two-generation scheme keyed by the (first, second) pair, used only by MergePair.
    /// </summary>
    private Dictionary<(string A, string B), string> _pairCache = new();
    private Dictionary<(string A, string B), string> _previousPairCache = new();

    public TailwindMerger(TailwindMergeOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));

        var b = options.Builder;
        _prefix = b.Prefix;
        // A negative CacheSize is clamped to 0, which disables both caches.
        _cacheSize = Math.Max(0, options.CacheSize);

        // Every definition of every group is inserted from the root, so groups that share leading
        // segments share trie nodes.
        foreach (var group in b.Groups)
            foreach (var def in group.Value)
                Process(def, _root, group.Key, b.Themes, 0);

        _conflicts = ToArrays(b.Conflicts);
        _modifierConflicts = ToArrays(b.ModifierConflicts);
        _postfixLookups = new HashSet<string>(b.PostfixLookups, StringComparer.Ordinal);
        // Later duplicates in the builder list overwrite earlier indices; only presence matters.
        for (var i = 0; i < b.OrderSensitiveModifiers.Count; i++)
            _orderSensitive[b.OrderSensitiveModifiers[i]] = i;
    }

    private static Dictionary<string, string[]> ToArrays(Dictionary<string, List<string>> d)
    {
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var kv in d) result[kv.Key] = kv.Value.ToArray();
        return result;
    }

    private void Process(Def def, ClassPart part, string groupId,
        Dictionary<string, List<Def>> themes, int depth)
    {
        // Stops nested theme references after 32 levels, so a theme that refers back to itself
        // ends instead of recursing without limit.
        if (depth > 32) return;

        switch (def.Value)
        {
            // An empty string marks the current node itself as a class end; otherwise its segments
            // are walked, creating nodes as needed, so "flex-row" ends at node flex then row.
            case string s:
                (s.Length == 0 ? part : GetPart(part, s)).GroupId = groupId;
                break;
            // Validators are appended in registration order, and GetGroupRecursive returns the
            // first one that accepts the value.
            case Func<string, bool> f:
                (part.Validators ??= new List<KeyValuePair<string, Func<string, bool>>>())
                    .Add(new KeyValuePair<string, Func<string, bool>>(groupId, f));
                break;
            // A ThemeRef whose key is not in themes matches no case and contributes nothing.
            case ThemeRef t when themes.TryGetValue(t.Key, out var refDefs):
                foreach (var d in refDefs) Process(d, part, groupId, themes, depth + 1);
                break;
            // Each path gets its own subtree and its definitions are inserted beneath it, still
            // under the same group id.
            case ValueTuple<string, Def[]>[] parted:
                foreach (var (path, defs) in parted)
                {
                    var sub = GetPart(part, path);
                    foreach (var d in defs) Process(d, sub, groupId, themes, depth + 1);
                }
                break;
        }
    }

    private static ClassPart GetPart(ClassPart part, string path)
    {
        var current = part;
        // Empty segments, as in "a--b", create nodes keyed by the empty string.
        foreach (var part_ in path.Split('-'))
        {
            current.Next ??= new Dictionary<string, ClassPart>(StringComparer.Ordinal);
            if (!current.Next.TryGetValue(part_, out var next))
            {
                next = new ClassPart();
                current.Next[part_] = next;
            }

            current = next;
        }

        return current;
    }

    // ---- cached merge --------------------------------------------------

    /// <summary>
    /// Resolves conflicting Tailwind classes in <paramref name="classList"/>,
    /// keeping the last conflicting occurrence (later classes override
    /// earlier ones). Modifiers (sm:, hover:, !) participate in conflict
    /// resolution; external classes are passed through untouched. Results
    /// are cached.
    /// </summary>
    public string Merge(string classList)
    {
        // Null and empty input both return "" without touching the caches.
        if (string.IsNullOrEmpty(classList)) return "";
        if (_cacheSize == 0) return MergeCore(classList);

        lock (_cacheGate)
        {
            // A hit in the current generation returns directly; a hit in the previous one is
            // copied forward so it survives the next swap.
            if (_cache.TryGetValue(classList, out var v)) return v;
            if (_previousCache.TryGetValue(classList, out v))
            {
                Store(classList, v);
                return v;
            }
        }

        // Computed outside the lock, so concurrent misses on the same list may each run MergeCore;
        // the last Store wins.
        var result = MergeCore(classList);
        lock (_cacheGate) Store(classList, result);
        return result;
    }

    /// <summary>
    /// Merges two already-composed class strings, keeping the order
    /// <c>first</c> then <c>second</c> (<c>second</c> wins on conflicts).
    /// Semantically identical to <c>Merge(first + " " + second)</c>, but the
    /// result is also memoized per unique pair.
    /// </summary>
    public string Merge(string first, string second)
    {
        // If either side is empty this falls back to the single-string Merge, so the pair cache
        // only ever holds two non-empty parts.
        return string.IsNullOrEmpty(first)
            ? Merge(second)
            : string.IsNullOrEmpty(second)
                ? Merge(first)
                : MergePair(first, second);
    }

    // Keyed by the pair so repeats hit before the concatenation; the pair
    // cache is evicted independently of the full-string cache.
    private string MergePair(string first, string second)
    {
        // A pair hit skips both the concatenation and the full-string lookup; a hit in the
        // previous generation is promoted.
        if (_cacheSize > 0)
        {
            var key = (first, second);
            lock (_cacheGate)
            {
                if (_pairCache.TryGetValue(key, out var v)) return v;
                if (_previousPairCache.TryGetValue(key, out v))
                {
                    StorePair(first, second, v);
                    return v;
                }
            }
        }

        // Routing the joined string through Merge also fills the full-string cache.
        var result = Merge(first + " " + second);
        if (_cacheSize > 0) lock (_cacheGate) StorePair(first, second, result);
        return result;
    }

    private void StorePair(string first, string second, string value)
    {
        _pairCache[(first, second)] = value;
        // With a bound of 2048, the 2049th insert turns the current dictionary into the previous
        // one and the older previous one is discarded.
        if (_pairCache.Count > _cacheSize)
        {
            _previousPairCache = _pairCache;
            _pairCache = new Dictionary<(string, string), string>();
        }
    }

    private void Store(string key, string value)
    {
        _cache[key] = value;
        // Two-generation scheme: when the current generation fills, the
        // previous one is dropped wholesale. Hot entries are promoted back
        // on their next hit in the previous generation, cold ones age out.
        var count = _cache.Count;
        // Store runs under _cacheGate in every call path, so the swap never races with lookups.
        if (count > _cacheSize)
        {
            _previousCache = _cache;
            _cache = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Unmemoised conflict resolution — what <see cref="Merge(string)"/> computes on a miss.</summary>
    private string MergeCore(string classList)
    {
        // Whitespace runs collapse here, so the output always uses single spaces even when nothing
        // is removed.
        var tokens = SplitClasses(classList);

        var seenModifiers = new HashSet<string>(StringComparer.Ordinal);
        var keptInReverse = new List<string>(tokens.Count);

        // Walking backwards means the first token seen for a group is the last in the list, which
        // is the one kept. If px-3 and px-4 resolve to the same group, "px-3 py-1 px-4" becomes
        // "py-1 px-4".
        for (var i = tokens.Count - 1; i >= 0; i--)
        {
            var raw = tokens[i];
            var parsed = ParseClassName(raw);
            // External tokens, with a missing prefix or longer than 1024 characters, bypass all
            // conflict checks and are always kept.
            if (parsed.IsExternal)
            {
                keptInReverse.Add(raw);
                continue;
            }

            // PostfixPosition is the length of the base name before a top-level slash; for
            // "bg-red/50" the lookup uses "bg-red".
            var hasPostfix = parsed.PostfixPosition > 0;
            string? classGroupId;
            if (hasPostfix)
            {
                classGroupId = GetClassGroupId(parsed.BaseClassName.Substring(0, parsed.PostfixPosition));
                // Only groups listed in _postfixLookups also try the full name with its postfix;
                // if that resolves to a different group, the full name wins and the slash is no
                // longer treated as a postfix.
                var postfixGroupId = classGroupId is not null && _postfixLookups.Contains(classGroupId)
                    ? GetClassGroupId(parsed.BaseClassName)
                    : null;
                if (postfixGroupId is not null && postfixGroupId != classGroupId)
                {
                    classGroupId = postfixGroupId;
                    hasPostfix = false;
                }
            }
            else
            {
                classGroupId = GetClassGroupId(parsed.BaseClassName);
            }

            // An unresolved name with a postfix gets one more lookup on the whole base name, slash
            // included, before it is kept verbatim as an unknown class.
            if (classGroupId is null)
            {
                // Unknown class: keep verbatim, group-wise unresolved.
                if (hasPostfix)
                {
                    classGroupId = GetClassGroupId(parsed.BaseClassName);
                    if (classGroupId is null)
                    {
                        keptInReverse.Add(raw);
                        continue;
                    }

                    hasPostfix = false;
                }
                else
                {
                    keptInReverse.Add(raw);
                    continue;
                }
            }

            // No modifiers give an empty id and one is used as is; several are sorted, so
            // "hover:focus:" and "focus:hover:" share the id "focus:hover" unless an
            // order-sensitive or arbitrary modifier sits between them.
            var modifierId = parsed.Modifiers.Count == 0
                ? ""
                : parsed.Modifiers.Count == 1 ? parsed.Modifiers[0] : string.Join(":", SortModifiers(parsed.Modifiers));
            // The important flag is part of the key, so "!p-2" and "p-2" never remove each other.
            var variantGroupKey = parsed.HasImportant ? modifierId + "!" : modifierId;
            var classId = variantGroupKey + classGroupId;

            // The id is already claimed either by a later token of the same group or by a later
            // token of a conflicting group, so this token is dropped.
            if (seenModifiers.Contains(classId)) continue;
            seenModifiers.Add(classId);

            // The kept token also claims its conflicting groups under the same modifiers and
            // important flag, so earlier tokens of those groups are dropped. A postfix adds the
            // groups from _modifierConflicts.
            var conflicting = GetConflictingGroups(classGroupId, hasPostfix);
            foreach (var g in conflicting)
                seenModifiers.Add(variantGroupKey + g);

            keptInReverse.Add(raw);
        }

        // Exactly one token that was kept: return it without rebuilding.
        if (keptInReverse.Count == tokens.Count && keptInReverse.Count == 1) return keptInReverse[0];

        // Kept tokens were collected in reverse, so iterating backwards restores the original
        // order.
        var sb = new System.Text.StringBuilder(classList.Length);
        for (var i = keptInReverse.Count - 1; i >= 0; i--)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(keptInReverse[i]);
        }

        return sb.ToString();
    }

    /// <summary>Splits on runs of whitespace.</summary>
    private static List<string> SplitClasses(string s)
    {
        // Uses char.IsWhiteSpace, so tabs and newlines also separate classes; a whitespace-only
        // string gives an empty list and MergeCore returns "".
        var list = new List<string>();
        var i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            var start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            if (i > start) list.Add(s.Substring(start, i - start));
        }

        return list;
    }

    private string[] GetConflictingGroups(string groupId, bool hasPostfix)
    {
        _conflicts.TryGetValue(groupId, out var conflicts);
        if (hasPostfix && _modifierConflicts.TryGetValue(groupId, out var modifierConflicts))
        {
            // Returns the stored array itself; callers only enumerate it.
            if (conflicts is null) return modifierConflicts;
            var combined = new string[conflicts.Length + modifierConflicts.Length];
            conflicts.CopyTo(combined, 0);
            modifierConflicts.CopyTo(combined, conflicts.Length);
            return combined;
        }

        return conflicts ?? Array.Empty<string>();
    }

    private struct ParsedClassName
    {
        public List<string> Modifiers;
        public bool HasImportant;
        public string BaseClassName;
        public int PostfixPosition;
        public bool IsExternal;
    }

    private ParsedClassName ParseClassName(string className)
    {
        // With a prefix set, tokens lacking "prefix:" are external, and the prefix is removed
        // before modifiers are parsed.
        if (_prefix is not null)
        {
            var expected = _prefix + ":";
            if (!className.StartsWith(expected, StringComparison.Ordinal))
                return new ParsedClassName { Modifiers = new List<string>(), BaseClassName = className, IsExternal = true };
            className = className.Substring(expected.Length);
        }

        // Tokens over this length are treated as external, so they skip parsing and the trie
        // lookup.
        const int MaxClassLength = 1024;
        if (className.Length > MaxClassLength)
            return new ParsedClassName { Modifiers = new List<string>(), BaseClassName = className, IsExternal = true };

        var modifiers = new List<string>();
        var bracketDepth = 0;
        var parenDepth = 0;
        var modifierStart = 0;
        var postfixModifierPosition = -1;
        // Colons and slashes count only at bracket and parenthesis depth zero, so the colon in
        // "bg-[color:red]" does not start a modifier.
        for (var i = 0; i < className.Length; i++)
        {
            var c = className[i];
            if (bracketDepth == 0 && parenDepth == 0)
            {
                if (c == ':')
                {
                    modifiers.Add(className.Substring(modifierStart, i - modifierStart));
                    modifierStart = i + 1;
                    continue;
                }

                if (c == '/')
                {
                    // The last top-level slash wins; its position is measured in the whole token,
                    // modifiers included.
                    postfixModifierPosition = i;
                    continue;
                }
            }

            if (c == '[') bracketDepth++;
            else if (c == ']') bracketDepth--;
            else if (c == '(') parenDepth++;
            else if (c == ')') parenDepth--;
        }

        // Everything after the last top-level colon is the base class; with no colon the whole
        // token is.
        var baseClassNameWithImportant = modifiers.Count == 0 ? className : className.Substring(modifierStart);

        string baseClassName;
        bool hasImportant;
        // A trailing "!" is checked before a leading one; either way one "!" is stripped and
        // HasImportant is set.
        if (baseClassNameWithImportant.EndsWith("!", StringComparison.Ordinal))
        {
            baseClassName = baseClassNameWithImportant.Substring(0, baseClassNameWithImportant.Length - 1);
            hasImportant = true;
        }
        else if (baseClassNameWithImportant.StartsWith("!", StringComparison.Ordinal))
        {
            baseClassName = baseClassNameWithImportant.Substring(1);
            hasImportant = true;
        }
        else
        {
            baseClassName = baseClassNameWithImportant;
            hasImportant = false;
        }

        // Only a `/` after the last `:` separates a postfix.
        var postfix = postfixModifierPosition > 0 && postfixModifierPosition > modifierStart
            ? postfixModifierPosition - modifierStart
            : 0;

        // IsExternal stays false here; only the early returns set it.
        return new ParsedClassName
        {
            Modifiers = modifiers,
            HasImportant = hasImportant,
            BaseClassName = baseClassName,
            PostfixPosition = postfix,
        };
    }

    /// <summary>
    /// Arbitrary modifiers starting with "[" and order-sensitive ones stay in place and act as
    /// barriers; each run between them is sorted ordinally. [hover, focus, [&amp;&gt;*], b, a]
    /// becomes [focus, hover, [&amp;&gt;*], a, b].
    /// </summary>
    private List<string> SortModifiers(List<string> modifiers)
    {
        var result = new List<string>(modifiers.Count);
        var seq = new List<string>();

        foreach (var modifier in modifiers)
        {
            if ((modifier.Length > 0 && modifier[0] == '[') ||
                _orderSensitive.ContainsKey(modifier))
            {
                if (seq.Count > 0)
                {
                    seq.Sort(StringComparer.Ordinal);
                    result.AddRange(seq);
                    seq.Clear();
                }

                result.Add(modifier);
            }
            else
            {
                seq.Add(modifier);
            }
        }

        if (seq.Count > 0)
        {
            seq.Sort(StringComparer.Ordinal);
            result.AddRange(seq);
        }

        return result;
    }

    private string? GetClassGroupId(string className)
    {
        // An arbitrary property such as "[mask-type:luminance]" maps to "arbitrary..mask-type";
        // with no colon, or a colon first, it is unknown and returns null.
        if (className.Length >= 2 && className[0] == '[' && className[className.Length - 1] == ']')
        {
            var inner = className.Substring(1, className.Length - 2);
            var colon = inner.IndexOf(':');
            return colon <= 0 ? null : "arbitrary.." + inner.Substring(0, colon);
        }

        var parts = className.Split('-');
        // A leading dash, as in "-mt-2", gives an empty first segment, so the walk starts at "mt".
        var start = parts[0].Length == 0 && parts.Length > 1 ? 1 : 0;
        return GetGroupRecursive(parts, start, _root);
    }

    private static string? GetGroupRecursive(string[] parts, int start, ClassPart part)
    {
        // All segments consumed: this node's GroupId, which is null if no class ends here.
        if (parts.Length - start == 0) return part.GroupId;

        // Literal children are preferred; if the deeper walk yields null, this node's validators
        // are tried next.
        if (part.Next is not null && part.Next.TryGetValue(parts[start], out var next))
        {
            var result = GetGroupRecursive(parts, start + 1, next);
            if (result is not null) return result;
        }

        if (part.Validators is null) return null;

        // The unmatched segments are rejoined with dashes, so for "p-[3px]" the validators at node
        // p receive "[3px]"; the first validator that accepts it supplies the group id.
        var rest = start == 0 ? string.Join("-", parts) : string.Join("-", parts, start, parts.Length - start);
        foreach (var kv in part.Validators)
            if (kv.Value(rest)) return kv.Key;

        return null;
    }
}
