/*
 * Keeps attribute name/value pairs in insertion order in a list. Names are found by a
 * case-insensitive scan, or, once the list is large, through a lazily built dictionary from name
 * to list position. Setting a null value removes an entry; removal drops the dictionary because
 * positions shift, and the next large lookup rebuilds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.UI;

/// <summary>
/// 有序属性集合。
/// - 插入顺序保持(序列化输出稳定、便于调试与快照测试)
/// - 名称比较不区分大小写(HTML 属性名规范)
/// - 值以字符串存储;设为 null 即移除
/// - 默认走小数组顺序扫描;元素超过 <see cref="IndexThreshold"/> 后构建忽略大小写的字典索引,使同级兄弟查询保持 O(1)
/// </summary>
public sealed class AttributeMap : IReadOnlyList<KeyValuePair<string, string>>
{
    /// <summary>
    /// The index is first built by a lookup made while 17 or more entries exist; at 16 or fewer,
    /// lookups scan the list.
    /// </summary>
    private const int IndexThreshold = 16;

    private readonly List<KeyValuePair<string, string>> _items = new();
    private Dictionary<string, int>? _index;

    public AttributeMap() { }

    public AttributeMap(AttributeMap? other)
    {
        if (other != null)
        {
            // Only the pairs are copied; the new map builds its own index when needed.
            _items.AddRange(other._items);
        }
    }

    public int Count => _items.Count;

    public KeyValuePair<string, string> this[int index] => _items[index];

    /// <summary>获取或设置属性。设为 null 移除该属性。</summary>
    public string? this[string name]
    {
        get
        {
            int idx = IndexOf(name);
            return idx >= 0 ? _items[idx].Value : null;
        }
        set
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            int idx = IndexOf(name);

            if (value == null)
            {
                if (idx >= 0)
                {
                    _items.RemoveAt(idx);
                    // Removal shifts every later position, so the whole index is dropped rather
                    // than patched.
                    _index = null;
                }
                return;
            }

            if (idx >= 0)
            {
                // Replacing keeps the stored key's casing: setting "class" over "Class" leaves the
                // key "Class".
                _items[idx] = new KeyValuePair<string, string>(_items[idx].Key, value);
            }
            else
            {
                _items.Add(new KeyValuePair<string, string>(name, value));
                // The appended entry sits at Count - 1, so an existing index can be patched in
                // place.
                _index?.Add(name, _items.Count - 1);
            }
        }
    }

    /// <summary>追加属性。</summary>
    public void Add(string name, string value)
    {
        this[name] = value;
    }

    public void AddRange(IEnumerable<KeyValuePair<string, string>>? attributes)
    {
        if (attributes == null)
        {
            return;
        }
        foreach (var kv in attributes)
        {
            this[kv.Key] = kv.Value;
        }
    }

    public void AddRange(IEnumerable<KeyValuePair<string, object?>>? attributes)
    {
        if (attributes == null)
        {
            return;
        }
        foreach (var kv in attributes)
        {
            // Booleans become lowercase "true"/"false", null removes the entry, and other values
            // use the invariant culture, so 1.5 is written "1.5" under any current culture.
            this[kv.Key] = kv.Value switch
            {
                bool b => b ? "true" : "false",
                null => null,
                _ => Convert.ToString(kv.Value, CultureInfo.InvariantCulture)
            };
        }
    }

    public bool Contains(string name) => IndexOf(name) >= 0;

    private int IndexOf(string name)
    {
        if (_items.Count > IndexThreshold)
        {
            if (_index == null)
            {
                _index = new Dictionary<string, int>(_items.Count, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < _items.Count; i++)
                {
                    _index[_items[i].Key] = i;
                }
            }
            // Built with OrdinalIgnoreCase, so the index matches names the same way the scan below
            // does.
            return _index.TryGetValue(name, out int idx) ? idx : -1;
        }

        for (int i = 0; i < _items.Count; i++)
        {
            if (string.Equals(_items[i].Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    internal static bool ContentEquals(AttributeMap? a, AttributeMap? b)
    {
        int an = a?.Count ?? 0, bn = b?.Count ?? 0;
        if (an != bn)
        {
            return false;
        }
        // Two null or empty maps count as equal.
        if (an == 0)
        {
            return true;
        }
        // 数量相同且键唯一时,只需检查 a 的每一项都在 b 中且值相同
        foreach (var kv in a!._items)
        {
            // Names are matched case-insensitively through b's lookup and values ordinally; a name
            // missing from b yields null, which never equals a stored value.
            if (!string.Equals(b![kv.Key], kv.Value, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returning the struct enumerator lets foreach over an AttributeMap avoid boxing.
    /// </summary>
    public List<KeyValuePair<string, string>>.Enumerator GetEnumerator() => _items.GetEnumerator();

    IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
