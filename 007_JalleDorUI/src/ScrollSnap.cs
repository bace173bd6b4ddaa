using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Css.Values;

namespace JalleDor.UI
{
    internal readonly struct SnapPoint
    {
        public SnapPoint(double position, bool always)
        {
            Position = position;
            Always = always;
        }

        public double Position { get; }
        public bool Always { get; }
    }

    // Scroll snapping. A snap *point* lives on a descendant (scroll-snap-align), the snap *mode* on the
    // scroll container (scroll-snap-type). A descendant only counts for the container when that
    // container is its nearest enclosing scroller.
    //
    // Targets are in the controller's applied coordinates; horizontal targets are negated under rtl.
    internal static class ScrollSnap
    {
        // Proximity threshold when there is no mandatory point to reach: half the viewport, with an
        // absolute floor that keeps tiny scroll ports usable.
        public const double ProximityThresholdRatio = 0.5;
        /// <summary>
        /// Example threshold: a 30px viewport gives max(24, 15) = 24px, and a 400px viewport gives
        /// 200px.
        /// </summary>
        public const double MinProximityPixels = 24d;

        // Scroll positions within this of a snap point are treated as already there.
        public const double PositionTolerance = 0.5;

        /// <summary>
        /// When this returns false, mandatory is always false.
        /// </summary>
        public static bool Enabled(ScrollController c, int axis, out bool mandatory)
        {
            mandatory = false;
            var style = c._element?.Render?.Style;
            if (style is null) return false;
            CssScrollSnapType t = style.ScrollSnapType;
            if (!AxisApplies(t.Axis, axis)) return false;
            mandatory = t.Mandatory;
            return true;
        }

        /// <summary>
        /// Axis 0 is horizontal and 1 is vertical. Inline maps to x and block maps to y. Any other
        /// snap axis disables snapping.
        /// </summary>
        private static bool AxisApplies(CssScrollSnapAxis axis, int scrollAxis) => axis switch
        {
            CssScrollSnapAxis.X => scrollAxis == 0,
            CssScrollSnapAxis.Inline => scrollAxis == 0,
            CssScrollSnapAxis.Y => scrollAxis == 1,
            CssScrollSnapAxis.Block => scrollAxis == 1,
            CssScrollSnapAxis.Both => true,
            _ => false,
        };

        // Every snap target on `axis`, in the controller's coordinate frame, clamped to the scroll range
        // and unordered. Walks the descendants; display:none subtrees are skipped whole.
        public static void Collect(ScrollController c, int axis, RenderPipeline pipeline, List<SnapPoint> into)
        {
            into.Clear();
            Element? scroller = c._element;
            if (scroller is null || !scroller.IsAttached || scroller.Render?.HasBox != true) return;
            Rect viewport = ScrollCss.WithScrollPadding(scroller, pipeline.ScrollViewportRect(scroller));
            if (viewport.IsEmpty) return;

            var stack = new Stack<Element>();
            IReadOnlyList<Element> scrollerChildren = scroller.Children;
            // Children are pushed in reverse so they pop in document order.
            for (int i = scrollerChildren.Count - 1; i >= 0; i--) stack.Push(scrollerChildren[i]);
            while (stack.Count > 0)
            {
                Element e = stack.Pop();
                // Elements without a style are not targets themselves, but their children are
                // still visited.
                if (e.Render is { Style: { } style })
                {
                    // Skipping the push of children is what drops the whole display:none subtree.
                    if (style.Display == CssDisplay.None) continue;
                    // Elements owned by a nested scroller are not targets here. Their descendants
                    // are still visited and checked one by one.
                    if (NearestScrollContainerIs(e, scroller))
                    {
                        CssScrollSnapAlignment align = axis == 0 ? style.ScrollSnapAlign.Inline : style.ScrollSnapAlign.Block;
                        if (align != CssScrollSnapAlignment.None && e.Render.HasBox)
                        {
                            Rect rect = e.BoundingRect;
                            if (!rect.IsEmpty)
                            {
                                double target = axis == 0
                                    ? HorizontalTarget(c, rect, viewport, align)
                                    : VerticalTarget(c, rect, viewport, align);
                                // The target is clamped to the range, so points past the ends
                                // collapse onto the edge. Duplicates are kept.
                                into.Add(new SnapPoint(c.Clamp(target, axis), style.ScrollSnapStop == CssScrollSnapStop.Always));
                            }
                        }
                    }
                }
                IReadOnlyList<Element> kids = e.Children;
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
        }

        private static bool NearestScrollContainerIs(Element e, Element scroller)
        {
            for (Element? a = e.Parent; a is not null; a = a.Parent)
            {
                if (ReferenceEquals(a, scroller)) return true;
                // Any ancestor that has a scroll controller and scrolls on some axis is a nearer
                // scroller. Reaching the root without meeting the scroller also gives false.
                if (a._scroll is not null && RenderPipeline.ScrollAxes(a) != 0) return false;
            }
            return false;
        }

        private static double VerticalTarget(ScrollController c, Rect rect, Rect viewport, CssScrollSnapAlignment align)
            => c._appliedY + Delta(rect.Top, rect.Bottom, viewport.Top, viewport.Bottom, align);

        private static double HorizontalTarget(ScrollController c, Rect rect, Rect viewport, CssScrollSnapAlignment align)
        {
            // Under rtl the controller's horizontal frame is negated.
            double target = c._appliedX + Delta(rect.Left, rect.Right, viewport.Left, viewport.Right, align);
            return c._rtl ? -target : target;
        }

        /// <summary>
        /// Delta is the offset to add to the applied position. Start with element top 250 and
        /// viewport top 50 gives 200. Center with element 100..200 and viewport 0..400 gives -50.
        /// </summary>
        private static double Delta(float lo, float hi, float vlo, float vhi, CssScrollSnapAlignment align) => align switch
        {
            CssScrollSnapAlignment.Start => lo - vlo,
            CssScrollSnapAlignment.End => hi - vhi,
            CssScrollSnapAlignment.Center => (lo + hi) / 2f - (vlo + vhi) / 2f,
            _ => 0f,
        };

        // The target to settle on: nearest point within the proximity threshold, or null.
        // `current` is the position a fling would be released from (pixels + overscroll).
        public static double? Nearest(List<SnapPoint> points, double current, bool mandatory, double viewport)
        {
            if (points.Count == 0) return null;
            double best = 0d;
            double bestDist = double.PositiveInfinity;
            foreach (SnapPoint p in points)
            {
                // The comparison is strict, so on a tie the earlier point in the list wins.
                double d = Math.Abs(p.Position - current);
                if (d < bestDist) { bestDist = d; best = p.Position; }
            }
            // A point already within half a pixel means no snap is needed, even in mandatory mode.
            if (bestDist <= PositionTolerance) return null;
            // Mandatory snapping ignores the proximity threshold and always returns the nearest
            // point.
            if (!mandatory && bestDist > Math.Max(MinProximityPixels, viewport * ProximityThresholdRatio)) return null;
            return best;
        }

        // The stop-point layer. `current` is the rest position of `velocity` under the normal
        // simulation; the nearest stop that lies strictly beyond it, in the fling's direction, bounds
        // the distance.
        public static double? FirstAlwaysStop(List<SnapPoint> points, double current, double velocity)
        {
            // A direction is needed to pick a stop, so a zero or non-finite velocity yields null.
            if (velocity == 0d || double.IsNaN(velocity) || double.IsInfinity(velocity)) return null;
            double? best = null;
            foreach (SnapPoint p in points)
            {
                if (!p.Always) continue;
                if (velocity > 0d)
                {
                    // Moving forward keeps the smallest always-stop above current by more than the
                    // tolerance. Moving backward keeps the largest one below it. Other points are
                    // ignored.
                    if (p.Position > current + PositionTolerance)
                        best = best is null ? p.Position : Math.Min(best.Value, p.Position);
                }
                else if (p.Position < current - PositionTolerance)
                    best = best is null ? p.Position : Math.Max(best.Value, p.Position);
            }
            return best;
        }
    }

    // A simulation that halts at a stop-point bound (scroll-snap-stop: always). Every position is
    // clamped to the cap and the velocity is zero once the cap is reached; the stop may sit inside
    // the scroll range.
    internal sealed class SnapStopSimulation : Simulation
    {
        private readonly Simulation _inner;
        private readonly double _cap;
        private readonly bool _increasing;

        public SnapStopSimulation(Simulation inner, double cap, bool increasing)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _cap = cap;
            _increasing = increasing;
        }

        public override double Position(double seconds)
        {
            double x = _inner.Position(seconds);
            // The cap is an upper bound when increasing and a lower bound otherwise.
            return _increasing ? Math.Min(x, _cap) : Math.Max(x, _cap);
        }

        public override double Velocity(double seconds)
        {
            if (Reached(seconds)) return 0d;
            return _inner.Velocity(seconds);
        }

        /// <summary>
        /// The simulation ends either at the cap or when the inner simulation finishes, whichever
        /// comes first.
        /// </summary>
        public override bool IsDone(double seconds) => Reached(seconds) || _inner.IsDone(seconds);

        // The cap is reached when the inner position is at or past it.
        private bool Reached(double seconds)
        {
            double x = _inner.Position(seconds);
            return _increasing ? x >= _cap : x <= _cap;
        }
    }
}
