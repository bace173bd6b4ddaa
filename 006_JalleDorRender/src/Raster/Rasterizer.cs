/*
 * Converts a polygon's contours into per-pixel coverage, working through 16-row bands so the
 * accumulator only ever holds one band. For each band, DrawLine adds signed area deltas to _acc
 * and calls Touch to record the written column range and 16-pixel blocks. EmitRow then prefix-sums
 * each row, sending written blocks through the coverage kernel to CoverageSink.Row and unwritten
 * blocks to CoverageSink.Run as one constant. Large inputs first bucket edges by band with a
 * counting sort; smaller ones test every edge against every band. All buffers are instance fields
 * reused across calls, so one instance serves one fill at a time.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Scanline coverage rasterizer. Accumulates exact analytic signed area into a per-band
/// grid and emits final per-pixel coverage. Reuses its buffers across calls through a
/// growable pool instead of allocating a full-surface accumulator per operation.
/// </summary>
internal sealed partial class Rasterizer
{
    private const int BandHeight = 16;

    // Per row of a band, the fill coverage is computed from the run boundaries, so the
    // accumulator must be zero outside the span an edge actually wrote. One bit per
    // 16-pixel block lets a row's scan visit only the blocks that were written; the rest
    // of the row is known to be empty and is never read. The blocks are split
    // into 64-bit words so the routine works for any surface width.
    private const int SparseBlock = 16;
    /// <summary>
    /// Floats per accumulator row. It is width + 2 because DrawLine writes up to column width + 1:
    /// x is clamped to width, and a cell's neighbour or carry cell lies one or two past it.
    /// </summary>
    private int _stride;
    private int _width;
    /// <summary>
    /// Device row of the current band's top. Fill sets it before any DrawLine call, and DrawLine
    /// subtracts it to get a band-local row.
    /// </summary>
    private int _bandTop;
    /// <summary>
    /// Number of 64-bit bitmap words per band row, enough to hold one bit per 16-column block of
    /// the stride.
    /// </summary>
    private int _blockWords;

    /// <summary>
    /// Arithmetic units of work done so far: one per pixel of the rows covered, plus one
    /// per polygon point per band. Read between operations to meter whether an
    /// interaction is staying within its budget.
    /// </summary>
    public long Work;

    private float[] _acc = Array.Empty<float>();
    private float[] _row = Array.Empty<float>();
    /// <summary>
    /// Per band row, the lowest and highest columns written. They are reset to MaxValue and
    /// MinValue, so min &gt; max means the row was not touched.
    /// </summary>
    private int[] _rowMin = new int[BandHeight];
    private int[] _rowMax = new int[BandHeight];
    private ulong[] _blocks = Array.Empty<ulong>();
    /// <summary>
    /// Bucketing-path storage: the kept edges, the per-band counts, the start offsets with an end
    /// sentinel, the scatter cursors, and the per-band lists of edge indices.
    /// </summary>
    private BandEdge[] _bandEdgeBuf = Array.Empty<BandEdge>();
    private int[] _bandCounts = Array.Empty<int>();
    private int[] _bandStarts = Array.Empty<int>();
    private int[] _bandCursors = Array.Empty<int>();
    private int[] _bandIndices = Array.Empty<int>();

    /// <summary>Rasterizes a filled polygon honouring the clip and writes coverage into the sink.</summary>
    public void Fill(PolyList poly, FillRule rule, bool antiAlias, PixelRect clip, CoverageSink sink)
    {
        // Uses the clip itself as the window, so the accumulator covers at most the visible area.
        Fill(poly, rule, antiAlias, clip, clip, sink);
    }

    /// <summary>
    /// Rasterizes a filled polygon whose accumulator is kept to <paramref name="window"/>, a
    /// region that may be far larger than <paramref name="clip"/>. Scanlines are walked
    /// only over the intersection of the clip with the polygon, and each band's
    /// accumulator only covers rows of the band and columns inside its touched span.
    /// </summary>
    public unsafe void Fill(PolyList poly, FillRule rule, bool antiAlias, PixelRect clip, PixelRect window, CoverageSink sink)
    {
        // An empty polygon has no bounds and draws nothing.
        if (!poly.TryGetBounds(out var minX, out var minY, out var maxX, out var maxY))
        {
            return;
        }

        if (float.IsNaN(minX) || float.IsNaN(maxX) || float.IsNaN(minY) || float.IsNaN(maxY))
        {
            return;
        }

        // The accumulator's columns are counted from region.X. Example: region.X = 10 and
        // visible.X = 14 give innerX0 = 4.
        var area = PixelRect.RoundOut(Rect.FromLTRB(minX, minY, maxX, maxY));
        var region = area.Intersect(window);
        var visible = region.Intersect(clip);
        if (visible.IsEmpty)
        {
            return;
        }

        var innerX0 = visible.X - region.X;
        var innerX1 = visible.Right - region.X;

        // Bands are aligned to region.Y in steps of 16. Example: region.Y = 3, visible.Y = 40
        // gives firstBand = 3 + 37/16*16 = 35. With visible.Bottom = 100, passCount = (100 − 35 +
        // 15)/16 = 5, giving bands starting at 35, 51, 67, 83 and 99.
        var firstBand = region.Y + (visible.Y - region.Y) / 16 * 16;
        var passCount = (visible.Bottom - firstBand + 16 - 1) / 16;

        // Example: innerX1 = 50, 65 rows from firstBand, 40 points and 5 passes add 50·65 + 40·5 =
        // 3450.
        Work += ((long)innerX1 * (visible.Bottom - firstBand))
            + ((long)poly.PointCount * passCount);

        _width = region.Width;
        _stride = _width + 2;

        EnsureBuffers(_stride * BandHeight, _width);
        // One bit per 16-column block, 64 blocks per word. Example: stride 2002 gives (2002 +
        // 1023)/1024 = 2 words per row.
        _blockWords = (_stride + 64 * SparseBlock - 1) / (64 * SparseBlock);
        if (_blocks.Length < _blockWords * BandHeight)
        {
            _blocks = new ulong[_blockWords * BandHeight];
        }
        var nonZero = rule == FillRule.NonZero;

        // Bucketing pays off only when there are many bands and many edges. Otherwise the simpler
        // path below re-tests each edge per band.
        if (passCount >= 6 && poly.PointCount >= 32)
        {
            // One BandEdge slot per polygon point.
            var streamLines = poly.PointCount;
            if (_bandEdgeBuf.Length < streamLines)
            {
                _bandEdgeBuf = new BandEdge[Math.Max(streamLines, 64)];
            }

            if (_bandCounts.Length < passCount)
            {
                var capacity = Math.Max(passCount, 32);
                _bandCounts = new int[capacity];
                _bandStarts = new int[capacity + 1];
                _bandCursors = new int[capacity];
            }

            var counts = new Span<int>(_bandCounts, 0, passCount);
            counts.Clear();
            var kept = 0;
            var membershipCount = 0;
            var bottom = (float)visible.Bottom;
            var firstY = (float)firstBand;
            var xOffset = (float)region.X;
            var lastBand = passCount - 1;

            for (var ci = 0; ci < poly.ContourCount; ci++)
            {
                var contour = poly.Contour(ci);
                var n = contour.Length;
                if (n < 2)
                {
                    continue;
                }

                fixed (Vector2* cp = &contour.GetPinnableReference())
                {
                    for (var i = 0; i < n; i++)
                    {
                        var p = cp[i];
                        // The last point joins back to the first, closing the contour.
                        var q = i + 1 < n ? cp[i + 1] : cp[0];
                        // Horizontal edges add no winding, so they are dropped before bucketing.
                        if (p.Y == q.Y)
                        {
                            continue;
                        }

                        var lo = p.Y < q.Y ? p.Y : q.Y;
                        var hi = p.Y < q.Y ? q.Y : p.Y;
                        // Skips edges lying wholly above the first band or at and below the
                        // visible bottom.
                        if (hi <= firstY || lo >= bottom)
                        {
                            continue;
                        }

                        // The index is truncated from float arithmetic. Example: firstY = 32 and
                        // lo = 50 give 18/16 → band 1, which spans rows 48–64.
                        var b0 = lo <= firstY ? 0 : (int)((lo - firstY) * (1f / BandHeight));
                        if (b0 > lastBand)
                        {
                            continue;
                        }

                        var b1 = hi >= bottom ? lastBand : (int)((hi - firstY) * (1f / BandHeight));
                        if (b1 > lastBand)
                        {
                            b1 = lastBand;
                        }

                        // Corrects float rounding in b0: steps back while the edge starts above
                        // band b0's top.
                        while (b0 > 0 && lo < firstBand + b0 * BandHeight)
                        {
                            b0--;
                        }

                        // Trims bands at either end that the edge does not really overlap. A
                        // band's bottom is capped at region.Bottom, so an edge touching only the
                        // cut-off part of the last band is not listed there.
                        while (b0 <= b1 && !(hi > firstBand + b0 * BandHeight && lo < Math.Min(firstBand + (b0 + 1) * BandHeight, region.Bottom)))
                        {
                            b0++;
                        }

                        while (b1 >= b0 && !(hi > firstBand + b1 * BandHeight && lo < Math.Min(firstBand + (b1 + 1) * BandHeight, region.Bottom)))
                        {
                            b1--;
                        }

                        if (b0 > b1)
                        {
                            continue;
                        }

                        // x is stored relative to region.X to match accumulator columns; y stays
                        // in device rows.
                        _bandEdgeBuf[kept++] = new BandEdge
                        {
                            X0 = p.X - xOffset,
                            Y0 = p.Y,
                            X1 = q.X - xOffset,
                            Y1 = q.Y,
                            FirstBand = b0,
                            LastBand = b1,
                        };
                        // Counts the edge once in each band it spans. Example: bands 1..3 add one
                        // to counts 1, 2 and 3 and add 3 memberships.
                        for (var b = b0; b <= b1; b++)
                        {
                            _bandCounts[b]++;
                        }

                        membershipCount += b1 - b0 + 1;
                    }
                }
            }

            // No edge reaches a visible band, so no coverage exists.
            if (kept == 0)
            {
                return;
            }

            // An exclusive prefix sum turns counts into start offsets. Example: counts 2, 0, 3
            // give starts 0, 2, 2 and a sentinel of 5.
            var total = 0;
            for (var b = 0; b < passCount; b++)
            {
                _bandStarts[b] = total;
                _bandCursors[b] = total;
                total += _bandCounts[b];
            }

            _bandStarts[passCount] = total;

            if (_bandIndices.Length < membershipCount)
            {
                _bandIndices = new int[Math.Max(membershipCount, 128)];
            }

            fixed (BandEdge* ep = _bandEdgeBuf)
            fixed (int* cur = _bandCursors)
            fixed (int* mp = _bandIndices)
            {
                for (var k = 0; k < kept; k++)
                {
                    var first = ep[k].FirstBand;
                    var last = ep[k].LastBand;
                    for (var b = first; b <= last; b++)
                    {
                        // Scatters each edge index into every band it spans; cursors advance from
                        // the starts.
                        mp[cur[b]++] = k;
                    }
                }
            }

            fixed (float* accPtr = _acc)
            fixed (float* rowPtr = _row)
            fixed (int* rowMinPtr = _rowMin)
            fixed (int* rowMaxPtr = _rowMax)
            fixed (ulong* blocksPtr = _blocks)
            fixed (BandEdge* ep = _bandEdgeBuf)
            fixed (int* mp = _bandIndices)
            {
                for (var band = 0; band < passCount; band++)
                {
                    var from = _bandStarts[band];
                    var until = _bandStarts[band + 1];
                    // A band with no edges writes nothing, so every one of its rows would be
                    // skipped.
                    if (from == until)
                    {
                        continue;
                    }

                    var bandTop = firstBand + band * BandHeight;
                    var bandBottom = Math.Min(bandTop + BandHeight, region.Bottom);
                    var bandRows = bandBottom - bandTop;

                    _bandTop = bandTop;
                    // Only this band's rows are cleared. The accumulator must be zero wherever no
                    // edge wrote, because EmitRow assumes that unmarked blocks hold no deltas.
                    new Span<float>(accPtr, _stride * bandRows).Clear();
                    for (var row = 0; row < bandRows; row++)
                    {
                        rowMinPtr[row] = int.MaxValue;
                        rowMaxPtr[row] = int.MinValue;
                    }

                    new Span<ulong>(blocksPtr, _blockWords * bandRows).Clear();

                    for (var k = from; k < until; k++)
                    {
                        var edge = ep + mp[k];
                        DrawLine(edge->X0, edge->Y0, edge->X1, edge->Y1, bandTop, bandBottom, accPtr, rowMinPtr, rowMaxPtr, blocksPtr);
                    }

                    // Rows between the band top and visible.Y are accumulated but not emitted.
                    var start = Math.Max(bandTop, visible.Y);
                    var end = Math.Min(bandBottom, visible.Bottom);
                    for (var y = start; y < end; y++)
                    {
                        var row = y - bandTop;
                        var touchedMin = rowMinPtr[row];
                        var touchedMax = rowMaxPtr[row];
                        if (touchedMin > touchedMax)
                        {
                            continue;
                        }

                        // Limits the scan to the written span, the region width and the visible
                        // right edge. Columns right of touchedMax hold no deltas, so the coverage
                        // there would only continue the last value.
                        var from2 = Math.Max(0, touchedMin);
                        var to = Math.Min(Math.Min(_width, touchedMax + 1), innerX1);
                        if (to <= innerX0 || from2 >= to)
                        {
                            continue;
                        }

                        // Passing region.X lets EmitRow turn accumulator columns back into device
                        // x for the sink.
                        EmitRow(y, row, row * _stride, from2, to, innerX0, region.X, nonZero, antiAlias, sink, accPtr, rowPtr, blocksPtr);
                    }
                }
            }

            return;
        }

        fixed (float* accPtr = _acc)
        fixed (float* rowPtr = _row)
        fixed (int* rowMinPtr = _rowMin)
        fixed (int* rowMaxPtr = _rowMax)
        fixed (ulong* blocksPtr = _blocks)
        {
            // This path has no bucketing: each band re-reads every contour and keeps only edges
            // overlapping its rows.
            for (var bandTop = firstBand; bandTop < visible.Bottom; bandTop += BandHeight)
            {
                var bandBottom = Math.Min(bandTop + BandHeight, region.Bottom);
                var bandRows = bandBottom - bandTop;

                _bandTop = bandTop;
                new Span<float>(accPtr, _stride * bandRows).Clear();
                for (var row = 0; row < bandRows; row++)
                {
                    rowMinPtr[row] = int.MaxValue;
                    rowMaxPtr[row] = int.MinValue;
                }

                new Span<ulong>(blocksPtr, _blockWords * bandRows).Clear();

                for (var k = 0; k < poly.ContourCount; k++)
                {
                    var contour = poly.Contour(k);
                    var n = contour.Length;
                    if (n < 2)
                    {
                        continue;
                    }

                    fixed (Vector2* p = &contour.GetPinnableReference())
                    {
                        for (var i = 0; i < n; i++)
                        {
                            var a = p[i];
                            var b = i + 1 < n ? p[i + 1] : p[0];
                            // Edges touching the band only at its boundary contribute nothing to
                            // it.
                            if (Math.Max(a.Y, b.Y) <= bandTop || Math.Min(a.Y, b.Y) >= bandBottom)
                            {
                                continue;
                            }

                            DrawLine(a.X - region.X, a.Y, b.X - region.X, b.Y, bandTop, bandBottom, accPtr, rowMinPtr, rowMaxPtr, blocksPtr);
                        }
                    }
                }

                var start = Math.Max(bandTop, visible.Y);
                var end = Math.Min(bandBottom, visible.Bottom);
                for (var y = start; y < end; y++)
                {
                    var row = y - bandTop;
                    var touchedMin = rowMinPtr[row];
                    var touchedMax = rowMaxPtr[row];
                    if (touchedMin > touchedMax)
                    {
                        continue;
                    }

                    var from = Math.Max(0, touchedMin);
                    var to = Math.Min(Math.Min(_width, touchedMax + 1), innerX1);
                    if (to <= innerX0 || from >= to)
                    {
                        // The span is entirely left of the visible part (or empty),
                        // so there is nothing to emit.
                        continue;
                    }

                    EmitRow(y, row, row * _stride, from, to, innerX0, region.X, nonZero, antiAlias, sink, accPtr, rowPtr, blocksPtr);
                }
            }
        }
    }

    /// <summary>
    /// Turns one band row into output, a block at a time. A block the line pass never wrote
    /// holds no deltas, so its coverage is the running sum's constant and goes out as a run.
    /// </summary>
    private unsafe void EmitRow(int y, int row, int baseIdx, int from, int to, int outFrom, int originX, bool nonZero, bool antiAlias, CoverageSink sink, float* accPtr, float* rowPtr, ulong* blocksPtr)
    {
        // Columns before `from` were never written, so the running sum starts at zero there.
        var carry = 0f;
        var column = from;
        var rowBlocks = blocksPtr + row * _blockWords;
        while (column < to)
        {
            // Groups consecutive blocks with the same written state into one stretch, clipped at
            // `to`.
            var dirty = Touched(rowBlocks, column / SparseBlock);
            var end = Math.Min(column / SparseBlock * SparseBlock + SparseBlock, to);
            while (end < to && Touched(rowBlocks, end / SparseBlock) == dirty)
            {
                end = Math.Min(end + SparseBlock, to);
            }

            if (!dirty)
            {
                // An unwritten stretch adds no deltas, so every pixel in it has the coverage of
                // the current running sum.
                var constant = ScalarKernels.Coverage(carry, nonZero, antiAlias);
                // Pixels left of the visible start are not emitted, though their columns are still
                // walked.
                var runFrom = Math.Max(column, outFrom);
                if (constant > 0f && runFrom < end)
                {
                    sink.Run(y, originX + runFrom, end - runFrom, constant);
                }

                column = end;
                continue;
            }

            var length = end - column;
            var cells = accPtr + baseIdx + column;

            // A stretch wholly left of outFrom emits nothing but still feeds the carry below.
            if (end > outFrom)
            {
                ReadOnlySpan<float> input = new(cells, length);
                Span<float> output = new(rowPtr, length);
                // The output span is backed by _row, so the next dirty stretch overwrites it. The
                // sink is called only when the kernel reports some non-zero pixel.
                if (Kernels.AccumulateCoverage(input, carry, output, nonZero, antiAlias))
                {
                    var runFrom = Math.Max(column, outFrom);
                    sink.Row(y, originX + runFrom, output.Slice(runFrom - column));
                }
            }

            // The carry is re-summed here so the next stretch starts from the running total,
            // including stretches left of the visible area.
            for (var k = 0; k < length; k++)
            {
                carry += cells[k];
            }

            column = end;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool Touched(ulong* rowBlocks, int block)
    {
        // Block b lives in word b >> 6 at bit b & 63.
        return (rowBlocks[block >> 6] & (1UL << (block & 63))) != 0;
    }

    /// <summary>
    /// Buffers only grow, so a large fill leaves them large for later calls.
    /// </summary>
    private void EnsureBuffers(int accSize, int width)
    {
        if (_acc.Length < accSize)
        {
            _acc = new float[accSize];
        }

        if (_row.Length < width + 2)
        {
            _row = new float[width + 2];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Clamp(float v, float max)
    {
        // A NaN fails both tests and is returned unchanged.
        return v < 0f ? 0f : v > max ? max : v;
    }

    /// <summary>
    /// Adds one edge's exact signed area to the band rows it crosses. Across a row, its deltas sum
    /// to dy × winding, so after the prefix sum every pixel past the edge has shifted by that
    /// amount.
    /// </summary>
    private unsafe void DrawLine(float x0, float y0, float x1, float y1, int bandTop, int bandBottom, float* accPtr, int* rowMinPtr, int* rowMaxPtr, ulong* blocksPtr)
    {
        if (y0 == y1)
        {
            return;
        }

        // An edge crossing column 0 or the region's width is split there, so a part inside keeps
        // its slope and only a part wholly outside is moved onto the side.
        for (var side = 0f; ; side = _width)
        {
            // Splits only where the edge truly crosses the side. Example: width 10, (−4,0)→(4,8)
            // crosses x = 0 at y = 4 and is drawn as (−4,0)→(0,4) plus (0,4)→(4,8).
            if (x0 < side != x1 < side && x0 != side && x1 != side)
            {
                var ySide = y0 + (side - x0) * (y1 - y0) / (x1 - x0);
                DrawLine(x0, y0, side, ySide, bandTop, bandBottom, accPtr, rowMinPtr, rowMaxPtr, blocksPtr);
                DrawLine(side, ySide, x1, y1, bandTop, bandBottom, accPtr, rowMinPtr, rowMaxPtr, blocksPtr);
                return;
            }

            if (side == _width)
            {
                break;
            }
        }

        // A part wholly outside is laid on the side it lies beyond.
        if (x0 < 0f || x1 < 0f) x0 = x1 = 0f;
        else if (x0 > _width || x1 > _width) x0 = x1 = _width;

        // Edges are walked top to bottom; an edge pointing up contributes negative winding.
        var winding = 1f;
        if (y0 > y1)
        {
            (x0, x1) = (x1, x0);
            (y0, y1) = (y1, y0);
            winding = -1f;
        }

        // Only the part of the edge inside the band's rows is drawn.
        var clippedTop = Math.Max(y0, bandTop);
        var clippedBottom = Math.Min(y1, bandBottom);
        if (clippedTop >= clippedBottom)
        {
            return;
        }

        var dxdy = (x1 - x0) / (y1 - y0);
        var x = x0 + (clippedTop - y0) * dxdy;
        var width = (float)_width;
        // The !(x >= 0) form also maps NaN to 0.
        x = !(x >= 0f) ? 0f : x > width ? width : x;

        var firstRow = (int)MathF.Floor(clippedTop);
        var lastRow = (int)MathF.Ceiling(clippedBottom);
        var stride = _stride;
        var blockWords = _blockWords;

        for (var row = firstRow; row < lastRow; row++)
        {
            // Each device row takes only the part of the edge inside both that row and the band.
            var rowStart = Math.Max((float)row, clippedTop);
            var rowEnd = Math.Min((float)(row + 1), clippedBottom);
            var dy = rowEnd - rowStart;
            if (dy <= 0f)
            {
                continue;
            }

            var nextX = x + dxdy * dy;
            nextX = !(nextX >= 0f) ? 0f : nextX > width ? width : nextX;

            // The edge's signed height in this row: the total its deltas add across the row.
            var carrySigned = dy * winding;
            var localRow = row - _bandTop;
            var rowBase = accPtr + (localRow * stride);

            var minX = Math.Min(x, nextX);
            var maxX = Math.Max(x, nextX);
            var intMin = MathF.Floor(minX);
            var left = (int)intMin;
            var intMax = MathF.Ceiling(maxX);
            var outEndExclusive = (int)intMax;

            // The segment stays inside one pixel column. Example: x = 2.25, nextX = 2.75, dy = 1
            // gives dispersion 0.5, adding 0.5 to cells 2 and 3. After the prefix sum, pixel 2 is
            // half covered and pixels from 3 on are fully covered.
            if (outEndExclusive <= left + 1)
            {
                var avgTimesWidth = 0.5f * (x + nextX);
                var dispersion = avgTimesWidth - intMin;
                var dest = rowBase + left;
                *dest += carrySigned - (carrySigned * dispersion);
                var nextCell = dest + 1;
                *nextCell += carrySigned * dispersion;
                Touch(localRow, left, left + 1, blockWords, rowMinPtr, rowMaxPtr, blocksPtr);
            }
            else
            {
                // The segment spans several columns. The first cell gets the triangle to the right
                // of minX within it, the cell at outEndExclusive gets the triangle right of maxX,
                // and the cells between share the rest, so the weights sum to 1.
                var oneOverDx = 1f / (maxX - minX);
                var x0Frac = minX - intMin;
                var dispersion = 0.5f * oneOverDx * (1f - x0Frac) * (1f - x0Frac);
                var x1Frac = maxX - outEndExclusive + 1f;
                var x0Carry = 0.5f * oneOverDx * x1Frac * x1Frac;

                var dest = rowBase + left;
                *dest += carrySigned * dispersion;

                // Two columns: the second cell takes whatever the two triangle terms leave.
                if (outEndExclusive == left + 2)
                {
                    var restRight = rowBase + (left + 1);
                    *restRight += carrySigned * (1f - dispersion - x0Carry);
                }
                else
                {
                    // Middle columns each get oneOverDx.
                    var weightPerPixel = oneOverDx * (1.5f - x0Frac);
                    var restLeft = rowBase + (left + 1);
                    *restLeft += carrySigned * (weightPerPixel - dispersion);

                    var carryUnit = carrySigned * oneOverDx;
                    var restIndex = rowBase + (left + 2);
                    var restEnd = outEndExclusive - 1;
                    for (var i = left + 2; i < restEnd; i++)
                    {
                        *restIndex += carryUnit;
                        restIndex++;
                    }

                    // The tail takes what is left after the first cell, the middle cells and the
                    // carry, so the row's weights still total 1.
                    var tailWeight = weightPerPixel + ((outEndExclusive - left - 3) * oneOverDx);
                    var tail = rowBase + (outEndExclusive - 1);
                    *tail += carrySigned * (1f - tailWeight - x0Carry);
                }

                // This cell may be column width + 1, which the stride's extra two floats hold.
                var carry = rowBase + outEndExclusive;
                *carry += carrySigned * x0Carry;
                Touch(localRow, left, outEndExclusive, blockWords, rowMinPtr, rowMaxPtr, blocksPtr);
            }

            x = nextX;
        }
    }

    /// <summary>
    /// Records that a line wrote columns <c>[min, max]</c> of a band row: it widens the row's
    /// touched range and marks every 16-pixel block from <c>min</c> to <c>max</c> in the
    /// per-band bitmap.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Touch(int row, int min, int max, int blockWords, int* rowMinPtr, int* rowMaxPtr, ulong* blocksPtr)
    {
        // Widens the row's touched range, which EmitRow uses as its scan limits.
        if (min < rowMinPtr[row])
        {
            rowMinPtr[row] = min;
        }

        if (max > rowMaxPtr[row])
        {
            rowMaxPtr[row] = max;
        }

        var rowBlocks = blocksPtr + row * blockWords;
        // Example: min = 5, max = 40 gives blocks 0–2. firstBits = all ones << 0 and lastBits =
        // all ones >> 61 = 0b111, so bits 0–2 are set in word 0.
        var firstBlock = min >> 4;
        var lastBlock = max >> 4;
        var firstWord = firstBlock >> 6;
        var lastWord = lastBlock >> 6;
        var firstBits = ulong.MaxValue << (firstBlock & 63);
        var lastBits = ulong.MaxValue >> (63 - (lastBlock & 63));
        if (firstWord == lastWord)
        {
            rowBlocks[firstWord] |= firstBits & lastBits;
            return;
        }

        rowBlocks[firstWord] |= firstBits;
        // Words strictly between the first and last are fully covered.
        for (var w = firstWord + 1; w < lastWord; w++)
        {
            rowBlocks[w] = ulong.MaxValue;
        }

        rowBlocks[lastWord] |= lastBits;
    }

    /// <summary>
    /// An edge kept by the bucketing pass: x relative to region.X, y in device rows, and an
    /// inclusive range of band indices.
    /// </summary>
    private struct BandEdge
    {
        public float X0;
        public float Y0;
        public float X1;
        public float Y1;
        public int FirstBand;
        public int LastBand;
    }
}
