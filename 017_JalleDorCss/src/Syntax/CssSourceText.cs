using System.Text;

namespace JalleDor.Css.Syntax;

/// <summary>Owns a sanitized text buffer (no '\0', '\r\n', '\f', '\r') plus the offset map back
/// to the original: preprocessing removes only '\r' characters (each one before a '\n', which is
/// kept), so after the optional leading U+FEFF removal, sanitized offset p + (sorted removed CRs
/// strictly before p) is the original offset. The line table is built in both spaces.</summary>
internal sealed class CssSourceText {
    private readonly int _bom;          // 0 or 1 (a leading U+FEFF was dropped when 1)
    private readonly int[]? _removedCr; // sanitized offsets of removed '\r', ascending
    private readonly int[] _lineStarts; // sanitized offsets where a line begins; [0] == 0; monotonic
    private int _lineHint;              // last FindLine result; sequential lookups stay O(1)

    public CssSourceText(string original) {
        Original = original ?? throw new ArgumentNullException(nameof(original));

        // Only a U+FEFF at index 0 is dropped, and every later original offset is one higher than
        // in Text.
        _bom = original.Length > 0 && original[0] == '\uFEFF' ? 1 : 0;

        var lines = new List<int> { 0 };
        bool needsSanitize = false;
        // Scans first, so input without '\r', '\f' or '\0' reuses the string and leaves _removedCr
        // null.
        for (int i = _bom; i < original.Length; i++) {
            char c = original[i];
            if (c is '\r' or '\f' or '\0') {
                needsSanitize = true;
                break;
            }
        }

        if (!needsSanitize) {
            Text = _bom == 0 ? original : original.Substring(1);
            int start = 0;
            while ((start = Text.IndexOf('\n', start)) >= 0) {
                // ++start stores the offset just after each '\n' as the next line's start. A
                // trailing newline therefore adds an empty last line.
                lines.Add(++start);
            }
            _lineStarts = lines.ToArray();
            return;
        }

        var sb = new StringBuilder(original.Length);
        List<int>? removedCr = null;
        for (int i = _bom; i < original.Length; i++) {
            char c = original[i];
            switch (c) {
            case '\r':
                // For "\r\n" only the '\r' is dropped, and the recorded offset is where the kept
                // '\n' lands in Text. A lone '\r' becomes '\n' with no shift.
                if (i + 1 < original.Length && original[i + 1] == '\n') {
                    (removedCr ??= new List<int>()).Add(sb.Length);
                } else {
                    sb.Append('\n');
                    lines.Add(sb.Length);
                }
                break;
            case '\f':
                sb.Append('\n');
                lines.Add(sb.Length);
                break;
            case '\n':
                sb.Append('\n');
                lines.Add(sb.Length);
                break;
            case '\0':
                // U+FFFD replaces '\0' one for one, so offsets need no correction.
                sb.Append('\uFFFD');
                break;
            default:
                sb.Append(c);
                break;
            }
        }
        Text = sb.ToString();
        _removedCr = removedCr?.ToArray();
        _lineStarts = lines.ToArray();
    }

    public string Original { get; }

    /// <summary>Sanitized, parseable text.</summary>
    public string Text { get; }

    public int ToOriginalOffset(int p) {
        if (_removedCr is null) {
            return p + _bom;
        }
        // An exact hit is the kept '\n' of a CRLF. Its index counts only earlier CRs, so the '\n'
        // maps to its '\r'. For "a\r\nb", Text offset 1 maps to 1 and offset 2 maps to 3.
        int i = Array.BinarySearch(_removedCr, p);
        int insertionPoint = i >= 0 ? i : ~i;
        return p + _bom + insertionPoint;
    }

    /// <summary>1-based line; column counts chars after the last newline (matching offset - lineStart + 1).</summary>
    public SourcePosition GetPosition(int p) {
        int line = FindLine(p);
        return new SourcePosition(ToOriginalOffset(p), line + 1, p - _lineStarts[line] + 1);
    }

    public SourceRange GetRange(int start, int end) {
        int line = FindLine(start);
        var s = new SourcePosition(ToOriginalOffset(start), line + 1, start - _lineStarts[line] + 1);
        // When start and end share a line the end position is built directly, skipping a second line lookup.
        if (line + 1 < _lineStarts.Length && end >= _lineStarts[line + 1]) {
            return new SourceRange(s, GetPosition(end));
        }
        return new SourceRange(s, new SourcePosition(ToOriginalOffset(end), line + 1, end - _lineStarts[line] + 1));
    }

    private int FindLine(int p) {
        var starts = _lineStarts;
        int guess = _lineHint;
        if (guess < starts.Length && starts[guess] <= p) {
            // Lookups that move forward usually advance a few lines, so up to four steps from the
            // hint are tried before the binary search.
            for (int g = 0; g < 4; g++) {
                if (guess + 1 >= starts.Length || starts[guess + 1] > p) {
                    _lineHint = guess;
                    return guess;
                }
                guess++;
            }
        }
        int lo = 0;
        int hi = starts.Length - 1;
        while (lo < hi) {
            // Rounding mid up makes lo = mid always progress. The loop ends on the last line start
            // <= p.
            int mid = (lo + hi + 1) >> 1;
            if (starts[mid] <= p) {
                lo = mid;
            } else {
                hi = mid - 1;
            }
        }
        _lineHint = lo;
        return lo;
    }

    /// <summary>Retained source text for a serialized node.</summary>
    public string Slice(SourcePosition start, SourcePosition end) =>
        end.Offset > start.Offset ? Original.Substring(start.Offset, end.Offset - start.Offset) : string.Empty;
}
