using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

namespace JalleDor.Text
{
    /// <summary>
    /// One inline element's bounds over the text: the half-open range it was opened and closed
    /// over, its reserved edges, the style it is shaped under, its parent, the end of its subtree
    /// and its opening and closing positions in creation order.
    /// </summary>
    internal readonly struct InlineBoxRun
    {
        /// <summary>
        /// Parent and SubtreeEnd are indexes into the creation-ordered run list. For example, a run
        /// at index 2 with two descendants has SubtreeEnd 5.
        /// </summary>
        public InlineBoxRun(int start, int end, InlineBoxEdges edges, TextStyle style, int parent,
            int subtreeEnd, int startSeq, int endSeq)
        {
            Start = start;
            End = end;
            Edges = edges;
            Style = style;
            Parent = parent;
            SubtreeEnd = subtreeEnd;
            StartSeq = startSeq;
            EndSeq = endSeq;
        }

        public int Start { get; }

        /// <summary>
        /// Exclusive end of the half-open range.
        /// </summary>
        public int End { get; }

        public InlineBoxEdges Edges { get; }

        public TextStyle Style { get; }

        /// <summary>
        /// Index of the enclosing run in the same list.
        /// </summary>
        public int Parent { get; }

        /// <summary>Past the end of this element's subtree, in creation order — its descendants
        /// occupy the indexes between <c>this + 1</c> and here.</summary>
        public int SubtreeEnd { get; }

        public int StartSeq { get; }

        /// <summary>As <see cref="StartSeq"/>, for the element's closing position.</summary>
        public int EndSeq { get; }

        /// <summary>A copy of this run closed at <paramref name="end"/>, completing its subtree at
        /// <paramref name="subtreeEnd"/> and its final closer at <paramref name="endSeq"/>.</summary>
        public InlineBoxRun Close(int end, int subtreeEnd, int endSeq) =>
            new(Start, end, Edges, Style, Parent, subtreeEnd, StartSeq, endSeq);

        /// <summary>
        /// Replaces only the edges. Range, tree links and sequence positions carry over unchanged.
        /// </summary>
        public InlineBoxRun WithEdges(InlineBoxEdges edges) =>
            new(Start, End, edges, Style, Parent, SubtreeEnd, StartSeq, EndSeq);

        /// <summary>Whether this run and <paramref name="o"/> contribute identically to the layout
        /// — the same range, edges, parent, subtree and opening and closing positions, and a
        /// layout-equivalent style.</summary>
        public bool SameLayout(in InlineBoxRun o) =>
            Start == o.Start && End == o.End && Edges.Equals(o.Edges) && Parent == o.Parent &&
            SubtreeEnd == o.SubtreeEnd && StartSeq == o.StartSeq && EndSeq == o.EndSeq &&
            TextLayout.LayoutEquivalent(Style, o.Style);
    }
}
