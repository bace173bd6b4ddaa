using System;
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler;

/// <summary>The text of one .jalledor file, with its path and line starts (lines are 1-based).</summary>
public sealed class SourceText
{
    private readonly int[] _lineStarts;

    public SourceText(string text, string? filePath = null)
    {
        Text = text ?? "";
        FilePath = filePath;
        var starts = new List<int> { 0 };
        for (int i = 0; i < Text.Length; i++)
        {
            char c = Text[i];
            if (c == '\r' && i + 1 < Text.Length && Text[i + 1] == '\n') i++;
            if (c == '\n' || c == '\r') starts.Add(i + 1);
        }
        _lineStarts = starts.ToArray();
    }

    public string Text { get; }
    public string? FilePath { get; }
    public int Length => Text.Length;
    public int LineCount => _lineStarts.Length;
    public char this[int index] => Text[index];

    /// <summary>The offset where 1-based <paramref name="line"/> starts (clamped to the text).</summary>
    public int GetLineStart(int line) => _lineStarts[Math.Max(1, Math.Min(line, _lineStarts.Length)) - 1];

    /// <summary>The 1-based line and column of <paramref name="offset"/>.</summary>
    public LinePosition GetLinePosition(int offset)
    {
        offset = Math.Max(0, Math.Min(offset, Text.Length));
        int index = Array.BinarySearch(_lineStarts, offset);
        if (index < 0) index = ~index - 1;
        return new LinePosition(index + 1, offset - _lineStarts[index] + 1);
    }

    public string ToString(TextSpan span)
    {
        int start = Math.Max(0, Math.Min(span.Start, Text.Length));
        int end = Math.Max(start, Math.Min(span.End, Text.Length));
        return Text.Substring(start, end - start);
    }

    public override string ToString() => Text;
}
