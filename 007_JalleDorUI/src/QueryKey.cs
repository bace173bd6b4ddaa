/*
 * Hierarchical cache key: the constructor copies the segments into its own array and computes the
 * hash once. Equality compares segments one by one with object.Equals. StartsWith gives the prefix
 * matching QueryClient uses for non-exact invalidate, cancel and remove. default(QueryKey), whose
 * array is null, behaves like the empty key.
 */
using System.Text;

namespace JalleDor.UI;

/// <summary>
/// 查询的层级化稳定键。一维字符串无法表达参数变化和对象标识，
/// 而失效、按参数缓存和前缀操作都依赖结构化键。
/// </summary>
public readonly struct QueryKey : IEquatable<QueryKey>
{
    private readonly object[] _segments;
    private readonly int _hashCode;

    public QueryKey(params object?[] segments)
    {
        // Null or empty input yields the empty key with hash 0.
        if (segments is null || segments.Length == 0)
        {
            _segments = Array.Empty<object>();
            _hashCode = 0;
            return;
        }

        _segments = new object[segments.Length];
        // The hash starts at 17 and becomes hash * 31 + segment hash for each segment, with null
        // counting as 0: one segment s gives 527 + s.GetHashCode().
        var hash = 17;
        for (var i = 0; i < segments.Length; i++)
        {
            // The ! only silences the nullable warning; null segments are still stored and hashed
            // as 0.
            var segment = segments[i]!;
            _segments[i] = segment;
            hash = hash * 31 + (segment is null ? 0 : segment.GetHashCode());
        }
        _hashCode = hash;
    }

    public static QueryKey Of(params object?[] segments) => new(segments);

    /// <summary>由单个字符串创建单段键。</summary>
    public static implicit operator QueryKey(string key) => new(key);

    /// <summary>
    /// The ?? covers default(QueryKey), whose array is null.
    /// </summary>
    public IReadOnlyList<object> Segments => _segments ?? Array.Empty<object>();
    public int Length => _segments?.Length ?? 0;
    public bool IsEmpty => Length == 0;

    public QueryKey Append(params object?[] extra)
    {
        // Returns a new, longer key and leaves this one unchanged; with no extras it returns this
        // key as is.
        if (extra is null || extra.Length == 0) return this;
        var current = _segments ?? Array.Empty<object>();
        var combined = new object[current.Length + extra.Length];
        Array.Copy(current, 0, combined, 0, current.Length);
        Array.Copy(extra, 0, combined, current.Length, extra.Length);
        return new QueryKey(combined);
    }

    public bool StartsWith(QueryKey prefix)
    {
        var prefixLength = prefix.Length;
        // An empty prefix matches every key, so a non-exact operation with an empty key reaches
        // the whole cache.
        if (prefixLength == 0) return true;
        var length = Length;
        if (prefixLength > length) return false;

        var source = _segments;
        var target = prefix._segments;
        for (var i = 0; i < prefixLength; i++)
        {
            if (!Equals(source[i], target[i])) return false;
        }
        return true;
    }

    public bool Equals(QueryKey other)
    {
        var length = Length;
        if (length != other.Length) return false;
        if (length == 0) return true;
        // Different cached hashes reject at once. Equal hashes still compare every segment, since
        // different keys can share a hash. Boxed 5 equals boxed 5 because object.Equals compares
        // by value.
        if (_hashCode != other._hashCode) return false;

        var left = _segments;
        var right = other._segments;
        for (var i = 0; i < length; i++)
        {
            if (!Equals(left[i], right[i])) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is QueryKey other && Equals(other);

    public override int GetHashCode() => _hashCode;

    public static bool operator ==(QueryKey left, QueryKey right) => left.Equals(right);

    public static bool operator !=(QueryKey left, QueryKey right) => !left.Equals(right);

    public override string ToString()
    {
        var length = Length;
        if (length == 0) return "[]";

        var builder = new StringBuilder();
        builder.Append('[');
        for (var i = 0; i < length; i++)
        {
            if (i > 0) builder.Append(", ");
            var value = _segments[i];
            if (value is string text)
                builder.Append('"').Append(text).Append('"');
            else
                builder.Append(value is null ? "null" : value.ToString());
        }
        builder.Append(']');
        return builder.ToString();
    }
}
