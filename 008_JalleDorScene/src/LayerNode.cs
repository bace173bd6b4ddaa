/*
 * Defines the layer tree read on the composite side. A base node holds id, bounds, props, optional
 * clip, reasons and read-only children, and sealed content, scroll, effect, backdrop and surface
 * kinds each add their own payload. Find searches a subtree by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace JalleDor.Scene;

/// <summary>
/// Layer tree consumed by the Composite thread. Nodes are immutable within
/// a frame but may be replaced across frames.
/// </summary>
public closed class LayerNode
{
    /// <summary>
    /// A single shared empty collection, so childless nodes reuse one instance instead of
    /// allocating their own.
    /// </summary>
    private static readonly ReadOnlyCollection<LayerNode> s_emptyChildren =
        new ReadOnlyCollection<LayerNode>(Array.Empty<LayerNode>());

    private readonly ReadOnlyCollection<LayerNode> _children;

    /// <summary>
    /// Unlike the description constructor, props is non-nullable here, so no Identity default is
    /// applied.
    /// </summary>
    protected LayerNode(
        LayerId id,
        Rect bounds,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerNode>? children)
    {
        Id = id;
        Bounds = bounds;
        Props = props;
        Clip = clip;
        Reasons = reasons;
        if (children is null || children.Count == 0)
        {
            _children = s_emptyChildren;
        }
        else
        {
            // Children are copied into an owned array before being wrapped, so the read-only view
            // cannot be changed through the caller's list.
            var owned = new LayerNode[children.Count];
            for (int i = 0; i < children.Count; i++)
                owned[i] = children[i];
            _children = new ReadOnlyCollection<LayerNode>(owned);
        }
    }

    public LayerId Id { get; }
    public Rect Bounds { get; }
    public CompositorProps Props { get; }
    public RoundRect? Clip { get; }
    public LayerReasons Reasons { get; }
    public IReadOnlyList<LayerNode> Children => _children;

    /// <summary>
    /// This is a pre-order depth-first search: the node itself is checked first, then each child
    /// subtree in order. The first match wins, so with duplicate ids the earliest node in pre-order
    /// is returned. Null means no node in this subtree has the id. Recursion depth equals tree
    /// depth.
    /// </summary>
    public LayerNode? Find(LayerId id)
    {
        if (Id == id)
            return this;
        for (int i = 0; i < _children.Count; i++)
        {
            var hit = _children[i].Find(id);
            if (hit is not null)
                return hit;
        }
        return null;
    }
}

public sealed partial class ContentLayer : LayerNode
{
    public JalleDor.Graphics.DisplayList? Content { get; }
}

public sealed partial class ScrollLayer : LayerNode
{
    /// <summary>
    /// One shared empty collection for scroll layers without snap points.
    /// </summary>
    private static readonly ReadOnlyCollection<Point> s_emptySnapPoints =
        new ReadOnlyCollection<Point>(Array.Empty<Point>());

    private readonly ReadOnlyCollection<Point> _snapPoints;

    public Size ContentSize { get; }
    public IReadOnlyList<Point> SnapPoints => _snapPoints;
}

public sealed partial class EffectLayer : LayerNode
{
    public JalleDor.Graphics.Filter? Filter { get; }
    public JalleDor.Graphics.BlendMode BlendMode { get; }
    public RoundRect? Mask { get; }
}

public sealed partial class BackdropLayer : LayerNode
{
    public RoundRect Shape { get; }
    public JalleDor.Graphics.Filter? Filter { get; }
}

public sealed partial class SurfaceLayer : LayerNode
{
    /// <summary>
    /// The live surface instance, held as <c>object?</c>; the consumer
    /// casts it back to its surface type.
    /// </summary>
    public object? Surface { get; }
    public JalleDor.Graphics.DisplayList? Fallback { get; }
}
