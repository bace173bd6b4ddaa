/*
 * Describes a layer tree as immutable objects: a base with id, bounds, compositor props, optional
 * clip, reasons and children, and sealed content, scroll, effect, backdrop and surface kinds that
 * each add their own payload. The static Create methods forward their arguments unchanged to the
 * matching subclass constructor. Constructors copy children and snap-point lists into owned
 * arrays, so later edits to a caller's list do not show through.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Scene;

/// <summary>
/// Immutable, UI-thread-produced layer shape. What the UI side constructs
/// and hands to the scene channel. Distinct from <see cref="LayerNode"/> —
/// which is what the Composite thread consumes after attach — to enforce at
/// the type level that nothing the UI produced can be mutated by Composite
/// (and vice versa).
/// </summary>
public closed class LayerDescription
{
    /// <summary>
    /// This is an owned copy of the children list, exposed through Children as an IReadOnlyList.
    /// The elements are the same description instances the caller passed, not clones.
    /// </summary>
    private readonly LayerDescription[] _children;

    /// <summary>
    /// The constructor is protected, so descriptions are made through a subclass constructor or a
    /// Create method. A null props becomes CompositorProps.Identity, which has generation 0.
    /// </summary>
    protected LayerDescription(
        LayerId id,
        Rect bounds,
        CompositorProps? props,
        RoundRect? clip,
        LayerReasons reasons,
        IReadOnlyList<LayerDescription>? children)
    {
        Id = id;
        Bounds = bounds;
        Props = props ?? CompositorProps.Identity;
        Clip = clip;
        Reasons = reasons;
        // A null or empty list maps to the shared empty array, so Children is never null. Any
        // other list is copied element by element, so adding to or clearing the caller's list
        // later does not change this layer.
        if (children is null || children.Count == 0)
        {
            _children = Array.Empty<LayerDescription>();
        }
        else
        {
            _children = new LayerDescription[children.Count];
            for (int i = 0; i < children.Count; i++)
                _children[i] = children[i];
        }
    }

    public LayerId Id { get; }
    public Rect Bounds { get; }
    public CompositorProps Props { get; }
    public RoundRect? Clip { get; }
    public LayerReasons Reasons { get; }
    public IReadOnlyList<LayerDescription> Children => _children;

    /// <summary>
    /// The Create methods only forward to the matching constructors. Their defaults repeat the
    /// constructor defaults, so changing one side without the other would make results depend on
    /// which entry point a caller used.
    /// </summary>
    public static ContentLayerDescription CreateContent(
        LayerId id,
        Rect bounds,
        JalleDor.Graphics.DisplayList? content = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null)
        => new ContentLayerDescription(id, bounds, content, props, clip, reasons, children);

    /// <summary>
    /// Reasons defaults to LayerReasons.Scroll here, whereas content, effect and surface layers
    /// default to None.
    /// </summary>
    public static ScrollLayerDescription CreateScroll(
        LayerId id,
        Rect bounds,
        Size contentSize,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.Scroll,
        IReadOnlyList<LayerDescription>? children = null,
        IReadOnlyList<Point>? snapPoints = null)
        => new ScrollLayerDescription(id, bounds, contentSize, props, clip, reasons, children, snapPoints);

    public static EffectLayerDescription CreateEffect(
        LayerId id,
        Rect bounds,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null,
        JalleDor.Graphics.Filter? filter = null,
        JalleDor.Graphics.BlendMode blendMode = JalleDor.Graphics.BlendMode.SourceOver,
        RoundRect? mask = default)
        => new EffectLayerDescription(id, bounds, props, clip, reasons, children, filter, blendMode, mask);

    /// <summary>
    /// Shape is required for backdrops. Reasons defaults to LayerReasons.Backdrop.
    /// </summary>
    public static BackdropLayerDescription CreateBackdrop(
        LayerId id,
        Rect bounds,
        RoundRect shape,
        JalleDor.Graphics.Filter? filter = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.Backdrop,
        IReadOnlyList<LayerDescription>? children = null)
        => new BackdropLayerDescription(id, bounds, shape, filter, props, clip, reasons, children);

    public static SurfaceLayerDescription CreateSurface(
        LayerId id,
        Rect bounds,
        object? surface = null,
        JalleDor.Graphics.DisplayList? fallback = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null)
        => new SurfaceLayerDescription(id, bounds, surface, fallback, props, clip, reasons, children);
}

public sealed class ContentLayerDescription : LayerDescription
{
    public ContentLayerDescription(
        LayerId id,
        Rect bounds,
        JalleDor.Graphics.DisplayList? content = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null)
        : base(id, bounds, props, clip, reasons, children)
    {
        // A null content is replaced by DisplayList.Empty, so Content on a content description is
        // never null. ContentLayer.Content, by contrast, is declared nullable.
        Content = content ?? JalleDor.Graphics.DisplayList.Empty;
    }

    public JalleDor.Graphics.DisplayList Content { get; }
}

public sealed class ScrollLayerDescription : LayerDescription
{
    private readonly Point[] _snapPoints;

    public ScrollLayerDescription(
        LayerId id,
        Rect bounds,
        Size contentSize,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.Scroll,
        IReadOnlyList<LayerDescription>? children = null,
        IReadOnlyList<Point>? snapPoints = null)
        : base(id, bounds, props, clip, reasons, children)
    {
        ContentSize = contentSize;
        // Snap points follow the same copy rule as children. A null or empty list uses
        // Array.Empty; anything else is copied into an owned array, one point at a time.
        if (snapPoints is null || snapPoints.Count == 0)
        {
            _snapPoints = Array.Empty<Point>();
        }
        else
        {
            _snapPoints = new Point[snapPoints.Count];
            for (int i = 0; i < snapPoints.Count; i++)
                _snapPoints[i] = snapPoints[i];
        }
    }

    public Size ContentSize { get; }
    public IReadOnlyList<Point> SnapPoints => _snapPoints;
}

public sealed class EffectLayerDescription : LayerDescription
{
    public EffectLayerDescription(
        LayerId id,
        Rect bounds,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null,
        JalleDor.Graphics.Filter? filter = null,
        JalleDor.Graphics.BlendMode blendMode = JalleDor.Graphics.BlendMode.SourceOver,
        RoundRect? mask = default)
        : base(id, bounds, props, clip, reasons, children)
    {
        // Filter and mask stay null when not given, and blend mode defaults to SourceOver; no
        // substitution is made the way Content gets one.
        Filter = filter;
        BlendMode = blendMode;
        Mask = mask;
    }

    public JalleDor.Graphics.Filter? Filter { get; }
    public JalleDor.Graphics.BlendMode BlendMode { get; }
    public RoundRect? Mask { get; }
}

public sealed class BackdropLayerDescription : LayerDescription
{
    public BackdropLayerDescription(
        LayerId id,
        Rect bounds,
        RoundRect shape,
        JalleDor.Graphics.Filter? filter = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.Backdrop,
        IReadOnlyList<LayerDescription>? children = null)
        : base(id, bounds, props, clip, reasons, children)
    {
        Shape = shape;
        Filter = filter;
    }

    public RoundRect Shape { get; }
    public JalleDor.Graphics.Filter? Filter { get; }
}

public sealed class SurfaceLayerDescription : LayerDescription
{
    public SurfaceLayerDescription(
        LayerId id,
        Rect bounds,
        object? surface = null,
        JalleDor.Graphics.DisplayList? fallback = null,
        CompositorProps? props = default,
        RoundRect? clip = default,
        LayerReasons reasons = LayerReasons.None,
        IReadOnlyList<LayerDescription>? children = null)
        : base(id, bounds, props, clip, reasons, children)
    {
        // Surface and fallback are stored as given, and both may be null. Surface is typed object,
        // so nothing here constrains what instance is passed.
        Surface = surface;
        Fallback = fallback;
    }

    /// <summary>See <see cref="SurfaceLayer.Surface"/>.</summary>
    public object? Surface { get; }
    public JalleDor.Graphics.DisplayList? Fallback { get; }
}
