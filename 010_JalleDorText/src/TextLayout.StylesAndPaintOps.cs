/*
 * Derives restyled copies of a layout and declares the private records that layout building and
 * painting pass between methods. WithPrefixStyles keeps the text and rewrites the span list so
 * that every range before a cut gets a mapped style. It returns a layout from TryRecolor when that
 * call yields one. PrefixWithStyles also cuts the source, placeholders and inline boxes at the
 * cut. BuildScratch and CoverageMemo are thread-static, so each thread works on its own copy
 * without locking. RunGroup gathers glyphs for one face and size into shared paint lists, then
 * flushes them as glyph, decoration and shadow ops.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Unicode;
using System.Numerics;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalleDor.Text;

public sealed partial class TextLayout
{
    /// <summary>
    /// Compares family names pairwise, in order, with ordinal (case-sensitive) equality; the same
    /// names in a different order count as different.
    /// </summary>
    private static bool SameFamilies(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    /// <summary>
    /// Features match only when tag, value and range agree at each index, so a reordered list is
    /// different.
    /// </summary>
    private static bool SameFeatures(IReadOnlyList<FontFeature> a, IReadOnlyList<FontFeature> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        // A null list counts as empty: a null and an empty list both give 0, the loop never runs,
        // and the result is true.
        int n = a == null ? 0 : a.Count;
        if (n != (b == null ? 0 : b.Count))
            return false;
        for (int i = 0; i < n; i++)
        {
            FontFeature x = a[i];
            FontFeature y = b[i];
            if (x.Tag != y.Tag || x.Value != y.Value || x.Start != y.Start || x.End != y.End)
                return false;
        }
        return true;
    }

    // Incremental restyle of the prefix [0, end)
    public TextLayout WithPrefixStyles(
        int end,
        Func<TextStyle, TextStyle> map,
        TextLayout previous = null)
    {
        // Maps each style covering [0, end) and leaves later text on its original style; source,
        // placeholders and boxes are passed on unchanged.
        if (map == null)
            throw new ArgumentNullException(nameof(map));
        int len = _source.Length;
        // Clamping lets callers pass int.MaxValue to mean the whole text.
        if (end > len)
            end = len;

        // With nothing to restyle, the same instance is returned rather than a copy.
        if (end <= 0)
            return this;

        var newSpans = new List<StyleSpan>(_spanList.Length + 2);
        // The cursor fills gaps between spans with the paragraph base style, so the new span list
        // covers the whole text. Example: length 10, one span [3,6), end 5 gives [0,3) mapped
        // base, [3,5) mapped, [5,6) original and [6,10) unmapped base.
        int cursor = 0;
        TextStyle paraBase = _style.TextStyle;
        foreach (var span in _spanList)
        {
            if (span.Start > cursor)
                AddMapped(newSpans, cursor, span.Start, paraBase, end, map);
            AddMapped(newSpans, span.Start, span.End, span.Style, end, map);
            // Math.Max keeps the cursor from moving back when a span ends before an earlier one,
            // so no gap is reopened.
            cursor = Math.Max(cursor, span.End);
        }
        if (cursor < len)
            AddMapped(newSpans, cursor, len, paraBase, end, map);

        var phs = _placeholders;
        if (previous != null)
        {
            // TryRecolor is given a fresh list copy rather than the placeholder array held by this
            // layout.
            var mutablePh = new List<PlaceholderRun>(phs);
            var reused = TryRecolor(
                previous,
                _engine,
                _style,
                _source.AsSpan(),
                newSpans,
                mutablePh,
                _boxes);
            // A non-null result from TryRecolor is returned directly; otherwise a new layout is
            // built from the new spans.
            if (reused != null)
                return reused;
        }

        // The new layout shares this layout's source string, placeholder array and box array.
        return new TextLayout(_engine, _style, _source, newSpans.ToArray(), phs, _boxes);
    }

    // Truncates to the prefix [0, length), restyling it
    public TextLayout PrefixWithStyles(
        int length,
        Func<TextStyle, TextStyle> map)
    {
        if (map == null)
            throw new ArgumentNullException(nameof(map));
        int sourceLen = _source.Length;
        // A cut at or past the end truncates nothing, so the call becomes a whole-text restyle
        // with no new source string.
        if (length >= sourceLen)
            return WithPrefixStyles(int.MaxValue, map);
        if (length < 0)
            length = 0;

        // Stepping back off a high surrogate keeps a surrogate pair from being split. Example: in
        // "a" followed by an astral emoji, a cut of 2 would end on the high surrogate, so length
        // becomes 1.
        if (length > 0 && char.IsHighSurrogate(_source[length - 1]))
            length--;

        var newSpans = new List<StyleSpan>(_spanList.Length);
        int cursor = 0;
        TextStyle paraBase = _style.TextStyle;
        foreach (var span in _spanList)
        {
            // The loop stops at the first span starting at or past the cut.
            if (span.Start >= length)
                break;
            if (span.Start > cursor)
                newSpans.Add(new StyleSpan(cursor, span.Start, map(paraBase)));
            // Every kept span is mapped because all kept text lies in the prefix; its end is
            // clipped to the cut.
            newSpans.Add(new StyleSpan(span.Start, Math.Min(span.End, length), map(span.Style)));
            cursor = Math.Max(cursor, Math.Min(span.End, length));
        }
        if (cursor < length)
            newSpans.Add(new StyleSpan(cursor, length, map(paraBase)));

        int phCount = 0;
        // Placeholders are counted from the front until one sits at or past the cut; that prefix
        // is copied.
        while (phCount < _placeholders.Length && _placeholders[phCount].Offset < length)
            phCount++;
        var phs = new PlaceholderRun[phCount];
        Array.Copy(_placeholders, phs, phCount);

        // The box array keeps its length and order, with Parent, SubtreeEnd and sequence values
        // copied unchanged. Example: cut 5, box [3,8) becomes [3,5) with its end edge zeroed, and
        // box [6,9) becomes the empty run [5,5) with no edges.
        InlineBoxRun[] boxes;
        if (_boxes.Length == 0)
        {
            boxes = _boxes;
        }
        else
        {
            boxes = new InlineBoxRun[_boxes.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                InlineBoxRun b = _boxes[i];
                if (b.End <= length)
                    boxes[i] = b;
                else if (b.Start < length)
                    boxes[i] = new InlineBoxRun(
                        b.Start, length, new InlineBoxEdges(b.Edges.Start, 0f), b.Style,
                        b.Parent, b.SubtreeEnd, b.StartSeq, b.EndSeq);
                else
                    boxes[i] = new InlineBoxRun(
                        length, length, InlineBoxEdges.None, b.Style,
                        b.Parent, b.SubtreeEnd, b.StartSeq, b.EndSeq);
            }
        }

        // Only the source string is cut; engine and paragraph style are shared.
        return new TextLayout(
            _engine,
            _style,
            _source.Substring(0, length),
            newSpans.ToArray(),
            phs,
            boxes);
    }

    /// <summary>
    /// Splits [start, stop) at end: the part before end gets map(style) and the rest keeps style.
    /// Example: [2,8) with end 5 adds [2,5) mapped and [5,8) unchanged. Empty or inverted ranges
    /// add nothing.
    /// </summary>
    private static void AddMapped(
        List<StyleSpan> spans,
        int start,
        int stop,
        TextStyle style,
        int end,
        Func<TextStyle, TextStyle> map)
    {
        if (stop <= start)
            return;
        if (stop <= end)
            spans.Add(new StyleSpan(start, stop, map(style)));
        else if (start >= end)
            spans.Add(new StyleSpan(start, stop, style));
        else
        {
            spans.Add(new StyleSpan(start, end, map(style)));
            spans.Add(new StyleSpan(end, stop, style));
        }
    }


    /// <summary>
    /// Bundles a TextStyle with the font query, primary face, paint, size, spacing, line height and
    /// features used for it; a plain mutable holder with no logic here.
    /// </summary>
    private sealed class StyleInfo
    {
        public TextStyle Style;
        public FontQuery Query;
        public FontFace Primary;
        public Paint Paint;
        public float Size, LetterSpacing, WordSpacing;
        public LineHeight LineHeight;
        public FontFeature[] Features;
    }

    // Span-derived layout data; Clone shares the arrays.
    private sealed class RichData
    {
        // A shallow copy sharing the same arrays.
        public RichData Clone()
        {
            return new RichData
            {
                Spans = Spans,
                Placeholders = Placeholders,
                Boxes = Boxes,
                EdgeMarks = EdgeMarks,
                BoxMarks = BoxMarks,
                EdgeBefore = EdgeBefore,
                EdgeAfter = EdgeAfter,
                ParaStarts = ParaStarts,
                ParaLevels = ParaLevels,
            };
        }

        public StyleSpan[] Spans = Array.Empty<StyleSpan>();
        public PlaceholderRun[] Placeholders = Array.Empty<PlaceholderRun>();
        public InlineBoxRun[] Boxes = Array.Empty<InlineBoxRun>();
        public EdgeMark[] EdgeMarks = Array.Empty<EdgeMark>();
        /// <summary>
        /// These five fields start null rather than empty, and Clone copies the null along with
        /// everything else.
        /// </summary>
        public int[] BoxMarks;
        public float[] EdgeBefore;
        public float[] EdgeAfter;
        public int[] ParaStarts;
        public byte[] ParaLevels;
    }

    // Per-call working space for layout building, kept per thread so bursty single text calls
    // don't reallocate it every time. Buffers are handed out at the requested length, cleared.
    private sealed class BuildScratch
    {
        /// <summary>
        /// The limit bounds both growth in Take and what Return keeps, so a rare huge text does not
        /// pin large arrays on the thread.
        /// </summary>
        private const int MaxRetainedLength = 4096;
        [ThreadStatic] private static BuildScratch t_instance;

        public static BuildScratch Rent()
        {
            // Clearing the slot means a nested Rent on the same thread before Return gets a fresh
            // instance instead of sharing buffers.
            BuildScratch s = t_instance;
            if (s == null)
                s = new BuildScratch();
            t_instance = null;
            return s;
        }

        public static void Return(BuildScratch s)
        {
            // Lists are emptied before the size check; the arrays are left as they are because
            // Take clears each span it hands out.
            s.Items.Clear();
            s.Pieces.Clear();
            if (s.CharStyle.Length > MaxRetainedLength ||
                s.Graphemes.Length > MaxRetainedLength ||
                s.Breaks.Length > MaxRetainedLength ||
                s.Items.Capacity > MaxRetainedLength ||
                s.Pieces.Capacity > MaxRetainedLength)
                return;
            // Each thread keeps only one instance, so a later Return replaces whichever one is
            // cached.
            t_instance = s;
        }

        /// <summary>
        /// Grows a too-small buffer to max(length, min(4096, 2 × old)). Example: old 100, need 150
        /// gives 200; old 3000, need 3500 gives 4096; old 5000, need 6000 gives 6000. The span is
        /// exactly length long and zeroed, and the ref parameter stores the new array back into the
        /// caller's field.
        /// </summary>
        public static Span<T> Take<T>(ref T[] buffer, int length)
        {
            if (buffer.Length < length)
                buffer = new T[Math.Max(length, Math.Min(MaxRetainedLength, buffer.Length * 2))];
            Span<T> span = buffer.AsSpan(0, length);
            span.Clear();
            return span;
        }

        public int[] CharStyle = Array.Empty<int>();
        public CharFlags[] Flags = Array.Empty<CharFlags>();
        public int[] Graphemes = Array.Empty<int>();
        public byte[] RawBreaks = Array.Empty<byte>();
        public byte[] Breaks = Array.Empty<byte>();
        public readonly List<Item> Items = new List<Item>();
        public readonly List<Piece> Pieces = new List<Piece>();
    }

    /// <summary>
    /// Pairs a StyleInfo with the engine and paragraph line height it was made for. Array wraps
    /// Info in a one-element array built once in the constructor, so callers that need a
    /// StyleInfo[] reuse it.
    /// </summary>
    private sealed class StyleCacheEntry
    {
        public readonly TextEngine Engine;
        public readonly LineHeight ParagraphLineHeight;
        public readonly StyleInfo Info;
        public readonly StyleInfo[] Array;

        public StyleCacheEntry(TextEngine engine, LineHeight paragraphLineHeight, StyleInfo info)
        {
            Engine = engine;
            ParagraphLineHeight = paragraphLineHeight;
            Info = info;
            Array = new StyleInfo[] { info };
        }
    }

    // Per-thread memo of face coverage. Its direct-mapped shape avoids per-probe dictionary
    // allocation.
    private sealed class CoverageMemo
    {
        private const int Size = 1024;
        private const int Mask = Size - 1;
        /// <summary>
        /// Up to eight faces keep cached ASCII masks; a ninth face evicts one.
        /// </summary>
        private const int AsciiFaceSlots = 8;
        private struct AsciiMaskEntry
        {
            public FontFace Face;
            public ulong Lo;
            public ulong Hi;
        }
        [ThreadStatic] private static CoverageMemo t_current;
        /// <summary>
        /// Each thread lazily gets its own memo, so entries are never shared between threads.
        /// </summary>
        public static CoverageMemo Current => t_current ?? (t_current = new CoverageMemo());

        private readonly int[] _cp = new int[Size];
        private readonly FontFace[] _face = new FontFace[Size];
        private readonly bool[] _has = new bool[Size];
        private readonly AsciiMaskEntry[] _asciiFaces = new AsciiMaskEntry[AsciiFaceSlots];
        private int _asciiNext;

        /// <summary>
        /// Bit cp of lo covers code points 0–63 and bit cp−64 of hi covers 64–126; 127 is never
        /// tested, so the top bit of hi stays 0. A hit at slot 0 returns at once, and a hit
        /// elsewhere swaps that entry to the front.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetAsciiMask(FontFace face, out ulong lo, out ulong hi)
        {
            AsciiMaskEntry[] faces = _asciiFaces;
            if (ReferenceEquals(faces[0].Face, face))
            {
                lo = faces[0].Lo;
                hi = faces[0].Hi;
                return;
            }
            for (int i = 1; i < AsciiFaceSlots; i++)
            {
                if (ReferenceEquals(faces[i].Face, face))
                {
                    AsciiMaskEntry entry = faces[i];
                    faces[i] = faces[0];
                    faces[0] = entry;
                    lo = entry.Lo;
                    hi = entry.Hi;
                    return;
                }
            }

            lo = 0;
            hi = 0;
            // On a miss the face is probed once per code point, 127 glyph lookups, before the mask
            // is cached.
            for (int cp = 0; cp < 64; cp++)
                if (face.TryGetGlyph(cp, out _))
                    lo |= 1UL << cp;
            for (int cp = 64; cp < 127; cp++)
                if (face.TryGetGlyph(cp, out _))
                    hi |= 1UL << (cp - 64);

            // The counter cycles slots 1 to 7 (counter 0 gives slot 1 and 7 gives slot 1 again);
            // the old front entry moves there, overwriting whatever that slot held, and the new
            // mask takes slot 0.
            int slot = 1 + _asciiNext++ % 7;
            faces[slot] = faces[0];
            faces[0] = new AsciiMaskEntry { Face = face, Lo = lo, Hi = hi };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasGlyph(FontFace face, int cp)
        {
            // The code point and the face's identity hash are mixed by multiplication, and the top
            // 10 bits give a slot in 0..1023.
            int slot = unchecked((int)(((uint)cp * 0x9E3779B1u) ^ ((uint)RuntimeHelpers.GetHashCode(face) * 0x85EBCA77u))) >>> (32 - 10);
            // A hit needs both code point and face to match. Unused slots hold 0 and null, so they
            // miss for any non-null face.
            if (_cp[slot] == cp && ReferenceEquals(_face[slot], face))
                return _has[slot];

            // On a miss the slot is overwritten, so a collision only costs a fresh glyph lookup
            // the next time.
            bool present = face.TryGetGlyph(cp, out _);
            _cp[slot] = cp;
            _face[slot] = face;
            _has[slot] = present;
            return present;
        }
    }

    /// <summary>
    /// One static shared piece for item 0 with an empty range and a null run.
    /// </summary>
    private static readonly Piece[] s_singleDirectPiece = { new Piece { Start = 0, End = 0, Item = 0, Run = null } };

    // Turns off optional ligatures and contextual alternates.
    private static readonly FontFeature[] s_noOptionalLigatures =
    {
        new("liga", 0, 0, int.MaxValue),
        new("clig", 0, 0, int.MaxValue),
        new("dlig", 0, 0, int.MaxValue),
        new("calt", 0, 0, int.MaxValue),
    };

    /// <summary>
    /// Flags combine bitwise within one byte per character.
    /// </summary>
    [Flags]
    private enum CharFlags : byte
    {
        None = 0,
        Removed = 1,
        Placeholder = 2,
    }

    /// <summary>
    /// Example: if the original code point took one UTF-16 unit and the mapped one needs a
    /// surrogate pair, nothing is written and the original text stays.
    /// </summary>
    private static void WriteMappedCodePoint(int index, int length, int mapped, ref MappedText buffer)
    {
        // Only an equal-length encoding is written, so recorded offsets stay aligned
        if (CodePoint.Utf16Length(mapped) == length)
            CodePoint.Encode(mapped, buffer.text.AsSpan(index, length));
    }

    /// <summary>
    /// Fields for one run [Start, End) with its level, script, style number, face, synthetic flags
    /// and placeholder; Above and Below hold vertical extents.
    /// </summary>
    private struct Item
    {
        public int Start;
        public int End;
        public byte Level;
        public Script Script;
        public int Style;
        public FontFace Face;
        public GlyphRunFlags Synthetic;
        public int Placeholder;
        public float Above, Below;
    }

    /// <summary>
    /// Item is an index into the item list; Run may be null, as in s_singleDirectPiece.
    /// </summary>
    private struct Piece
    {
        public int Start;
        public int End;
        public int Item;
        public ShapedRun Run;
    }

    /// <summary>
    /// The eight flags use every bit of the byte, so another flag would need a wider underlying
    /// type.
    /// </summary>
    [Flags]
    private enum UnitFlags : byte
    {
        None = 0,
        Removed = 1,
        HardBreak = 2,
        Space = 4,
        Hang = 8,
        Placeholder = 16,
        Cjk = 32,
        BreakAfter = 64,
        MandatoryBreakAfter = 128,
    }

    /// <summary>
    /// GlyphStart and GlyphCount pick the unit's glyphs within its piece; as a ushort, GlyphCount
    /// cannot exceed 65535.
    /// </summary>
    private struct Unit
    {
        public int Start;
        public int End;
        public int Piece;
        public int GlyphStart;
        public float Advance;
        public ushort GlyphCount;
        public UnitFlags Flags;
    }

    private enum UnitFilter : byte
    {
        All,
        NoHardBreak,
        Navigable,
    }

    private struct Segment
    {
        /// <summary>
        /// HangStart marks where the hanging units begin within UnitStart..UnitEnd.
        /// </summary>
        public int UnitStart, UnitEnd, HangStart;
        public float Width, Hang;
        public bool Mandatory;
    }

    // Mutable accumulator for a fragment's extent.
    private struct FragmentBuilder
    {
        public int Line;
        public float Left, Right;
        public float StartEdge, EndEdge;
        public int RangeMin, RangeMax;
        public byte MinLevel;
        /// <summary>
        /// Min and max are tracked as key and sequence pairs and compared together by KeyLess in
        /// AddFragmentExtent.
        /// </summary>
        public long MinKey, MaxKey;
        public int MinSeq, MaxSeq;
    }

    private readonly struct VisualUnit
    {
        public VisualUnit(int unit, float x, float width, bool rtl) { Unit = unit; X = x; Width = width; Rtl = rtl; }
        public int Unit { get; }
        public float X { get; }
        public float Width { get; }
        public bool Rtl { get; }
        /// <summary>
        /// Right is computed from X and Width, not stored.
        /// </summary>
        public float Right => X + Width;
    }

    private readonly struct EdgeMark
    {
        /// <summary>
        /// All fields are set once here; the struct is immutable.
        /// </summary>
        public EdgeMark(int unit, byte side, int seq, int box, bool isEnd, float width)
        {
            Unit = unit; Side = side; Seq = seq; Box = box; IsEnd = isEnd; Width = width;
        }
        public int Unit { get; }
        public byte Side { get; }
        public int Seq { get; }
        public int Box { get; }
        public bool IsEnd { get; }
        public float Width { get; }
    }

    /// <summary>
    /// Item, UnitStart and UnitEnd index into the item and unit lists.
    /// </summary>
    private struct Frag
    {
        public int Item;
        public int UnitStart;
        public int UnitEnd;
        public byte Level;
        public bool Hang;
        public byte Edge;
        public float X;
        public float Width;
    }

    private struct LineInfo
    {
        public int UnitStart, UnitEnd, ContentEnd;
        public int HangStart;
        public int LastContentUnit;
        public int StartOffset, EndOffset, EndNoBreak;
        public float Width, HangWidth;
        public float X, Top, Height, Baseline, Above, Below;
        public float JustifyExtra;
        public float Indent;
        public int FragStart, FragCount;
        public byte ParaLevel;
        public bool HardBreak, LastInParagraph;
        public bool HasEllipsis;
    }

    /// <summary>
    /// Every field starts null and is set only where a layout needs that data.
    /// </summary>
    private sealed class LayoutExtras
    {
        public Rect[] PlaceholderRects;
        public GlyphRunOp[] PrevPaintRuns;
        public PaintData SegmentPaintData;
        public int[] SegmentBreaks;
        public PaintData RangeMaskData;
        public int[] RangeMaskBreaks;
        public double[] Prefix;
        public double[] GlyphPrefix;
        public List<(int LineIndex, ShapedRun Run, int FragIndex)> Ellipses;
    }

    private readonly struct GlyphRunOp
    {
        public GlyphRunOp(
            GlyphRun run,
            float x,
            float y,
            Paint paint,
            int seg = 0,
            int unitStart = -1,
            int unitEnd = -1,
            float localX = 0,
            bool rtl = false)
        {
            Run = run;
            X = x;
            Y = y;
            Paint = paint;
            Seg = seg;
            // The -1 defaults mean no unit span was recorded, which is how Flush calls that pass
            // no range leave it.
            UnitStart = unitStart;
            UnitEnd = unitEnd;
            LocalX = localX;
            Rtl = rtl;
        }

        public int Seg { get; }
        public GlyphRun Run { get; }
        public float X { get; }
        public float Y { get; }
        public Paint Paint { get; }

        // Shaped unit span and glyph origin within it; UnitStart < 0 when not recorded.
        public int UnitStart { get; }
        public int UnitEnd { get; }
        /// <summary>
        /// MatchesReuse compares LocalX with float.Equals, so the match is exact with no tolerance.
        /// </summary>
        public float LocalX { get; }
        public bool Rtl { get; }

        // Whether this run covers the same units at the same origin and direction.
        public bool MatchesReuse(int unitStart, int unitEnd, float localX, bool rtl) =>
            UnitStart == unitStart && UnitEnd == unitEnd && Rtl == rtl && LocalX.Equals(localX);
    }

    private readonly struct DecorationOp
    {
        public DecorationOp(
            Rect rect,
            VectorPath wave,
            float thickness,
            Paint paint,
            float dx = 0,
            float dy = 0,
            int seg = 0)
        {
            Rect = rect;
            Wave = wave;
            Thickness = thickness;
            Paint = paint;
            Dx = dx;
            Dy = dy;
            Seg = seg;
        }

        public int Seg { get; }
        public float Dx { get; }
        public float Dy { get; }
        /// <summary>
        /// Offsets add to the existing Dx and Dy, so a shadow of a shadowed op sums both; Seg is
        /// kept and the paint is replaced.
        /// </summary>
        public DecorationOp WithShadow(float dx, float dy, Paint paint) => new DecorationOp(
            Rect,
            Wave,
            Thickness,
            paint,
            Dx + dx,
            Dy + dy,
            Seg);
        public DecorationOp WithSeg(int seg) => new DecorationOp(Rect, Wave, Thickness, Paint, Dx, Dy, seg);
        public Rect Rect { get; }
        public VectorPath Wave { get; }
        public float Thickness { get; }
        public Paint Paint { get; }
    }

    /// <summary>
    /// Default empty arrays mean consumers can iterate without a null check unless a field is
    /// reassigned.
    /// </summary>
    private sealed class PaintData
    {
        public GlyphRunOp[] Runs = Array.Empty<GlyphRunOp>();
        public DecorationOp[] Under = Array.Empty<DecorationOp>();
        public DecorationOp[] Through = Array.Empty<DecorationOp>();
        public ShadowOp[] Shadows = Array.Empty<ShadowOp>();
    }

    /// <summary>
    /// Holds either a glyph run or a decoration, chosen by IsRun; the unused field is left as
    /// default.
    /// </summary>
    private readonly struct ShadowOp
    {
        // Seg rides the underlying glyph or decoration op
        private readonly GlyphRunOp _run;
        private readonly DecorationOp _decoration;

        public ShadowOp(GlyphRunOp run)
        {
            this._run = run;
            _decoration = default;
            IsRun = true;
        }

        public ShadowOp(DecorationOp decoration)
        {
            _run = default;
            this._decoration = decoration;
            IsRun = false;
        }

        public GlyphRunOp Run => _run;
        public DecorationOp Decoration => _decoration;
        public bool IsRun { get; }
        public int Seg => IsRun ? Run.Seg : Decoration.Seg;
    }

    // Reusable worklists for paint output; Clear empties them.
    private sealed class PaintBuildScratch
    {
        /// <summary>
        /// The initial capacities are starting sizes only; the lists grow as needed and Clear keeps
        /// the grown capacity.
        /// </summary>
        public readonly List<GlyphRunOp> Runs = new List<GlyphRunOp>(8);
        public readonly List<DecorationOp> Under = new List<DecorationOp>(4);
        public readonly List<DecorationOp> Through = new List<DecorationOp>(4);
        public readonly List<ushort> Glyphs = new List<ushort>(64);
        public readonly List<Point> Positions = new List<Point>(64);

        public void Clear()
        {
            Runs.Clear();
            Under.Clear();
            Through.Clear();
            Glyphs.Clear();
            Positions.Clear();
        }
    }

    /// <summary>
    /// A mutable struct: a copy tracks its own decoration extent and Seg but writes to the same
    /// shared lists, so Flush must run on the variable that was extended.
    /// </summary>
    private struct RunGroup
    {
        private readonly TextLayout _owner;
        private readonly List<GlyphRunOp> _runs;
        private readonly List<DecorationOp> _under;
        private readonly List<DecorationOp> _through;
        private readonly List<ushort> _glyphs;
        private readonly List<Point> _positions;
        private readonly FontFace _face;
        private readonly float _size;
        private readonly float _lineX;
        private readonly float _originX;
        private readonly float _baseline;
        private readonly GlyphRunFlags _synthetic;
        private readonly StyleInfo _info;
        private float _decoStart;
        private float _decoEnd;
        public int Seg;

        public RunGroup(
            TextLayout owner,
            List<GlyphRunOp> runs,
            List<DecorationOp> under,
            List<DecorationOp> through,
            List<ushort> glyphs,
            List<Point> positions,
            FontFace face,
            float size,
            GlyphRunFlags synthetic,
            StyleInfo info,
            float lineX,
            float originX,
            float baseline)
        {
            _owner = owner;
            _runs = runs;
            _under = under;
            _through = through;
            _glyphs = glyphs;
            _positions = positions;
            _face = face;
            _size = size;
            _synthetic = synthetic;
            _info = info;
            _lineX = lineX;
            _originX = originX;
            _baseline = baseline;
            // NaN marks that no decoration extent has been recorded yet.
            _decoStart = _decoEnd = float.NaN;
            // Seg starts at -1, which is not 0, so any decorations emitted before Seg is set are
            // re-tagged with -1.
            Seg = -1;
            // The constructor empties the shared glyph and position lists, so starting a new group
            // drops anything unflushed from the previous one.
            glyphs.Clear();
            positions.Clear();
        }

        /// <summary>
        /// The first call sets the start and every call sets the end, so the extent runs from the
        /// first x0 to the last x1, not from min to max. Example: (10,20) then (20,35) gives
        /// 10..35; a later (0,5) gives 10..5, which emits nothing.
        /// </summary>
        public void ExtendDecoration(float x0, float x1)
        {
            if (float.IsNaN(_decoStart))
                _decoStart = x0;
            _decoEnd = x1;
        }

        public void Flush(
            ref int budget,
            ref List<ShadowOp>[] shadowLayers,
            int unitStart = -1,
            int unitEnd = -1,
            float localX = 0,
            bool rtl = false)
        {
            // Counts are taken before anything is added so that shadows cover only the ops this
            // flush adds.
            int runIndex = _runs.Count;
            int underIndex = _under.Count;
            int throughIndex = _through.Count;
            // With no glyphs or a non-positive size no run is added, but decorations and shadows
            // are still emitted.
            if (_glyphs.Count > 0 && _size > 0)
                _runs.Add(new GlyphRunOp(
                    new GlyphRun(
                        _face,
                        _size,
                        CollectionsMarshal.AsSpan(_glyphs),
                        CollectionsMarshal.AsSpan(_positions),
                        _synthetic,
                        _info.Style.Variation),
                    _originX,
                    _baseline,
                    _info.Paint,
                    Seg,
                    unitStart,
                    unitEnd,
                    localX,
                    rtl));
            EmitDecorationsAndShadows(runIndex, underIndex, throughIndex, ref budget, ref shadowLayers);
            // The lists are reset after emitting so the group can gather its next run.
            _glyphs.Clear();
            _positions.Clear();
            _decoStart = _decoEnd = float.NaN;
        }

        // Adopts a previously shaped run instead of copying its glyphs and positions.
        public void FlushReused(
            GlyphRun reusedRun,
            int unitStart,
            int unitEnd,
            float localX,
            bool rtl,
            ref int budget,
            ref List<ShadowOp>[] shadowLayers)
        {
            // The reused run is added as is, and the glyph and position lists are left untouched.
            int runIndex = _runs.Count;
            int underIndex = _under.Count;
            int throughIndex = _through.Count;
            _runs.Add(new GlyphRunOp(
                reusedRun,
                _originX,
                _baseline,
                _info.Paint,
                Seg,
                unitStart,
                unitEnd,
                localX,
                rtl));
            EmitDecorationsAndShadows(runIndex, underIndex, throughIndex, ref budget, ref shadowLayers);
            _decoStart = _decoEnd = float.NaN;
        }

        private void EmitDecorationsAndShadows(
            int runIndex,
            int underIndex,
            int throughIndex,
            ref int budget,
            ref List<ShadowOp>[] shadowLayers)
        {
            // Decorations need a decoration line in the style and a non-empty extent;
            // line-relative positions are shifted by the line's X.
            if (_info.Style.Decoration != TextDecorationLine.None &&
                !float.IsNaN(_decoStart) && _decoEnd > _decoStart)
            {
                _owner.AddDecorations(
                    _info,
                    _face,
                    _size,
                    _lineX + _decoStart,
                    _lineX + _decoEnd,
                    _baseline,
                    _under,
                    _through,
                    ref budget);
                // Only ops added during this call are re-tagged; ops already carry Seg 0, so that
                // value needs no rewrite.
                if (Seg != 0)
                {
                    for (int i = underIndex; i < _under.Count; i++)
                        _under[i] = _under[i].WithSeg(Seg);
                    for (int i = throughIndex; i < _through.Count; i++)
                        _through[i] = _through[i].WithSeg(Seg);
                }
            }
            // Shadows are added for the run, underlines and strikethroughs from the captured
            // indices onward.
            IReadOnlyList<TextShadow> shadows = _info.Style.Shadows;
            if (shadows != null && shadows.Count > 0)
                AddShadows(shadows, _runs, runIndex, _under, underIndex, _through, throughIndex, ref shadowLayers);
        }
    }

    /// <summary>
    /// A custom thickness is capped at the font size. Otherwise the font metric is scaled, and a
    /// non-positive result falls back to size/16. Example: size 16 with metric 0 gives 1.
    /// </summary>
    private static float ResolveThickness(int metric, ref DecorationMetrics metrics)
    {
        if (metrics.custom)
            return Math.Min(metrics.style.DecorationThickness, metrics.size);
        float em = metric * metrics.scale;
        return em > 0f ? em : (metrics.size / 16f);
    }

    private static void AddFragmentExtent(int line, float x, float w, bool member, byte level, int start, int end, long key, int seq, float se, float ee, ref FragmentSink sink, ref OpenFragment state)
    {
        // Non-members with width close any open fragment
        if (!member)
        {
            // A zero-width non-member leaves the open fragment untouched, so empty units do not
            // split a fragment.
            if (w != 0)
                CloseFragment(ref sink, ref state);
            return;
        }
        // A negative width is normalised: x 50 with w −10 gives left 40 and right 50.
        float left = Math.Min(x, x + w), right = Math.Max(x, x + w);
        if (!state.open)
        {
            state.cur = new FragmentBuilder
            {
                Line = line, Left = left, Right = right,
                RangeMin = start, RangeMax = end, MinLevel = level,
                MinKey = key, MinSeq = seq, MaxKey = key, MaxSeq = seq,
            };
            state.open = true;
        }
        else
        {
            state.cur.Left = Math.Min(state.cur.Left, left);
            state.cur.Right = Math.Max(state.cur.Right, right);
            state.cur.RangeMin = Math.Min(state.cur.RangeMin, start);
            state.cur.RangeMax = Math.Max(state.cur.RangeMax, end);
            if (level < state.cur.MinLevel) state.cur.MinLevel = level;
            if (KeyLess(key, seq, state.cur.MinKey, state.cur.MinSeq))
            {
                state.cur.MinKey = key; state.cur.MinSeq = seq;
            }
            if (KeyLess(state.cur.MaxKey, state.cur.MaxSeq, key, seq))
            {
                state.cur.MaxKey = key; state.cur.MaxSeq = seq;
            }
        }
        // Edge widths add up over every member unit that joins the fragment.
        state.cur.StartEdge += se;
        state.cur.EndEdge += ee;
    }

    private static void CloseFragment(ref FragmentSink sink, ref OpenFragment state)
    {
        // Closing with nothing open does nothing; after a close, cur keeps stale data until the
        // next member overwrites it.
        if (!state.open)
            return;
        sink.frags.Add(state.cur);
        state.open = false;
    }

    private struct FragmentSink
    {
        public List<FragmentBuilder> frags;
    }

    private struct OpenFragment
    {
        public bool open;
        public FragmentBuilder cur;
    }

    private struct DecorationMetrics
    {
        /// <summary>
        /// When custom is set, the style's own decoration thickness is used in place of the scaled
        /// font metric.
        /// </summary>
        public bool custom;
        public TextStyle style;
        public float size;
        public float scale;
    }

    private struct MappedText
    {
        /// <summary>
        /// The array is reached through a ref struct parameter so writers encode into the caller's
        /// buffer in place.
        /// </summary>
        public char[] text;
    }
}

public readonly struct TextShadow : IEquatable<TextShadow>
{
    public TextShadow(float offsetX, float offsetY, float blur, Color color)
    {
        // Each value passes through TextStyle.Sanitize with bounds ±100000 for offsets and 0 to
        // 100000 for blur.
        OffsetX = TextStyle.Sanitize(
            offsetX,
            -100000f,
            100000f);
        OffsetY = TextStyle.Sanitize(
            offsetY,
            -100000f,
            100000f);
        Blur = TextStyle.Sanitize(
            blur,
            0f,
            100000f);
        Color = color;
    }

    public float OffsetX { get; }
    public float OffsetY { get; }
    public float Blur { get; }
    public Color Color { get; }

    /// <summary>
    /// Components compare with float.Equals, matching the per-component hashes in GetHashCode.
    /// </summary>
    public bool Equals(TextShadow o) =>
        OffsetX.Equals(o.OffsetX) &&
        OffsetY.Equals(o.OffsetY) &&
        Blur.Equals(o.Blur) &&
        Color.Equals(o.Color);
    public override bool Equals(object obj) => obj is TextShadow s && Equals(s);
    public override int GetHashCode() => HashCodeCompat.Combine(
        OffsetX.GetHashCode(),
        OffsetY.GetHashCode(),
        Blur.GetHashCode(),
        Color.GetHashCode());
}
