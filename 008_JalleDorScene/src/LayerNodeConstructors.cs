/*
 * Constructors for five layer kinds: each passes the shared id, bounds, compositor props, optional
 * clip, reasons and children to the base constructor, then assigns its own kind's values.
 * ScrollLayer alone copies its input, turning snap points into an owned read-only collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JalleDor.Scene;

// The constructors of the layer kinds declared in LayerNode.cs, in the argument order
// LayerTreeBuilder passes; each keeps its kind's values as given.

public sealed partial class ContentLayer
{
    public ContentLayer(
        LayerId id,
        Rect bounds,
        JalleDor.Graphics.DisplayList? content,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children)
        : base(id, bounds, props, clip, reasons, children)
    {
        Content = content;
    }
}

public sealed partial class ScrollLayer
{
    public ScrollLayer(
        LayerId id,
        Rect bounds,
        Size contentSize,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children,
        IReadOnlyList<Point>? snapPoints)
        : base(id, bounds, props, clip, reasons, children)
    {
        ContentSize = contentSize;
        // Copied like the children, so the caller's list cannot alter a built node.
        if (snapPoints is null || snapPoints.Count == 0)
        {
            // A null list and an empty one both take the shared s_emptySnapPoints, so neither
            // allocates.
            _snapPoints = s_emptySnapPoints;
        }
        else
        {
            // The array is sized from Count at this moment, so three points give an array of
            // exactly three, and later changes to the caller's list are not seen.
            var owned = new Point[snapPoints.Count];
            for (int i = 0; i < owned.Length; i++)
                owned[i] = snapPoints[i];
            // The read-only wrapper keeps holders of the collection from writing into the owned
            // array.
            _snapPoints = new ReadOnlyCollection<Point>(owned);
        }
    }
}

public sealed partial class EffectLayer
{
    /// <summary>
    /// This kind's own values come after children, while ContentLayer, BackdropLayer and
    /// SurfaceLayer take theirs before props, so callers must follow each signature's order.
    /// </summary>
    public EffectLayer(
        LayerId id,
        Rect bounds,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children,
        JalleDor.Graphics.Filter? filter,
        JalleDor.Graphics.BlendMode blendMode,
        RoundRect? mask)
        : base(id, bounds, props, clip, reasons, children)
    {
        Filter = filter;
        BlendMode = blendMode;
        Mask = mask;
    }
}

public sealed partial class BackdropLayer
{
    public BackdropLayer(
        LayerId id,
        Rect bounds,
        RoundRect shape,
        JalleDor.Graphics.Filter? filter,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children)
        : base(id, bounds, props, clip, reasons, children)
    {
        // The shape is required here, unlike the optional clip.
        Shape = shape;
        Filter = filter;
    }
}

public sealed partial class SurfaceLayer
{
    public SurfaceLayer(
        LayerId id,
        Rect bounds,
        object? surface,
        JalleDor.Graphics.DisplayList? fallback,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children)
        : base(id, bounds, props, clip, reasons, children)
    {
        // The surface is kept as an untyped object with no check, and the fallback may be null.
        Surface = surface;
        Fallback = fallback;
    }
}
