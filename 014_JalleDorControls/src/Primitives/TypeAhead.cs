using System.Globalization;
using System.Text;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>One collection entry: an item key plus the text it is matched against by type-ahead. The key is
/// opaque and compared with the collection's comparer; `null` is a valid key.</summary>
public sealed class CollectionItem<TKey>
{
    /// <summary>
    /// Raw text; null means the item has no text and is never a type-ahead match.
    /// </summary>
    private string? _text;
    /// <summary>
    /// Lazily filled by `NormalizedText`; null means it must be recomputed.
    /// </summary>
    private string? _normalized;

    internal CollectionItem(TKey key, string? textValue, bool disabled)
    {
        Key = key;
        _text = textValue;
        Disabled = disabled;
    }

    public TKey Key { get; }
    public bool Disabled { get; internal set; }

    /// <summary>The matched text; changing it invalidates the cached normalization.</summary>
    public string? TextValue
    {
        get => _text;
        internal set
        {
            // Ordinal equality keeps the cached normalization when the same text is assigned
            // again.
            if (string.Equals(_text, value, StringComparison.Ordinal)) { return; }
            _text = value;
            _normalized = null;
        }
    }

    /// <summary>The matched text, normalized for the shared type-ahead query (computed once, cached until renamed).</summary>
    internal string NormalizedText => _normalized ??= TypeAhead.Normalize(_text ?? "");
    public object? Tag { get; set; }

    public override string ToString() =>
        Key + (Disabled ? " (disabled)" : "") + (_text == null ? "" : " \"" + _text + "\"");
}

/// <summary>An ordered keyed collection of items: registration order, key→index lookups, disabled metadata, and
/// the shared type-ahead query. `Version` bumps on every change to registration, order, text or disabled state
/// made through the collection.</summary>
public sealed class ItemCollection<TKey> : IReadOnlyList<CollectionItem<TKey>>
{
    private readonly List<CollectionItem<TKey>> _items = new List<CollectionItem<TKey>>();
    private readonly Dictionary<TKey, int> _index;
    /// <summary>
    /// When true, `_index` may hold stale positions; every lookup goes through `IndexOf`, which
    /// rebuilds it first.
    /// </summary>
    private bool _indexDirty;
    /// <summary>
    /// Position of the `null` key, which the dictionary cannot hold; -1 when it is not
    /// registered. Kept in step with `_index`.
    /// </summary>
    private int _nullIndex = -1;

    public ItemCollection() : this(null) { }

    public ItemCollection(IEqualityComparer<TKey>? comparer)
    {
        // The same comparer is reused by `Reorder` for duplicate detection, so "same key" means
        // the same thing everywhere.
        _index = new Dictionary<TKey, int>(comparer ?? EqualityComparer<TKey>.Default);
    }

    public int Version { get; private set; }
    public int Count => _items.Count;
    public CollectionItem<TKey> this[int index] => _items[index];

    /// <summary>Register a key (idempotent; refreshes the disabled flag and text of an already-registered key).
    /// New keys append at the end, preserving registration order.</summary>
    public CollectionItem<TKey> Register(TKey key, string? textValue = null, bool disabled = false)
    {
        // Calls `IndexOf` so a dirty index is rebuilt before deciding whether the key is new.
        int existing = IndexOf(key);
        if (existing >= 0)
        {
            CollectionItem<TKey> item = _items[existing];
            bool changed = item.Disabled != disabled || !string.Equals(item.TextValue, textValue, StringComparison.Ordinal);
            if (changed)
            {
                item.Disabled = disabled;
                item.TextValue = textValue;  // the setter invalidates the normalized cache on a real change
                Version++;
            }
            return item;
        }
        var added = new CollectionItem<TKey>(key, textValue, disabled);
        // Recorded before `Add`, so the stored value equals the new item's position.
        if (key == null) { _nullIndex = _items.Count; } else { _index[key] = _items.Count; }
        _items.Add(added);
        Version++;
        return added;
    }

    /// <summary>Unregister a key. Removing the last item keeps its index entry consistent; removing an earlier
    /// one shifts the tail, so the lazy index rebuilds on the next lookup.</summary>
    public bool Unregister(TKey key)
    {
        int i = IndexOf(key);
        if (i < 0) { return false; }
        _items.RemoveAt(i);
        if (key == null) { _nullIndex = -1; } else { _index.Remove(key); }
        // Example: in [a, b, c], removing b moves c to position 1 while the index still says 2, so
        // the index is marked dirty. Removing c leaves every entry correct. `|=` preserves earlier
        // dirtiness.
        _indexDirty |= i < _items.Count;
        Version++;
        return true;
    }

    public void Clear()
    {
        if (_items.Count == 0) { return; }
        _items.Clear();
        _index.Clear();
        _nullIndex = -1;
        // Both the list and index are empty, so the index is consistent and needs no rebuild.
        _indexDirty = false;
        Version++;
    }

    public bool Contains(TKey key) => IndexOf(key) >= 0;
    public int IndexOf(TKey key)
    {
        EnsureIndex();
        if (key == null) { return _nullIndex; }
        return _index.TryGetValue(key, out int i) ? i : -1;
    }

    public bool TryGet(TKey key, out CollectionItem<TKey>? item)
    {
        int i = IndexOf(key);
        item = i >= 0 ? _items[i] : null;
        return i >= 0;
    }

    public bool IsDisabled(int index) => _items[index].Disabled;

    /// <summary>Reorder by key order: listed keys first in the given order, unlisted keys keep their relative
    /// order at the end. Duplicates and unknown keys are ignored. No change → no Version bump.</summary>
    public void Reorder(IEnumerable<TKey> order)
    {
        if (order == null) { throw new ArgumentNullException(nameof(order)); }
        var result = new List<CollectionItem<TKey>>(_items.Count);
        var seen = new HashSet<TKey>(_index.Comparer);
        foreach (TKey key in order)
        {
            int i = IndexOf(key);
            // `_items` is not mutated until `Replace`, so `IndexOf` stays valid throughout the
            // loop.
            if (i >= 0 && seen.Add(key)) { result.Add(_items[i]); }
        }
        // When every item was listed, the pass over unlisted items is skipped.
        if (result.Count < _items.Count)
        {
            foreach (CollectionItem<TKey> item in _items)
            {
                if (!seen.Contains(item.Key)) { result.Add(item); }
            }
        }
        Replace(result);
    }

    /// <summary>Stable sort through a comparison: registration order breaks ties.</summary>
    public void Sort(Comparison<CollectionItem<TKey>> comparison)
    {
        if (comparison == null) { throw new ArgumentNullException(nameof(comparison)); }
        var paired = new List<(CollectionItem<TKey> Item, int Index)>(_items.Count);
        for (int i = 0; i < _items.Count; i++) { paired.Add((_items[i], i)); }
        paired.Sort((a, b) =>
        {
            int byComparison = comparison(a.Item, b.Item);
            // `List.Sort` is unstable; breaking ties by original index makes the result stable.
            return byComparison != 0 ? byComparison : a.Index.CompareTo(b.Index);
        });
        var result = new List<CollectionItem<TKey>>(paired.Count);
        foreach ((CollectionItem<TKey> item, int _) in paired) { result.Add(item); }
        Replace(result);
    }

    private void Replace(List<CollectionItem<TKey>> result)
    {
        // `result` is always a permutation of `_items` with the same count, so a positional
        // reference comparison detects any change.
        bool same = true;
        for (int i = 0; i < result.Count; i++)
        {
            if (!ReferenceEquals(result[i], _items[i])) { same = false; break; }
        }
        if (same) { return; }
        _items.Clear();
        _items.AddRange(result);
        // Positions moved, so the index is rebuilt lazily on the next lookup.
        _indexDirty = true;
        Version++;
    }

    private void EnsureIndex()
    {
        if (!_indexDirty) { return; }
        _index.Clear();
        _nullIndex = -1;
        for (int i = 0; i < _items.Count; i++)
        {
            TKey k = _items[i].Key;
            if (k == null) { _nullIndex = i; } else { _index[k] = i; }
        }
        _indexDirty = false;
    }

    /// <summary>Items that are not disabled, in collection order.</summary>
    public IEnumerable<CollectionItem<TKey>> EnabledItems
    {
        get { foreach (CollectionItem<TKey> item in _items) { if (!item.Disabled) { yield return item; } } }
    }

    /// <summary>The shared type-ahead over the collection: the next eligible item (not disabled, has text) from
    /// the item with `currentKey` whose normalized text starts with the normalized search. A one-code-point search
    /// never resolves to the current item.</summary>
    public CollectionItem<TKey>? FindNextMatch(string search, TKey? currentKey)
    {
        // A null key, or one not in the collection (`IndexOf` returns -1), means no current item.
        int current = currentKey == null ? -1 : IndexOf(currentKey);
        return FindNextMatchFrom(search, current);
    }

    /// <summary>The shared type-ahead over the collection without a current item: the first eligible item whose
    /// normalized text starts with the normalized search, or null when none matches.</summary>
    public CollectionItem<TKey>? FindNextMatch(string search) => FindNextMatchFrom(search, -1);

    /// <summary>The shared query from a raw registration-order index (-1 for "no current").</summary>
    private CollectionItem<TKey>? FindNextMatchFrom(string search, int current)
    {
        int match = TypeAhead.GetNextMatchNormalized(
            new NormalizedTexts(this),
            TypeAhead.NormalizeSearch(search),
            current,
            k => !_items[k].Disabled && _items[k].TextValue != null);
        return match < 0 ? null : _items[match];
    }

    public IEnumerator<CollectionItem<TKey>> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Normalized texts over the collection, so a keyed query uses each item's cached normalization.</summary>
    private sealed class NormalizedTexts : IReadOnlyList<string>
    {
        private readonly ItemCollection<TKey> _owner;
        public NormalizedTexts(ItemCollection<TKey> owner) => _owner = owner;
        public string this[int index] => _owner._items[index].NormalizedText;
        public int Count => _owner._items.Count;
        public IEnumerator<string> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) { yield return this[i]; }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/// <summary>
/// The shared type-ahead engine for keyed surfaces. Accumulates printable text and matches each candidate's
/// normalized text from the active item forward, wrapping. `ItemCollection<TKey>` above layers keyed registration
/// order and disabled metadata over the same query.
///
/// - An interval at/after `ResetDelay` since the last key starts a fresh query.
/// - Single-code-point queries advance only: the current item is never the match. A multi-code-point query whose
///   first match is the current item yields no match (the current item stays).
/// - Normalization (compatibility decomposition, combining marks removed, lowercased invariantly, compared
///   ordinally) is shared so every owner matches identically.
/// </summary>
public sealed class TypeAhead
{
    private string _search = "";
    private TimeSpan _last;

    /// <summary>The accumulated query.</summary>
    public string Search => _search;

    /// <summary>The idle window after which the query resets. Default one second.</summary>
    public TimeSpan ResetDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Whether a query is currently in progress at `now`.</summary>
    public bool IsTypingAhead(TimeSpan now) => _search.Length > 0 && now - _last < ResetDelay;

    public void Reset() => _search = "";

    /// <summary>Keys that participate in type-ahead: a single non-control character or an astral surrogate pair,
    /// with no Ctrl/Alt/Meta modifier — such combinations stay shortcuts.</summary>
    public static bool IsTypeAheadKey(string? key, KeyModifiers modifiers)
    {
        // A single character is at most one UTF-16 surrogate pair, so longer strings are never
        // type-ahead keys.
        if (key == null || key.Length == 0 || key.Length > 2) { return false; }
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) { return false; }
        if (key.Length == 2 && !(char.IsSurrogatePair(key[0], key[1]))) { return false; }
        // Lone surrogates and control characters are rejected; only whole printable code points
        // are accumulated.
        if (key.Length == 1 && (char.IsControl(key[0]) || char.IsSurrogate(key[0]))) { return false; }
        return true;
    }

    /// <summary>Append a key (after the query if still typing ahead, otherwise start a fresh one) and return the
    /// accumulated query. A key that would push the query past `MaxSearchLength` is dropped.</summary>
    public string Append(string key, TimeSpan timestamp)
    {
        if (key == null) { throw new ArgumentNullException(nameof(key)); }
        // After `ResetDelay` of idleness, the new key starts a fresh query instead of extending
        // the old one.
        if (!IsTypingAhead(timestamp)) { _search = ""; }
        // The timestamp advances even when the key is dropped for length, so continued typing
        // keeps the query alive.
        _last = timestamp;
        // Length is counted in UTF-16 units; a surrogate pair that would cross 256 is dropped
        // whole rather than split.
        if (_search.Length + key.Length <= MaxSearchLength) { _search += key; }
        return _search;
    }

    /// <summary>Append a key and return the index of the matching item in `textValues` against the new query,
    /// or -1 for none. The caller owns the current index — pass it as `currentIndex`.</summary>
    public int HandleKey(string key, TimeSpan timestamp, IReadOnlyList<string?> textValues, int currentIndex, Func<int, bool>? isEnabled = null)
    {
        string search = Append(key, timestamp);
        return GetNextMatch(textValues, search, currentIndex, isEnabled);
    }

    /// <summary>Keyed form: append the key and return the matched collection item (null when nothing matches).</summary>
    public CollectionItem<TKey>? HandleKey<TKey>(string key, TimeSpan timestamp, ItemCollection<TKey> items, TKey? currentKey)
    {
        if (items == null) { throw new ArgumentNullException(nameof(items)); }
        string search = Append(key, timestamp);
        return items.FindNextMatch(search, currentKey);
    }

    /// <summary>Keyed form with no current item: append the key and return the first eligible collection item
    /// whose normalized text starts with the normalized query, or null.</summary>
    public CollectionItem<TKey>? HandleKey<TKey>(string key, TimeSpan timestamp, ItemCollection<TKey> items)
    {
        if (items == null) { throw new ArgumentNullException(nameof(items)); }
        string search = Append(key, timestamp);
        return items.FindNextMatch(search);
    }

    /// <summary>The shared matching primitive over raw texts: null entries are never eligible. Input strings are
    /// normalized once into an array, not per comparison.</summary>
    public static int GetNextMatch(
        IReadOnlyList<string?> values,
        string search,
        int currentIndex,
        Func<int, bool>? isEnabled = null)
    {
        if (values == null) { throw new ArgumentNullException(nameof(values)); }
        var normalized = new string?[values.Count];
        // Each value is normalized once here, not per candidate comparison.
        for (int i = 0; i < normalized.Length; i++) { string? v = values[i]; normalized[i] = v == null ? null : Normalize(v); }
        return GetNextMatchNormalized(normalized, NormalizeSearch(search), currentIndex, i =>
            normalized[i] != null && (isEnabled == null || isEnabled(i)));
    }

    public const int MaxSearchLength = 256;

    /// <summary>The pre-normalized core of the shared query; callers express their policies through `eligible`.
    /// An ineligible or out-of-range current index is treated as no current item.</summary>
    internal static int GetNextMatchNormalized(
        IReadOnlyList<string?> normalizedValues,
        string normalizedSearch,
        int currentIndex,
        Func<int, bool> eligible)
    {
        int count = normalizedValues.Count;
        if (count == 0 || normalizedSearch.Length == 0) { return -1; }
        // An invalid current index behaves like no current item, so the scan starts at 0.
        if (currentIndex < 0 || currentIndex >= count || !eligible(currentIndex)) { currentIndex = -1; }
        // Example: texts [apple, avocado, banana], current 0. Query "a" skips index 0 and returns
        // 1. Query "ap" matches index 0 first and returns -1, so the current item stays.
        bool advanceOnly = CodePointCount(normalizedSearch) == 1;
        // The scan starts at the current item and wraps. A multi-code-point query therefore tests
        // the current item first; an advance-only query reaches it last and skips it.
        int start = Math.Max(currentIndex, 0);
        for (int offset = 0; offset < count; offset++)
        {
            int candidate = (start + offset) % count;
            if (advanceOnly && candidate == currentIndex) { continue; }
            // Keyed callers may expose a dead index; skip it rather than failing the whole navigation.
            if (!eligible(candidate) || normalizedValues[candidate] is not string item) { continue; }
            if (item.StartsWith(normalizedSearch, StringComparison.Ordinal))
            {
                // A match on the current item reports -1, and the caller keeps its current item
                // unchanged.
                return candidate != currentIndex ? candidate : -1;
            }
        }
        return -1;
    }

    /// <summary>Query normalization: normalize first, then collapse a query made only of repeats of its first
    /// code point to that single code point.</summary>
    internal static string NormalizeSearch(string search)
    {
        string normalized = Normalize(search ?? "");
        if (normalized.Length == 0) { return normalized; }
        // The first code point spans two units when it is a surrogate pair.
        int cpLen = char.IsHighSurrogate(normalized[0]) && normalized.Length > 1 && char.IsLowSurrogate(normalized[1]) ? 2 : 1;
        if (normalized.Length <= cpLen) { return normalized; }
        int i = cpLen;
        while (i < normalized.Length)
        {
            // A query made only of repeats collapses to one code point, e.g. "aaa" becomes "a".
            // Repeated presses of one letter then cycle through the items starting with it. A
            // trailing half-pair counts as a mismatch.
            if (i + cpLen > normalized.Length || string.CompareOrdinal(normalized, i, normalized, 0, cpLen) != 0)
            {
                return normalized;
            }
            i += cpLen;
        }
        return normalized.Substring(0, cpLen);
    }

    /// <summary>Diacritic-stripped, invariantly lowercased compare key with no culture hazards.</summary>
    public static string Normalize(string text)
    {
        if (text == null) { throw new ArgumentNullException(nameof(text)); }
        if (text.Length == 0) { return text; }
        string decomposed;
        // `string.Normalize` throws `ArgumentException` on invalid UTF-16 such as a lone
        // surrogate; that text is only lowercased.
        try { decomposed = text.Normalize(NormalizationForm.FormKD); }
        catch (ArgumentException) { return text.ToLowerInvariant(); }
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
            // Compatibility decomposition splits accents into separate marks, so dropping them
            // turns "É" into "e" after lowercasing.
            if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark) { continue; }
            sb.Append(c);
        }
        return sb.ToString().ToLowerInvariant();
    }

    private static int CodePointCount(string s)
    {
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // A lone surrogate counts as one code point.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { i++; }
            count++;
        }
        return count;
    }
}
