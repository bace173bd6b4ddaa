/*
 * Models a grid track list as a subgrid flag plus a sequence of track, line-name and repeat
 * components, with shared instances for none, subgrid and a single auto track. Equality compares
 * the flag and each component in order through GridText. ToString writes the components
 * space-separated, prefixed by subgrid when the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// 网格轨道列表的计算值：<c>none</c>、<c>subgrid</c> 或一串轨道/线名/重复组件。
    /// </summary>
    public sealed class CssGridTrackList : IEquatable<CssGridTrackList>
    {
        public static readonly CssGridTrackList None
            = new CssGridTrackList(Array.Empty<CssGridTrackComponent>(), false);

        public static readonly CssGridTrackList Subgrid
            = new CssGridTrackList(Array.Empty<CssGridTrackComponent>(), true);

        public static readonly CssGridTrackList Auto
            = new CssGridTrackList(new[]
            {
                new CssGridTrackComponent(CssGridComponentKind.Track, null, CssGridTrackSize.Auto)
            }, false);

        internal CssGridTrackList(CssGridTrackComponent[] components, bool isSubgrid = false)
        {
            Components = components;
            IsSubgrid = isSubgrid;
        }

        /// <summary>
        /// A subgrid with no components is not none; only a non-subgrid list with zero components
        /// is.
        /// </summary>
        public bool IsNone => !IsSubgrid && Components.Count == 0;
        public bool IsSubgrid { get; }

        public IReadOnlyList<CssGridTrackComponent> Components { get; }

        public bool Equals(CssGridTrackList o) =>
            o != null && (ReferenceEquals(this, o) || IsSubgrid == o.IsSubgrid && GridText.SequenceEqual(Components, o.Components));

        public override bool Equals(object obj) => obj is CssGridTrackList o && Equals(o);

        public override int GetHashCode()
        {
            var h = IsSubgrid ? 1 : 0;
            // Only the flag, the count and the first component feed the hash, and lists that
            // Equals matches share all three; an empty list hashes to just the flag, 0 or 1.
            return Components.Count == 0 ? h : HashCodeCompat.Combine(h, Components.Count, Components[0].GetHashCode());
        }

        public override string ToString()
        {
            // A subgrid carrying line names prints as "subgrid " followed by the component text,
            // while a bare subgrid prints the keyword alone.
            if (IsSubgrid)
            {
                if (Components.Count == 0) return "subgrid";
                var sbs = new StringBuilder("subgrid ");
                GridText.Write(sbs, Components);
                return sbs.ToString();
            }
            if (IsNone) return "none";
            var sb = new StringBuilder();
            GridText.Write(sb, Components);
            return sb.ToString();
        }
    }
}
