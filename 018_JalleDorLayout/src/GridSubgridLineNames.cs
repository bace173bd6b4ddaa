/*
 * Holds one segment of a subgrid line-name list: one or more lines, each with zero or more names,
 * plus how the segment repeats (once, a fixed count, or auto-fill). The constructor checks and
 * copies the input into jagged string arrays. Equals, GetHashCode and ToString then read those
 * arrays through LineArray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalleDor.Layout;

/// <summary>
/// 行/列子网格的一个线名段 —— <c>subgrid [line-name-list…]</c>。<br/>
/// 一个段至少含一条线；一条线可携多个线名（<c>repeat(2, [a b])</c>），
/// 没有名字的线用 <c>Lines[i].Count == 0</c> 占位。
/// </summary>
public sealed class GridSubgridLineNames : IEquatable<GridSubgridLineNames>
{
    /// <summary>
    /// A shared zero-length array that stands for every unnamed line, whether its input entry was
    /// null or empty.
    /// </summary>
    private static readonly string[] s_noNames = Array.Empty<string>();

    /// <summary>一个线名段；<paramref name="lines"/> 不能为空，auto-fit 不被接受。</summary>
    public GridSubgridLineNames(GridRepeatKind kind, int count, IReadOnlyList<IReadOnlyList<string>> lines)
    {
        if (kind == GridRepeatKind.AutoFit)
        {
            throw new ArgumentException("subgrid 线名列表不支持 auto-fit。", nameof(kind));
        }
        if (lines == null) { throw new ArgumentNullException(nameof(lines)); }
        if (lines.Count == 0) { throw new ArgumentException("线名列表段至少需要一条线。", nameof(lines)); }
        Kind = kind;
        // Only counted segments keep a repeat count, clamped to 1..10000, so 0 or a negative count
        // gives 1 and 20000 gives 10000. Auto-fill segments store 1.
        Count = kind == GridRepeatKind.Count ? Math.Max(1, Math.Min(count, 10000)) : 1;
        // Names are copied into new arrays, so the stored lines never share the caller's list
        // objects. LineArray depends on Lines being exactly this string[][].
        var copy = new string[lines.Count][];
        for (int i = 0; i < copy.Length; i++)
        {
            var n = lines[i];
            if (n == null || n.Count == 0) { copy[i] = s_noNames; continue; }
            var names = new string[n.Count];
            for (int j = 0; j < names.Length; j++)
            {
                names[j] = n[j] ?? throw new ArgumentException("线名不能为 null。", nameof(lines));
            }
            copy[i] = names;
            // Set once any line carries at least one name. It stays false when every line is
            // unnamed.
            HasNames = true;
        }
        Lines = copy;
    }

    /// <summary>
    /// 本段生成方式：一次/重复的显式线名列表，或 auto-fill。auto-fit 不能用于 subgrid。
    /// </summary>
    public GridRepeatKind Kind { get; }

    /// <summary>重复次数（仅计数段有意义，其余为 1）。</summary>
    public int Count { get; }

    /// <summary>各条线的线名；空列表表示该线无名字。</summary>
    public IReadOnlyList<IReadOnlyList<string>> Lines { get; }

    /// <summary>是否含任何线名。</summary>
    public bool HasNames { get; }

    internal string[][] LineArray => (string[][])Lines;

    public bool Equals(GridSubgridLineNames? o)
    {
        if (ReferenceEquals(this, o)) { return true; }
        if (o is null || Kind != o.Kind || Count != o.Count || Lines.Count != o.Lines.Count) { return false; }
        var la = LineArray; var lb = o.LineArray;
        for (int i = 0; i < la.Length; i++)
        {
            if (la[i].Length != lb[i].Length) { return false; }
            for (int j = 0; j < la[i].Length; j++)
            {
                if (!string.Equals(la[i][j], lb[i][j], StringComparison.Ordinal)) { return false; }
            }
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is GridSubgridLineNames o && Equals(o);

    public override int GetHashCode()
    {
        var h = HashCodeCompat.Combine((int)Kind, Count, Lines.Count);
        // Hashes the kind, the count and the name count of each line, but not the names
        // themselves, so values that Equals accepts always hash alike.
        foreach (var names in LineArray) { h = HashCodeCompat.Combine(h, names.Length); }
        return h;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        // Only a counted segment repeated once prints bare. For example, Count 2 with lines [a]
        // and [] prints "repeat(2, [a] [])", and auto-fill prints "repeat(auto-fill, …)".
        bool wrap = Kind != GridRepeatKind.Count || Count != 1;
        if (wrap) { sb.Append("repeat(").Append(Kind == GridRepeatKind.AutoFill ? "auto-fill" : Count.ToString(CultureInfo.InvariantCulture)).Append(", "); }
        var lines = LineArray;
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) { sb.Append(' '); }
            sb.Append('[').Append(string.Join(" ", lines[i])).Append(']');
        }
        if (wrap) { sb.Append(')'); }
        return sb.ToString();
    }
}
