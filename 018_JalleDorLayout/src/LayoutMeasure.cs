/*
 * Measures a node's content under the given constraints. A baseline of NaN means there is none,
 * and the last baseline defaults to the first.
 */
using JalleDor.Foundation;

namespace JalleDor.Layout;

public abstract class LayoutMeasure
{
    public abstract Size Measure(LayoutNode node, in MeasureConstraints constraints);

    public virtual float GetBaseline(LayoutNode node, Size contentSize) => float.NaN;
    public virtual float GetLastBaseline(LayoutNode node, Size contentSize) => GetBaseline(node, contentSize);
}
