/*
 * Wraps grid values as specified CSS values: track lists, line placements and template areas. The
 * track-list value scans its components once when constructed and records whether any of them uses
 * the viewport. When none depends on a layout context, it computes the list at once so Computed
 * can be read without a context.
 */
using System;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// <c>grid-template-rows/-columns</c> 的规格值：<c>none</c>、具体轨道列表或
    /// <c>subgrid [&lt;line-name-list&gt;]</c>。
    /// 含依赖计算上下文的长度时在计算期求值；否则预先另存 <see cref="Computed"/>。
    /// </summary>
    internal sealed class GridTrackListValue : CssValue
    {
        /// <summary>
        /// Shared environment used only for the eager computation in the constructor.
        /// </summary>
        private static readonly CssEnvironment s_env = new();

        public static readonly GridTrackListValue None = new(Array.Empty<GridComponentSpec>(), false);

        public static readonly GridTrackListValue Subgrid = new(Array.Empty<GridComponentSpec>(), true);

        public static readonly GridTrackListValue AutoTracks = new(new[]
        {
            new GridComponentSpec { Kind = CssGridComponentKind.Track, Track = default }
        }, false);

        public GridTrackListValue(GridComponentSpec[] components, bool isSubgrid = false)
        {
            Components = components;
            IsSubgrid = isSubgrid;
            var dep = false;
            var viewport = false;
            // Every component is visited even after a dependence is found, so UsesViewport
            // reflects the whole list.
            foreach (var c in components)
            {
                if (c.IsContextDependent(out var v)) dep = true;
                viewport |= v;
            }
            UsesViewport = viewport;
            // With no context-dependent length the result cannot vary with the context, so a fixed
            // one serves; otherwise Computed stays null and callers must call Compute with a real
            // context.
            if (!dep)
            {
                var ctx = new LengthContext(16, 16, s_env);
                Computed = Compute(in ctx);
            }
        }

        public GridComponentSpec[] Components { get; }
        public bool IsSubgrid { get; }

        public CssGridTrackList Computed { get; }
        public bool UsesViewport { get; }

        /// <summary>
        /// Empty lists return the shared Subgrid or None instance instead of a new object;
        /// otherwise each component is computed in order.
        /// </summary>
        public CssGridTrackList Compute(in LengthContext ctx) =>
            IsSubgrid
                ? Components.Length == 0
                    ? CssGridTrackList.Subgrid
                    : new CssGridTrackList(GridComponentSpec.ComputeAll(Components, in ctx), true)
                : Components.Length == 0
                    ? CssGridTrackList.None
                    : new CssGridTrackList(GridComponentSpec.ComputeAll(Components, in ctx), false);
    }

    /// <summary>
    /// <c>grid-row/-column-start/-end</c> 的规格值（线号/轨道计数，可负）。
    /// </summary>
    internal sealed class GridLineSpecifiedValue : CssValue
    {
        public GridLineSpecifiedValue(CssGridLine value) => Value = value;

        public CssGridLine Value { get; }

        public static readonly GridLineSpecifiedValue Auto
            = new(CssGridLine.Auto);
    }

    /// <summary>
    /// <c>grid-template-areas</c> 的规格值。
    /// </summary>
    internal sealed class GridAreasSpecifiedValue : CssValue
    {
        public GridAreasSpecifiedValue(CssGridTemplateAreas value) => Value = value;
        public CssGridTemplateAreas Value { get; }

        public static readonly GridAreasSpecifiedValue None = new(CssGridTemplateAreas.None);
    }
}
