using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using JalleDor.Foundation;
using JalleDor.Unicode;
using JalleDor.Graphics.Text;
using JalleDor.Graphics;

namespace JalleDor.Text {
    public sealed partial class TextLayout {
        // === Inline box out-of-band marks ===============================
        // An empty box is anchored at a unit next to its boundary: after the
        // nearest surviving unit before it when that unit already carries a
        // later end mark, otherwise before the nearest unit after it (a hard
        // break stops both searches), falling back to the last unit of the
        // text or to the end position.

        EdgeMark AnchorEmpty(int boundary, int seq, int box, bool isEnd, float width, int[] lastEndSeq) {
            int n = _unitCount;
            int below = -1;
            for (int u = boundary - 1; u >= 0 && !IsHardBreakUnit(u); u--)
                if (!IsRemovedUnit(u)) { below = u; break; }
            int above = -1;
            // A hard-break unit stops the search even when removed, so an empty box never anchors
            // past a paragraph end.
            for (int u = boundary; u < n; u++)
                if (!IsRemovedUnit(u) || IsHardBreakUnit(u)) { above = u; break; }
            // A later end mark already on the unit before the boundary means this mark must sit
            // after that unit too. Anchoring it before the next unit would put it after that end
            // in mark order.
            if (below >= 0 && lastEndSeq != null && lastEndSeq[below] > seq)
                return new EdgeMark(below, /*After*/1, seq, box, isEnd, width);
            if (above >= 0)
                return new EdgeMark(above, /*Before*/0, seq, box, isEnd, width);
            if (below >= 0)
                return new EdgeMark(below, /*After*/1, seq, box, isEnd, width);
            // A trailing hard break cannot take the mark after it, so the mark falls back to the
            // end position.
            if (n > 0 && !IsHardBreakUnit(n - 1))
                return new EdgeMark(n - 1, /*After*/1, seq, box, isEnd, width);
            return new EdgeMark(n, /*Before*/0, seq, box, isEnd, width);
        }

        /// <summary>
        /// A fragment holding only an inline box's edge: zero text width but
        /// the box's extent, its level the lower of what it sides with. An
        /// edge without extent adds no fragment.
        /// </summary>
        void AddEdgeFrag(int unit, byte side, int lineStart, int contentEnd, int hangStart, byte paraLevel) {
            byte EffectiveLevel(int k) {
                if (k >= lineStart && k < contentEnd && k < hangStart)
                    return _items[_pieces[_units[k].Piece].Item].Level;
                return paraLevel;
            }
            float width = side == /*Before*/0 ? _edgeBefore[unit] : _edgeAfter[unit];
            if (width == 0) return;
            // A Before edge sits between unit-1 and unit, an After edge between unit and unit+1.
            // Either neighbour may lie outside the line, and then the paragraph level stands in
            // for it.
            int before = side == /*Before*/0 ? unit - 1 : unit, after = side == /*Before*/0 ? unit : unit + 1;
            // The lower level of the two neighbours is taken, so an edge between an embedded run
            // and its surroundings paints at the outer level.
            byte paintingLevel = (byte)Math.Min(EffectiveLevel(before), EffectiveLevel(after));

            _frags.Add(new Frag {
                Item = unit < _unitCount ? _pieces[_units[unit].Piece].Item : /*edge*/-2, UnitStart = unit, UnitEnd = unit,
                Level = paintingLevel, Width = width, Edge = (byte)(side + 1)
            });
        }

        /// <summary>
        /// Provides measured sizes for the layout's <see cref="PlaceholderRun"/>s
        /// (in order) and returns a layout carrying them, with the same text
        /// shaping. Each size brings its own width, height and baseline; the
        /// alignment and baseline shift of the original placeholders are kept.
        /// </summary>
        public TextLayout WithPlaceholderSizes(ReadOnlySpan<PlaceholderSize> sizes) {
            if (sizes.Length != _placeholders.Length)
                throw new ArgumentException($"Expected {_placeholders.Length} placeholder sizes, got {sizes.Length}.", nameof(sizes));
            var runs = new PlaceholderRun[_placeholders.Length];
            for (var i = 0; i < runs.Length; i++) {
                PlaceholderRun old = _placeholders[i];
                PlaceholderSize size = sizes[i];
                runs[i] = new PlaceholderRun(old.Offset, new PlaceholderStyle(
                    size.Width, size.Height,
                    old.Style.Alignment, size.Baseline, old.Style.BaselineShift));
            }
            return new TextLayout(this, runs);
        }

        /// <summary>
        /// Replaces the edges of the inline boxes (in order), producing a new
        /// layout with identical text shaping. Returns this layout when no
        /// edge changes.
        /// </summary>
        public TextLayout WithInlineBoxEdges(ReadOnlySpan<InlineBoxEdges> edges) {
            if (edges.Length != _boxes.Length)
                throw new ArgumentException($"Expected {_boxes.Length} inline box edges, got {edges.Length}.", nameof(edges));
            bool unchanged = true;
            for (int k = 0; unchanged && k < edges.Length; k++)
                unchanged = _boxes[k].Edges.Equals(edges[k]);
            if (unchanged) return this; // keep the cached layout when nothing moves
            var boxes = new InlineBoxRun[_boxes.Length];
            for (var i = 0; i < boxes.Length; i++)
                boxes[i] = _boxes[i].WithEdges(edges[i]);
            return new TextLayout(this, boxes);
        }

        TextLayout(TextLayout source, InlineBoxRun[] boxes) : this(source, source._style, source._spanList, source._styles, source._strutStyle, boxes) {
            RichData rich = EnsureRich();
            AnchorInlineBoxEdges(out rich.EdgeMarks, out rich.EdgeBefore, out rich.EdgeAfter);
            // The cached per-box mark indices point into the old mark array, so they are dropped
            // and rebuilt on demand.
            rich.BoxMarks = null;

            // The edge widths feed the segment widths: recompute the
            // segmentation over the new edges.
            _segments = BuildSegments();
            _segmentCount = _segments.Length;
            // Cached prefix measurements depend on the old edges.
            LayoutExtras extras = _layoutExtras;
            if (extras != null) {
                extras.Prefix = null;
                extras.GlyphPrefix = null;
            }
            // Intrinsic widths depended on the old widths, so they are marked for recomputation.
            _minIntrinsic = _maxIntrinsic = float.NaN;
        }

        /// <summary>
        /// A layout sharing this one's text, styles and shaping but carrying a
        /// different set of placeholders with their sizes already finalized.
        /// </summary>
        TextLayout(TextLayout source, PlaceholderRun[] placeholders) : this(source, source._style, source._spanList, source._styles, source._strutStyle, source._boxes) {
            // While the rich data is still shared with the source, it is cloned first so that
            // setting Placeholders does not change the source layout.
            if (ReferenceEquals(_rich, source._rich)) _rich = source._rich?.Clone() ?? new RichData();
            EnsureRich().Placeholders = placeholders;

            // Copy the source's units - the source still uses them - and set
            // each placeholder's advance from its new width.
            var units = new Unit[source._unitCount];
            Array.Copy(source._units, units, source._unitCount);
            for (int i = 0; i < _items.Length; i++) {
                int ph = _items[i].Placeholder;
                // A placeholder's advance lives on the unit holding its start character, and that
                // unit now takes the new width.
                if (ph >= 0) units[UnitOfChar(_items[i].Start)].Advance = placeholders[ph].Style.Width;
            }
            _units = units;
            _unitCount = units.Length;

            // Recompute the segmentation over the new units so the segment
            // widths track the sizes.
            _segments = BuildSegments();
            _segmentCount = _segments.Length;
            LayoutExtras extras = _layoutExtras;
            if (extras != null) {
                extras.Prefix = null;
                extras.GlyphPrefix = null;
            }
            _minIntrinsic = _maxIntrinsic = float.NaN;
        }

        /// <summary>
        /// Rectangles covering the text selected by <paramref name="range"/>,
        /// as used for the selection highlight. Each rectangle spans laid out
        /// text of the range on one line, so a wrapped selection produces at
        /// least one rectangle per line.
        /// </summary>
        public void GetRangeFragments(TextRange range, IList<LineFragment> result) {
            if (result == null) throw new ArgumentNullException(nameof(result));
            EnsureLayout();
            int min = ClampOffset(range.Min), max = ClampOffset(range.Max);
            CollectFragments(min, max, -1, GetStyleAt(min), result);
        }

        /// <summary>
        /// Rectangles covering the space the inline box <paramref name="box"/>
        /// and the boxes nested in it occupy on each line, including the
        /// extents of the box's own edges. A box that lies in text cut off by
        /// the line limit reports nothing.
        /// </summary>
        public void GetInlineBoxFragments(int box, IList<LineFragment> result) {
            if (result == null) throw new ArgumentNullException(nameof(result));
            // The unsigned compare rejects negative indices as well as ones past the end.
            if ((uint)box >= (uint)_boxes.Length) throw new ArgumentOutOfRangeException(nameof(box));
            EnsureLayout();
            ref InlineBoxRun run = ref _boxes[box];
            // Start is used as the end too when End lies before it, so the query never gets a
            // reversed range.
            CollectFragments(run.Start, Math.Max(run.Start, run.End), box, run.Style, result);
        }

        private static bool KeyLess(long a, int aSeq, long b, int bSeq)
            => a == b ? aSeq < bSeq : a < b;

        void CollectFragments(int min, int max, int box, TextStyle style, IList<LineFragment> result)
        {
            // A scratch list reused across calls; it is detached while in use
            // so nested calls get their own.
            List<FragmentBuilder> frags = t_fragmentBuilders ?? [];
            // The list is detached so that a nested call finds none and allocates its own.
            t_fragmentBuilders = null;
            try {
                CollectFragments(min, max, box, style, result, frags);
            }
            finally {
                frags.Clear();
                // A list grown past 1024 entries is dropped rather than kept.
                if (frags.Capacity <= 1024) t_fragmentBuilders = frags;
            }
        }

        void CollectFragments(int min, int max, int box, TextStyle style, IList<LineFragment> result,
            List<FragmentBuilder> frags)
        {
            int first = int.MaxValue, last = -1;
            // An empty range leaves first > last, so only edge marks can give it units to scan.
            // With none, the line loop is skipped.
            if (min < max) { first = UnitOfChar(min); last = UnitOfChar(max - 1); }
            // Inline box edges widen the scanned units: a box query takes the
            // marks of the box and the boxes nested in it, a range query the
            // marks of the boxes lying inside the range.
            if (_edgeMarks.Length != 0) {
                if (box >= 0) {
                    int[] marks = BoxMarks();
                    // Nested boxes occupy the indices box..SubtreeEnd, so this walks the whole
                    // subtree. Slot 2*bx holds the start mark and 2*bx+1 the end mark.
                    for (int bx = box; bx <= _boxes[box].SubtreeEnd; bx++) {
                        first = Math.Min(first, _edgeMarks[marks[2 * bx]].Unit);
                        last = Math.Max(last, _edgeMarks[marks[2 * bx + 1]].Unit);
                    }
                } else foreach (var m in _edgeMarks) {
                    if (MarkInRange(in m, min, max)) {
                        first = Math.Min(first, m.Unit);
                        last = Math.Max(last, m.Unit);
                    }
                }
            }

            StyleInfo info = InfoForStyle(style);
            ComputeVerticalMetrics(info, info.Primary, out float above, out float below);
            FontMetrics bm = info.Primary.Metrics;
            float scale = bm.GetScale(info.Size);
            float ascender = bm.Ascender * scale;
            float descender = -bm.Descender * scale;
            float clampedShift = TextStyle.Sanitize(info.Style.BaselineShift, -1e5f, 1e5f);
            // The fragment under construction: rectangles that continue it are
            // joined into it, and it is closed at the end of each line.
            FragmentBuilder current = default;
            bool open = false;
            if (last >= 0)
            for (int li = 0; li < _lines.Count; li++) {
                ref LineInfo line = ref _lines[li];
                if (line.UnitEnd < first || line.UnitStart > last) continue;
                for (int fi = line.FragStart; fi < line.FragStart + line.FragCount; fi++) {
                    ref Frag frag = ref _frags[fi];
                    float x = line.X + frag.X;
                    bool leftward = (frag.Level & 1) != 0;
                    if (frag.Edge != 0) {
                        // An inline box edge: one rectangle per mark at its
                        // anchor, bound to the anchor unit's boundary.
                        byte marksSide = (byte)(frag.Edge - 1);
                        int fm = FirstMark(frag.UnitStart, marksSide), lm = fm;
                        while (lm < _edgeMarks.Length && _edgeMarks[lm].Unit == frag.UnitStart && _edgeMarks[lm].Side == marksSide) lm++;
                        // A mark at the end position binds to the text length. Otherwise a Before
                        // mark binds to its unit's start and an After mark to its unit's end.
                        int binding = frag.UnitStart >= _unitCount ? _source.Length
                            : marksSide == 0 ? _units[frag.UnitStart].Start
                            : _units[frag.UnitStart].End;
                        // Marks are visited in insertion order, reversed on a
                        // right-to-left fragment.
                        long identity = frag.UnitStart * 3L + (marksSide == 0 ? 0 : 2);
                        for (int mi = 0; mi < lm - fm; mi++) {
                            // On a right-to-left fragment the marks are read from the last one
                            // back, so x still grows left to right.
                            ref EdgeMark m = ref _edgeMarks[leftward ? lm - 1 - mi : fm + mi];
                            bool inBox = box >= 0
                                ? m.Box >= box && m.Box <= _boxes[box].SubtreeEnd
                                : MarkInRange(in m, min, max);
                            float extentBefore = 0, extentAfter = 0;
                            if (inBox && (box >= 0 ? m.Box == box
                                : m.IsEnd ? _boxes[m.Box].End == max : _boxes[m.Box].Start == min)) {
                                // Only a mark at the query's own edge - the
                                // queried box's, or a box ending where the
                                // range ends or starting where it starts -
                                // pads its extent.
                                if (m.IsEnd) extentAfter = m.Width; else extentBefore = m.Width;
                            }
                            AddOrJoin(li, x, m.Width, inBox, frag.Level, binding, binding, identity,
                                m.Seq, extentBefore, extentAfter, frags, ref current, ref open);
                            // Every mark advances x, whether selected or not, so later rectangles
                            // stay in place.
                            x += m.Width;
                        }
                    } else if (frag.Item < 0) {
                        // A non-edge fragment without an item takes space on the line but is never
                        // part of a selection.
                        AddOrJoin(li, x, frag.Width, false, frag.Level, 0, 0, 0,
                            0, 0, 0, frags, ref current, ref open);
                    } else {
                        // One rectangle per source unit, in advance order.
                        int n = frag.UnitEnd - frag.UnitStart;
                        for (int k = 0; k < n; k++) {
                            int ui = leftward ? frag.UnitEnd - 1 - k : frag.UnitStart + k;
                            float width = UnitWidth(in line, ui);
                            // Hanging and removed units add no rectangle, but their width still
                            // advances x.
                            if (!frag.Hang && !IsRemovedUnit(ui)) {
                                ref Unit u = ref _units[ui];
                                // The unit is selected when it overlaps [min, max).
                                bool inRange = u.Start < max && u.End > min;
                                AddOrJoin(li, x, width, inRange, frag.Level,
                                    u.Start, u.End, ui * 3L + 1, 0, 0, 0, frags, ref current, ref open);
                            }
                            x += width;
                        }
                    }
                }
                // Fragments are closed at each line end, so a rectangle never spans two lines.
                CloseFragment(frags, ref current, ref open);
            }

            if (frags.Count == 0) {
                // A box query that found no rectangles reports a zero-width
                // one at the caret position of the box's start.
                if (box < 0 || _exceeded) return;
                var pos = new TextPosition(min, TextAffinity.Downstream);
                int ln = LineIndexOf(pos);
                // A box whose start falls on an ellipsis line also reports nothing.
                if (_lines[ln].HasEllipsis) return;
                Rect at = GetCaretRect(pos);
                float ex = at.X;
                frags.Add(new() { Line = ln, Left = ex, Right = ex,
                    RangeMin = min, RangeMax = min, MinLevel = _lines[ln].ParaLevel });
            }
            int minFrag = 0, maxFrag = 0;
            // Strict comparisons keep the earliest fragment on ties, for both the start and the
            // end.
            for (int i = 1; i < frags.Count; i++) {
                if (KeyLess(frags[i].MinKey, frags[i].MinSeq, frags[minFrag].MinKey, frags[minFrag].MinSeq)) minFrag = i;
                if (KeyLess(frags[maxFrag].MaxKey, frags[maxFrag].MaxSeq, frags[i].MaxKey, frags[i].MaxSeq)) maxFrag = i;
            }

            for (var i = 0; i < frags.Count; i++) {
                FragmentBuilder f = frags[i];
                ref LineInfo line = ref _lines[f.Line];
                // This is the style's baseline moved up by its clamped shift. The ascent and
                // descent bands below are measured from it.
                float lineTop = line.Baseline - clampedShift;
                result.Add(new LineFragment(
                    line: f.Line,
                    range: new TextRange(f.RangeMin, f.RangeMax),
                    left: f.Left,
                    right: f.Right,
                    startEdge: f.StartEdge,
                    endEdge: f.EndEdge,
                    rightToLeft: (f.MinLevel & 1) != 0,
                    lineTop: line.Top,
                    lineBottom: line.Top + line.Height,
                    baseline: line.Baseline,
                    top: lineTop - above,
                    bottom: lineTop + below,
                    contentTop: lineTop - ascender,
                    contentBottom: lineTop + descender,
                    isStart: i == minFrag,
                    isEnd: i == maxFrag));
            }
        }

        /// <summary>Whether an edge mark falls in a span query: its box lies
        /// entirely inside the range, starting before its end unless the query
        /// is an empty range.</summary>
        bool MarkInRange(in EdgeMark m, int min, int max) {
            ref InlineBoxRun box = ref _boxes[m.Box];
            // The box must lie inside [min, max] and start before max. That excludes a box
            // starting exactly at the range end, unless the range is empty: a range [5,5] matches
            // only a box [5,5].
            return box.Start >= min && box.End <= max && (box.Start < max || min == max);
        }

        /// <summary>The first mark at or after <paramref name="unit"/>/
        /// <paramref name="side"/> (those sorted by unit then side).</summary>
        int FirstMark(int unit, byte side) {
            int low = 0, high = _edgeMarks.Length;
            while (low < high) {
                int mid = (low + high) >> 1;
                ref EdgeMark m = ref _edgeMarks[mid];
                // Marks sort by unit, then side, so this is a lower bound. It returns Length when
                // every mark is smaller.
                if (m.Unit < unit || (m.Unit == unit && m.Side < side)) low = mid + 1; else high = mid;
            }
            return low;
        }

        /// <summary>Per box: the mark indices of its (start, end) edges,
        /// found by a one-off pass and cached with the marks.</summary>
        int[] BoxMarks() {
            RichData rich = EnsureRich();
            int[] marks = rich.BoxMarks;
            if (marks != null) return marks;
            // There are two slots per box, its start mark and its end mark.
            marks = new int[rich.Boxes.Length * 2];
            for (int i = 0; i < rich.EdgeMarks.Length; i++)
                marks[2 * rich.EdgeMarks[i].Box + (rich.EdgeMarks[i].IsEnd ? 1 : 0)] = i;
            return rich.BoxMarks = marks;
        }

        StyleInfo InfoForStyle(TextStyle s) {
            if (ReferenceEquals(s, _style.TextStyle)) return _strutStyle;
            int i = StyleIndexOf(s);
            return i >= 0 ? _styles[i] : CreateStyleInfo(s);
        }

        LayoutExtras Extras => _layoutExtras ??= new LayoutExtras();

        void RecordEllipsis(int lineIndex, ShapedRun run, int item) {
            LayoutExtras extras = Extras;
            (extras.Ellipses ??= new(1)).Add((lineIndex, run, item));
        }

        /// <summary>The ellipsis recorded for <paramref name="lineIndex"/>.</summary>
        (ShapedRun Run, int Item) GetEllipsis(int lineIndex) {
            List<(int Line, ShapedRun Run, int Item)> list = _layoutExtras.Ellipses;
            for (int i = 0; i < list.Count; i++) if (list[i].Line == lineIndex) return (list[i].Run, list[i].Item);
            throw new InvalidOperationException("Missing ellipsis record.");
        }

        /// <summary>
        /// Performs line breaking and alignment for the given maximum width. Call
        /// this before querying geometry. Querying geometry before calling
        /// <see cref="Layout"/> lays out with an infinite width.
        /// </summary>
        public void Layout(float maxWidth) {
            // NaN and widths past the largest finite width mean unbounded. Negative widths become
            // zero.
            if (float.IsNaN(maxWidth) || maxWidth > MaxFiniteWidth) maxWidth = float.PositiveInfinity;
            else if (maxWidth < 0) maxWidth = 0;
            if (_laidOut && maxWidth.Equals(_maxWidth)) return;
            // A single left-to-right, start- or left-aligned line without
            // ellipsis or outdent that fits both the old and the new width
            // stays as it is.
            if (_laidOut && _lines.Count == 1 && !_exceeded && _style.TextIndentPercent == 0) {
                TextAlign align = _style.TextAlign;
                if ((align == TextAlign.Start || align == TextAlign.Left)
                    && _layoutExtras?.Ellipses is not { Count: > 0 }
                    && (_lines[0].ParaLevel & 1) == 0 && _lines[0].Indent >= 0) {
                    // The extent is the content width, plus the hang only when positive, plus the
                    // indent. With width 80, hang 6 and indent 10 it is 96, so any old and new
                    // width of at least 96 keep the line.
                    float extent = Math.Max(0, _lines[0].Width + Math.Max(0, _lines[0].HangWidth)) + _lines[0].Indent;
                    if (_maxWidth >= extent && maxWidth >= extent) {
                        // The new width is still recorded, so the next call compares against it.
                        _maxWidth = maxWidth;
                        return;
                    }
                }
            }
            // _laidOut is set before the fast paths, which return early on success.
            _maxWidth = maxWidth; _laidOut = true;
            if (TryLayoutSingleFastAsciiLine(maxWidth)) return;
            if (TryLayoutSimpleLtrLines(maxWidth)) return;
            _lines.Clear();
            _frags.Clear();
            // Scratch ranges list: detached while in use, like the fragment
            // list in CollectFragments.
            List<(int Start, int End)> ranges = t_ranges ??= new(4);
            t_ranges = null;
            try { LayoutLines(maxWidth, ranges); } finally { ranges.Clear(); if (ranges.Capacity <= 1024) t_ranges = ranges; }
            _frags.TrimExcess();
        }

        bool TryLayoutSingleFastAsciiLine(float maxWidth) {
            if (_directGlyphs == null || _segmentCount != 1 || _unitCount <= 0 || _rich != null)
                return false;
            if (!string.IsNullOrEmpty(_style.Ellipsis) || _style.TextAlign == TextAlign.Justify)
                return false;
            ref Segment seg = ref _segments[0];
            // Trailing hanging units need the general path.
            if (seg.HangStart != _unitCount) return false;
            float indent = ResolveIndent(maxWidth);
            // The single line is the first line, so it takes the indent unless HangingIndent moves
            // the indent to later lines.
            float lineIndent = indent == 0 || _style.HangingIndent ? 0 : indent;
            float width = seg.Width;
            // Epsilon allows for rounding in the summed widths.
            if (_style.Wraps && !float.IsPositiveInfinity(maxWidth) && width > maxWidth - lineIndent + Epsilon)
                return false;

            if (_paintData != null) {
                // Old runs go to the extras for reuse when there are extras; otherwise the whole
                // paint data is kept for the next fast layout.
                if (_layoutExtras != null && _paintData.Runs.Length != 0)
                    _layoutExtras.PrevPaintRuns = _paintData.Runs;
                else
                    _reusableFastPaintData = _paintData;
                _paintData = null;
            }
            LayoutExtras extras = _layoutExtras;
            if (extras != null) {
                extras.SegmentPaintData = null;
                extras.SegmentBreaks = null;
                extras.RangeMaskData = null;
                extras.RangeMaskBreaks = null;
                extras.Ellipses?.Clear();
            }
            _exceeded = false;
            _lines.Reset(1);
            _frags.Reset(1);
            float above = Math.Max(_strutAbove, _items[0].Above);
            float below = Math.Max(_strutBelow, _items[0].Below);
            float height = above + below;
            float paragraphWidth = Math.Max(0, width + lineIndent);
            _width = paragraphWidth;
            _height = height;

            // An unbounded layout uses the content width, which leaves no room to align into.
            float layoutWidth = (float.IsInfinity(maxWidth) ? paragraphWidth : maxWidth) - lineIndent;
            TextAlign align = _style.TextAlign;
            // This path only lays out level 0, so Start and End map to Left and Right.
            if (align == TextAlign.Start) align = TextAlign.Left;
            else if (align == TextAlign.End) align = TextAlign.Right;
            float remaining = layoutWidth - width;
            // A line wider than the layout width starts at 0 whatever the alignment.
            float x = remaining < 0 ? 0 : align switch {
                TextAlign.Right => remaining,
                TextAlign.Center => remaining * 0.5f,
                _ => 0
            };

            _frags.Add(new() {
                Item = 0,
                UnitStart = 0,
                UnitEnd = _unitCount,
                Level = 0,
                X = 0,
                Width = width,
            });
            _lines.Add(new() {
                UnitStart = 0,
                UnitEnd = _unitCount,
                ContentEnd = _unitCount,
                HangStart = _unitCount,
                LastContentUnit = _unitCount - 1,
                StartOffset = 0,
                EndOffset = _source.Length,
                EndNoBreak = _source.Length,
                Width = width,
                HangWidth = 0,
                X = x + lineIndent,
                Height = height,
                Baseline = above,
                Above = above,
                Below = below,
                Indent = lineIndent,
                FragStart = 0,
                FragCount = 1,
                ParaLevel = 0,
                LastInParagraph = true,
            });
            return true;
        }

        bool TryLayoutSimpleLtrLines(float maxWidth) {
            if (_unitCount <= 0 || _segmentCount <= 0 || _items.Length != 1 || _items[0].Placeholder >= 0)
                return false;
            // Both the item and the paragraph must be left-to-right.
            if ((_items[0].Level & 1) != 0 || (_singleParaLevel & 1) != 0) return false;
            RichData rich = _rich;
            // Inline box edges, placeholders and several paragraphs all need the general path.
            if (rich != null && (rich.EdgeBefore != null || rich.Placeholders.Length != 0
                || rich.ParaStarts != null))
                return false;
            if (!string.IsNullOrEmpty(_style.Ellipsis) || _style.TextAlign == TextAlign.Justify
                || _style.TextWrapStyle == TextWrapStyle.Balance)
                return false;
            if (_style.TextIndent != 0 || _style.TextIndentPercent != 0) return false;
            bool wrap = _style.Wraps && !float.IsPositiveInfinity(maxWidth);
            bool emergency = _style.OverflowWrap != OverflowWrap.Normal;
            int maxLines = _style.MaxLines > 0 ? _style.MaxLines : int.MaxValue;
            float limit = maxWidth + Epsilon;
            int segmentCount = _segmentCount;
            for (int seg = 0; seg < segmentCount; seg++) {
                ref Segment item = ref _segments[seg];
                if (item.Mandatory) return false;
                // With emergency wrapping, a segment wider than the limit must be broken inside
                // itself, which only the general path does.
                if (wrap && emergency && item.Width - item.Hang > limit) return false;
            }

            PaintData oldPaint = _paintData;
            if (oldPaint is { Runs: { Length: > 0 } oldRuns }) {
                if (_directGlyphs != null && _lines.Count == 1 && _layoutExtras == null)
                    _reusableFastPaintData = oldPaint;
                else
                    Extras.PrevPaintRuns = oldRuns;
            }
            _paintData = null;

            LayoutExtras extras = _layoutExtras;
            if (extras != null) {
                extras.SegmentPaintData = null;
                extras.SegmentBreaks = null;
                extras.RangeMaskData = null;
                extras.RangeMaskBreaks = null;
                extras.Ellipses?.Clear();
            }

            float strutAbove = Math.Max(_strutAbove, _items[0].Above);
            float strutBelow = Math.Max(_strutBelow, _items[0].Below);
            float height = strutAbove + strutBelow;
            // This is a capacity guess. For example, 100 segments at width 320 give 100*16/320+4 =
            // 9 lines, never below 4 and never more than the segment count.
            int estimatedLines = wrap && _segments[0].Width > 0
                ? Math.Min(segmentCount, Math.Max(4, (int)(segmentCount * 16f / Math.Max(16, maxWidth)) + 4))
                : 1;
            _lines.Reset(estimatedLines);
            _frags.Reset(estimatedLines * 2);

            float paragraphWidth = 0, top = 0;
            int segment = 0, total = 0;
            while (segment < segmentCount && _lines.Count < maxLines) {
                int start = _segments[segment].UnitStart;
                float width = 0;
                int end = segment;
                bool any = false;
                for (; segment < segmentCount; segment++) {
                    ref Segment item = ref _segments[segment];
                    // A line always takes segments until it holds a unit that isn't removed, even
                    // past the limit. Trailing hang does not count toward the limit.
                    if (wrap && any && width + item.Width - item.Hang > limit) break;
                    width += item.Width;
                    end = segment;
                    if (!any) {
                        for (int unit = item.UnitStart; unit < item.UnitEnd; unit++)
                            if ((_units[unit].Flags & UnitFlags.Removed) == 0) { any = true; break; }
                    }
                }
                ref Segment breakSegment = ref _segments[end];
                int unitEnd = breakSegment.UnitEnd;
                total = unitEnd;
                int hangStart = breakSegment.HangStart;
                float hangWidth = breakSegment.Hang;
                // When the break segment is all hang, the hanging units that end the segments
                // before it move into the hang as well.
                if (hangStart == breakSegment.UnitStart && hangStart > start) {
                    Unit[] units = _units;
                    // When the break segment is all hang, the hanging units
                    // that end the preceding segments hang with it.
                    while (hangStart > start && (units[hangStart - 1].Flags & UnitFlags.Hang) != 0)
                        hangWidth += units[--hangStart].Advance;
                }
                // Only the non-hanging width counts toward line width and paragraph width.
                float lineContentWidth = Math.Max(0, width - hangWidth);
                if (lineContentWidth > paragraphWidth) paragraphWidth = lineContentWidth;
                int fragmentStart = _frags.Count;
                if (hangStart > start) _frags.Add(new() {
                    Item = 0, UnitStart = start, UnitEnd = hangStart, Level = 0,
                    X = 0, Width = lineContentWidth,
                });
                if (hangStart < unitEnd) _frags.Add(new() {
                    Item = 0, UnitStart = hangStart, UnitEnd = unitEnd, Level = 0, Hang = true,
                    X = lineContentWidth, Width = hangWidth,
                });
                int fragmentCount = _frags.Count - fragmentStart;
                int startOffset = _units[start].Start;
                int endOffset = _units[unitEnd - 1].End;
                _lines.Add(new() {
                    UnitStart = start, UnitEnd = unitEnd, ContentEnd = unitEnd, HangStart = hangStart,
                    LastContentUnit = hangStart - 1, StartOffset = startOffset, EndOffset = endOffset,
                    EndNoBreak = endOffset, Width = lineContentWidth, HangWidth = hangWidth, X = 0,
                    Top = top, Height = height, Baseline = top + strutAbove, Above = strutAbove,
                    Below = strutBelow, Indent = 0, FragStart = fragmentStart, FragCount = fragmentCount,
                    ParaLevel = 0, HardBreak = false, LastInParagraph = unitEnd == _unitCount, HasEllipsis = false,
                });
                top += height;
            }
            // Stopping at MaxLines before the last unit marks the text as exceeded.
            _exceeded = total < _unitCount;
            _width = paragraphWidth; _height = top;
            switch (_style.TextAlign) {
                case TextAlign.End:
                case TextAlign.Right:
                case TextAlign.Center:
                    float layoutWidth = float.IsInfinity(maxWidth) ? paragraphWidth : maxWidth;
                    for (int i = 0; i < _lines.Count; i++) {
                        ref LineInfo line = ref _lines[i];
                        float remaining = layoutWidth - line.Width;
                        // Only lines narrower than the layout width move. Start, Left and Justify
                        // keep X at 0, and End acts as Right because every line is left-to-right.
                        if (remaining > 0) line.X = _style.TextAlign == TextAlign.Center ? remaining * 0.5f : remaining;
                    }
                    break;
            }
            return true;
        }

        void LayoutLines(float maxWidth, List<(int Start, int End)> ranges) {
            PaintData oldPaint = _paintData;
            if (oldPaint is { Runs: { Length: > 0 } oldRuns }) {
                if (_directGlyphs != null && _lines.Count == 1 && _layoutExtras == null)
                    _reusableFastPaintData = oldPaint;
                else
                    Extras.PrevPaintRuns = oldRuns;
            }
            _paintData = null;
            LayoutExtras extras = _layoutExtras;
            if (extras != null) {
                extras.SegmentPaintData = null;
                extras.SegmentBreaks = null;
                extras.RangeMaskData = null;
                extras.RangeMaskBreaks = null;
                extras.Ellipses?.Clear();
            }
            bool wrap = _style.Wraps && !float.IsPositiveInfinity(maxWidth);
            bool emergency = _style.OverflowWrap != OverflowWrap.Normal;
            int maxLines = _style.MaxLines > 0 ? _style.MaxLines : int.MaxValue;
            float indent = ResolveIndent(maxWidth);
            int total = BreakLines(ranges, maxWidth, maxLines, wrap, emergency, indent);

            // Balance: among candidates with no more lines, prefer the
            // narrowest width that still fits all the text; bisection (up to
            // 16 steps, to within half a pixel) finds it for two to six lines.
            if (_style.TextWrapStyle == TextWrapStyle.Balance && wrap && total >= _unitCount
                    && ranges.Count >= 2 && ranges.Count <= 6) {
                int maxUsed = ranges.Count;
                float low = 0, high = maxWidth;
                for (int step = 0; step < 16 && high - low > 0.5f; step++) {
                    float mid = (low + high) * 0.5f;
                    // The limit of maxUsed+1 lets BreakLines stop early on a width that needs more
                    // lines. A width is accepted only when all text fits in at most maxUsed lines.
                    if (BreakLines(ranges, mid, maxUsed + 1, wrap, emergency, indent) >= _unitCount
                            && ranges.Count <= maxUsed) high = mid; else low = mid;
                }
                // The text is broken again at the accepted width with the real line limit, so
                // ranges holds that result.
                total = BreakLines(ranges, high, maxLines, wrap, emergency, indent);
            }

            _exceeded = total < _unitCount;
            // Empty text, or text ending in a hard break, gets a trailing line
            // holding no units, where the caret after that break rests.
            if (!_exceeded && ranges.Count < maxLines
                && (_unitCount == 0 || (_units[_unitCount - 1].Flags & UnitFlags.HardBreak) != 0))
                ranges.Add((_unitCount, _unitCount));

            _lines.Reset(ranges.Count);
            // The capacity guesses one fragment per line, one per extra item and one per edge
            // mark.
            int capacity = ranges.Count + Math.Max(0, _items.Length - 1) + _edgeMarks.Length;
            _frags.Reset(capacity);
            bool useEllipsis = !string.IsNullOrEmpty(_style.Ellipsis);

            for (var i = 0; i < ranges.Count; i++) {
                (int lineStart, int unitEnd) = ranges[i];
                // A line ends its paragraph when it is empty, ends in a hard
                // break or ends the text.
                bool isLast = unitEnd == lineStart || (_units[unitEnd - 1].Flags & UnitFlags.HardBreak) != 0 || unitEnd == _unitCount;
                float lineIndent = LineIndent(ranges, i, indent);
                // Only the last line gets an ellipsis, and only when text was cut off.
                FinishLine(i, lineStart, unitEnd, isLast, useEllipsis && _exceeded && i == ranges.Count - 1,
                    maxWidth - lineIndent);
                // FinishLine has just added line i, so ^1 refers to it.
                _lines[^1].Indent = lineIndent;
            }
            PositionLines(maxWidth);
        }

        int BreakLines(List<(int Start, int End)> ranges, float width, int maxLines, bool wrap,
                       bool emergency, float indent) {
            ranges.Clear();
            int lineStart = 0, segmentIndex = 0;
            while (lineStart < _unitCount && ranges.Count < maxLines) {
                int lineEnd = FindLineEnd(lineStart, ref segmentIndex,
                    width - LineIndent(ranges, ranges.Count, indent), wrap, emergency);
                ranges.Add((lineStart, lineEnd));
                lineStart = lineEnd;
            }
            // The unit where breaking stopped. Below _unitCount, the line limit cut the text off.
            return lineStart;
        }

        /// <summary>
        /// The line's text indentation: the resolved extent on the first line
        /// and - with IndentEachLine - the first line after each hard break,
        /// unless HangingIndent swaps which lines take it.
        /// </summary>
        float LineIndent(List<(int Start, int End)> ranges, int index, float indent) {
            if (indent == 0) return 0;
            bool firstLine = index == 0;
            if (!firstLine && _style.IndentEachLine) {
                (int prevStart, int prevEnd) = ranges[index - 1];
                // A previous line ending in a hard break makes this the first line of a paragraph.
                firstLine = prevEnd > prevStart && (_units[prevEnd - 1].Flags & UnitFlags.HardBreak) != 0;
            }
            // HangingIndent inverts the rule: first lines get 0 and all others the indent.
            return firstLine == _style.HangingIndent ? 0 : indent;
        }

        /// <summary>
        /// The resolved paragraph indentation: the fixed indent, clamped
        /// between -1e9 and the largest finite width, plus the percentage
        /// indent (clamped to ±1000) of a finite maximum width.
        /// </summary>
        float ResolveIndent(float maxWidth) {
            float indent = TextStyle.Sanitize(_style.TextIndent, -1e9f, MaxFiniteWidth);
            float indentPercent = TextStyle.Sanitize(_style.TextIndentPercent, -1000, 1000);
            if (indentPercent != 0 && !float.IsInfinity(maxWidth))
                indent += indentPercent * maxWidth;
            return indent;
        }

        void EnsureLayout() {
            if (!_laidOut) Layout(float.PositiveInfinity);
        }
    }
}
