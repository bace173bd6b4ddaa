using System;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Coverage of an axis-aligned round rect at the origin, stored as its corner bands only: the
/// top strip holds rows [0, TopEnd), the bottom strip rows [BotStart, Rect.Height), and the
/// middle rows all repeat one row (MidStrip), which is null when that row is fully covered.
/// </summary>
internal sealed class RoundRectMask
{
    public RoundRectMask(PixelRect rect, int topEnd, int botStart, RoundStrip? topStrip, RoundStrip? midStrip, RoundStrip? botStrip)
    {
        Rect = rect;
        TopEnd = topEnd;
        BotStart = botStart;
        TopStrip = topStrip;
        MidStrip = midStrip;
        BotStrip = botStrip;
        Floats = (topStrip?.Floats ?? 0) + (midStrip?.Floats ?? 0) + (botStrip?.Floats ?? 0);
    }

    public PixelRect Rect { get; }
    public int TopEnd { get; }
    public int BotStart { get; }
    public RoundStrip? TopStrip { get; }
    public RoundStrip? MidStrip { get; }
    public RoundStrip? BotStrip { get; }

    /// <summary>The floats the strips hold, which the round clip cache budgets.</summary>
    public int Floats { get; }

    /// <summary>Multiplies coverage for mask row <paramref name="row"/> from mask column <paramref name="x"/>.</summary>
    public void Apply(int row, int x, Span<float> coverage)
    {
        if (row < 0 || row >= Rect.Height) { coverage.Clear(); return; }
        if (row < TopEnd) { Apply(TopStrip, row, x, coverage); }
        else if (row >= BotStart) { Apply(BotStrip, row - BotStart, x, coverage); }
        else if (MidStrip is not null) { MidStrip.Apply(0, x, coverage); }
        else { ClearOutside(x, coverage); }
    }

    private void Apply(RoundStrip? strip, int row, int x, Span<float> coverage)
    {
        if (strip is null) { coverage.Clear(); return; }
        strip.Apply(row, x, coverage);
    }

    private void ClearOutside(int x, Span<float> coverage)
    {
        for (int i = 0; i < coverage.Length; i++)
        {
            if ((uint)(x + i) >= (uint)Rect.Width) { coverage[i] = 0f; }
        }
    }
}

/// <summary>
/// Rows of coverage compressed into runs: a run of one value (zeros are dropped) or a run of
/// literal values. Corner bands are mostly 0 or 1, so they shrink to a few runs per row.
/// </summary>
internal sealed class RoundStrip
{
    /// <summary>Shortest run of one value kept as a run; shorter ones stay literal.</summary>
    private const int MinRun = 4;

    // Runs of row r are _runs[_rowStart[r] .. _rowStart[r + 1]).
    private readonly int[] _rowStart;
    private readonly Run[] _runs;
    private readonly float[] _literals;

    private readonly struct Run(int x, int length, float value, int literal)
    {
        public readonly int X = x, Length = length, Literal = literal;
        public readonly float Value = value;
    }

    private RoundStrip(int[] rowStart, Run[] runs, float[] literals)
    {
        _rowStart = rowStart;
        _runs = runs;
        _literals = literals;
    }

    public int Floats => _literals.Length + _runs.Length;

    /// <summary>Compresses <paramref name="height"/> rows of <paramref name="width"/> coverage values.</summary>
    public static RoundStrip Compress(float[] coverage, int width, int height)
    {
        var rowStart = new int[height + 1];
        var runs = new System.Collections.Generic.List<Run>();
        var literals = new System.Collections.Generic.List<float>();
        for (int y = 0; y < height; y++)
        {
            rowStart[y] = runs.Count;
            int row = y * width;
            int literalStart = -1;
            int x = 0;
            while (x < width)
            {
                float v = coverage[row + x];
                int end = x + 1;
                while (end < width && coverage[row + end] == v) { end++; }
                if (end - x >= MinRun || v == 0f)
                {
                    if (literalStart >= 0) { AddLiteral(runs, literals, coverage, row, literalStart, x); literalStart = -1; }
                    if (v != 0f) { runs.Add(new Run(x, end - x, v, -1)); }
                }
                else if (literalStart < 0)
                {
                    literalStart = x;
                }
                x = end;
            }
            if (literalStart >= 0) { AddLiteral(runs, literals, coverage, row, literalStart, width); }
        }
        rowStart[height] = runs.Count;
        return new RoundStrip(rowStart, runs.ToArray(), literals.ToArray());
    }

    private static void AddLiteral(System.Collections.Generic.List<Run> runs, System.Collections.Generic.List<float> literals,
        float[] coverage, int row, int start, int end)
    {
        runs.Add(new Run(start, end - start, 0f, literals.Count));
        for (int i = start; i < end; i++) { literals.Add(coverage[row + i]); }
    }

    /// <summary>
    /// Emits strip row <paramref name="row"/> at device row <paramref name="y"/>: strip column c
    /// lands on device column <paramref name="ox"/> + c, and only columns [dx, dx + width) go out.
    /// </summary>
    public void EmitRow(int row, int y, int ox, int dx, int width, CoverageSink sink)
    {
        int end = dx + width;
        for (int i = _rowStart[row]; i < _rowStart[row + 1]; i++)
        {
            Run r = _runs[i];
            int s = Math.Max(r.X, dx), e = Math.Min(r.X + r.Length, end);
            if (s >= e) { continue; }
            if (r.Literal < 0) { sink.Run(y, ox + s, e - s, r.Value); }
            else { sink.Row(y, ox + s, new Span<float>(_literals, r.Literal + (s - r.X), e - s)); }
        }
    }

    /// <summary>Multiplies coverage for strip row <paramref name="row"/> from strip column <paramref name="x"/>.</summary>
    public void Apply(int row, int x, Span<float> coverage)
    {
        int next = 0;
        for (int i = _rowStart[row]; i < _rowStart[row + 1] && next < coverage.Length; i++)
        {
            Run r = _runs[i];
            int s = Math.Max(r.X - x, 0), e = Math.Min(r.X + r.Length - x, coverage.Length);
            if (s >= e) { continue; }
            coverage.Slice(next, Math.Max(0, s - next)).Clear();
            for (int k = s; k < e; k++)
            {
                coverage[k] *= r.Literal < 0 ? r.Value : _literals[r.Literal + (k + x - r.X)];
            }
            next = e;
        }
        if (next < coverage.Length) { coverage.Slice(next).Clear(); }
    }
}
