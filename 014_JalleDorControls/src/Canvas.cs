/*
 * Lays out child nodes at absolute positions inside a relatively positioned host. A node gets its
 * offsets either from SetPosition, which keeps them in a weak side table, or from data-canvas-*
 * attributes read at build time. Build prefers the table entry, resolves one horizontal and one
 * vertical edge per child and wraps the child with the resulting inline style. Both paths accept
 * only finite offsets within single-precision range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using JalleDor.UI;
using UI = JalleDor.UI;

namespace JalleDor.Controls
{
    /// <summary>Absolute-position panel; children declare their edges via <see cref="SetPosition"/>.</summary>
    public sealed class Canvas : Control
    {
        // T is the child type, so the caller chains any fluent setters without a cast.
        public static T SetPosition<T>(T child, double? left = null, double? top = null, double? right = null, double? bottom = null)
            where T : Node
        {
            // All four arguments are checked before anything is stored, so a bad one leaves
            // earlier offsets intact.
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            CheckOffset(left, nameof(left));
            CheckOffset(top, nameof(top));
            CheckOffset(right, nameof(right));
            CheckOffset(bottom, nameof(bottom));
            // Each call overwrites all four edges, so an omitted argument clears an edge set by an
            // earlier call.
            var offsets = s_positions.GetValue(child, _ => new Offsets());
            offsets.Left = left;
            offsets.Top = top;
            offsets.Right = right;
            offsets.Bottom = bottom;
            return child;
        }

        /// <summary>
        /// Keyed weakly on the node, so an entry lives only as long as its node and storing one
        /// leaves the node itself unchanged.
        /// </summary>
        private static readonly ConditionalWeakTable<UI.Node, Offsets> s_positions = new();

        private sealed class Offsets
        {
            internal double? Left, Top, Right, Bottom;
        }

        public UI.NodeList? Children { get; set; }

        protected override UI.Node Build()
        {
            var host = new Div { Style = "position:relative;" };
            if (Children is NodeList children)
                foreach (UI.Node child in children)
                {
                    double? left, top, right, bottom;
                    // A table entry replaces the attributes entirely, even when some of its edges
                    // are null.
                    if (s_positions.TryGetValue(child, out Offsets? offsets))
                    {
                        left = offsets.Left; top = offsets.Top; right = offsets.Right; bottom = offsets.Bottom;
                    }
                    else
                    {
                        // Otherwise the offsets come from data-* attributes.
                        left = ReadOffset(child, "data-canvas-left");
                        top = ReadOffset(child, "data-canvas-top");
                        right = ReadOffset(child, "data-canvas-right");
                        bottom = ReadOffset(child, "data-canvas-bottom");
                    }

                    // Left beats right and top beats bottom, and an axis with neither edge
                    // defaults to 0. With left unset, right 10 and top 5, the style is
                    // "right:10px;top:5px;".
                    string style = (left is double x ? Inset("left", x)
                        : right is double r ? Inset("right", r)
                        : Inset("left", 0))
                        + (top is double y ? Inset("top", y)
                        : bottom is double b ? Inset("bottom", b)
                        : Inset("top", 0));
                    host.Children.Add(PanelChild.Wrap(child, "position:absolute;" + style));
                }
            return Apply(host, className: "aw-canvas");
        }

        private static string Inset(string edge, double value) =>
            edge + ":" + value.ToString("G", CultureInfo.InvariantCulture) + "px;";

        private static double? ReadOffset(UI.Node child, string name)
        {
            // A null attribute value converts to an empty string, which fails to parse and gives
            // null.
            string text = Convert.ToString(PanelChild.Attribute(child, name), CultureInfo.InvariantCulture);
            // Invariant parse; non-finite and out-of-range values are rejected.
            return double.TryParse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo,
                out double value) && ValidOffset(value) ? value : null;
        }

        // Rejects a non-finite or out-of-range offset.
        private static void CheckOffset(double? value, string name)
        {
            if (value is double actual && !ValidOffset(actual))
                throw new ArgumentOutOfRangeException(name,
                    "A canvas offset must be a finite logical pixel length.");
        }

        // Finite and within single-precision range.
        private static bool ValidOffset(double value) =>
            value >= float.MinValue && value <= float.MaxValue;

        /// <summary>
        /// Requires other to be a Canvas whose Children list is equal under the list's default
        /// equality.
        /// </summary>
        protected override bool PropsEqual(Component other) =>
            other is Canvas c && base.PropsEqual(other) &&
            EqualityComparer<UI.NodeList?>.Default.Equals(Children, c.Children);

        protected override void AdoptProps(Component other)
        {
            base.AdoptProps(other);
            var c = (Canvas)other;
            Children = c.Children;
        }
    }
}
