/*
 * Nested helper types for RenderPipeline's layer building, geometry, style and table passes, and
 * hit testing. LayerItem is a tagged union that lets a LayerFrame's item list mix raw drawing
 * slices, display lists, nested frames and layer descriptions in one list. SharedParagraphKey keys
 * shared paragraphs by ordinal text plus style instance. HitEntry, HitMonotonicRange and
 * HitMonotonicRun make up the data that a UnitHitCache holds per display list, and the two
 * HitTester subclasses forward queries to HitTestCore. The remaining structs, classes and enums
 * hold per-element working state for other passes of the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    private readonly partial record struct RawSliceItem
    {
        /// <summary>
        /// Yields the five fields in this order, so a RawSliceItem can be split into locals with
        /// positional deconstruction.
        /// </summary>
        public void Deconstruct(out DrawingContext Dc, out int StartByte, out int EndByte, out bool IsLocalUnit, out Point UnitOrigin)
            { Dc = this.Dc; StartByte = this.StartByte; EndByte = this.EndByte; IsLocalUnit = this.IsLocalUnit; UnitOrigin = this.UnitOrigin; }
    }

    [Union]
    private readonly struct LayerItem : IUnion
    {
        /// <summary>
        /// Tags start at 1, so a default LayerItem has tag 0 and reports no value.
        /// </summary>
        private const byte TagRaw = 1;
        private const byte TagList = 2;
        private const byte TagFrame = 3;
        private const byte TagLayer = 4;

        private readonly object _obj;
        private readonly Point _unitOrigin;
        private readonly int _startByte;
        private readonly int _endByte;
        private readonly byte _tag;
        private readonly bool _isLocalUnit;

        /// <summary>
        /// A raw slice is stored flattened: the DrawingContext goes in _obj and the other four
        /// values in their own fields. The other three constructors use only _obj and leave those
        /// fields at their defaults.
        /// </summary>
        public LayerItem(RawSliceItem raw) { _tag = TagRaw; _obj = raw.Dc; _startByte = raw.StartByte; _endByte = raw.EndByte; _isLocalUnit = raw.IsLocalUnit; _unitOrigin = raw.UnitOrigin; }
        public LayerItem(DisplayList list) { _tag = TagList; _obj = list; }
        public LayerItem(LayerFrame frame) { _tag = TagFrame; _obj = frame; }
        public LayerItem(LayerDescription layer) { _tag = TagLayer; _obj = layer; }

        public static implicit operator LayerItem(RawSliceItem v) => new LayerItem(v);
        public static implicit operator LayerItem(DisplayList v) => new LayerItem(v);
        public static implicit operator LayerItem(LayerFrame v) => new LayerItem(v);
        public static implicit operator LayerItem(LayerDescription v) => new LayerItem(v);

        public bool HasValue => _tag != 0;

        /// <summary>
        /// Rebuilds the RawSliceItem from the flattened fields for a raw tag, which boxes it as
        /// object; every other tag returns _obj directly.
        /// </summary>
        public object Value => _tag == TagRaw ? new RawSliceItem((DrawingContext)_obj, _startByte, _endByte, _isLocalUnit, _unitOrigin) : _obj;

        /// <summary>
        /// Each overload succeeds only for its own tag. On a mismatch it returns false with a
        /// default or null value, with no cast attempted.
        /// </summary>
        public bool TryGetValue(out RawSliceItem value)
        {
            if (_tag == TagRaw) { value = new RawSliceItem((DrawingContext)_obj, _startByte, _endByte, _isLocalUnit, _unitOrigin); return true; }
            value = default; return false;
        }

        public bool TryGetValue(out DisplayList value)
        {
            if (_tag == TagList) { value = (DisplayList)_obj; return true; }
            value = null!; return false;
        }

        public bool TryGetValue(out LayerFrame value)
        {
            if (_tag == TagFrame) { value = (LayerFrame)_obj; return true; }
            value = null!; return false;
        }

        public bool TryGetValue(out LayerDescription value)
        {
            if (_tag == TagLayer) { value = (LayerDescription)_obj; return true; }
            value = null!; return false;
        }
    }

    /// <summary>
    /// Mutable builder state for one layer being assembled, whose Items may include nested
    /// LayerFrames through LayerItem.
    /// </summary>
    private sealed class LayerFrame
    {
        public readonly List<RoundRect> WrapperClips = new();
        public readonly List<LayerItem> Items = new();
        public long ElementId;
        public int RunIndex;
        public LayerId Id;
        public LayerFrameKind Kind;
        public Rect Bounds;
        public CompositorProps Props;
        public RoundRect? Clip;
        public LayerReasons Reasons;
        public Filter Filter;
        public BlendMode BlendMode;
        public Size ContentSize;
        public DrawingContext PrefixDc;
        public DisplayList PrefixList;
        /// <summary>
        /// Byte offsets default to -1 instead of 0, so 0 stays a distinct, valid offset.
        /// </summary>
        public int PrefixStartByte = -1;
        public int PrefixEndByte = -1;
        public bool IsClipWrapper;
        public int SegmentStartByte = -1;
        public DrawingContext ActiveDc;
        public bool IsLocalUnit;
        public Point UnitOrigin;
    }

    private readonly struct SharedParagraphKey : IEquatable<SharedParagraphKey>
    {
        public SharedParagraphKey(string text, ParagraphStyle style)
        {
            Text = text; Style = style;
            // The style is hashed by reference identity through RuntimeHelpers.GetHashCode, not by
            // its contents, matching the ReferenceEquals check in Equals.
            Hash = HashCodeCompat.Combine(StringComparer.Ordinal.GetHashCode(text), RuntimeHelpers.GetHashCode(style));
        }

        public readonly string Text; public readonly ParagraphStyle Style; public readonly int Hash;
        /// <summary>
        /// The hash is compared first as a quick reject. After that, keys match only for the same
        /// ParagraphStyle instance and ordinally equal text, so two distinct but equal-valued style
        /// objects produce different keys.
        /// </summary>
        public bool Equals(SharedParagraphKey o) => Hash == o.Hash && ReferenceEquals(Style, o.Style) && string.Equals(Text, o.Text, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is SharedParagraphKey o && Equals(o);
        public override int GetHashCode() => Hash;
    }

    /// <summary>几何阶段工作单元。</summary>
    private readonly struct GeomWork
    {
        /// <summary>
        /// Stores each argument unchanged in the field of the same letter, in the order given.
        /// </summary>
        public GeomWork(Element element, float px, float py, float ux, float uy,
                        float psx, float psy, float csx, float csy, float asx, float asy)
        {
            Element = element; PX = px; PY = py; UX = ux; UY = uy;
            PSX = psx; PSY = psy; CSX = csx; CSY = csy; ASX = asx; ASY = asy;
        }
        public readonly Element Element;
        public readonly float PX, PY, UX, UY;
        public readonly float PSX, PSY;
        public readonly float CSX, CSY;
        public readonly float ASX, ASY;
    }

    internal readonly struct HitEntry
    {
        /// <summary>
        /// The two RoundRect arguments are passed by readonly reference, and ScrollbarAxis defaults
        /// to 0 when omitted.
        /// </summary>
        public HitEntry(Element element, in RoundRect shape, Rect clip, in RoundRect clipShape,
                        bool pointerEventsNone, HitSpace space, byte scrollbarAxis = 0)
        {
            Element = element; Shape = shape; Clip = clip; ClipShape = clipShape;
            PointerEventsNone = pointerEventsNone; Space = space; ScrollbarAxis = scrollbarAxis;
        }
        public HitSpace Space { get; }
        public byte ScrollbarAxis { get; }
        public bool PointerEventsNone { get; }
        public Element Element { get; }
        public RoundRect Shape { get; }
        public Rect Clip { get; }
        public RoundRect ClipShape { get; }
    }

    /// <summary>
    /// Pairs a span of hit entry indices with a span of run indices and records the axis they were
    /// measured along.
    /// </summary>
    internal readonly struct HitMonotonicRange
    {
        public readonly int HitStart;
        public readonly int HitEnd;
        public readonly int RunStart;
        public readonly int RunEnd;
        public readonly byte Axis;

        public HitMonotonicRange(int hitStart, int hitEnd, int runStart, int runEnd, byte axis)
        {
            HitStart = hitStart;
            HitEnd = hitEnd;
            RunStart = runStart;
            RunEnd = runEnd;
            Axis = axis;
        }
    }

    /// <summary>
    /// Records a span of hit entry indices together with a Min and Max bound along the range's
    /// axis.
    /// </summary>
    internal readonly struct HitMonotonicRun
    {
        public readonly int HitStart;
        public readonly int HitEnd;
        public readonly float Min;
        public readonly float Max;

        public HitMonotonicRun(int hitStart, int hitEnd, float min, float max)
        {
            HitStart = hitStart;
            HitEnd = hitEnd;
            Min = min;
            Max = max;
        }
    }

    /// <summary>
    /// Hit-test data cached for one DisplayList, together with the start clip, origin and layering
    /// serial it was built under.
    /// </summary>
    internal sealed class UnitHitCache
    {
        public UnitHitCache(DisplayList forList, HitEntry[] entries, Rect startClip, RoundRect startClipShape,
            int nestedUnits, long layeringSerial, Point origin = default,
            bool hasInnerClip = false, bool isComplete = false)
        {
            // Delegates to Set, so constructing a cache and reusing one through Set assign the
            // same properties.
            Set(forList, entries, startClip, startClipShape, nestedUnits, layeringSerial, origin, hasInnerClip, isComplete);
        }

        /// <summary>
        /// Every property is reassigned. Omitting the monotonic arrays sets them to null, not to
        /// the previous arrays.
        /// </summary>
        public void Set(DisplayList forList, HitEntry[] entries, Rect startClip, RoundRect startClipShape,
            int nestedUnits, long layeringSerial, Point origin = default, bool hasInnerClip = false, bool isComplete = false,
            HitMonotonicRange[]? monotonicRanges = null, HitMonotonicRun[]? monotonicRuns = null)
        {
            ForList = forList; Entries = entries; StartClip = startClip; StartClipShape = startClipShape;
            NestedUnits = nestedUnits; LayeringSerial = layeringSerial; Origin = origin; HasInnerClip = hasInnerClip; IsComplete = isComplete;
            MonotonicRanges = monotonicRanges; MonotonicRuns = monotonicRuns;
        }

        /// <summary>
        /// Releases the entry array and both monotonic arrays but keeps ForList, the clips, origin,
        /// flags and serial.
        /// </summary>
        public void DropEntries() { Entries = null; MonotonicRanges = null; MonotonicRuns = null; }
        public DisplayList ForList { get; private set; }
        public HitEntry[]? Entries { get; private set; }
        public HitMonotonicRange[]? MonotonicRanges { get; private set; }
        public HitMonotonicRun[]? MonotonicRuns { get; private set; }
        public Rect StartClip { get; private set; }
        public RoundRect StartClipShape { get; private set; }
        public Point Origin { get; private set; }
        public bool HasInnerClip { get; private set; }
        public bool IsComplete { get; private set; }
        public long LayeringSerial { get; private set; }
        public int NestedUnits { get; private set; }
    }

    private sealed class PipelineHitTester : HitTester
    {
        private readonly RenderPipeline _p;
        public PipelineHitTester(RenderPipeline p) => _p = p;
        /// <summary>
        /// Always calls HitTestCore with false and returns its hit unchanged.
        /// </summary>
        public override Element? HitTest(Point position) => _p.HitTestCore(position, false);
    }

    private sealed class GeneratedAwareHitTester : HitTester
    {
        private readonly RenderPipeline _p;
        public GeneratedAwareHitTester(RenderPipeline p) => _p = p;
        /// <summary>
        /// Same query as PipelineHitTester, but the hit is passed through MapGeneratedHit before it
        /// is returned.
        /// </summary>
        public override Element? HitTest(Point position)
            => MapGeneratedHit(_p.HitTestCore(position, false));
    }

    /// <summary>
    /// Holds one scroll controller's old and new X/Y offsets together with the element it belongs
    /// to.
    /// </summary>
    private sealed class ScrollShiftCandidate
    {
        public ScrollController Controller;
        public Element Element;
        public double OldX;
        public double OldY;
        public double NewX;
        public double NewY;
    }

    /// <summary>
    /// Per-table working set: a wrapper box, caption boxes, a pool of LayoutNodes with a Used
    /// counter, dropped nodes, a trash node and the whitespace text elements seen.
    /// </summary>
    private sealed class TableBoxes
    {
        public LayoutNode Wrapper;
        public int Used;
        public LayoutNode Trash;
        public readonly List<LayoutNode> Captions = new();
        public readonly List<LayoutNode> Pool = new();
        public readonly List<LayoutNode> Dropped = new();
        public readonly HashSet<Element> WhitespaceTexts = new();
    }

    /// <summary>
    /// Values start at 1, so default(FlowRole) is 0 and matches no named role.
    /// </summary>
    internal enum FlowRole : byte
    {
        Inline = 1,
        Block = 2,
        OutOfFlow = 3,
        Atomic = 4,
    }

    /// <summary>
    /// Content is 0, so a LayerFrame whose Kind is never set counts as a content frame.
    /// </summary>
    private enum LayerFrameKind : byte
    {
        Content = 0,
        Scroll = 1,
        Effect = 2,
    }

    /// <summary>
    /// Mutable per-inline-element state kept while inline content is open, recording its element,
    /// index, style, font size and whether it was pushed.
    /// </summary>
    private struct OpenInline
    {
        public Element Element;
        public int Index;
        public bool Pushed;
        public TextStyle Style;
        public float FontSize;
        public int Range;
        public bool Dirty;
        public int Deco;
        public bool Effect;
        public int Group;
    }

    private enum ReversedScanResult : byte
    {
        Continue = 0,
        Shadowed = 1,
        Abort = 2,
    }

    /// <summary>
    /// Pairs a source ComputedStyle, scale and the two mode flags with the LayoutStyle mapped from
    /// them.
    /// </summary>
    private struct SharedLayoutStyle
    {
        public ComputedStyle Source;
        public float Scale;
        public bool Tables;
        public bool InlineFormatting;
        public LayoutStyle Mapped;
    }

    private struct StyleWork
    {
        /// <summary>Modes, ordered so the stronger one wins under Math.Max.</summary>
        public const byte Cached = 0, Normal = 1, EvaluateAll = 2;
        public Element Element;
        public ComputedStyle Parent;
        /// <summary>
        /// Merging two requests with Math.Max keeps the stronger mode; for example, Normal (1) and
        /// EvaluateAll (2) give 2.
        /// </summary>
        public byte Mode;
    }

    /// <summary>
    /// Other is 0, so a default TableRole means the element has no table role.
    /// </summary>
    private enum TableRole : byte
    {
        Other = 0,
        Transparent = 1,
        Whitespace = 2,
        Table = 3,
        RowGroup = 4,
        Row = 5,
        Cell = 6,
        Column = 7,
        ColumnGroup = 8,
        Caption = 9,
    }
}
