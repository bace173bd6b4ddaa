/*
 * Gathers parse diagnostics with one-based line and column positions computed from character
 * offsets, keeping only a fixed number of entries. Each accepted entry is located through
 * SourceLocator, and ToArray appends one summary entry that counts the rest.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalleDor.Svg;

/// <summary>Maps a char offset to (line, column), both one-based.</summary>
internal sealed class SourceLocator
{
    private readonly string _text;
    private int[]? _lineStarts;
    public SourceLocator(string text) { _text = text; }

    public (int Line, int Column) Locate(int offset)
    {
        // Add's default offset of -1 lands here and yields (0,0), the unknown position.
        if (offset < 0) return (0, 0);
        if (_lineStarts == null)
        {
            var list = new List<int> { 0 };
            for (int i = 0; i < _text.Length; i++) if (_text[i] == '\n') list.Add(i + 1);
            _lineStarts = list.ToArray();
        }
        int line = Array.BinarySearch(_lineStarts, Math.Min(offset, _text.Length));
        if (line < 0) line = ~line - 1;
        return (line + 1, offset - _lineStarts[line] + 1);
    }
}

/// <summary>Collects diagnostics up to a limit and counts the ones beyond it.</summary>
internal sealed class DiagnosticBag
{
    private readonly List<SvgDiagnostic> _items = new();
    private readonly SourceLocator _locator;
    private readonly int _max;
    private int _dropped;

    public DiagnosticBag(SourceLocator locator, int max)
    {
        _locator = locator;
        _max = Math.Max(0, max);
    }

    public void Add(SvgDiagnosticCode code, string message, int offset = -1)
    {
        if (_items.Count >= _max) { _dropped++; return; }
        var (line, column) = _locator.Locate(offset);
        _items.Add(new SvgDiagnostic(code, message, line, column));
    }

    public SvgDiagnostic[] ToArray()
    {
        // For a limit of 100 and 130 calls, the result is 100 entries plus one
        // DiagnosticsTruncated entry reporting 30 more.
        if (_dropped == 0) return _items.ToArray();
        var result = new SvgDiagnostic[_items.Count + 1];
        int i = 0;
        foreach (var d in CollectionsMarshal.AsSpan(_items)) result[i++] = d;
        result[i] = new SvgDiagnostic(SvgDiagnosticCode.DiagnosticsTruncated,
            string.Format(CultureInfo.InvariantCulture, "{0} more diagnostics were omitted.", _dropped), 0, 0);
        return result;
    }
}
