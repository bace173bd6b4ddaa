/*
 * Models CSS Grid track sizing. GridBreadth is one side of a track (auto, length-percentage, fr or
 * a content keyword). GridTrackSize pairs a min and a max breadth with a fit-content flag.
 * GridTrackRepeat groups tracks with the line names between them and a repeat count or
 * auto-fill/auto-fit kind. The factories normalise input: fr minimums become auto, fr factors and
 * repeat counts are clamped, and line-name lists are copied and checked. All three types are
 * immutable, have value equality and render CSS-like text from ToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalleDor.Layout;

// ══════════════════════════════════════════════════════════════════════════
//  grid 轨道形态（CSS Grid 1 §7.2）。
// ══════════════════════════════════════════════════════════════════════════

/// <summary>
/// grid 轨道尺寸的单侧取值：<c>auto</c>、<see cref="LengthPercentage"/>（Length/Percent/Calc）、
/// <c>fr</c>、<c>min-content</c>、<c>max-content</c>。fr 变体携弹性系数，其余变体为 0。
/// </summary>
public readonly struct GridBreadth : IEquatable<GridBreadth>
{
    private GridBreadth(GridBreadthKind kind, LengthPercentage length, float flex)
    {
        Kind = kind;
        Length = length;
        Flex = flex;
    }

    /// <summary>默认值为 <see cref="Auto"/>。</summary>
    public GridBreadthKind Kind
    {
        get;
    }

    public LengthPercentage Length
    {
        get;
    }

    /// <summary><c>fr</c> 系数（<c>kind == Flex</c> 时有效；其余形态为 0）。</summary>
    public float Flex
    {
        get;
    }

    /// <summary><c>auto</c>。</summary>
    public static GridBreadth Auto => default; // 默认值

    public static GridBreadth MinContent => new GridBreadth(GridBreadthKind.MinContent, default, 0);
    public static GridBreadth MaxContent => new GridBreadth(GridBreadthKind.MaxContent, default, 0);

    /// <summary>
    /// Wraps any LengthPercentage, so a Calc value can be a breadth; Flex stays 0.
    /// </summary>
    public static GridBreadth Of(LengthPercentage length) => new GridBreadth(GridBreadthKind.Length, length, 0);
    public static GridBreadth Px(float px) => Of(LengthPercentage.Px(px));
    public static GridBreadth Percent(float percent) => Of(LengthPercentage.Percent(percent));

    /// <summary>
    /// <c>fr</c> 系数钳制——<c>f &lt;= 0 ∨ ¬finite → 0</c>；上限 <c>1e9</c>。
    /// </summary>
    public static GridBreadth Fr(float flex) => new GridBreadth(GridBreadthKind.Flex, default,
        flex > 0f && !float.IsInfinity(flex) ? Math.Min(flex, 1e9f) : 0f);

    /// <summary>隐式转换 = <c>Px</c>。</summary>
    public static implicit operator GridBreadth(float px) => Px(px);

    /// <summary>
    /// Flex is 0 for every non-fr kind, so comparing it never separates two breadths that are
    /// otherwise equal.
    /// </summary>
    public bool Equals(GridBreadth o) =>
        Kind == o.Kind && Length.Equals(o.Length) && Flex.Equals(o.Flex);

    public override bool Equals(object obj) => obj is GridBreadth o && Equals(o);

    public override int GetHashCode() =>
        HashCodeCompat.Combine((int)Kind, Length.GetHashCode(), Flex.GetHashCode());

    public static bool operator ==(GridBreadth a, GridBreadth b) => a.Equals(b);
    public static bool operator !=(GridBreadth a, GridBreadth b) => !a.Equals(b);

    /// <summary>
    /// Any kind without its own case, including Auto, prints as auto.
    /// </summary>
    public override string ToString() => Kind switch
    {
        GridBreadthKind.Length => Length.ToString(),
        GridBreadthKind.Flex => Flex.ToString(CultureInfo.InvariantCulture) + "fr",
        GridBreadthKind.MinContent => "min-content",
        GridBreadthKind.MaxContent => "max-content",
        _ => "auto",
    };
}

/// <summary>
/// 轨道形态（CSS Grid 1 §7.2.4）：<c>minmax(min, max)</c> 表示为 min/max 双
/// <see cref="GridBreadth"/> 分量，附 <c>fit-content(limit)</c> 旗标。
/// </summary>
public readonly struct GridTrackSize : IEquatable<GridTrackSize>
{
    private GridTrackSize(GridBreadth min, GridBreadth max, bool fitContent)
    {
        Min = min;
        Max = max;
        IsFitContent = fitContent;
    }

    /// <summary>默认值下 Min 分量为 <see cref="GridBreadth.Auto"/>。</summary>
    public GridBreadth Min
    {
        get;
    }

    /// <summary>默认值下 Max 分量为 <see cref="GridBreadth.Auto"/>。</summary>
    public GridBreadth Max
    {
        get;
    }

    /// <summary><c>fit-content(limit)</c>——min 为 auto，限制经 max 分量（= <c>Of(limit)</c>）承载。</summary>
    public bool IsFitContent
    {
        get;
    }

    /// <summary>
    /// The default is minmax(auto, auto) with the flag off, and ToString prints it as auto.
    /// </summary>
    public static GridTrackSize Auto => default; // Min=Max=Auto，最常见轨道单位
    public static GridTrackSize MinContent => new GridTrackSize(GridBreadth.MinContent, GridBreadth.MinContent, false);
    public static GridTrackSize MaxContent => new GridTrackSize(GridBreadth.MaxContent, GridBreadth.MaxContent, false);

    public static GridTrackSize Px(float px) => Of(GridBreadth.Px(px));
    public static GridTrackSize Percent(float percent) => Of(GridBreadth.Percent(percent));
    /// <summary>
    /// Goes through GridBreadth.Fr, so the factor is clamped first: -1 and NaN give 0fr, and 2e9
    /// gives 1e9fr.
    /// </summary>
    public static GridTrackSize Fr(float flex) => Of(GridBreadth.Fr(flex));

    /// <summary>单值轨道即 <c>minmax(v, v)</c>；v 为 fr 时 min 取 Auto。</summary>
    public static GridTrackSize Of(GridBreadth breadth) =>
        breadth.Kind == GridBreadthKind.Flex
            ? new GridTrackSize(GridBreadth.Auto, breadth, false)
            : new GridTrackSize(breadth, breadth, false);

    /// <summary>
    /// A fr minimum is replaced by auto because CSS Grid does not allow a flexible minimum. The
    /// maximum is kept as given, so minmax(1fr, 2fr) is stored as minmax(auto, 2fr).
    /// </summary>
    public static GridTrackSize MinMax(GridBreadth min, GridBreadth max) =>
        new GridTrackSize(min.Kind == GridBreadthKind.Flex ? GridBreadth.Auto : min, max, false);

    /// <summary>
    /// Stores the limit as the max breadth and sets the flag. Equality includes the flag, so this
    /// differs from MinMax(auto, limit).
    /// </summary>
    public static GridTrackSize FitContent(LengthPercentage limit) =>
        new GridTrackSize(GridBreadth.Auto, GridBreadth.Of(limit), true);

    /// <summary>隐式转换 = 定长轨道。</summary>
    public static implicit operator GridTrackSize(float px) => Px(px);

    public bool Equals(GridTrackSize o) =>
        Min.Equals(o.Min) && Max.Equals(o.Max) && IsFitContent == o.IsFitContent;

    public override bool Equals(object obj) => obj is GridTrackSize o && Equals(o);

    public override int GetHashCode() =>
        HashCodeCompat.Combine(Min.GetHashCode(), Max.GetHashCode(), IsFitContent ? 1 : 0);

    public static bool operator ==(GridTrackSize a, GridTrackSize b) => a.Equals(b);
    public static bool operator !=(GridTrackSize a, GridTrackSize b) => !a.Equals(b);

    public override string ToString()
    {
        if (IsFitContent)
            return "fit-content(" + Max.Length + ")";
        // A fr max with an auto min prints as the fr value alone, so Fr(1) and MinMax(auto, 1fr)
        // both show 1fr.
        if (Max.Kind == GridBreadthKind.Flex && Min.Kind == default)
            return Max.ToString(); // min 为 auto 时输出紧凑形态
        if (Min.Equals(Max))
            return Min.ToString();
        return "minmax(" + Min + ", " + Max + ")";
    }
}

/// <summary>
/// 重复轨道定义（CSS Grid 1 §7.2.3）：<c>repeat(&lt;整数&gt;, 轨道)</c> /
/// <c>repeat(auto-fill | auto-fit, 轨道)</c>。重复次数存于 <see cref="Count"/>。
/// <see cref="LineNames"/> 项数恒为轨道数 + 1。
/// </summary>
public sealed class GridTrackRepeat : IEquatable<GridTrackRepeat>
{
    /// <summary>
    /// <paramref name="tracks"/> 被拷贝为紧凑数组；
    /// <paramref name="lineNames"/> 项数须为 tracks 项数 + 1（含两端），
    /// 空段共享同一空数组；各线名不得为 null。
    /// </summary>
    public GridTrackRepeat(
        GridRepeatKind kind,
        int count,
        IReadOnlyList<GridTrackSize> tracks,
        IReadOnlyList<IReadOnlyList<string>> lineNames = null)
    {
        // Checks run before anything is stored, in this order: null tracks; empty tracks with a
        // kind other than the integer form; then a line-name count other than tracks + 1.
        if (tracks == null)
            throw new ArgumentNullException(nameof(tracks));
        if (tracks.Count == 0 && kind != default)
            throw new ArgumentException("auto-fill / auto-fit 至少需要一条轨道。", nameof(tracks));
        if (lineNames != null && lineNames.Count != tracks.Count + 1)
            throw new ArgumentException("线名的项数必须比轨道数多 1。", nameof(lineNames));

        // Example for the integer form: 0 or -5 give a count of 1, and 20000 gives 10000. An empty
        // integer repeat gets 1 whatever count was passed.
        Kind = kind;
        // 自动填充形态与空轨道的 Count 恒为 1；整数形态钳制于 1–10000。
        Count = kind == default && tracks.Count > 0
            ? Math.Max(1, Math.Min(count, 10_000))
            : 1;

        // The tracks are copied into a private array, so later changes to the caller's list cannot
        // alter this value. TrackArray's cast depends on this array.
        var trackCopy = new GridTrackSize[tracks.Count];
        for (int i = 0; i < trackCopy.Length; i++)
            trackCopy[i] = tracks[i];
        Tracks = trackCopy;

        // There is one slot per line: before the first track, between tracks and after the last,
        // so 2 tracks give 3 slots. Null or empty entries share s_noNames, which Equals and
        // ToString treat as no names.
        var namesCopy = new string[trackCopy.Length + 1][];
        for (int i = 0; i < namesCopy.Length; i++) {
            var src = lineNames != null ? lineNames[i] : null;
            if (src == null || src.Count == 0) {
                namesCopy[i] = s_noNames;
                continue;
            }

            var arr = new string[src.Count];
            // A null name throws part way through copying, so the constructor returns no object.
            for (int j = 0; j < arr.Length; j++)
                arr[j] = src[j] ??
                    throw new ArgumentException("线名不能为 null。", nameof(lineNames));
            namesCopy[i] = arr;
            // HasNames becomes true as soon as any slot holds a name.
            if (arr.Length != 0)
                HasNames = true;
        }
        LineNames = namesCopy;
    }

    public GridRepeatKind Kind
    {
        get;
    }

    public int Count
    {
        get;
    }

    /// <summary>轨道（构造时拷贝）。</summary>
    public IReadOnlyList<GridTrackSize> Tracks
    {
        get;
    }

    /// <summary>各轨道间线名——项数恒为 <c>Tracks.Count + 1</c>（无名者共享同一空数组）。</summary>
    public IReadOnlyList<IReadOnlyList<string>> LineNames
    {
        get;
    }

    /// <summary>是否存在具名线。</summary>
    public bool HasNames
    {
        get;
    }

    /// <summary>紧凑数组出口——内部消费者免逐个边界检查地枚举轨道。</summary>
    internal GridTrackSize[] TrackArray => (GridTrackSize[])Tracks;

    /// <summary>线名的紧凑数组出口。</summary>
    internal string[][] NameArray => (string[][])LineNames;

    public bool Equals(GridTrackRepeat o)
    {
        if (ReferenceEquals(this, o))
            return true;
        // Equal track counts also mean equal slot counts, so the name loop below can index b
        // within a's bounds.
        if (o == null || Kind != o.Kind || Count != o.Count || Tracks.Count != o.Tracks.Count)
            return false;

        for (int i = 0; i < Tracks.Count; i++)
            if (!Tracks[i].Equals(o.Tracks[i]))
                return false;

        // HasNames 为线名构造派生、LineNames 之衍生——比较排除
        var a = NameArray;
        var b = o.NameArray;
        for (int i = 0; i < a.Length; i++) {
            if (a[i].Length != b[i].Length)
                return false;
            for (int j = 0; j < a[i].Length; j++)
                if (!string.Equals(a[i][j], b[i][j], StringComparison.Ordinal))
                    return false;
        }

        return true;
    }

    public override bool Equals(object obj) => obj is GridTrackRepeat o && Equals(o);

    public override int GetHashCode()
    {
        // Hashes kind, count and each track but not the names. This stays consistent with Equals,
        // which requires equal tracks anyway.
        int h = HashCodeCompat.Combine((int)Kind, Count, Tracks.Count);
        foreach (var t in Tracks)
            h = HashCodeCompat.Combine(h, t.GetHashCode());
        return h;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        // The repeat( wrapper is left out only for the integer form with a count of 1, which
        // prints as the bare track list.
        bool wrap = Kind != default || Count != 1;
        if (wrap)
            sb.Append("repeat(")
                .Append(Kind == GridRepeatKind.AutoFill ? "auto-fill"
                    : Kind == GridRepeatKind.AutoFit ? "auto-fit"
                    : Count.ToString(CultureInfo.InvariantCulture))
                .Append(", ");
        var names = NameArray;
        // Interleaves name slot i and track i. A space goes before each item unless the text is
        // empty or already ends in one. Example: count 3, tracks 100px and 1fr, and names [a],
        // none, [b] give repeat(3, [a] 100px 1fr [b]).
        for (int i = 0; i <= Tracks.Count; i++) {
            if (names[i].Length != 0) {
                if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    sb.Append(' ');
                sb.Append('[').Append(string.Join(" ", names[i])).Append(']');
            }

            if (i < Tracks.Count) {
                if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    sb.Append(' ');
                sb.Append(Tracks[i]);
            }
        }

        if (wrap)
            sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Shared empty array for every slot without names.
    /// </summary>
    private static readonly string[] s_noNames = Array.Empty<string>();
}
