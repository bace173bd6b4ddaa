using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Text.OpenType
{
    /// <summary>
    /// A decoded glyph outline in OpenType coordinates: quadratic contours with explicit on-curve
    /// flags.
    /// </summary>
    internal sealed class GlyphOutline
    {
        /// <summary>
        /// All points of all contours, concatenated. Quadratic contours have implicit on-curve
        /// midpoints, which <see cref="Emit"/> inserts on the fly.
        /// </summary>
        public readonly List<Vector2> Points = new List<Vector2>();

        /// <summary>On/off-curve flag for every point (parallel to <see cref="Points"/>).</summary>
        public readonly List<bool> OnCurve = new List<bool>();

        /// <summary>Inclusive end index (into <see cref="Points"/>) of every contour.</summary>
        public readonly List<int> ContourEnds = new List<int>();

        /// <summary>Change of the advance width from the variation deltas of the phantom points.</summary>
        public float AdvanceDelta;

        public int PointCount => Points.Count;
        public int ContourCount => ContourEnds.Count;

        /// <summary>Removes all geometry so the outline can be reused for composite glyphs.</summary>
        public void Clear()
        {
            Points.Clear();
            OnCurve.Clear();
            ContourEnds.Clear();
            AdvanceDelta = 0;
        }

        /// <summary>
        /// Emits the outline into a <see cref="PathBuilder"/>, applying <paramref name="transform"/>
        /// (which must already contain the font-unit-&gt;pixel scale; the y-axis is flipped here).
        /// </summary>
        public void Emit(PathBuilder sink, in Matrix3x2 transform)
        {
            int start = 0;
            foreach (int end in ContourEnds)
            {
                EmitContour(sink, start, end, transform);
                start = end + 1;
            }
        }

        private static Point Map(Vector2 p, in Matrix3x2 m)
        {
            // Font units have y pointing up. Negating y before the transform is what turns the
            // outline right side up on a y-down surface.
            var t = Vector2.Transform(new Vector2(p.X, -p.Y), m);
            return new Point(t.X, t.Y);
        }

        private void EmitContour(PathBuilder sink, int first, int last, in Matrix3x2 m)
        {
            int count = last - first + 1;
            // A contour whose end index is not past the previous end emits nothing.
            if (count <= 0) return;

            // Establish the contour starting point. TrueType contours with no on-curve point start at
            // the midpoint of the first and last points and end there.
            Vector2 startPoint;
            // next is the contour-relative index of the start point. The walk below begins one
            // after it and ends back on it.
            int next;
            if (OnCurve[first])
            {
                startPoint = Points[first];
                next = 0;
            }
            else if (OnCurve[last])
            {
                startPoint = Points[last];
                next = count - 1;
            }
            else
            {
                startPoint = (Points[first] + Points[last]) * 0.5f;
                next = count - 1;
            }

            sink.MoveTo(Map(startPoint, m));

            Vector2? control = null;
            for (int i = 1; i <= count; i++)
            {
                // For example, with count 4 and next 3, i = 1..4 visits first, first+1, first+2,
                // then last.
                int idx = first + (next + i) % count;
                Vector2 p = Points[idx];
                bool onCurve = OnCurve[idx];

                // Closing the contour back on the implicit start point.
                if (i == count && !OnCurve[first + next])
                {
                    // This branch is reached only when the first and last points are both
                    // off-curve. A pending control first curves to its midpoint with p.
                    if (control.HasValue)
                    {
                        var c = control.GetValueOrDefault();
                        var mid = (c + p) * 0.5f;
                        sink.QuadTo(Map(c, m), Map(mid, m));
                    }
                    // p is the last off-curve point, so it curves back to the midpoint start.
                    sink.QuadTo(Map(p, m), Map(startPoint, m));
                    control = null;
                    break;
                }

                if (onCurve)
                {
                    if (control.HasValue)
                    {
                        var c = control.GetValueOrDefault();
                        sink.QuadTo(Map(c, m), Map(p, m));
                    }
                    else
                    {
                        sink.LineTo(Map(p, m));
                    }
                    control = null;
                }
                else
                {
                    if (control.HasValue)
                    {
                        var c = control.GetValueOrDefault();
                        var mid = (c + p) * 0.5f; // implicit on-curve point between two off-curve points
                        sink.QuadTo(Map(c, m), Map(mid, m));
                    }
                    // The off-curve point is held until the next point shows whether the curve
                    // ends on it or on an implied midpoint.
                    control = p;
                }
            }

            // A trailing off-curve point curves back to the start point.
            if (control.HasValue)
            {
                var c = control.GetValueOrDefault();
                sink.QuadTo(Map(c, m), Map(startPoint, m));
            }
            sink.Close();
        }
    }
}
