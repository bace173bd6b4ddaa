/*
 * Models the values of a grid definition: explicit track lists, line references used to place
 * items, and named template areas. A track list is either repeat segments or a subgrid with
 * line-name segments, and it summarises them once at construction into HasNames and HasAutoRepeat.
 * GridLine packs auto, numbered or named lines and spans into one small struct whose default is
 * auto, with numbers clamped to ±MaxLine. GridAreas.FromRows turns template-area strings into
 * checked GridArea rectangles, and TryFind looks them up by name. Every type compares by value
 * with ordinal strings and prints an invariant-culture text form.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

/// <summary>
/// Grid 显式轨道列表 —— <c>grid-template-columns</c> / <c>-rows</c> 的值：连续轨道段，或
/// 一个 <c>subgrid [name…]</c>。<br/>
/// 1) 线名可以位于 repeat 内部（<c>repeat(2, [a] 1fr [b])</c>）；<br/>
/// 2) <c>repeat(N, 单轨道)</c> 不展开为 N 项，而保持为一段；<br/>
/// 3) <c>repeat(auto-fill/auto-fit, …)</c> 同样是段，见 <see cref="HasAutoRepeat"/>。
/// </summary>
public sealed class GridTrackList : IEquatable<GridTrackList>
{
    /// <summary>
    /// Shared empty array, so the plain Subgrid instance and every track list report a zero-length
    /// SubgridNames rather than null.
    /// </summary>
    private static readonly GridSubgridLineNames[] s_noSubgridNames = Array.Empty<GridSubgridLineNames>();
    /// <summary><c>grid-template-columns: subgrid</c>，无线名。</summary>
    public static readonly GridTrackList Subgrid = new GridTrackList(s_noSubgridNames);

    /// <summary>连续轨道列表。</summary>
    public GridTrackList(IReadOnlyList<GridTrackRepeat> segments)
    {
        if (segments == null) { throw new ArgumentNullException(nameof(segments)); }
        // Segments are copied into a new array. SegmentArray casts Segments back to
        // GridTrackRepeat[], which holds because both constructors store arrays.
        var s = new GridTrackRepeat[segments.Count];
        for (int i = 0; i < s.Length; i++)
        {
            s[i] = segments[i] ?? throw new ArgumentException("段不能为 null。", nameof(segments));
            if (s[i].HasNames) { HasNames = true; }
            // Any segment whose kind is not Count (auto-fill or auto-fit) marks the list as
            // auto-repeating. Both flags are set here once and never change.
            if (s[i].Kind != GridRepeatKind.Count) { HasAutoRepeat = true; }
        }
        Segments = s;
        SubgridNames = s_noSubgridNames;
    }

    /// <summary>
    /// Private, so a subgrid list comes only from Subgrid or CreateSubgrid. It keeps the given
    /// array without copying it, and CreateSubgrid builds that array fresh.
    /// </summary>
    private GridTrackList(GridSubgridLineNames[] subgridNames)
    {
        IsSubgrid = true;
        Segments = Array.Empty<GridTrackRepeat>();
        SubgridNames = subgridNames;
        foreach (var n in subgridNames)
        {
            if (n.HasNames) { HasNames = true; }
            if (n.Kind != GridRepeatKind.Count) { HasAutoRepeat = true; }
        }
    }

    /// <summary>
    /// <c>subgrid [line-name-list…]</c>：各线名段依序拼接。
    /// 空/null 列表退化为普通的 <see cref="Subgrid"/>（只继承父线名）。
    /// </summary>
    public static GridTrackList CreateSubgrid(IReadOnlyList<GridSubgridLineNames>? lineNames = null)
    {
        if (lineNames == null || lineNames.Count == 0) { return Subgrid; }
        var s = new GridSubgridLineNames[lineNames.Count];
        for (int i = 0; i < s.Length; i++)
        {
            s[i] = lineNames[i] ?? throw new ArgumentException("线名段不能为 null。", nameof(lineNames));
        }
        return new GridTrackList(s);
    }

    /// <summary>由若干轨道组成的单段列表（无线名）。</summary>
    public static GridTrackList Of(params GridTrackSize[] tracks) =>
        new GridTrackList(new[] { new GridTrackRepeat(GridRepeatKind.Count, 1, tracks, null) });

    /// <summary>是否为 subgrid。</summary>
    public bool IsSubgrid { get; }
    /// <summary>轨道段；仅 <see cref="IsSubgrid"/> 为 false 时非空。</summary>
    public IReadOnlyList<GridTrackRepeat> Segments { get; }
    /// <summary>subgrid 线名段；空表示只继承父线名。</summary>
    public IReadOnlyList<GridSubgridLineNames> SubgridNames { get; }

    /// <summary>是否含任何线名。</summary>
    public bool HasNames { get; }

    /// <summary>是否含非计数（auto-fill/auto-fit）段（创建时计算）。</summary>
    public bool HasAutoRepeat { get; }

    internal GridTrackRepeat[] SegmentArray => (GridTrackRepeat[])Segments;
    internal GridSubgridLineNames[] SubgridNameArray => (GridSubgridLineNames[])SubgridNames;

    /// <summary>值相等。</summary>
    public bool Equals(GridTrackList? o)
    {
        if (ReferenceEquals(this, o)) { return true; }
        // A subgrid never equals a track list, even when both have no entries.
        if (o is null || IsSubgrid != o.IsSubgrid) { return false; }
        if (IsSubgrid)
        {
            if (SubgridNames.Count != o.SubgridNames.Count) { return false; }
            for (int i = 0; i < SubgridNames.Count; i++)
            {
                if (!SubgridNames[i].Equals(o.SubgridNames[i])) { return false; }
            }
            return true;
        }
        // Segments are compared in order, so the same segments in a different order are unequal.
        if (Segments.Count != o.Segments.Count) { return false; }
        for (int i = 0; i < Segments.Count; i++)
        {
            if (!Segments[i].Equals(o.Segments[i])) { return false; }
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is GridTrackList o && Equals(o);

    public override int GetHashCode()
    {
        if (IsSubgrid)
        {
            // The leading 1 keeps subgrid hashes apart from track-list hashes, which start from
            // the bare segment count.
            var h = HashCodeCompat.Combine(1, SubgridNames.Count);
            foreach (var n in SubgridNames) { h = HashCodeCompat.Combine(h, n.GetHashCode()); }
            return h;
        }
        var hash = Segments.Count;
        foreach (var s in Segments) { hash = HashCodeCompat.Combine(hash, s.GetHashCode()); }
        return hash;
    }

    public override string ToString()
    {
        if (IsSubgrid)
        {
            // A subgrid with no name segments prints as bare "subgrid". Otherwise each segment
            // adds its own text, for example "subgrid [a] repeat(2, [b])".
            if (SubgridNames.Count == 0) { return "subgrid"; }
            var nb = new string[SubgridNames.Count];
            for (int i = 0; i < nb.Length; i++) { nb[i] = SubgridNames[i].ToString(); }
            return "subgrid " + string.Join(" ", nb);
        }
        var sb = new string[Segments.Count];
        for (int i = 0; i < sb.Length; i++) { sb[i] = Segments[i].ToString(); }
        return string.Join(" ", sb);
    }
}

/// <summary>grid 线 ID 的种类 —— 见 <see cref="GridLine"/>。</summary>
public enum GridLineKind : byte
{
    /// <summary><c>auto</c> 放置（默认值）。</summary>
    Auto,
    /// <summary>纯线名. Not produced: <see cref="GridLine.Named"/> builds a <see cref="Line"/> with no number, which placement takes as definite.</summary>
    Named,
    /// <summary>数值线，可带线名。</summary>
    Line,
    /// <summary>跨 n 轨或跨到名字。</summary>
    Span,
}

/// <summary>
/// grid 线编号/名。Line 1 是显式网格的起始线；负索引以 -1 为最后一条显式线。<br/>
/// 种类：数值线（<see cref="Line"/>，可带线名）、<c>span n</c>（<see cref="Span"/>）、
/// 纯线名（<see cref="Named"/>）；默认值为 <see cref="Auto"/>。<br/>
/// 数值被钳到 ±<see cref="MaxLine"/>。
/// </summary>
public readonly struct GridLine : IEquatable<GridLine>
{
    /// <summary>线号上限；超出的数值被钳到此值。</summary>
    public const int MaxLine = 10000;

    /// <summary>
    /// Private, so every value goes through Line, Named, Span or the default, which set the kind
    /// and check or clamp the number.
    /// </summary>
    private GridLine(GridLineKind kind, int integer, string? name)
    {
        Kind = kind;
        Integer = integer;
        Name = name;
    }

    /// <summary>线 ID 种类。</summary>
    public GridLineKind Kind { get; }
    /// <summary>数值（<see cref="GridLineKind.Line"/> 为线号、<see cref="GridLineKind.Span"/> 为轨数）。</summary>
    public int Integer { get; }
    /// <summary>线名（纯线名必有；数值线可无；span 可无=跨 n 轨）。</summary>
    public string? Name { get; }

    /// <summary>对默认 <see cref="Auto"/>（<c>grid-*-start/end: auto</c>）的扁平派发判别。</summary>
    public bool IsAuto => Kind == GridLineKind.Auto;
    /// <summary>对 <see cref="Span"/> 的扁平派发判别。</summary>
    public bool IsSpan => Kind == GridLineKind.Span;

    /// <summary><c>auto</c> 放置。</summary>
    public static GridLine Auto => default;

    /// <summary>第 n 条线，可带线名。无线名时 0 不合法，应使用 <see cref="Auto"/>。</summary>
    public static GridLine Line(int n, string? name = null)
    {
        // Zero is allowed only with a name, which gives a name-only line equal to Named(name).
        // Without a name it throws, so the implicit int conversion rejects 0 as well.
        if (n == 0 && name is null) { throw new ArgumentException("线编号不能为 0。", nameof(n)); }
        return new GridLine(GridLineKind.Line, Clamp(n), name);
    }

    /// <summary>纯线名: a line with no number, so placement takes it as definite like <see cref="Line"/>.</summary>
    public static GridLine Named(string name) => new(GridLineKind.Line, 0, name ?? throw new ArgumentNullException(nameof(name)));

    /// <summary><c>span n</c>（n 至少 1）。</summary>
    public static GridLine Span(int n = 1, string? name = null) => new(GridLineKind.Span, Math.Max(1, Clamp(n)), name);

    /// <summary>整数隐式转换到 <see cref="Line(int,string?)"/>。</summary>
    public static implicit operator GridLine(int n) => Line(n);

    /// <summary>
    /// Bounds any number to -10000..10000, so 20000 becomes 10000 and -20000 becomes -10000. Span
    /// then lifts anything below 1 to 1, so span 0 and span -3 both become span 1.
    /// </summary>
    private static int Clamp(int v) => Math.Max(-MaxLine, Math.Min(MaxLine, v));

    /// <summary>
    /// Names compare ordinally, so case matters. GetHashCode uses the ordinal string hash to match,
    /// with 0 for a missing name.
    /// </summary>
    public bool Equals(GridLine o) => Kind == o.Kind && Integer == o.Integer && string.Equals(Name, o.Name, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is GridLine o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Integer, Name is null ? 0 : StringComparer.Ordinal.GetHashCode(Name));
    public static bool operator ==(GridLine a, GridLine b) => a.Equals(b);
    public static bool operator !=(GridLine a, GridLine b) => !a.Equals(b);

    public override string ToString()
    {
        var n = Integer.ToString(System.Globalization.CultureInfo.InvariantCulture);
        switch (Kind)
        {
            // Integer 0 on a Line marks a name-only line (from Named or Line(0, name)), so only
            // the name prints. Line(2, "a") prints "2 a".
            case GridLineKind.Line: return Integer == 0 ? Name! : Name is null ? n : n + " " + Name;
            case GridLineKind.Span: return Name is null ? "span " + n : "span " + n + " " + Name;
            // Auto and any kind other than Line and Span print "auto".
            default: return "auto";
        }
    }
}

/// <summary>
/// grid-template-areas 的一个命名区域（0-based、末端独占）。
/// </summary>
public readonly struct GridArea : IEquatable<GridArea>
{
    public GridArea(string name, int rowStart, int rowEnd, int columnStart, int columnEnd)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // Rows and columns are 0-based with exclusive ends, so each span must cover at least one
        // track. (0,1,0,1) is a single cell, while a rowEnd equal to rowStart throws.
        if (rowStart < 0 || rowEnd <= rowStart || columnStart < 0 || columnEnd <= columnStart)
        {
            throw new ArgumentOutOfRangeException(nameof(rowStart), "区域必须是非空矩形。");
        }
        RowStart = rowStart;
        RowEnd = rowEnd;
        ColumnStart = columnStart;
        ColumnEnd = columnEnd;
    }

    public string Name { get; }
    public int RowStart { get; }
    public int RowEnd { get; }
    public int ColumnStart { get; }
    public int ColumnEnd { get; }

    public bool Equals(GridArea o) =>
        string.Equals(Name, o.Name, StringComparison.Ordinal) &&
        RowStart == o.RowStart && RowEnd == o.RowEnd &&
        ColumnStart == o.ColumnStart && ColumnEnd == o.ColumnEnd;

    public override bool Equals(object? obj) => obj is GridArea o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(
        StringComparer.Ordinal.GetHashCode(Name), RowStart, RowEnd, HashCodeCompat.Combine(ColumnStart, ColumnEnd));

    /// <summary>
    /// Prints 1-based lines in row-start / column-start / row-end / column-end order, so an area at
    /// rows 0..2 and columns 1..3 prints "name 1 / 2 / 3 / 4".
    /// </summary>
    public override string ToString() => FormattableString.Invariant(
        $"{Name} {RowStart + 1} / {ColumnStart + 1} / {RowEnd + 1} / {ColumnEnd + 1}");
}

/// <summary>
/// <c>grid-template-areas</c> 的已校验矩形集合。<br/>
/// 只由句点组成的 token 表示空单元；一个名字必须形成无间隙矩形；
/// 所有行的 token 数必须一致，否则整条值非法。
/// </summary>
public sealed class GridAreas : IEquatable<GridAreas>
{
    /// <summary>命名矩形集合（复制传入的区域）。</summary>
    public GridAreas(int rows, int columns, IReadOnlyList<GridArea> areas)
    {
        // Zero rows or columns pass this check. FromRows never builds such a value, because it
        // returns null for empty input.
        if (rows < 0 || columns < 0) { throw new ArgumentOutOfRangeException(nameof(rows)); }
        if (areas is null) { throw new ArgumentNullException(nameof(areas)); }
        Rows = rows;
        Columns = columns;
        // Areas are copied into a new array. TryFind casts Areas back to GridArea[], and its
        // cached index relies on this array never changing.
        var copy = new GridArea[areas.Count];
        for (int i = 0; i < copy.Length; i++) { copy[i] = areas[i]; }
        Areas = copy;
    }

    /// <summary>从行字符串解析；返回 <c>null</c> 表示整条值非法。</summary>
    /// <remarks>
    /// 非法条件：没有行、任一行为空、行的 token 数不一致、区域不是完整矩形。
    /// </remarks>
    public static GridAreas? FromRows(params string[] rows)
    {
        if (rows == null || rows.Length == 0) { return null; }
        var tokenRows = new List<string[]>();
        foreach (var raw in rows)
        {
            // A null row counts as empty. Splitting on spaces, tabs and newlines with empty
            // entries dropped lets any run of whitespace separate tokens.
            var toks = (raw ?? "").Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The first row fixes the column count, so "a b" followed by "a" returns null, as does
            // any row with no tokens.
            if (toks.Length == 0 || (tokenRows.Count > 0 && toks.Length != tokenRows[0].Length)) { return null; }
            tokenRows.Add(toks);
        }
        var bounds = new Dictionary<string, (int r0, int r1, int c0, int c1)>(StringComparer.Ordinal);
        var order = new List<string>();
        for (int r = 0; r < tokenRows.Count; r++)
        {
            for (int c = 0; c < tokenRows[r].Length; c++)
            {
                // 只由句点组成的 token 是空单元，其它 token 是命名区域。
                var t = tokenRows[r][c];
                // Skipped cells never enter bounds, so a dot inside a name's bounding box fails
                // the rectangle check below.
                if (t.Trim('.').Length == 0) { continue; }
                // bounds grows each name's bounding box (with exclusive ends) to take in this
                // cell. order records names by first appearance in row-major order, so Areas keeps
                // that order.
                if (bounds.TryGetValue(t, out var cur))
                {
                    bounds[t] = (Math.Min(cur.r0, r), Math.Max(cur.r1, r + 1),
                                 Math.Min(cur.c0, c), Math.Max(cur.c1, c + 1));
                }
                else { bounds[t] = (r, r + 1, c, c + 1); order.Add(t); }
            }
        }
        var areas = new List<GridArea>();
        foreach (var name in order)
        {
            var b = bounds[name];
            // Every cell in the bounding box must hold this name. Rows "a a" and "a b" give a the
            // box rows 0..2, columns 0..2, but cell (1,1) is b, so the whole value is rejected.
            for (int r = b.r0; r < b.r1; r++)
                for (int c = b.c0; c < b.c1; c++)
                    if (!string.Equals(tokenRows[r][c], name, StringComparison.Ordinal)) { return null; }
            areas.Add(new GridArea(name, b.r0, b.r1, b.c0, b.c1));
        }
        // The column count comes from the first row, which every row matched above. "a a b" over
        // "a a b" gives 2x3, with a at rows 0..2, columns 0..2 and b at columns 2..3.
        return new GridAreas(tokenRows.Count, tokenRows[0].Length, areas);
    }

    public int Rows { get; }
    public int Columns { get; }
    public IReadOnlyList<GridArea> Areas { get; }

    internal bool TryFind(string name, out GridArea area)
    {
        var areas = (GridArea[])Areas;
        // Up to 8 areas are searched linearly. Larger sets use a name-to-index dictionary built on
        // the first such lookup and kept in _index for later calls.
        if (areas.Length <= 8)
        {
            foreach (var item in areas)
            {
                if (string.Equals(item.Name, name, StringComparison.Ordinal)) { area = item; return true; }
            }
            area = default;
            return false;
        }

        var index = _index;
        if (index is null)
        {
            index = new Dictionary<string, int>(areas.Length, StringComparer.Ordinal);
            for (int i = 0; i < areas.Length; i++) { index[areas[i].Name] = i; }
            _index = index;
        }
        if (index.TryGetValue(name, out var position)) { area = areas[position]; return true; }
        area = default;
        return false;
    }

    /// <summary>
    /// Lookup cache for TryFind. It stays null until a lookup runs on more than 8 areas.
    /// </summary>
    private Dictionary<string, int>? _index;
    public bool Equals(GridAreas? o)
    {
        if (ReferenceEquals(this, o)) { return true; }
        // Areas compare in order, so the same areas listed in a different order are unequal.
        if (o is null || Rows != o.Rows || Columns != o.Columns || Areas.Count != o.Areas.Count) { return false; }
        for (int i = 0; i < Areas.Count; i++)
        {
            if (!Areas[i].Equals(o.Areas[i])) { return false; }
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is GridAreas o && Equals(o);
    /// <summary>
    /// Hashes only the dimensions and the area count, which equal values always share.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(Rows, Columns, Areas.Count);

    public override string ToString() => FormattableString.Invariant(
        $"{Rows}x{Columns}, {Areas.Count} areas");
}
