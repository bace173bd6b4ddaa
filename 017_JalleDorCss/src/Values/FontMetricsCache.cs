/*
 * Memoizes font metrics per family list, weight, style and size, asking the provider only on a
 * miss, and keeps at most 256 entries by emptying the whole table when full. FontMetricsSource
 * turns a CssFontMetrics into the length for ex, ch, cap and their root variants, using fixed em
 * fractions whenever a metric is unusable. Get yields the metrics record that Pick reads field by
 * field.
 */
using System.Collections.Generic;

namespace JalleDor.Css.Values;

/// <summary>字体度量缓存（以 <see cref="FontFamilyList"/> 引用 + 权重 + 样式 + 字号为键）。
/// 设计 §7.5 的"纯函数式解析"与"度量缓存"：
/// - 键使用引用相等（装饰样式已共享字体族列表实例，继承/级联共享同一引用，命中率高）加值相等的字符串比较；
/// - ex / ch 语义度量由宿主 <see cref="CssFontMetricsProvider"/> 按需一次性求得（平台侧缓存实例），
///   该缓存再按 (字体族, 权重, 样式, 字号) 缓存度量，避免重复创建字体对象；
/// - ch 退化为 0.5em：若宿主返回 ZeroAdvance == 0 或 NaN，引擎回退到 ZeroAdvance = 0.5 × fontSize（注释说明）。
///
/// 线程安全：解析在单线程中执行，缓存容量有界（上限后整体淘汰）。</summary>
internal sealed class FontMetricsCache
{
    // 缓存上限（超过后整体清空重建，避免无界增长）。
    private const int MaxEntries = 256;

    // 缓存条目。
    private readonly struct Key : System.IEquatable<Key>
    {
        /// <summary>
        /// Held by reference; equality checks identity first and list contents second, so a shared
        /// instance matches cheaply and an equal copy still matches.
        /// </summary>
        public readonly FontFamilyList Families;
        public readonly float Weight;
        public readonly CssFontStyle Style;
        public readonly float Size;

        public Key(FontFamilyList families, float weight, CssFontStyle style, float size)
        {
            Families = families;
            Weight = weight;
            Style = style;
            Size = size;
        }

        /// <summary>
        /// The float and enum fields are compared before the list, so most misses are rejected
        /// without walking family names. float.Equals treats NaN as equal to NaN, so a NaN size or
        /// weight still finds its entry.
        /// </summary>
        public bool Equals(Key o)
            => Weight.Equals(o.Weight) && Style == o.Style && Size.Equals(o.Size)
               && (ReferenceEquals(Families, o.Families) || Families.Equals(o.Families));

        public override bool Equals(object? obj) => obj is Key k && Equals(k);

        /// <summary>
        /// Uses the list's value hash, not its identity, so two distinct but equal lists hash
        /// alike, as the value fallback in Equals requires.
        /// </summary>
        public override int GetHashCode()
            => HashCodeCompat.Combine(Families.GetHashCode(), Weight.GetHashCode(),
                (int)Style, Size.GetHashCode());
    }

    private readonly Dictionary<Key, CssFontMetrics> _entries = new();

    /// <summary>条目数（诊断用）。</summary>
    public int Count => _entries.Count;

    /// <summary>按需求值字体度量（命中缓存则直接返回）。</summary>
    public CssFontMetrics Get(CssFontMetricsProvider provider, FontFamilyList families,
                              float weight, CssFontStyle style, float size)
    {
        var key = new Key(families, weight, style, size);
        if (_entries.TryGetValue(key, out var m)) return m;

        // Reached only on a miss; the provider is never called for a key already stored.
        m = provider.GetMetrics(families, weight, style, size);
        // Eviction is all-or-nothing: with 256 entries, the 257th distinct key empties the table,
        // leaving only the new entry.
        if (_entries.Count >= MaxEntries) _entries.Clear();
        _entries[key] = m;
        return m;
    }

    /// <summary>清空缓存（样式表更新/测试用）。</summary>
    public void Clear() => _entries.Clear();
}

/// <summary>ex/ch 度量来源（设计 §7.5）。<see cref="CssFontMetricsProvider"/> 是其主要实现；
/// 测试可注入 fake 验证 ch 0.5em 回退。</summary>
internal abstract class FontMetricsSource
{
    /// <summary>
    /// The context is passed by readonly reference, so implementations get no copy of it and cannot
    /// change it.
    /// </summary>
    public abstract double Measure(CssLengthUnit unit, in LengthContext context);

    /// <summary>当宿主未提供度量或返回无效值时的回退（ex=0.5em、ch=0.5em、cap=0.7em）。</summary>
    public static double Fallback(CssLengthUnit unit, double fontSize) => unit switch
    {
        CssLengthUnit.Ex or CssLengthUnit.Rex => 0.5 * fontSize,
        CssLengthUnit.Ch or CssLengthUnit.Rch => 0.5 * fontSize,
        CssLengthUnit.Cap or CssLengthUnit.Rcap => 0.7 * fontSize,
        _ => fontSize,
    };

    /// <summary>从度量结构取单位对应字段；非法（NaN/≤0）时回退。</summary>
    public static double Pick(CssLengthUnit unit, in CssFontMetrics m, double fontSize)
    {
        // Cap prefers CapHeight and uses Ascent when CapHeight is NaN or not positive; any unit
        // not listed reads IdeographicAdvance.
        double v = unit switch
        {
            CssLengthUnit.Ex or CssLengthUnit.Rex => m.XHeight,
            CssLengthUnit.Ch or CssLengthUnit.Rch => m.ZeroAdvance,
            CssLengthUnit.Cap or CssLengthUnit.Rcap =>
                double.IsNaN(m.CapHeight) || m.CapHeight <= 0 ? m.Ascent : m.CapHeight,
            _ => m.IdeographicAdvance,
        };
        // The explicit NaN test is needed because NaN <= 0 is false. Example: ch with ZeroAdvance
        // 0 at fontSize 20 yields 10; cap with an infinite value at 16 yields 11.2.
        return double.IsNaN(v) || double.IsInfinity(v) || v <= 0 ? Fallback(unit, fontSize) : v;
    }
}
