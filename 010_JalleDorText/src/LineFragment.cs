using System;
using System.Runtime.CompilerServices;

namespace JalleDor.Text
{
    /// <summary>
    /// A contiguous horizontal extent of a text line that belongs to a single text run. This
    /// carries both the run geometry (its range, bidirectional orientation and reading edges) and
    /// the line geometry (its extent), which together describe one fragment.
    /// </summary>
    public readonly struct LineFragment
    {
        /// <summary>
        /// Arguments are positional, so callers must keep this order. rightToLeft decides how
        /// LeftEdge and RightEdge map StartEdge and EndEdge. For example, an RTL fragment with
        /// StartEdge 80 and EndEdge 20 has LeftEdge 20 and RightEdge 80.
        /// </summary>
        internal LineFragment(int line, TextRange range, float left, float right, float startEdge, float endEdge,
            bool rightToLeft, float lineTop, float lineBottom, float baseline, float top, float bottom,
            float contentTop, float contentBottom, bool isStart, bool isEnd)
        {
            Line = line;
            Range = range;
            // Left and Right bound the rectangle, and StartEdge and EndEdge are reading edges in
            // the same space. The constructor does not check that either pair is ordered.
            Left = left;
            Right = right;
            StartEdge = startEdge;
            EndEdge = endEdge;
            IsRightToLeft = rightToLeft;
            // The line extent, baseline, span rectangle and content extent are separate y-values
            // in a y-down space, so LineBottom is the larger of LineTop and LineBottom.
            LineTop = lineTop;
            LineBottom = lineBottom;
            Baseline = baseline;
            Top = top;
            Bottom = bottom;
            ContentTop = contentTop;
            ContentBottom = contentBottom;
            // Both flags true means the whole run fits on this line. Both false marks a middle
            // line of a run that wraps across three or more lines.
            IsStart = isStart;
            IsEnd = isEnd;
        }

        /// <summary>
        /// The zero-based index of the line this fragment belongs to.
        /// </summary>
        public int Line { get; }

        /// <summary>
        /// The range of the portion of the run being displayed on this line, in logical (UTF-16 code
        /// unit) coordinates.
        /// </summary>
        public TextRange Range { get; }

        /// <summary>
        /// The x-coordinate of the left edge of the fragment's rectangle.
        /// </summary>
        public float Left { get; }

        /// <summary>
        /// The x-coordinate of the right edge of the fragment's rectangle (the rectangle's maximum x).
        /// </summary>
        public float Right { get; }

        /// <summary>
        /// The width of the fragment's rectangle; equal to <see cref="Right"/> - <see cref="Left"/>.
        /// </summary>
        public float Width => Right - Left;

        /// <summary>
        /// The x-coordinate of the run's edge where its text begins along its reading direction,
        /// measured in the same coordinate space as <see cref="Left"/> and <see cref="Right"/>.
        /// </summary>
        public float StartEdge { get; }

        /// <summary>
        /// The x-coordinate of the run's edge where its text ends, mirroring <see cref="StartEdge"/>,
        /// measured in the same coordinate space as <see cref="Left"/> and <see cref="Right"/>.
        /// </summary>
        public float EndEdge { get; }

        /// <summary>
        /// Whether the displayed portion is laid out right-to-left.
        /// </summary>
        public bool IsRightToLeft { get; }

        /// <summary>
        /// The fragment's left reading edge: <see cref="StartEdge"/> for a left-to-right
        /// portion, <see cref="EndEdge"/> for a right-to-left one.
        /// </summary>
        public float LeftEdge => IsRightToLeft ? EndEdge : StartEdge;

        /// <summary>
        /// The fragment's right reading edge: <see cref="EndEdge"/> for a left-to-right
        /// portion, <see cref="StartEdge"/> for a right-to-left one.
        /// </summary>
        public float RightEdge => IsRightToLeft ? StartEdge : EndEdge;

        /// <summary>
        /// The top y-coordinate of the line's height segment, in the y-axis-down coordinate space.
        /// </summary>
        public float LineTop { get; }

        /// <summary>
        /// The bottom y-coordinate of the line's height segment (the segment's maximum y).
        /// </summary>
        public float LineBottom { get; }

        /// <summary>
        /// The baseline: the y-coordinate at which the line's glyphs rest.
        /// </summary>
        public float Baseline { get; }

        /// <summary>
        /// The top y-coordinate of the span's rectangle.
        /// </summary>
        public float Top { get; }

        /// <summary>
        /// The bottom y-coordinate of the span's rectangle.
        /// </summary>
        public float Bottom { get; }

        /// <summary>
        /// The top y-coordinate of the content extent of the portion on this line.
        /// </summary>
        public float ContentTop { get; }

        /// <summary>
        /// The bottom y-coordinate of the content extent of the portion on this line.
        /// </summary>
        public float ContentBottom { get; }

        /// <summary>
        /// Whether the displayed portion is the run's start, rather than a continuation from a previous line.
        /// </summary>
        public bool IsStart { get; }

        /// <summary>
        /// Whether the displayed portion is the run's end, rather than a portion that continues onto the following line.
        /// </summary>
        public bool IsEnd { get; }

        /// <inheritdoc />
        public override string ToString() => FormattableString.Invariant(
            $"line {Line} {Range} x=[{Left}, {Right}] edges={StartEdge}/{EndEdge}{(IsRightToLeft ? " rtl" : "")} y=[{Top}, {Bottom}]{(IsStart ? " start" : "")}{(IsEnd ? " end" : "")}");
    }
}
