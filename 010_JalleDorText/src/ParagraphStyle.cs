using System;
using JalleDor.Unicode;

namespace JalleDor.Text;

/// <summary>Paragraph-level layout options.</summary>
public sealed class ParagraphStyle
{
    /// <summary>The maximum number of lines for balanced wrapping.</summary>
    public const int MaxBalancedLines = 6;

    /// <summary>The horizontal ellipsis character.</summary>
    public const string HorizontalEllipsis = "\u2026";

    /// <summary>Gets the maximum number of lines.</summary>
    public int MaxLines { get; init; }

    /// <summary>Gets a replacement string shown when <see cref="MaxLines"/> is exceeded.</summary>
    public string? Ellipsis { get; init; }

    /// <summary>Gets the paragraph text direction.</summary>
    public ParagraphDirection Direction { get; init; }

    /// <summary>Gets horizontal text alignment.</summary>
    public TextAlign TextAlign { get; init; }

    /// <summary>Gets the default text style for the paragraph.</summary>
    public TextStyle TextStyle { get; init; } = TextStyle.Default;

    /// <summary>Gets the tab size.</summary>
    public float TabSize { get; init; } = 8f;

    /// <summary>Gets a value indicating whether the tab size is a length.</summary>
    public bool TabSizeIsLength { get; init; }

    /// <summary>Gets the text wrap style.</summary>
    public TextWrapStyle TextWrapStyle { get; init; }

    /// <summary>Gets LineHeight.</summary>
    public LineHeight LineHeight { get; init; }

    /// <summary>Gets whiteSpace.</summary>
    public WhiteSpace WhiteSpace { get; init; }

    /// <summary>Gets WordBreak.</summary>
    public WordBreak WordBreak { get; init; }

    /// <summary>Gets the line-break strictness for the paragraph.</summary>
    public LineBreakStrictness LineBreak { get; init; } = LineBreakStrictness.Normal;

    /// <summary>Gets OverflowWrap.</summary>
    public OverflowWrap OverflowWrap { get; init; }

    /// <summary>Gets TextIndent.</summary>
    public float TextIndent { get; init; }

    /// <summary>Gets TextIndentPercent.</summary>
    public float TextIndentPercent { get; init; }

    /// <summary>Gets HangingIndent.</summary>
    public bool HangingIndent { get; init; }

    /// <summary>Gets IndentEachLine.</summary>
    public bool IndentEachLine { get; init; }

    /// <summary>
    /// NoWrap and Pre never wrap; every other value wraps.
    /// </summary>
    internal bool Wraps => WhiteSpace is not (WhiteSpace.NoWrap or WhiteSpace.Pre);

    /// <summary>
    /// Normal, NoWrap and PreLine collapse spaces; Pre and any other value keep them.
    /// </summary>
    internal bool CollapsesSpaces => WhiteSpace is WhiteSpace.Normal or WhiteSpace.NoWrap or WhiteSpace.PreLine;

    /// <summary>
    /// Only Normal and NoWrap drop newlines. Pre, PreLine and any other value keep them as breaks.
    /// </summary>
    internal bool PreservesNewlines => WhiteSpace is not (WhiteSpace.Normal or WhiteSpace.NoWrap);

    /// <summary>The default paragraph style.</summary>
    public static ParagraphStyle Default { get; } = new();
}

/// <summary>Inline placeholder style.</summary>
public readonly struct PlaceholderStyle
{
    public PlaceholderStyle(float width, float height, PlaceholderAlignment alignment = PlaceholderAlignment.Baseline, float baseline = float.NaN)
        : this(width, height, alignment, baseline, 0f)
    {
    }

    public PlaceholderStyle(float width, float height, PlaceholderAlignment alignment, float baseline, float baselineShift)
    {
        // Width and height are passed through TextStyle.Sanitize with bounds 0 to 1e6.
        Width = TextStyle.Sanitize(width, 0f, 1e6f);
        Height = TextStyle.Sanitize(height, 0f, 1e6f);
        Alignment = alignment;
        // A NaN baseline defaults to the full height. Otherwise the bounds scale with the height:
        // height 10 gives -21 to 21.
        Baseline = float.IsNaN(baseline) ? Height : TextStyle.Sanitize(baseline, -Height * 2 - 1f, Height * 2 + 1f);
        // The baseline shift gets a symmetric bound of 1e6 either way.
        BaselineShift = TextStyle.Sanitize(baselineShift, -1e6f, 1e6f);
    }

    /// <summary>Gets the placeholder width.</summary>
    public float Width { get; }

    /// <summary>Gets the placeholder height.</summary>
    public float Height { get; }

    /// <summary>Gets the placeholder alignment.</summary>
    public PlaceholderAlignment Alignment { get; }

    /// <summary>Gets the baseline offset.</summary>
    public float Baseline { get; }

    /// <summary>Gets the baseline shift.</summary>
    public float BaselineShift { get; }
}

/// <summary>A logical offset with line affinity at wrapping boundaries.</summary>
public readonly struct TextPosition : IEquatable<TextPosition>
{
    /// <summary>Initializes a text position.</summary>
    /// <param name="offset">UTF-16 paragraph offset.</param>
    /// <param name="affinity">Affinity.</param>
    public TextPosition(int offset, TextAffinity affinity = TextAffinity.Downstream)
    {
        Offset = offset;
        Affinity = affinity;
    }

    /// <summary>Gets the UTF-16 paragraph offset.</summary>
    public int Offset { get; }

    /// <summary>Gets the line affinity.</summary>
    public TextAffinity Affinity { get; }

    /// <inheritdoc/>
    public bool Equals(TextPosition other) => Offset == other.Offset && Affinity == other.Affinity;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is TextPosition p && Equals(p);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCodeCompat.Combine(Offset, (byte)Affinity);

    /// <summary>Gets a value indicating whether the positions are equal.</summary>
    public static bool operator ==(TextPosition a, TextPosition b) => a.Equals(b);

    /// <summary>Gets a value indicating whether the positions are not equal.</summary>
    public static bool operator !=(TextPosition a, TextPosition b) => !a.Equals(b);

    /// <inheritdoc/>
    public override string ToString() => Affinity == TextAffinity.Upstream
        ? $"{Offset}↑"
        : Offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Output metrics for one logical line in a text layout.</summary>
public readonly struct LineMetrics
{
    /// <summary>
    /// This constructor is internal; callers receive line metrics from a layout and do not
    /// construct them.
    /// </summary>
    internal LineMetrics(int index, int start, int end, int endExcludingBreak, bool hardBreak,
        float left, float width, float top, float height, float baseline, float ascent, float descent)
    {
        Index = index;
        StartOffset = start;
        EndOffset = end;
        EndExcludingBreak = endExcludingBreak;
        HardBreak = hardBreak;
        Left = left;
        Width = width;
        Top = top;
        Height = height;
        Baseline = baseline;
        Ascent = ascent;
        Descent = descent;
    }

    /// <summary>Gets the zero-based line index.</summary>
    public int Index { get; }

    /// <summary>Gets the start offset.</summary>
    public int StartOffset { get; }

    /// <summary>Gets the exclusive end offset including any hard-break characters.</summary>
    public int EndOffset { get; }

    /// <summary>Gets the exclusive end offset excluding any hard-break characters.</summary>
    public int EndExcludingBreak { get; }

    /// <summary>Gets a value indicating whether this line ends at a mandatory hard break.</summary>
    public bool HardBreak { get; }

    /// <summary>Gets the left edge of the visual line.</summary>
    public float Left { get; }

    /// <summary>Gets the visual line width.</summary>
    public float Width { get; }

    /// <summary>Gets the top edge of the visual line.</summary>
    public float Top { get; }

    /// <summary>Gets the visual line height.</summary>
    public float Height { get; }

    /// <summary>Gets the baseline Y coordinate.</summary>
    public float Baseline { get; }

    /// <summary>Gets the ascent above the baseline.</summary>
    public float Ascent { get; }

    /// <summary>Gets the descent below the baseline.</summary>
    public float Descent { get; }

    /// <summary>Gets the start/end as a range.</summary>
    public TextRange Range => new(StartOffset, EndOffset);

    /// <inheritdoc/>
    public override string ToString() => System.FormattableString.Invariant(
        $"line {Index} [{StartOffset}, {EndOffset}) x={Left} w={Width} y={Top} h={Height} baseline={Baseline}");
}
