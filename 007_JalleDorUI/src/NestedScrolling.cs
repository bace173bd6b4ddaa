using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;

namespace JalleDor.UI;

/// <summary>Nested-scroll participant: a scroller offers each scroll step and each fling tick
/// to its connection before and after applying it, and the connection returns the share it
/// consumed. The defaults consume nothing.</summary>
public abstract class NestedScrollConnection
{
    /// <summary>Before the scroller applies a step. <paramref name="available"/> is what is
    /// still unclaimed; return what was taken.</summary>
    public virtual Vector2 OnPreScroll(Vector2 available, ScrollSource source) => default;

    /// <summary>After the scroller applied what it could of this step.
    /// <paramref name="consumed"/> is what was applied, <paramref name="available"/> what is
    /// left; return what was taken.</summary>
    public virtual Vector2 OnPostScroll(Vector2 consumed, Vector2 available, ScrollSource source) => default;

    /// <summary>Before a scroller integrates its velocity for a tick; return the share of
    /// <paramref name="velocity"/> taken.</summary>
    public virtual Vector2 OnPreFling(Vector2 velocity) => default;

    /// <summary>After the scroller integrated: what it consumed and what is still available;
    /// return the share taken.</summary>
    public virtual Vector2 OnPostFling(Vector2 consumed, Vector2 available) => default;
}

/// <summary>Scroll-anchoring state: the element at the viewport's leading edge at the last
/// applied layout, its position there, the scroll offset applied at that layout and the
/// viewport size.</summary>
internal sealed class ScrollAnchor
{
    public Element? Element;
    public double   ViewportPos;
    public double   AppliedOffset;
    public double   ViewportSize;
    public bool     Valid;

    /// <summary>
    /// Only Element, Valid and ViewportPos are reset. Valid false already makes Usable reject the
    /// anchor whatever the other fields hold.
    /// </summary>
    public void Clear() { Element = null; Valid = false; ViewportPos = 0; }

    // Usable only when the anchor is a laid-out, visible, in-flow element of the container's
    // tree with no scroller between it and the container.
    public bool Usable(Element container)
    {
        var a = Element;
        if (!Valid || a is null) return false;
        var r = a.Render;
        if (!a.IsAttached || r is null || !r.HasBox) return false; // left the tree / never
                                                                   // laid out this run
        if (!ReferenceEquals(a.Root, container.Root)) return false; // moved to another window
        var s = r.Style;
        // An element that is not painted, or is out of flow, holds no stable content position
        // to anchor to.
        if (s is not null)
        {
            if (s.Visibility != CssVisibility.Visible) return false;
            if (s.Position is CssPosition.Absolute or CssPosition.Fixed or CssPosition.Sticky) return false;
        }
        // A scroller between anchor and container would move the anchor independently.
        for (var p = a.Parent; p is not null; p = p.Parent)
        {
            if (ReferenceEquals(p, container)) return true;
            // Any ancestor with a scroll axis counts as a scroller, even one that cannot currently
            // move.
            if (RenderPipeline.ScrollAxes(p) != 0) return false;
        }
        return false;
    }

    /// <summary>Whether the anchor's bounding rect overlaps the viewport vertically.</summary>
    public bool Intersects(Element container, Rect viewport)
    {
        var a = Element;
        // Only vertical extent is compared, and the edges are strict: a rect ending exactly at the
        // viewport top does not count.
        return a is not null && a.BoundingRect.Bottom > viewport.Top && a.BoundingRect.Top < viewport.Bottom;
    }

    /// <summary>Descends from the container's children to the deepest visible, in-flow
    /// element whose rect overlaps <paramref name="viewport"/>, taking the first match at
    /// each level. Scrollers and leaves end the descent.</summary>
    public static Element? Select(Element container, Rect viewport)
    {
        var e = (Element?)null;
        // Bounds the walk on very deep trees. The deepest match found so far is returned.
        const int MaxDepth = 64;
        for (int depth = 0; depth < MaxDepth; depth++)
        {
            // The first pass searches the container's own children.
            var children = e is null ? (IReadOnlyList<Element>)container.Children : e.Children;
            Element? containing = null;
            // Takes the first overlapping child in document order, not the one nearest the leading
            // edge.
            for (int i = 0; i < children.Count; i++)
                if (IsVisibleInFlow(children[i], viewport)) { containing = children[i]; break; }
            // No overlapping child keeps the previous level's element, which is null when nothing
            // at the top level overlaps.
            if (containing is null) break;
            e = containing;
            if (!CanDescend(e)) break; // stuck scroller / leaf — anchor on this block
        }
        return e;
    }

    // Needs a laid-out box, visibility, and normal flow: absolute/fixed/sticky elements are
    // not candidates.
    private static bool IsVisibleInFlow(Element e, Rect viewport)
    {
        var r = e.Render;
        if (r is null || !r.HasBox) return false;
        var s = r.Style;
        if (s is not null)
        {
            if (s.Visibility != CssVisibility.Visible) return false;
            if (s.Position is CssPosition.Absolute or CssPosition.Fixed or CssPosition.Sticky) return false;
        }
        var b = e.BoundingRect;
        // Worked example: with the viewport top at 100, a child spanning 50 to 100 is excluded.
        return b.Bottom > viewport.Top && b.Top < viewport.Bottom;
    }

    // Only block boxes that are not scrollers and have children are descended into.
    private static bool CanDescend(Element e)
    {
        var r = e.Render;
        if (r is null || r.Kind != BoxKind.Container) return false; // non-block leaf
        if (RenderPipeline.ScrollAxes(e) != 0) return false;          // stuck scroller
        return e.Children.Count > 0;                                  // leaf block
    }
}
