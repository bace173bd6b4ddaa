using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.UI;

/// <summary>An ordered attribute map whose names compare case-insensitively (ordinal). Order is the order of first
/// assignment; a name that already exists keeps its position and replaces the value. Assigning null removes the attribute. Beyond a threshold, lookup uses a lazily built
/// case-insensitive index.</summary>
public sealed class AttributeDictionary :
    IReadOnlyList<KeyValuePair<string, object?>>, IEquatable<AttributeDictionary>
{
    /// <summary>
    /// Up to 16 entries use a linear scan. From 17 on, lookup uses the index.
    /// </summary>
    private const int IndexThreshold = 16;

    private readonly List<KeyValuePair<string, object?>> _items = new();
    /// <summary>
    /// Null until needed. Appends keep it in sync, and removals discard it because positions shift.
    /// </summary>
    private Dictionary<string, int>? _index;

    public AttributeDictionary()
    {
    }

    public AttributeDictionary(IEnumerable<KeyValuePair<string, object?>> attributes) => AddRange(attributes);

    public int Count => _items.Count;

    public KeyValuePair<string, object?> this[int index] => _items[index];

    public object? this[string name]
    {
        get
        {
            // Null values are never stored, so a null result always means the name is absent.
            int index = IndexOf(name);
            return index >= 0 ? _items[index].Value : null;
        }
        set
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            int index = IndexOf(name);
            if (value == null)
            {
                if (index >= 0)
                {
                    _items.RemoveAt(index);
                    _index = null; // rebuilt on the next lookup past the threshold
                }
            }
            else if (index >= 0)
            {
                // The first spelling of the name is kept. Setting "Class" and then "CLASS" leaves
                // the key as "Class".
                _items[index] = new KeyValuePair<string, object?>(_items[index].Key, value);
            }
            else
            {
                _items.Add(new KeyValuePair<string, object?>(name, value));
                // The name was just found absent, so this Add cannot hit a duplicate key.
                _index?.Add(name, _items.Count - 1);
            }
        }
    }

    public void Add(string name, object? value) => this[name] = value;

    /// <summary>Appends <paramref name="value"/> to an existing attribute, joining non-empty
    /// <c>class</c> tokens with a space and non-empty <c>style</c> declarations with <c>"; "</c>; any other name
    /// replaces like <see cref="Add"/>.</summary>
    public void Merge(string name, object? value)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        // Unlike the indexer, a null merge leaves the attribute in place.
        if (value == null) return;
        int index = IndexOf(name);
        if (index >= 0)
        {
            object? existing = _items[index].Value;
            if (existing != null)
            {
                if (string.Equals(name, "class", StringComparison.OrdinalIgnoreCase))
                {
                    string current = TextOf(existing), addition = TextOf(value);
                    // Empty sides are dropped. For example, "a b" merged with "c" gives "a b c",
                    // and "" merged with "c" gives "c".
                    value = current.Length == 0 ? addition : addition.Length == 0 ? current : current + " " + addition;
                }
                else if (string.Equals(name, "style", StringComparison.OrdinalIgnoreCase))
                {
                    // Trailing semicolons are stripped before joining. For example, "color:red;"
                    // merged with "margin:0" gives "color:red; margin:0".
                    string current = TextOf(existing).Trim().TrimEnd(';').Trim();
                    string addition = TextOf(value).Trim();
                    value = current.Length == 0 ? addition : addition.Length == 0 ? current : current + "; " + addition;
                }
            }
        }

        this[name] = value;
    }

    /// <summary>
    /// Other values are formatted with the invariant culture, so 1.5 becomes "1.5" under any
    /// current culture.
    /// </summary>
    private static string TextOf(object value) => value switch
    {
        ClassValue cls => cls.Text,
        StyleValue sty => sty.Text ?? "",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    public void AddRange(IEnumerable<KeyValuePair<string, object?>>? attributes)
    {
        if (attributes == null) return;
        // Enumerating this while adding into this is rejected (collection modified), so copying it into itself is a no-op by definition.
        if (ReferenceEquals(attributes, this)) return;
        // Goes through the indexer. A later name that differs only in case overwrites an earlier
        // one, and null values remove.
        foreach (KeyValuePair<string, object?> item in attributes) this[item.Key] = item.Value;
    }

    /// <summary>Copies string-valued attributes.</summary>
    /// <param name="attributes">Attributes</param>
    public void AddRange(IEnumerable<KeyValuePair<string, string>>? attributes)
    {
        if (attributes == null) return;
        // Null strings also remove the attribute.
        foreach (KeyValuePair<string, string> item in attributes) this[item.Key] = item.Value;
    }

    public bool ContainsKey(string name) => IndexOf(name) >= 0;

    public bool TryGetValue(string name, out object? value)
    {
        int index = IndexOf(name);
        value = index < 0 ? null : _items[index].Value;
        return index >= 0;
    }

    private int IndexOf(string name)
    {
        if (name == null) return -1;
        if (_items.Count <= IndexThreshold)
        {
            for (int i = 0; i < _items.Count; i++)
                if (string.Equals(_items[i].Key, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        _index ??= BuildIndex();
        return _index.TryGetValue(name, out int result) ? result : -1;

        Dictionary<string, int> BuildIndex()
        {
            Dictionary<string, int> map = new(_items.Count, StringComparer.OrdinalIgnoreCase);
            // Names are unique case-insensitively by construction, so this assignment never
            // overwrites.
            for (int i = 0; i < _items.Count; i++) map[_items[i].Key] = i;
            return map;
        }
    }

    public bool Equals(AttributeDictionary? other)
    {
        if (other == null) return false;
        // The operator is not overloaded here, so this is a reference check.
        if (this == other) return true;
        if (_items.Count != other._items.Count) return false;
        // The comparison ignores order. Equal counts and unique names make a one-way check enough.
        foreach (KeyValuePair<string, object?> item in _items)
            if (!other.TryGetValue(item.Key, out object? value) || !ValueEquals(item.Value, value)) return false;
        return true;
    }

    private static bool ValueEquals(object? a, object? b)
    {
        // String values compare case-sensitively, while names do not.
        if (a is string left && b is string right) return string.Equals(left, right, StringComparison.Ordinal);
        return Equals(a, b);
    }

    public override bool Equals(object? obj) => Equals(obj as AttributeDictionary);

    /// <summary>Equal dictionaries hash to the count (the one order-independent, content-consistent projection that is cheap to compute).</summary>
    public override int GetHashCode() => _items.Count;

    /// <summary>
    /// A struct enumerator, so foreach over this type does not allocate.
    /// </summary>
    public List<KeyValuePair<string, object?>>.Enumerator GetEnumerator() => _items.GetEnumerator();

    IEnumerator<KeyValuePair<string, object?>> IEnumerable<KeyValuePair<string, object?>>.GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
