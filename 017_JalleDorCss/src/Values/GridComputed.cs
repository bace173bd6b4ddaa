/*
 * Holds the compute-time form of grid track lists and the helpers that compare and print computed
 * components. A GridComponentSpec tree of tracks, line names and repeats with nested items reports
 * whether any length needs a layout context. Once a LengthContext is supplied, the tree turns
 * itself into CssGridTrackComponent values; GridTrackSpec and GridBreadthSpec do the same for one
 * track and one breadth.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Css.Values
{
    internal static class GridText
    {
        /// <summary>
        /// Compares position by position: lists of different length are unequal, and two empty
        /// lists are equal.
        /// </summary>
        public static bool SequenceEqual(IReadOnlyList<CssGridTrackComponent> a, IReadOnlyList<CssGridTrackComponent> b)
        {
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (!a[i].Equals(b[i])) return false;
            return true;
        }

        /// <summary>
        /// A single space separates components with none before the first, so callers add any
        /// prefix themselves.
        /// </summary>
        public static void Write(StringBuilder sb, IReadOnlyList<CssGridTrackComponent> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                list[i].Write(sb);
            }
        }

        /// <summary>
        /// RowDense prints as "dense" alone, and any flow not listed prints "row".
        /// </summary>
        public static string AutoFlow(CssGridAutoFlow f) => f switch
        {
            CssGridAutoFlow.Column => "column",
            CssGridAutoFlow.RowDense => "dense",
            CssGridAutoFlow.ColumnDense => "column dense",
            _ => "row",
        };
    }

    // ---- 计算期规格（与计算值同形，breadth 依赖计算上下文） -----------------

    /// <summary>track-sizing 分量的计算期形态；<see cref="Compute"/> 以给定上下文解出。</summary>
    internal readonly struct GridBreadthSpec
    {
        public GridBreadthSpec(CssGridBreadthKind kind, CalcNode node, float flex)
        {
            Kind = kind;
            Node = node;
            Flex = flex;
        }

        public CssGridBreadthKind Kind { get; }
        public CalcNode Node { get; }
        public float Flex { get; }

        /// <summary>
        /// Only the Length kind counts as fixed.
        /// </summary>
        public bool IsFixed => Kind == CssGridBreadthKind.Length;

        /// <summary>
        /// When Node is null the length part becomes the default LengthPercentage, while the kind
        /// and Flex are copied unchanged.
        /// </summary>
        public CssGridBreadth Compute(in LengthContext ctx) =>
            new(Kind, Node?.Compute(in ctx).ToLengthPercentage() ?? default, Flex);
    }

    internal readonly struct GridTrackSpec
    {
        public GridTrackSpec(CssGridTrackForm form, GridBreadthSpec min, GridBreadthSpec max)
        {
            Form = form;
            Min = min;
            Max = max;
        }

        public CssGridTrackForm Form { get; }
        public GridBreadthSpec Min { get; }
        public GridBreadthSpec Max { get; }

        /// <summary>按 §7.2.3 判断是否为固定尺寸轨道（<c>minmax</c> 按已规范化的形态判断）。</summary>
        public bool IsFixedSize => Form switch
        {
            CssGridTrackForm.Breadth => Min.IsFixed,
            CssGridTrackForm.MinMax => Min.IsFixed || (Max.IsFixed && Min.Kind != CssGridBreadthKind.Flex),
            _ => false,
        };

        /// <summary>
        /// Min and max are computed against the same context, and the form is copied.
        /// </summary>
        public CssGridTrackSize Compute(in LengthContext ctx) =>
            new(Form, Min.Compute(in ctx), Max.Compute(in ctx));
    }

    internal sealed class GridComponentSpec
    {
        /// <summary>
        /// Mutable fields: Names is read for LineNames, Track for Track, and RepeatKind, Count and
        /// Items for every other kind.
        /// </summary>
        public CssGridComponentKind Kind;
        public string[] Names;
        public GridTrackSpec Track;
        public CssGridRepeatKind RepeatKind;
        public int Count;
        public GridComponentSpec[] Items;

        /// <summary>是否含依赖计算上下文的长度；并得知是否依赖视口。</summary>
        public bool IsContextDependent(out bool viewport)
        {
            // viewport is OR-ed over every node visited, and a non-track component with null Items
            // reports no dependence.
            viewport = false;
            var dep = false;
            if (Kind == CssGridComponentKind.Track)
            {
                Check(Track, ref dep, ref viewport);
            }
            else if (Items != null)
            {
                foreach (var item in Items)
                {
                    // Nested items recurse, so dependence anywhere in the tree marks the whole
                    // component.
                    if (item.IsContextDependent(out var v2)) dep = true;
                    viewport |= v2;
                }
            }
            return dep;
        }

        private static void Check(GridTrackSpec t, ref bool dep, ref bool viewport)
        {
            // Min and max are checked alike, and a null node contributes nothing.
            foreach (var n in new[] { t.Min.Node, t.Max.Node })
            {
                if (n == null) continue;
                dep |= n.IsContextDependent;
                viewport |= n.UsesViewport;
            }
        }

        /// <summary>
        /// Every kind that is neither LineNames nor Track is built as a repeat, which needs Items
        /// to be non-null.
        /// </summary>
        public CssGridTrackComponent Compute(in LengthContext ctx) => Kind switch
        {
            CssGridComponentKind.LineNames =>
                new CssGridTrackComponent(Kind, Names, default),
            CssGridComponentKind.Track =>
                new CssGridTrackComponent(Kind, null, Track.Compute(in ctx)),
            _ => new CssGridTrackComponent(Kind, null, default,
                new CssGridRepeat(RepeatKind, Count, ComputeAll(Items, in ctx))),
        };

        /// <summary>
        /// Keeps the input order and length; each item, nested ones included, goes through the same
        /// Compute switch.
        /// </summary>
        public static CssGridTrackComponent[] ComputeAll(GridComponentSpec[] items, in LengthContext ctx)
        {
            var r = new CssGridTrackComponent[items.Length];
            for (var i = 0; i < r.Length; i++) r[i] = items[i].Compute(in ctx);
            return r;
        }
    }
}
