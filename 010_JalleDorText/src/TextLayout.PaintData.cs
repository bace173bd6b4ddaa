/*
 * Turns a laid-out paragraph into paint commands (glyph runs, underline and overline pieces,
 * line-through pieces and shadow copies), and builds a recolored copy of a layout when only
 * paint-level styling changed. BuildPaintData walks lines, groups consecutive fragments of one
 * item into a RunGroup, and fills borrowed scratch lists with glyph ids and positions that the
 * group flushes as GlyphRunOps. Glyph runs left from the previous build in PrevPaintRuns are
 * looked up by unit range and reused when they match. AddDecorations, AddLine and AddDashes turn
 * font metrics and style values into DecorationOps under a shared piece budget, and AddShadows
 * copies ops into per-shadow layers. TryRecolor checks that text, paragraph style, spans,
 * placeholders and boxes keep their layout, then shares the old layout's shaping data with new
 * StyleInfo paints.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Unicode;

namespace JalleDor.Text;

public sealed partial class TextLayout
{
    /// <summary>
    /// Returns runs, decorations and shadows for the whole layout. When breaks is given, glyphs are
    /// split into separate runs wherever SegmentOf reports a new segment, and no previous runs are
    /// reused. Without breaks, one group normally yields one run per item per line.
    /// </summary>
    private PaintData BuildPaintData(int[]? breaks = null)
    {
        // Uniform single-line, single-run fast path: one left-to-right fragment of the
        // first item, no justification, no decorations and no shadows.
            if (breaks == null && _directGlyphs is { } directGlyphs
                && _lines.Count == 1 && _frags.Count == 1)
            {
                // The fast path needs exactly one line holding exactly one fragment.
                ref readonly LineInfo line = ref _lines[0];
                ref readonly Frag frag = ref _frags[0];
                // Item 0, a content fragment (Edge 0), an even bidi level (left to right) and no
                // justification extra; any other case goes to the general loop.
                if (frag.Item == 0 && frag.Edge == 0
                    && (frag.Level & 1) == 0 && line.JustifyExtra == 0)
                {
                    // The fast path reads style entry 0 directly instead of going through the
                    // item's Style index as the general loop does.
                    StyleInfo info = _styles[0];
                    if (info.Style.Decoration == TextDecorationLine.None
                        && (info.Style.Shadows is not { Count: > 0 }))
                    {
                        // t and count select the unit range, which also indexes _directGlyphs one
                        // glyph per unit.
                        int t = frag.UnitStart;
                        int count = frag.UnitEnd - t;
                        // The cached fast-path object is taken and the field cleared before the
                        // object is changed and returned.
                        PaintData? paintData = _reusableFastPaintData;
                        _reusableFastPaintData = null;
                        GlyphRun? run = null;
                        // First choice is the run held by the cached object, if it covers the same
                        // unit range at local x 0, left to right.
                        if (paintData is { } keeped && keeped.Runs is { Length: 1 } oldRuns
                            && oldRuns[0].Run is { } oldRun
                            && keeped.Runs[0].MatchesReuse(t, frag.UnitEnd, 0, false))
                        {
                            run = oldRun;
                        }
                        else if (_layoutExtras is { PrevPaintRuns: { Length: > 0 } prevRuns })
                        {
                            // Otherwise the previous paint runs are searched once from the start
                            // and then dropped, so they are not offered again.
                            int hint = 0;
                            run = TryReuseGlyphRun(prevRuns, ref hint, t, frag.UnitEnd, 0, false);
                            _layoutExtras.PrevPaintRuns = null;
                        }
                        // With no units or a non-positive size the method falls to the empty
                        // result below, even though previous runs were already consumed.
                        if (count > 0 && info.Size > 0)
                        {
                            if (run is null)
                            {
                                ushort[] glyphIds;
                                // When the fragment covers every direct glyph from index 0, the
                                // array is passed on as is; a partial range is copied into its own
                                // array.
                                if (t == 0 && count == directGlyphs.Length)
                                {
                                    glyphIds = directGlyphs;
                                }
                                else
                                {
                                    ReadOnlySpan<ushort> glyphSpan = directGlyphs
                                        .AsSpan(t, count);
                                    glyphIds = glyphSpan.ToArray();
                                }
                                // Positions are relative to the run origin: the pen starts at 0
                                // and adds each unit's advance, so advances 5 and 7 give positions
                                // 0, 5 and 12 for three glyphs.
                                Point[] glyphPositions = new Point[count];
                                float pen = 0;
                                for (int k = 0; k < count; k++)
                                {
                                    glyphPositions[k] = new Point(pen, 0);
                                    pen += _units[t + k].Advance;
                                }
                                run = GlyphRun.CreateOwned(_items[0].Face, info.Size,
                                    glyphIds, glyphPositions, _items[0].Synthetic,
                                    info.Style.Variation);
                            }
                            // A baseline shift moves the run by subtracting from the line
                            // baseline, after sanitizing with bounds of plus and minus 1e5.
                            float baseline = line.Baseline - TextStyle.Sanitize(
                                info.Style.BaselineShift, -1e5f, 1e5f);
                            // The op records segment 0 and the unit range t to UnitEnd, the same
                            // key the reuse check above compares.
                            GlyphRunOp op = new(run, line.X + frag.X, baseline, info.Paint,
                                0, t, frag.UnitEnd);
                            // A reused object keeps its one-element array when it has one and
                            // overwrites the single entry; the other lists are reset to empty.
                            if (paintData is not null)
                            {
                                if (paintData.Runs.Length == 1)
                                {
                                    paintData.Runs[0] = op;
                                }
                                else
                                {
                                    paintData.Runs = new[] { op };
                                }
                                paintData.Under = Array.Empty<DecorationOp>();
                                paintData.Through = Array.Empty<DecorationOp>();
                                paintData.Shadows = Array.Empty<ShadowOp>();
                                return paintData;
                            }
                            return new PaintData
                            {
                                Runs = new[] { op },
                                Under = Array.Empty<DecorationOp>(),
                                Through = Array.Empty<DecorationOp>()
                            };
                        }
                        // Nothing to draw: an empty result, reusing the cached object when there
                        // is one.
                        if (paintData is not null)
                        {
                            paintData.Runs = Array.Empty<GlyphRunOp>();
                            paintData.Under = Array.Empty<DecorationOp>();
                            paintData.Through = Array.Empty<DecorationOp>();
                            paintData.Shadows = Array.Empty<ShadowOp>();
                            return paintData;
                        }
                        return new PaintData
                        {
                            Runs = Array.Empty<GlyphRunOp>(),
                            Under = Array.Empty<DecorationOp>(),
                            Through = Array.Empty<DecorationOp>()
                        };
                    }
                }
            }

            // The scratch lists are borrowed from t_paintScratch, which is set to null while in
            // use, so a nested build allocates its own scratch instead of sharing these lists; the
            // finally block hands them back.
            PaintBuildScratch? lent = t_paintScratch;
            if (lent != null)
            {
                t_paintScratch = null;
            }
            else
            {
                lent = new PaintBuildScratch();
            }
            List<GlyphRunOp>? runs = lent.Runs;
            List<DecorationOp>? under = lent.Under;
            List<DecorationOp>? through = lent.Through;
            // Stays null until AddShadows allocates it on first use through the ref parameter.
            List<ShadowOp>[]? layers = null;
            List<ushort>? glyphs = lent.Glyphs;
            List<Point>? positions = lent.Positions;
            // With a break table the glyph runs are rebuilt instead of reused.
            GlyphRunOp[]? reusableRuns = null;
            // Previous runs are taken and the field cleared, so each set of previous runs is
            // offered to one build only.
            if (breaks == null && _layoutExtras != null)
            {
                reusableRuns = _layoutExtras.PrevPaintRuns;
                _layoutExtras.PrevPaintRuns = null;
            }

            // Carries the scan position between lookups, so lookups that come in increasing unit
            // order resume where the last match ended.
            int reuseHint = 0;
            try
            {
                // One decoration piece budget shared by every line and group; AddLine lowers it
                // for patterned lines.
                int deco = MaxDecorationPiecesPerLayout;
                // Fragments of a line are FragStart to FragStart + FragCount; the inner loop takes
                // the range i to j of consecutive fragments sharing one item.
                for (int lineIndex = 0; lineIndex < _lines.Count; lineIndex++)
                {
                    ref readonly LineInfo line = ref _lines[lineIndex];
                    int end = line.FragStart + line.FragCount;
                    int i = line.FragStart;
                    while (i < end)
                    {
                        int item = _frags[i].Item;
                        int j = i + 1;
                        while (j < end && _frags[j].Item == item)
                        {
                            j++;
                        }

                        ShapedRun? ellipsedRun = null;
                        int ellipsedItemIndex = item;
                        // Negative items other than -2 are ellipsis fragments; GetEllipsis returns
                        // the shaped ellipsis and the item whose style it borrows, negative
                        // meaning the strut style.
                        if (item < 0 && item != -2)
                        {
                            (ellipsedRun, ellipsedItemIndex) = GetEllipsis(lineIndex);
                        }
                        // -2 marks a placeholder fragment.
                        if (item == -2 || item >= 0 && _items[item].Placeholder >= 0)
                        {
                            i = j;
                            continue;
                        }
                        float itemXOffset = _frags[i].X;
                        FontFace face;
                        float size;
                        GlyphRunFlags synthetic;
                        StyleInfo styleInfo;
                        if (item >= 0)
                        {
                            face = _items[item].Face;
                            styleInfo = _styles[_items[item].Style];
                            size = styleInfo.Size;
                            synthetic = _items[item].Synthetic;
                        }
                        else
                        {
                            ShapedRun ellipsisRun = ellipsedRun!;
                            face = ellipsisRun.Face;
                            styleInfo = ellipsedItemIndex >= 0
                                ? _styles[_items[ellipsedItemIndex].Style]
                                : _strutStyle;
                            size = ellipsisRun.Size;
                            synthetic = ellipsedItemIndex >= 0
                                ? _items[ellipsedItemIndex].Synthetic
                                : default;
                        }
                        // Same shift rule as the fast path, with bounds of plus and minus 100000.
                        float styleBaseline = line.Baseline - TextStyle.Sanitize(
                            styleInfo.Style.BaselineShift, -100000f, 100000f);
                        float xB = line.X + itemXOffset;

                        // The group appends to the shared scratch lists; xB is the item origin
                        // that glyph x values are measured from.
                        var group = new RunGroup(this, runs!, under!, through!, glyphs!,
                            positions!, face, size, synthetic,
                            styleInfo, line.X, xB, styleBaseline);
                        // Reuse needs no break table, a real item and an unjustified line. The
                        // scan below accepts either one right-to-left content fragment or a chain
                        // of left-to-right fragments whose ranges abut: fragments 3 to 7 and 7 to
                        // 10 give the range 3 to 10, while a second fragment starting at 8, or any
                        // fragment after a right-to-left one, ends the attempt.
                        int reuseStart = -1;
                        int reuseEnd = -1;
                        float localX0 = 0;
                        bool reuseRightToLeft = false;
                        if (breaks == null && item >= 0 && line.JustifyExtra == 0f)
                        {
                            bool simple = true;
                            int firstContent = -1;
                            for (int p = i; p < j; p++)
                            {
                                ref readonly Frag node = ref _frags[p];
                                if (node.Edge != 0)
                                {
                                    continue;
                                }

                                if (firstContent < 0)
                                {
                                    firstContent = p;
                                    reuseStart = node.UnitStart;
                                    reuseEnd = node.UnitEnd;
                                    localX0 = node.X - itemXOffset;
                                    reuseRightToLeft = (node.Level & 1) != 0;
                                }
                                else if (!reuseRightToLeft && (node.Level & 1) == 0
                                         && node.UnitStart == reuseEnd)
                                {
                                    reuseEnd = node.UnitEnd;
                                }
                                else
                                {
                                    simple = false;
                                    break;
                                }
                            }
                            // Not simple or no content fragment: both bounds go back to -1,
                            // meaning no single reuse range.
                            if (!simple || firstContent < 0)
                            {
                                reuseStart = reuseEnd = -1;
                            }
                            else if (TryReuseGlyphRun(reusableRuns, ref reuseHint,
                                        reuseStart, reuseEnd, localX0, reuseRightToLeft)
                                    is { } reused)
                            {
                                // A match skips glyph collection: decorations still span each
                                // non-hanging content fragment, and FlushReused emits the found
                                // run.
                                group.Seg = 0;
                                for (int p = i; p < j; p++)
                                {
                                    ref readonly Frag node = ref _frags[p];
                                    if (node.Edge == 0 && !node.Hang)
                                    {
                                        group.ExtendDecoration(node.X,
                                            node.X + node.Width);
                                    }
                                }
                                group.FlushReused(
                                    reused, reuseStart, reuseEnd, localX0,
                                    reuseRightToLeft, ref deco, ref layers);
                                i = j;
                                continue;
                            }
                        }
                        // General path: glyphs are collected fragment by fragment, with x relative
                        // to the item origin.
                        for (int k = i; k < j; k++)
                        {
                            ref readonly Frag node = ref _frags[k];
                            if (node.Edge != 0)
                            {
                                continue;
                            }
                            float x = node.X - itemXOffset;
                            if (node.Item < 0) // ellipsis: one uniform run, no bidi / justify
                            {
                                // An ellipsis with no segment yet takes the segment of the line's
                                // last character, EndOffset - 1, but never before StartOffset;
                                // StartOffset 10 and EndOffset 15 give offset 14.
                                if (group.Seg < 0)
                                {
                                    group.Seg = SegmentOf(breaks,
                                        Math.Max(line.StartOffset, line.EndOffset - 1));
                                }
                                if (!node.Hang)
                                {
                                    group.ExtendDecoration(node.X, node.X + node.Width);
                                }
                                AppendGlyphs(ellipsedRun!, 0, ellipsedRun!.Count, x,
                                    glyphs!, positions!);
                                continue;
                            }
                            // Right-to-left fragments walk their units from the end, so x still
                            // grows left to right on screen.
                            bool rtl = (node.Level & 1) != 0;
                            int unitsInNode = node.UnitEnd - node.UnitStart;
                            // Without breaks or for an empty fragment the current segment is kept,
                            // with -1 raised to 0.
                            int firstSegment = breaks == null || unitsInNode == 0
                                ? Math.Max(group.Seg, 0)
                                : SegmentOf(breaks, _units[node.UnitStart].Start);
                            // A fragment usually lies inside one segment; only a fragment
                            // whose first and last units differ in segment is split per unit.
                            if (breaks == null || unitsInNode == 0
                                || firstSegment == SegmentOf(breaks, _units[node.UnitEnd - 1].Start))
                            {
                                // A segment change flushes the glyphs gathered so far as their own
                                // run; Seg below 0 means nothing has started, so there is nothing
                                // to flush.
                                if (group.Seg != firstSegment)
                                {
                                    if (group.Seg >= 0)
                                    {
                                        group.Flush(ref deco, ref layers, -1, -1, 0, false);
                                    }
                                    group.Seg = firstSegment;
                                }
                                if (!node.Hang)
                                {
                                    group.ExtendDecoration(node.X, node.X + node.Width);
                                }
                                for (int q = 0; q < unitsInNode; q++)
                                {
                                    int u = rtl ? node.UnitEnd - 1 - q : node.UnitStart + q;
                                    ref readonly Unit unit = ref _units[u];
                                    // With direct glyphs each unit maps to one glyph at index u,
                                    // placed at the unit's x with y 0; otherwise the unit's glyph
                                    // range is copied from its piece's shaped run.
                                    if (_directGlyphs is not null)
                                    {
                                        if (unit.GlyphCount > 0)
                                        {
                                            glyphs!.Add(_directGlyphs[u]);
                                            positions!.Add(new Point(x, 0));
                                        }
                                    }
                                    else
                                    {
                                        ShapedRun? unitRun = _pieces[unit.Piece].Run;
                                        if (unitRun is not null && unit.GlyphCount > 0)
                                        {
                                            AppendGlyphs(unitRun, unit.GlyphStart,
                                                unit.GlyphCount, x, glyphs!, positions!);
                                        }
                                    }
                                    // UnitWidth adds the justification extra, so justified lines
                                    // space glyphs out here.
                                    x += UnitWidth(in line, u);
                                }
                            }
                            else
                            {
                                // Per-unit path: the segment is checked for every unit, and the
                                // decoration is extended per unit in line coordinates, so
                                // itemXOffset is added back to the item-relative x.
                                for (int q = 0; q < unitsInNode; q++)
                                {
                                    int u = rtl ? node.UnitEnd - 1 - q : node.UnitStart + q;
                                    ref readonly Unit unit = ref _units[u];
                                    int segment = SegmentOf(breaks, unit.Start);
                                    if (segment != group.Seg)
                                    {
                                        if (group.Seg >= 0)
                                        {
                                            group.Flush(ref deco, ref layers, -1, -1,
                                                0, false);
                                        }
                                        group.Seg = segment;
                                    }
                                    float unitWidth = UnitWidth(in line, u);
                                    if (!node.Hang)
                                    {
                                        group.ExtendDecoration(itemXOffset + x,
                                            itemXOffset + x + unitWidth);
                                    }
                                    if (_directGlyphs is not null)
                                    {
                                        if (unit.GlyphCount > 0)
                                        {
                                            glyphs!.Add(_directGlyphs[u]);
                                            positions!.Add(new Point(x, 0));
                                        }
                                    }
                                    else
                                    {
                                        ShapedRun? unitRun = _pieces[unit.Piece].Run;
                                        if (unitRun is not null && unit.GlyphCount > 0)
                                        {
                                            AppendGlyphs(unitRun, unit.GlyphStart,
                                                unit.GlyphCount, x, glyphs!, positions!);
                                        }
                                    }
                                    x += unitWidth;
                                }
                            }
                        }

                        // A group that met no content still flushes under segment 0.
                        if (group.Seg < 0)
                        {
                            group.Seg = 0;
                        }
                        // When a simple range was found but no previous run matched, that range,
                        // offset and direction go to Flush; otherwise -1, -1 marks that there is
                        // no single range.
                        if (reuseStart >= 0)
                        {
                            group.Flush(ref deco, ref layers,
                                reuseStart, reuseEnd, localX0, reuseRightToLeft);
                        }
                        else
                        {
                            group.Flush(ref deco, ref layers, -1, -1, 0, false);
                        }
                        i = j;
                    }
                }

                // Empty lists become shared empty arrays; filled lists are copied, since the
                // scratch lists are cleared in finally.
                var result = new PaintData
                {
                    Runs = runs!.Count == 0 ? Array.Empty<GlyphRunOp>()
                                             : runs.ToArray(),
                    Under = under!.Count == 0 ? Array.Empty<DecorationOp>()
                                               : under.ToArray(),
                    Through = through!.Count == 0 ? Array.Empty<DecorationOp>()
                                                   : through.ToArray(),
                };

                // Shadow layers are emitted from the last layer to the first.
                if (layers is not null)
                {
                    var all = new List<ShadowOp>();
                    // Missing layer lists, from skipped transparent shadows or fewer than 16
                    // shadows, are skipped.
                    for (int layer = layers.Length - 1; layer >= 0; layer--)
                    {
                        List<ShadowOp>? list = layers[layer];
                        if (list is not null)
                        {
                            all.AddRange(list);
                        }
                    }
                    result.Shadows = all.ToArray();
                }
                return result;
            }
            finally
            {
                // Cleared scratch is handed back only while its glyph list capacity is at most
                // 4096 and its run list capacity at most 512; larger lists are dropped instead of
                // kept.
                lent.Clear();
                if (lent.Glyphs.Capacity <= 4096 && lent.Runs.Capacity <= 512)
                {
                    t_paintScratch = lent;
                }
            }
        }

    /// <summary>
    /// Returns null for no previous runs or an empty range. It first scans forward from hint past
    /// runs whose UnitStart is below unitStart and tests that one candidate: with hint 2 and
    /// previous runs starting at 0, 4, 9 and 15, a request starting at 9 tests index 2 and on a
    /// match sets hint to 3.
    /// </summary>
    private static GlyphRun? TryReuseGlyphRun(GlyphRunOp[]? prevRuns, ref int hint,
                                              int unitStart, int unitEnd,
                                              float localX, bool rtl)
    {
        if (prevRuns is not { Length: > 0 } || unitEnd <= unitStart)
        {
            return null;
        }
        // Glyph-run reuse is for a run that was flushed whole and comes back identical.
        int count = prevRuns.Length;
        int index = hint;
        while (index < count && prevRuns[index].UnitStart < unitStart)
        {
            index++;
        }
        if (index < count && prevRuns[index].MatchesReuse(unitStart, unitEnd,
                                                          localX, rtl))
        {
            hint = index + 1;
            return prevRuns[index].Run;
        }
        // When the forward candidate fails, a full linear search is done only for at most 64
        // previous runs, and it leaves hint unchanged.
        if (count <= 64)
        {
            for (int k = 0; k < count; k++)
            {
                if (prevRuns[k].MatchesReuse(unitStart, unitEnd,
                                             localX, rtl))
                {
                    return prevRuns[k].Run;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// For each of the first 16 shadows, copies the ops added since the given start indices into
    /// that shadow's layer, shifted by its offset and painted in its color. Within a layer,
    /// underline and overline pieces come first, then glyph runs, then line-through pieces.
    /// </summary>
    private static void AddShadows(IReadOnlyList<TextShadow> shadows,
                                   List<GlyphRunOp> runs, int runIndex,
                                   List<DecorationOp> under, int underIndex,
                                   List<DecorationOp> through, int throughIndex,
                                   ref List<ShadowOp>[]? layers)
    {
        // At most 16 shadow layers.
        int layerCount = Math.Min(shadows.Count, 16);
        // The array has 16 slots, one per shadow index, and is created once and then shared
        // through the ref parameter.
        layers ??= new List<ShadowOp>[16];
        for (int si = 0; si < layerCount; si++)
        {
            TextShadow shadow = shadows[si];
            Color shadowColorValue = shadow.Color;
            // Blur lowers alpha by dividing it by 1 + Blur / 4, so alpha 200 with Blur 4 becomes
            // 100; a result of 0 or less skips the shadow.
            if (shadow.Blur > 0)
            {
                shadowColorValue = shadowColorValue.WithAlpha(
                    shadowColorValue.A / (1 + shadow.Blur / 4));
            }
            if (shadowColorValue.A <= 0)
            {
                continue;
            }
            var paint = new Paint(shadowColorValue);
            // A layer list is created the first time its shadow index adds ops.
            var list = layers[si] ??= new List<ShadowOp>();
            for (int d = underIndex; d < under.Count; d++)
            {
                list.Add(new ShadowOp(under[d].WithShadow(
                    shadow.OffsetX, shadow.OffsetY, paint)));
            }
            for (int r = runIndex; r < runs.Count; r++)
            {
                GlyphRunOp run = runs[r];
                list.Add(new ShadowOp(new GlyphRunOp(run.Run,
                    run.X + shadow.OffsetX, run.Y + shadow.OffsetY, paint, run.Seg)));
            }
            for (int d = throughIndex; d < through.Count; d++)
            {
                list.Add(new ShadowOp(through[d].WithShadow(
                    shadow.OffsetX, shadow.OffsetY, paint)));
            }
        }
    }

    /// <summary>
    /// Adds JustifyExtra only to units before HangStart that are justification opportunities;
    /// advance 6 with extra 2.5 gives 8.5, while other units keep their plain advance.
    /// </summary>
    private float UnitWidth(in LineInfo line, int u)
    {
        float width = _units[u].Advance;
        if (line.JustifyExtra != 0 && u < line.HangStart
            && IsJustificationOpportunity(u, line.LastContentUnit))
        {
            width += line.JustifyExtra;
        }
        return width;
    }

    /// <summary>
    /// Walks glyphs start to start + count of the shaped run, adding visible ones at x plus their
    /// offset, with y taken from the offset alone.
    /// </summary>
    private static void AppendGlyphs(ShapedRun run, int start, int count, float x,
                                     List<ushort> glyphs, List<Point> positions)
    {
        ReadOnlySpan<ushort> ids = run.Glyphs;
        ReadOnlySpan<Vector2> advances = run.Advances;
        ReadOnlySpan<Vector2> offsets = run.Offsets;
        ReadOnlySpan<GlyphFlags> flags = run.Flags;
        for (int g = start; g < start + count; g++)
        {
            if ((flags[g] & GlyphFlags.Hidden) == 0)
            {
                glyphs.Add(ids[g]);
                positions.Add(new Point(x + offsets[g].X, offsets[g].Y));
            }
            // The advance is applied even for hidden glyphs, so later glyphs keep their spacing.
            x += advances[g].X;
        }
    }

    /// <summary>
    /// Scale converts font units to size; decorations use DecorationColor when set, else the text
    /// paint. Underline and overline pieces both go to under, line-through to through.
    /// </summary>
    private void AddDecorations(StyleInfo info, FontFace face, float size,
                                float x0, float x1, float baseline,
                                List<DecorationOp> under, List<DecorationOp> through,
                                ref int budget)
    {
        TextStyle style = info.Style;
        FontMetrics metrics = face.Metrics;
        float scale = metrics.GetScale(size);
        Paint paint = style.DecorationColor is { } decorationColor
            ? new Paint(decorationColor)
            : info.Paint;
        // A custom thickness must be non-negative and finite; NaN fails the comparison and falls
        // back to metrics.
        bool custom = style.DecorationThickness >= 0
                      && !float.IsInfinity(style.DecorationThickness);

        // Custom thickness is capped at size. Otherwise the metric is scaled, and a non-positive
        // result becomes size / 16, which is 1 for size 16.
        float Thickness(int metric)
        {
            if (custom)
            {
                return Math.Min(style.DecorationThickness, size);
            }
            float value = metric * scale;
            return value > 0 ? value : size / 16;
        }

        if ((style.Decoration & TextDecorationLine.Underline) != 0)
        {
            float thickness = Thickness(metrics.UnderlineThickness);
            // Under places the line at the descender bottom; otherwise the scaled metric position
            // is subtracted from the baseline.
            float top = style.UnderlinePosition == UnderlinePosition.Under
                ? baseline + Math.Abs(metrics.Descender) * scale
                : baseline - metrics.UnderlinePosition * scale;
            // A finite UnderlineOffset replaces the metric position, measured from the baseline or
            // from the descender bottom when Under is set.
            if (float.IsFinite(style.UnderlineOffset))
            {
                top = (style.UnderlinePosition == UnderlinePosition.Under
                          ? baseline + Math.Abs(metrics.Descender) * scale
                          : baseline)
                      + style.UnderlineOffset;
            }
            AddLine(under, x0, x1, top, thickness, 1, style.DecorationStyle, paint, ref budget);
        }
        if ((style.Decoration & TextDecorationLine.Overline) != 0)
        {
            float thickness = Thickness(metrics.UnderlineThickness);
            // Overline sits at the ascender; away -1 makes a double overline grow upward.
            AddLine(under, x0, x1, baseline - metrics.Ascender * scale, thickness, -1,
                style.DecorationStyle, paint, ref budget);
        }
        if ((style.Decoration & TextDecorationLine.LineThrough) != 0)
        {
            float thickness = Thickness(metrics.StrikeoutThickness);
            AddLine(through, x0, x1, baseline - metrics.StrikeoutPosition * scale, thickness, 1,
                style.DecorationStyle, paint, ref budget);
        }
    }

    private static void AddDashes(List<DecorationOp> list, float x0, float x1, float top,
                                  float t, float dash, float period, Paint paint)
    {
        // Count is width / period rounded up, with the last piece cut at x1. Dashed with t 1 over
        // width 12 gives period 5, three dashes at 0, 5 and 10, the last 2 wide.
        int count = (int)Math.Ceiling((x1 - x0) / period);
        for (int k = 0; k < count; k++)
        {
            float x = x0 + k * period;
            list.Add(new DecorationOp(new Rect(x, top, Math.Min(dash, x1 - x), t),
                null, t, paint, 0, 0, 0));
        }
    }

    /// <summary>
    /// Rejects a thickness that is not positive, is NaN or infinite, or a top that is not finite.
    /// </summary>
    private static void AddLine(List<DecorationOp> list, float x0, float x1, float top,
                                float t, int away, TextDecorationStyle style, Paint paint,
                                ref int budget)
    {
        if (!(t > 0) || float.IsInfinity(t) || !float.IsFinite(top))
        {
            return;
        }
        float width = x1 - x0;
        // Patterned lines fall back to a solid line once they would exceed the piece budget.
        if (style == TextDecorationStyle.Dotted || style == TextDecorationStyle.Dashed
            || style == TextDecorationStyle.Wavy)
        {
            // Pieces is width / (2t): width 100 with t 2 gives 25, and the budget drops by 26. NaN
            // or more than 4096 pieces also turns the line solid.
            float pieces = width / (2 * t);
            if (!(pieces <= 4096) || pieces + 1 > budget)
            {
                style = TextDecorationStyle.Solid;
            }
            else
            {
                budget -= (int)pieces + 1;
            }
        }
        switch (style)
        {
            case TextDecorationStyle.Double:
                // The second line of a double decoration sits 2t from the first, leaving a gap of
                // t, below when away is 1 and above when it is -1.
                list.Add(new DecorationOp(new Rect(x0, top, width, t), null, t, paint, 0, 0, 0));
                list.Add(new DecorationOp(new Rect(x0, top + away * 2 * t, width, t),
                    null, t, paint, 0, 0, 0));
                return;
            case TextDecorationStyle.Dotted:
                AddDashes(list, x0, x1, top, t, t, 2 * t, paint);
                return;
            case TextDecorationStyle.Dashed:
                AddDashes(list, x0, x1, top, t, 3 * t, 5 * t, paint);
                return;
            case TextDecorationStyle.Wavy:
            {
                // Each wave is a quadratic segment 2t wide whose control point alternates 2t above
                // and below the middle, the last one cut at x1; the bounds run from top - t with
                // height 3t.
                var builder = new PathBuilder();
                float middle = top + t / 2;
                float step = 2 * t;
                builder.MoveTo(x0, middle);
                int waves = (int)Math.Ceiling(width / step);
                for (int k = 0; k < waves; k++)
                {
                    float left = x0 + k * step;
                    float right = Math.Min(left + step, x1);
                    builder.QuadTo(
                        new Point((left + right) / 2, middle + ((k & 1) == 0 ? -2 * t : 2 * t)),
                        new Point(right, middle));
                }
                list.Add(new DecorationOp(new Rect(x0, top - t, width, 3 * t),
                    builder.ToPath(), t, paint, 0, 0, 0));
                return;
            }
            default:
                list.Add(new DecorationOp(new Rect(x0, top, width, t), null, t, paint, 0, 0, 0));
                return;
        }
    }

    /// <summary>Builds a copy of <paramref name="previous"/> that only differs in paint-level
    /// styling, or returns null when anything affecting the layout changed.</summary>
    internal static TextLayout? TryRecolor(TextLayout previous, TextEngine engine,
                                           ParagraphStyle style, ReadOnlySpan<char> text,
                                           List<StyleSpan> spans,
                                           List<PlaceholderRun> placeholders,
                                           InlineBoxRun[] boxes)
    {
        // Checks run from cheapest to most detailed; any failing check returns null so the caller
        // can do a full layout.
        if (!ReferenceEquals(previous._engine, engine))
        {
            return null;
        }
        if (!text.SequenceEqual(previous._source.AsSpan()))
        {
            return null;
        }
        if (!ParagraphEquivalent(previous._style, style))
        {
            return null;
        }
        // A previous layout with no span list but non-empty text counts as one implicit span
        // covering the whole text with the paragraph's TextStyle.
        int previousSpanCount = previous._spanList.Length == 0 && previous._source.Length > 0
            ? 1
            : previous._spanList.Length;
        if (placeholders.Count != previous._placeholders.Length || spans.Count != previousSpanCount)
        {
            return null;
        }
        if (boxes.Length != previous._boxes.Length)
        {
            return null;
        }

        // Placeholders must keep their offsets; a style change only sets the flag that swaps in
        // the new placeholders at the end.
        bool placeholdersChanged = false;
        for (int i = 0; i < placeholders.Count; i++)
        {
            PlaceholderRun oldPlaceholder = previous._placeholders[i];
            PlaceholderRun newPlaceholder = placeholders[i];
            if (oldPlaceholder.Offset != newPlaceholder.Offset)
            {
                return null;
            }
            PlaceholderStyle oldStyle = oldPlaceholder.Style;
            PlaceholderStyle newStyle = newPlaceholder.Style;
            placeholdersChanged |= !SamePlaceholder(in oldStyle, in newStyle);
        }
        for (int i = 0; i < boxes.Length; i++)
        {
            // Every inline box must keep its layout, compared through SameLayout.
            if (!previous._boxes[i].SameLayout(in boxes[i]))
            {
                return null;
            }
        }

        // The strut keeps its StyleInfo when the paragraph TextStyle reference is unchanged;
        // otherwise only its paint is rebuilt.
        StyleInfo strut = ReferenceEquals(style.TextStyle, previous._style.TextStyle)
            ? previous._strutStyle
            : previous.RecolorInfo(previous._strutStyle, style.TextStyle);
        // The new style table lines up with previous._styles. Each span maps through the reference
        // of its old style, and spans that shared one old style must all bring the same new style
        // reference, else null.
        var styles = new StyleInfo[previous._styles.Length];
        for (int i = 0; i < spans.Count; i++)
        {
            StyleSpan oldSpan = previous._spanList.Length == 0
                ? new StyleSpan(0, previous._source.Length, previous._style.TextStyle)
                : previous._spanList[i];
            StyleSpan newSpan = spans[i];
            if (oldSpan.Start != newSpan.Start || oldSpan.End != newSpan.End
                || !LayoutEquivalent(oldSpan.Style, newSpan.Style))
            {
                return null;
            }
            int index = previous.StyleIndexOf(oldSpan.Style);
            if (index < 0)
            {
                return null;
            }
            if (styles[index] is null)
            {
                styles[index] = ReferenceEquals(newSpan.Style, style.TextStyle)
                    ? strut
                    : previous.RecolorInfo(previous._styles[index], newSpan.Style);
            }
            else if (!ReferenceEquals(styles[index].Style, newSpan.Style))
            {
                return null;
            }
        }
        // Entries no span touched keep their old info, except the strut entry, which is replaced
        // by the new strut.
        for (int i = 0; i < styles.Length; i++)
        {
            styles[i] ??= ReferenceEquals(previous._styles[i], previous._strutStyle)
                ? strut
                : previous._styles[i];
        }

        // A single span covering the whole text with the paragraph TextStyle is stored as an empty
        // span array, matching the implicit-span rule above.
        StyleSpan[] spanArray = spans.Count == 0
                                || spans.Count == 1 && spans[0].Start == 0
                                   && spans[0].End == text.Length
                                   && ReferenceEquals(spans[0].Style, style.TextStyle)
            ? Array.Empty<StyleSpan>()
            : spans.ToArray();
        // The placeholder-replacing constructor is used only when some placeholder style changed.
        var recolored = new TextLayout(previous, style, spanArray, styles, strut, boxes);
        if (!placeholdersChanged)
        {
            return recolored;
        }
        return new TextLayout(recolored, placeholders.ToArray());
    }

    /// <summary>
    /// Copies shaping, bidi, unit and segment data from source and marks both layouts with
    /// _isShared; only styles, strut, spans and boxes come from the arguments.
    /// </summary>
    private TextLayout(TextLayout source, ParagraphStyle style, StyleSpan[] spans,
                       StyleInfo[] styles, StyleInfo strut, InlineBoxRun[] boxes)
    {
        source._isShared = true;
        _isShared = true;
        _engine = source._engine;
        _style = style;
        _source = source._source;
        _text = source._text;
        _shapeText = source._shapeText;
        _levels = source._levels;
        _singleParaLevel = source._singleParaLevel;
        _styles = styles;
        _strutStyle = strut;
        _strutAbove = source._strutAbove;
        _strutBelow = source._strutBelow;
        _strutXHeight = source._strutXHeight;
        _items = source._items;
        _pieces = source._pieces;
        _directGlyphs = source._directGlyphs;
        _units = source._units;
        _unitCount = source._unitCount;
        _unitOfChar = source._unitOfChar;
        _segments = source._segments;
        _segmentCount = source._segmentCount;
        // Rich data is shared when the span and box arrays are the same objects, cloned with new
        // spans and boxes when source has some, and created only when there are spans or boxes.
        if (spans == source._spanList && boxes == source._boxes)
        {
            _rich = source._rich;
        }
        else if (source._rich is { } rich)
        {
            RichData copy = rich.Clone();
            copy.Spans = spans;
            copy.Boxes = boxes;
            _rich = copy;
        }
        else if (spans.Length != 0 || boxes.Length != 0)
        {
            _rich = new RichData { Spans = spans, Boxes = boxes };
        }
        // Only Prefix and GlyphPrefix are carried into the new layout's Extras, and only when one
        // of them is set.
        if (source._layoutExtras is { } extras
            && (extras.Prefix != null || extras.GlyphPrefix != null))
        {
            LayoutExtras target = Extras;
            target.Prefix = extras.Prefix;
            target.GlyphPrefix = extras.GlyphPrefix;
        }
        _minIntrinsic = source._minIntrinsic;
        _maxIntrinsic = source._maxIntrinsic;
    }

    /// <summary>
    /// Matches by reference only and returns the first hit, or -1 when no entry holds that style
    /// object.
    /// </summary>
    private int StyleIndexOf(TextStyle style)
    {
        for (int i = 0; i < _styles.Length; i++)
        {
            if (ReferenceEquals(_styles[i].Style, style))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Keeps every metric field from old and rebuilds only the paint: the Foreground brush when
    /// set, otherwise Color.
    /// </summary>
    private StyleInfo RecolorInfo(StyleInfo old, TextStyle style)
    {
        return new StyleInfo
        {
            Style = style,
            Query = old.Query,
            Primary = old.Primary,
            Paint = style.Foreground is { } brush ? new Paint(brush) : new Paint(style.Color),
            Size = old.Size,
            LetterSpacing = old.LetterSpacing,
            WordSpacing = old.WordSpacing,
            LineHeight = old.LineHeight,
            Features = old.Features,
        };
    }

    /// <summary>
    /// Compares the style values that affect shaping and metrics; colors, decorations, shadows and
    /// foreground are not compared, so changes to them pass.
    /// </summary>
    internal static bool LayoutEquivalent(TextStyle a, TextStyle b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        return a.FontSize.Equals(b.FontSize)
               && a.FontWeight == b.FontWeight
               && a.FontStyle == b.FontStyle
               && a.FontStretch == b.FontStretch
               && a.BaselineShift.Equals(b.BaselineShift)
               && a.LetterSpacing.Equals(b.LetterSpacing)
               && a.WordSpacing.Equals(b.WordSpacing)
               && Nullable.Equals(a.LineHeight, b.LineHeight)
               && a.TextTransform == b.TextTransform
               && string.Equals(a.Locale, b.Locale, StringComparison.Ordinal)
               && a.Variation.Equals(b.Variation)
               && SameFamilies(a.FontFamilies, b.FontFamilies)
               && SameFeatures(a.Features, b.Features);
    }

    /// <summary>
    /// Compares the paragraph values that affect breaking, alignment, indentation and truncation,
    /// including the text style through LayoutEquivalent.
    /// </summary>
    private static bool ParagraphEquivalent(ParagraphStyle a, ParagraphStyle b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        return LayoutEquivalent(a.TextStyle, b.TextStyle)
               && a.TextAlign == b.TextAlign
               && a.Direction == b.Direction
               && a.MaxLines == b.MaxLines
               && string.Equals(a.Ellipsis, b.Ellipsis, StringComparison.Ordinal)
               && a.LineHeight.Equals(b.LineHeight)
               && a.LineBreak == b.LineBreak
               && a.WhiteSpace == b.WhiteSpace
               && a.WordBreak == b.WordBreak
               && a.OverflowWrap == b.OverflowWrap
               && a.TextIndent.Equals(b.TextIndent)
               && a.TextIndentPercent.Equals(b.TextIndentPercent)
               && a.HangingIndent == b.HangingIndent
               && a.IndentEachLine == b.IndentEachLine
               && a.TabSize.Equals(b.TabSize)
               && a.TabSizeIsLength == b.TabSizeIsLength
               && a.TextWrapStyle == b.TextWrapStyle;
    }

    /// <summary>
    /// Compares size, alignment and baseline values; in TryRecolor a difference only marks
    /// placeholders as changed.
    /// </summary>
    private static bool SamePlaceholder(in PlaceholderStyle a, in PlaceholderStyle b)
    {
        return a.Width.Equals(b.Width)
               && a.Height.Equals(b.Height)
               && a.Alignment == b.Alignment
               && a.Baseline.Equals(b.Baseline)
               && a.BaselineShift.Equals(b.BaselineShift);
    }
}
