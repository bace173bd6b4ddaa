/*
 * Implements a layout tree node that holds a style, an optional measure callback, parent and child
 * links, and the computed box geometry. Its boolean state and small counters are packed into one
 * 32-bit flag word. Changing the style, the measure callback or the children calls MarkDirty,
 * which walks up the ancestor chain setting dirty bits and discarding cached layout results.
 * Solved results are reused through a last-solve entry plus up to six cached input-to-output
 * slots, and through a two-slot cache of size-independent measurements. Rarely used grid and table
 * fields live in a LayoutNodeExtra object that is allocated only when one of them is first given a
 * non-default value.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

/// <summary>
/// 布局节点：挂在主树上（<see cref="Owner"/> 指向宿主对象），
/// 所有长度均为**设备无关**（标准化后）数值。脏标记沿祖先链向上传播，
/// 布局时通过 <see cref="GeometryDirty"/> / <see cref="SubtreeNeedsRound"/>
/// 跳过未变化的子树。
/// 每节点缓存最多 6 槽输入→输出，在脏传播处作废。
/// </summary>
public sealed class LayoutNode
{
    /// <summary>
    /// Entries are valid only in slots 0 to _cacheCount-1. The array starts at InitialCacheSize (4)
    /// and is grown once to CacheSize (6) by StoreCache.
    /// </summary>
    internal CacheEntry[]? _cache;
    /// <summary>
    /// _finalInput and _finalOutput are meaningful only while _hasFinal is set. TryGetCached checks
    /// them before any cache slot.
    /// </summary>
    internal LayoutInput _finalInput;
    internal LayoutOutput _finalOutput;
    /// <summary>测量缓存：尺寸无关测量按约束复用（最多 2 槽）。</summary>
    internal MeasureConstraints _mk0, _mk1; internal Size _mv0, _mv1;
    // 自适应计算标记（哪轴的公式依赖父尺寸：width calc/%/fit 或 aspect → X；height → Y）。
    internal const byte UsesParentWidth = 1, UsesParentHeight = 2;
    internal float _x, _y, _w, _h;                         // Border-box measured position
    internal float _scrollW, _scrollH;                     // Border-box space (content + padding)
    internal BoxEdges _margin, _padding, _border;          // Edge widths measured
    /// <summary>低频字段容器：Grid 静态落点 / grid-cb 边界 / cell-shift / 折叠表边框 /
    /// 已用轨道数据。第一次赋非零时按需分配。</summary>
    private LayoutNodeExtra? _extra;

    internal float _snapX, _snapY, _snapW, _snapH; // Pixel-snapped ABSOLUTE border box (grid/layout fast path)
    internal float _roundScale;                          // Cached round factor (reuse across subtree)
    internal BoxEdges _roundInsets;

    /// <summary>
    /// A new node starts dirty and needing a round, so the first layout and rounding pass always
    /// visits it. All other bits start at zero, so the basis flags, the measure count, the cache
    /// count and the cache cursor all begin at 0.
    /// </summary>
    private uint _flags = FlagDirty | FlagSubtreeNeedsRound;
    /// <summary>
    /// NaN here means no baseline has been set; ZeroLayout resets it to NaN as well.
    /// </summary>
    internal float _baseline = float.NaN;
    internal float _roundAbsX = float.NaN;
    internal float _roundAbsY = float.NaN;

    internal bool _isDirty
    {
        get => (_flags & FlagDirty) != 0;
        set => _flags = value ? _flags | FlagDirty : _flags & ~FlagDirty;
    }
    internal bool _hidden      // Skip layout entirely; size+position zeroed once
    {
        get => (_flags & FlagHidden) != 0;
        set => _flags = value ? _flags | FlagHidden : _flags & ~FlagHidden;
    }
    internal bool _escValid    // 自适应 fit-content 声明值可缓存
    {
        get => (_flags & FlagEscValid) != 0;
        set => _flags = value ? _flags | FlagEscValid : _flags & ~FlagEscValid;
    }
    internal bool _escAbs      // 该声明值依赖绝对父尺寸
    {
        get => (_flags & FlagEscAbs) != 0;
        set => _flags = value ? _flags | FlagEscAbs : _flags & ~FlagEscAbs;
    }
    internal bool _escFixed    // fit-content 预求值为绝对长度
    {
        get => (_flags & FlagEscFixed) != 0;
        set => _flags = value ? _flags | FlagEscFixed : _flags & ~FlagEscFixed;
    }
    internal bool _hasFinal    // 是否有最后一次求解
    {
        get => (_flags & FlagHasFinal) != 0;
        set => _flags = value ? _flags | FlagHasFinal : _flags & ~FlagHasFinal;
    }
    internal bool _geometryDirty   // 整数几何自上次 round 是否可能变
    {
        get => (_flags & FlagGeometryDirty) != 0;
        set => _flags = value ? _flags | FlagGeometryDirty : _flags & ~FlagGeometryDirty;
    }
    internal bool _subtreeNeedsRound   // 含自身几何脏或任一后代需要 round
    {
        get => (_flags & FlagSubtreeNeedsRound) != 0;
        set => _flags = value ? _flags | FlagSubtreeNeedsRound : _flags & ~FlagSubtreeNeedsRound;
    }
    internal bool _subtreeHasGeometryDirty // 子树任一节点 GeometryDirty
    {
        get => (_flags & FlagSubtreeHasGeometryDirty) != 0;
        set => _flags = value ? _flags | FlagSubtreeHasGeometryDirty : _flags & ~FlagSubtreeHasGeometryDirty;
    }

    internal byte _basisFlags  // UsesParentWidth / UsesParentHeight
    {
        // This two-bit field occupies bits 8–9. The setter masks the value to two bits, so passing
        // 7 stores 3 and leaves the neighbouring fields untouched.
        get => (byte)((_flags >> 8) & 0b11u);
        set => _flags = (_flags & ~(0b11u << 8)) | ((value & 0b11u) << 8);
    }

    internal int _mCount  // 测量缓存槽数 0..2
    {
        get => (int)((_flags >> 10) & 0b11);
        set => _flags = (_flags & ~(uint)(0b11 << 10)) | (((uint)value & 0b11) << 10);
    }

    /// <summary>当前求解路径输出缓存槽数 0..6（上限 = CacheSize）。
    /// 由 MarkDirty 与 _hasFinal 一起重置。</summary>
    internal int _cacheCount
    {
        // Four bits can hold 0–15, which covers the cache count range 0–6. The cursor field at
        // bits 16–19 uses the same width for its range 0–5.
        get => (int)((_flags >> 12) & 0xF);
        set => _flags = (_flags & ~(uint)(0xF << 12)) | (((uint)value & 0xF) << 12);
    }

    /// <summary>路径环形覆盖游标：指向下一个覆盖槽。</summary>
    internal int _cacheNext
    {
        get => (int)((_flags >> 16) & 0xF);
        set => _flags = (_flags & ~(uint)(0xF << 16)) | (((uint)value & 0xF) << 16);
    }

    /// <summary>
    /// Layout of the flag word: bits 0–6 are single booleans, bits 8–9 are the basis flags, bits
    /// 10–11 the measure count, 12–15 the cache count, 16–19 the cache cursor, and bits 20–21 the
    /// two subtree flags.
    /// </summary>
    const uint FlagDirty = 1u << 0;
    const uint FlagHidden = 1u << 1;
    const uint FlagEscValid = 1u << 2;
    const uint FlagEscAbs = 1u << 3;
    const uint FlagEscFixed = 1u << 4;
    const uint FlagHasFinal = 1u << 5;
    const uint FlagGeometryDirty = 1u << 6;
    const uint FlagSubtreeNeedsRound = 1u << 20;
    const uint FlagSubtreeHasGeometryDirty = 1u << 21;

    /// <summary>
    /// Percent, Calc and CalcSize values are all treated as possibly resolving against the parent's
    /// size.
    /// </summary>
    private static bool Pct(DimensionKind k) => k == DimensionKind.Percent || k == DimensionKind.Calc || k == DimensionKind.CalcSize;

    /// <summary>
    /// The width bit is set by a parent-relative or fit-content width, min-width or max-width, or
    /// by a parent-relative padding or margin on any of the four edges, top and bottom included.
    /// The height bit comes only from height, min-height and max-height. Example: Width=50% with a
    /// fixed Height and an AspectRatio gives w=true, so both bits are forced and the result is 3.
    /// </summary>
    private static byte ComputeBasisFlags(LayoutStyle s)
    {
        bool w = Pct(s.Width.Kind) || Pct(s.MinWidth.Kind) || Pct(s.MaxWidth.Kind)
                 || s.Width.Kind == DimensionKind.FitContent || s.MinWidth.Kind == DimensionKind.FitContent || s.MaxWidth.Kind == DimensionKind.FitContent
                 || Pct(s.Padding.Left.Kind) || Pct(s.Padding.Right.Kind) || Pct(s.Padding.Top.Kind) || Pct(s.Padding.Bottom.Kind)
                 || Pct(s.Margin.Left.Kind) || Pct(s.Margin.Right.Kind) || Pct(s.Margin.Top.Kind) || Pct(s.Margin.Bottom.Kind);
        bool h = Pct(s.Height.Kind) || Pct(s.MinHeight.Kind) || Pct(s.MaxHeight.Kind);
        if (s.AspectRatio.HasValue && (w || h)) { w = h = true; }
        // 表包装盒的尺寸依赖内部表格，两轴都视为依赖父尺寸。
        if (s.Display == Display.TableWrapper) { w = h = true; }
        byte flags = 0;
        if (w) flags |= LayoutNode.UsesParentWidth;
        if (h) flags |= LayoutNode.UsesParentHeight;
        return flags;
    }

    /// <summary>
    /// 低频字段按需分配容器。Get 处通用 null-check + 默认值，Set 仅在 value
    /// 非零/非 null 时分配。
    /// </summary>
    private LayoutNodeExtra Extra => _extra ??= new LayoutNodeExtra();
    /// <summary>
    /// The check is true only for +0: 1/+0 is +∞, which is positive, while 1/-0 is -∞. Because of
    /// this, a -0 or a NaN does allocate the extra container and is stored as given.
    /// </summary>
    private static bool IsPositiveZero(float v) => v == 0f && float.IsPositive(1f / v);

    // ---- Grid 静态落点

    internal float _staticX { get => _extra?.StaticX ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.StaticX = value; } }
    internal float _staticY { get => _extra?.StaticY ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.StaticY = value; } }
    internal float _staticW { get => _extra?.StaticW ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.StaticW = value; } }
    internal float _staticH { get => _extra?.StaticH ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.StaticH = value; } }
    internal byte _staticAlignX { get => _extra?.StaticAlignX ?? 0; set { if (_extra != null || value != 0) Extra.StaticAlignX = value; } }
    internal byte _staticAlignY { get => _extra?.StaticAlignY ?? 0; set { if (_extra != null || value != 0) Extra.StaticAlignY = value; } }

    // ---- 祖先 grid-cb 边界

    /// <summary>该节点的包含块由哪个 grid 容器决定。</summary>
    internal LayoutNode? _gridCbOwner { get => _extra?.GridCbOwner; set { if (_extra != null || value != null) Extra.GridCbOwner = value; } }
    internal float _gridCbX { get => _extra?.GridCbX ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.GridCbX = value; } }
    internal float _gridCbY { get => _extra?.GridCbY ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.GridCbY = value; } }
    internal float _gridCbW { get => _extra?.GridCbW ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.GridCbW = value; } }
    internal float _gridCbH { get => _extra?.GridCbH ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.GridCbH = value; } }
    /// <summary>Grid cell-shift：该 cell 起点的偏移</summary>
    internal float _cellShift { get => _extra?.CellShift ?? 0; set { if (_extra != null || !IsPositiveZero(value)) Extra.CellShift = value; } }

    /// <summary>Collapsed border strip 总宽度</summary>
    internal BoxEdges _collapsedBorder { get => _extra?.CollapsedBorder ?? default; set => Extra.CollapsedBorder = value; }
    /// <summary>仅折叠表格子节点标记</summary>
    internal bool _hasCollapsedBorder { get => _extra?.HasCollapsedBorder ?? false; set { if (_extra != null || value) Extra.HasCollapsedBorder = value; } }

    /// <summary>该折叠表的折叠边框（null=折叠关）。</summary>
    internal TableCollapsedBorders? _collapsedBorders { get => _extra?.CollapsedBorders; set { if (_extra != null || value != null) Extra.CollapsedBorders = value; } }

    /// <summary>单元格裁剪标记。</summary>
    internal bool _tableCellClipped { get => _extra?.TableCellClipped ?? false; set { if (_extra != null || value) Extra.TableCellClipped = value; } }

    public bool GeometryDirty => _geometryDirty;
    public bool SubtreeNeedsRound => _subtreeNeedsRound;

    /// <summary>
    /// 最近一次布局跑出的实轨道大小（grid/table 容器填入；
    /// 非 grid / 从未 layout 则为 null）。
    /// </summary>
    internal float[]? _usedTracksX { get => _extra?.UsedTracksX; set { if (_extra != null || value != null) Extra.UsedTracksX = value; } }
    internal float[]? _usedTracksY { get => _extra?.UsedTracksY; set { if (_extra != null || value != null) Extra.UsedTracksY = value; } }
    /// <summary>每条 grid 轨道起点相对 padding box 的坐标。</summary>
    internal float[]? _usedTrackPositionsX { get => _extra?.UsedTrackPositionsX; set { if (_extra != null || value != null) Extra.UsedTrackPositionsX = value; } }
    internal float[]? _usedTrackPositionsY { get => _extra?.UsedTrackPositionsY; set { if (_extra != null || value != null) Extra.UsedTrackPositionsY = value; } }

    /// <summary>清空已用轨道数据。</summary>
    internal void ClearUsedTracks()
    {
        // This method never allocates. It clears only the four track arrays and leaves the other
        // low-frequency fields as they are.
        var e = _extra;
        if (e is null) return;
        e.UsedTracksX = e.UsedTracksY = null;
        e.UsedTrackPositionsX = e.UsedTrackPositionsY = null;
    }

    private LayoutStyle _style = LayoutStyle.Default;

    public LayoutNode()
    {
    }

    public LayoutNode(LayoutStyle style)
    {
        // Only this constructor computes the basis flags. The parameterless one keeps them at 0
        // alongside LayoutStyle.Default.
        _style = style ?? throw new ArgumentNullException(nameof(style));
        _basisFlags = ComputeBasisFlags(style);
    }

    /// <summary>布局样式；替换为不相等的样式时标脏。</summary>
    public LayoutStyle Style
    {
        get => _style;
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            // Assigning the same instance returns early. An equal but distinct instance replaces
            // the stored style and recomputes the basis flags, but does not mark the node dirty.
            if (ReferenceEquals(value, _style)) return;
            var differed = !value.Equals(_style);
            _style = value;
            _basisFlags = ComputeBasisFlags(value);
            if (differed) MarkDirty();
        }
    }

    private LayoutMeasure? _measure;
    /// <summary>绑定即标脏（测量结果依赖它）</summary>
    public LayoutMeasure? Measure
    {
        get => _measure;
        set
        {
            // Any change of reference, including setting the callback to null, marks the node
            // dirty.
            if (ReferenceEquals(value, _measure)) return;
            _measure = value;
            MarkDirty();
        }
    }

    /// <summary>宿主塞入的 owner；引擎本身不读取</summary>
    public object? Owner { get; set; }

    private LayoutNode? _parent;
    public LayoutNode? Parent => _parent;

    /// <summary>
    /// A shared empty list lets childless nodes avoid their own allocation. It is never mutated:
    /// InsertChild swaps in a private list before inserting, ClearChildren returns early when the
    /// list is empty, and RemoveChildAt on an empty list throws on the index before any change is
    /// made.
    /// </summary>
    private static readonly List<LayoutNode> s_noChildren = new(0);
    private List<LayoutNode> _children = s_noChildren;
    public int ChildCount => _children.Count;

    public LayoutNode GetChild(int index) => _children[index];

    internal List<LayoutNode> ChildList => _children;

    public void AddChild(LayoutNode child) => InsertChild(_children.Count, child);

    public void InsertChild(int index, LayoutNode child)
    {
        if (child is null) throw new ArgumentNullException(nameof(child));
        // The child must be detached first. The loop rejects the case where the child is this node
        // or one of its ancestors, which would otherwise create a cycle.
        if (child._parent is not null) throw new InvalidOperationException("节点已有父节点，请先移除。");
        for (var n = this; n is not null; n = n._parent)
        {
            if (ReferenceEquals(n, child))
                throw new InvalidOperationException("不能把祖先节点加为子节点。");
        }
        if (ReferenceEquals(_children, s_noChildren)) _children = new List<LayoutNode>(2);
        // If the index is out of range, List.Insert throws before the child's parent is set. The
        // list may already have been swapped at that point.
        _children.Insert(index, child);
        child._parent = this;
        // Only this node and its ancestors are marked dirty. The inserted child keeps its own
        // flags and caches.
        MarkDirty();
    }

    public void RemoveChildAt(int index)
    {
        var child = _children[index];
        _children.RemoveAt(index);
        // The detached child's flags are left as they were; only the former parent chain is marked
        // dirty.
        child._parent = null;
        MarkDirty();
    }

    public bool RemoveChild(LayoutNode child)
    {
        // LayoutNode does not override Equals, so IndexOf finds the child by reference.
        var i = _children.IndexOf(child);
        if (i < 0) return false;
        RemoveChildAt(i);
        return true;
    }

    public void ClearChildren()
    {
        if (_children.Count == 0) return;
        // Each child's parent link is cleared before the list is emptied, so each child can then
        // be inserted elsewhere.
        foreach (var c in _children) c._parent = null;
        _children.Clear();
        MarkDirty();
    }

    public bool IsDirty => _isDirty;

    /// <summary>布局计算结果，只读。</summary>
    public float X => _x; public float Y => _y; public float Width => _w; public float Height => _h;

    /// <summary>标脏并沿祖先链向上传播，同时作废缓存。</summary>
    public void MarkDirty()
    {
        // 测量缓存与标脏同生命周期
        _mCount = 0;
        // The measure cache above is cleared only on this node. Ancestors keep their measurements
        // but lose their output caches, final entry and fit-content value. The geometry-dirty bits
        // are not touched here.
        for (var n = this; n is not null; n = n._parent)
        {
            n._isDirty = true;
            n._subtreeNeedsRound = true;
            n._cacheCount = 0;
            n._hasFinal = false;
            // 自适应 fit-content 声明值缓存随布局输入一起作废
            n._escValid = false;
        }
    }

    public Rect BorderBox => new(_x, _y, _w, _h);
    public BoxEdges Margin => _margin;
    public BoxEdges Padding => _padding;
    public BoxEdges Border => _border;

    /// <summary>Padding box = border-box inset by border edges.</summary>
    public Rect PaddingBox =>
        new(_border.Left, _border.Top,
            Math.Max(0, _w - _border.Horizontal), Math.Max(0, _h - _border.Vertical));

    /// <summary>Content area (padding-box minus padding edges).</summary>
    public Rect ContentBox =>
        new(_border.Left + _padding.Left, _border.Top + _padding.Top,
            Math.Max(0, _w - _border.Horizontal - _padding.Horizontal),
            Math.Max(0, _h - _border.Vertical - _padding.Vertical));

    /// <summary>Scrollable overflow width/height</summary>
    public Size ScrollSize => new(_scrollW, _scrollH);

    /// <summary>
    /// 子树向起始侧（左）溢出的最深量：子项 margin 左边缘相对本节点的最小坐标，
    /// 无溢出时为 0。
    /// </summary>
    public float InlineStartOverflow()
    {
        // Starting at 0 means rightward positions can never raise the result, so it is always zero
        // or negative.
        float worst = 0;
        var children = _children;
        for (int i = 0, n = children.Count; i < n; i++)
        {
            var c = children[i];
            if (c._hidden) continue;
            // Each child's own overflow is relative to that child, so it is shifted by the child's
            // x. Example: a child at x=5 with margin-left 8 whose subtree reports -4 contributes
            // 5-8-4 = -7. Hidden children are skipped together with their whole subtree.
            float leftOfChild = c._x - c._margin.Left + c.InlineStartOverflow();
            if (leftOfChild < worst) worst = leftOfChild;
        }
        return worst;
    }

    /// <summary>Table border-collapse 时的折叠边框。
    /// 仅 Display=Table 时非 null。</summary>
    public TableCollapsedBorders? CollapsedBorders =>
        _style.Display == Display.Table ? _collapsedBorders : null;

    /// <summary>单元格是否要启用 clip。</summary>
    public bool TableCellClipped => _tableCellClipped;

    /// <summary>第一条基线（未设置时为 NaN）。</summary>
    public float Baseline => _baseline;

    /// <summary>像素对齐后的 border box。</summary>
    public Rect SnappedBorderBox => new(_snapX, _snapY, _snapW, _snapH);

    /// <summary>已用轨道大小与轨道起点坐标（非 grid / 未 layout 时为 null）。</summary>
    public IReadOnlyList<float>? UsedTracksX => _usedTracksX;
    public IReadOnlyList<float>? UsedTracksY => _usedTracksY;
    public IReadOnlyList<float>? UsedTrackPositionsX => _usedTrackPositionsX;
    public IReadOnlyList<float>? UsedTrackPositionsY => _usedTrackPositionsY;

    /// <summary>复位布局结果（尺寸、位置、滚动尺寸、基线与各边）。</summary>
    internal void ZeroLayout()
    {
        _x = _y = _w = _h = 0;
        _scrollW = _scrollH = 0;
        _baseline = float.NaN;
        _margin = _padding = _border = default;
    }

    /// <summary>输出缓存的槽数。</summary>
    internal const int CacheSize = 6;
    /// <summary>首次 StoreCache 时分配的初始容量</summary>
    internal const int InitialCacheSize = 4;

    /// <summary>入口命中：先查最后一次求解，再逐槽比较输入。</summary>
    internal bool TryGetCached(in LayoutInput input, out LayoutOutput output)
    {
        // The last-solve entry is checked first; the cache slots are searched only when it is
        // missing or its key differs.
        if (_hasFinal && _finalInput.SameKey(input))
        {
            output = _finalOutput;
            return true;
        }
        var entries = _cache;
        var count = _cacheCount;
        // A nonzero count implies StoreCache has already allocated the array, which is why the
        // null-forgiving access is used.
        for (int i = 0; i < count; i++)
        {
            ref readonly var e = ref entries![i];
            if (e.Input.SameKey(input)) { output = e.Output; return true; }
        }
        output = default;
        return false;
    }

    /// <summary>
    /// 缓存写入：未满时追加，满后按环形游标覆盖。
    /// </summary>
    internal void StoreCache(in LayoutInput input, in LayoutOutput output)
    {
        int idx;
        var cacheCount = _cacheCount;
        // Trace: the first store allocates 4 slots, the fifth finds count equal to length 4 and
        // resizes to 6, and the seventh starts overwriting at the cursor, cycling through 0 to 5.
        // MarkDirty resets the count but not the cursor, so after the cache refills, overwriting
        // resumes from the old cursor position.
        if (cacheCount < CacheSize)
        {
            _cache ??= new CacheEntry[InitialCacheSize];
            if (cacheCount == _cache.Length) Array.Resize(ref _cache, CacheSize);
            idx = cacheCount;
            _cacheCount = cacheCount + 1;
        }
        else
        {
            idx = _cacheNext;
            _cacheNext = (idx + 1) % CacheSize;
        }
        _cache![idx] = new CacheEntry(input, output);
    }

    /// <summary>尺寸无关测量结果命中。</summary>
    internal bool TryGetMeasured(in MeasureConstraints c, out Size size)
    {
        // Slot 0 always holds the most recent store, so it is checked first.
        if (_mCount > 0 && _mk0.Equals(c)) { size = _mv0; return true; }
        if (_mCount > 1 && _mk1.Equals(c)) { size = _mv1; return true; }
        size = default; return false;
    }

    /// <summary>
    /// The entry in slot 0 shifts into slot 1 and the new one takes slot 0, so the two most recent
    /// entries are kept. Duplicates are not checked, so storing the same constraints twice fills
    /// both slots with that key.
    /// </summary>
    internal void StoreMeasured(in MeasureConstraints c, Size size)
    { _mk1 = _mk0; _mv1 = _mv0; _mk0 = c; _mv0 = size; if (_mCount < 2) _mCount++; }

    /// <summary>
    /// Invariant formatting keeps the decimal separator as '.' regardless of the current culture.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"LayoutNode {_style.Display} [{_x}, {_y}, {_w}x{_h}]");
}

/// <summary>
/// 低频字段容器。绝大多数 LayoutNode 不需要 Grid 静态落点 /
/// grid-cb 边界 / collapsed border / 已用轨道数据，这些字段放进独立 class 按需分配。
/// </summary>
internal sealed class LayoutNodeExtra
{
    /// <summary>
    /// Fields start at zero and null, which matches the getters' fallbacks, so allocating the
    /// container never changes what any property reads back.
    /// </summary>
    public float StaticX, StaticY, StaticW, StaticH;
    public byte StaticAlignX, StaticAlignY;
    public LayoutNode? GridCbOwner;
    public float GridCbX, GridCbY, GridCbW, GridCbH;
    public float CellShift;
    public BoxEdges CollapsedBorder;
    public bool HasCollapsedBorder;
    public TableCollapsedBorders? CollapsedBorders;
    public bool TableCellClipped;
    public float[]? UsedTracksX, UsedTracksY;
    public float[]? UsedTrackPositionsX, UsedTrackPositionsY;
}
