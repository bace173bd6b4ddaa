using JalleDor;
using JalleDor.UI;
using JalleDor.Css.Values;
using System.Runtime.CompilerServices;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Floating UI primitive: the positioned floating surface anchored to the nearest
/// <see cref="PopperScope"/>'s anchor. It renders <c>position: fixed</c> at the computed
/// top-left and re-positions after every layout pass of the root.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Rendered shape.</strong> The floating surface is always enclosed by an inert
/// wrapper <c>&lt;div data-aw-popper-content-wrapper&gt;</c> with
/// <c>style="position: fixed; left: 0; top: 0; min-width: max-content"</c>. The positioning
/// component stamps <c>left/top</c>, <c>z-index</c>, <c>visibility</c>,
/// <c>pointer-events</c> and the custom properties of
/// <see cref="PopperLayoutResult.CssVariables"/> on that wrapper, and
/// <c>data-side</c>/<c>data-align</c> on the visible surface, the single child inside it.
/// Everything the content renders (children, role, caller id/tabindex/class/style)
/// lands on that child through <see cref="PartProps.Apply{TElement}"/>.
/// </para>
/// <para>
/// Without a rendered anchor element and without a virtual anchor nothing positions in
/// that pass, and the last computed position stays in place.
/// </para>
/// </remarks>
public sealed class PopperContent : Component
{
    /// <summary>Inline style of the inert wrapper (the computed position is stamped on it as overrides).</summary>
    private const string WrapperStyle = "position: fixed; left: 0; top: 0; min-width: max-content";

    /// <summary>The preferred side of the anchor to place the surface on. Default <see cref="Side.Bottom"/>.</summary>
    public Side Side { get; set; } = Side.Bottom;

    /// <summary>
    /// Gap, in px, between the anchor edge and the floating surface along the main axis.
    /// The popper arrow's main-axis length is added on top of this by
    /// <see cref="PopperLayout"/>. Default <c>0</c>.
    /// </summary>
    public float SideOffset { get; set; }

    /// <summary>
    /// Placement along the cross axis: <see cref="PopperAlign.Center"/> centres,
    /// <see cref="PopperAlign.Start"/>/<see cref="PopperAlign.End"/> hug either edge.
    /// Default <see cref="PopperAlign.Center"/>.
    /// </summary>
    public PopperAlign Align { get; set; }

    /// <summary>Cross-axis offset added to the alignment result, in px. Default <c>0</c>.</summary>
    public float AlignOffset { get; set; }

    /// <summary>
    /// Minimum distance, in px, between the arrow and the floating surface's corner/end.
    /// Default <c>0</c>.
    /// </summary>
    public float ArrowPadding { get; set; }

    /// <summary>
    /// Whether collisions are avoided by shifting and flipping. Default <see langword="true"/>.
    /// </summary>
    public bool AvoidCollisions { get; set; } = true;

    /// <summary>Padding subtracted from the boundary when detecting overflow, in px. Default <c>0</c>.</summary>
    public float CollisionPadding { get; set; }

    /// <summary>
    /// Additional clipping boundary for collision detection, clipped to the viewport;
    /// <see langword="null"/> for the viewport alone.
    /// </summary>
    public Rect? CollisionBoundary { get; set; }

    /// <summary>
    /// Cross-axis keep-on-screen behaviour. Default <see cref="PopperSticky.Partial"/>.
    /// </summary>
    public PopperSticky Sticky { get; set; }

    /// <summary>
    /// Whether the surface hides (<c>visibility: hidden; pointer-events: none</c>) when the
    /// anchor is hidden from the boundary. Default <see langword="false"/>.
    /// </summary>
    public bool HideWhenDetached { get; set; }

    /// <summary>
    /// Called with the latest <see cref="PopperLayoutResult"/> whenever the computed position
    /// or placement changes.
    /// </summary>
    public Action<PopperLayoutResult>? OnPlaced { get; set; }

    /// <summary>Rendered as the children of the visible surface inside the inert wrapper.</summary>
    public NodeList? Children { get; set; }

    /// <summary>Written onto the surface when non-null.</summary>
    public string? Id { get; set; }

    /// <summary>Written onto the surface.</summary>
    public Role Role { get; set; }

    /// <summary>Written onto the surface when non-null.</summary>
    public int? TabIndex { get; set; }

    /// <summary>Retains the surface <see cref="Element"/>, not the inert wrapper.</summary>
    public Ref<Element>? Ref { get; set; }

    /// <summary>Applied to the surface, never to the wrapper.</summary>
    public ClassValue Class { get; set; }

    /// <summary>Inline style of the surface, never of the wrapper.</summary>
    public StyleValue Style { get; set; }

    /// <summary>
    /// Unmatched attributes forwarded onto the surface, never onto the inert wrapper.
    /// </summary>
    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    /// <inheritdoc />
    protected override Node Build()
    {
        // Captured here because Position runs later from the root's layout event and OnUnmount
        // clears the scope's LastLayout; both need the scope this build resolved.
        _scope = Use<PopperScope>();

        // Caller id, role, class, style and captured attributes go only onto this surface.
        // Position later takes it as the wrapper's first element child, so it must stay the
        // wrapper's only child.
        var surface = PartProps.Apply(new Div
        {
            Id = Id,
            Role = Role,
            TabIndex = TabIndex,
            Ref = Ref,
            Children = Children ?? new NodeList()
        }, Class, Style, Attributes);

        return new Div
        {
            Style = WrapperStyle,
            Children = { surface },
            Attributes = { ["data-aw-popper-content-wrapper"] = "" }
        };
    }

    /// <inheritdoc />
    protected override void OnMount()
    {
        // The root is kept so unmount detaches from the same root it attached to, and the delegate
        // instance is kept so the removal matches the one added.
        var root = Root;
        _attachedRoot = root;
        _handler = Position;
        root.LayoutCompleted += _handler;
    }

    /// <inheritdoc />
    protected override void OnUnmount()
    {
        // Both fields are null when unmount runs without a prior mount, so nothing is detached
        // then.
        if (_attachedRoot is not null && _handler is not null)
            _attachedRoot.LayoutCompleted -= _handler;
        _attachedRoot = null;
        _handler = null;
        if (_scope is not null)
            _scope.LastLayout = null; // unmounted — a remount must not skip its first OnPlaced
    }

    /// <summary>
    /// Runs after every layout pass of the root. It returns early, leaving the previous overrides
    /// in place, when the scope is missing, the component is unmounted or the wrapper is not
    /// rendered.
    /// </summary>
    private void Position(UIRoot root)
    {
        var scope = _scope;
        if (scope is null || !IsMounted) return;
        var wrapper = DismissableLayer.FirstElement(this);
        if (wrapper is null || !wrapper.IsRendered) return;
        // The surface is null when the wrapper has no element child; then z-index and data
        // attributes are skipped and direction falls back to the anchor.
        var surface = wrapper.ElementChildren.Count > 0 ? wrapper.ElementChildren[0] : null;

        var anchorElement = scope.AnchorElement;
        Rect reference;
        // A virtual anchor wins even when an anchor element is rendered.
        if (scope.VirtualAnchor is { } supplier)
            reference = supplier();
        else if (anchorElement is not null && anchorElement.IsRendered)
            reference = anchorElement.GetBoundingClientRect();
        else
            return; // anchor not rendered this pass — keep the last position

        // Origin at 0,0: the wrapper is position: fixed, so its left/top share the viewport
        // coordinates of the bounding client rects.
        var viewport = root.ViewportSize;
        var viewportRect = new Rect(0, 0, viewport.Width, viewport.Height);
        var environment = new PopperEnvironment(viewportRect)
        {
            // A virtual anchor is not clipped by the anchor element's ancestors.
            ReferenceClippingRect = anchorElement is not null && scope.VirtualAnchor is null
                ? anchorElement.GetClippingRect() : null,
            // The floating surface's computed direction, else the anchor's.
            Rtl = (surface ?? anchorElement)?.ComputedStyle?.Direction == CssDirection.Rtl
        };

        // An unmounted arrow yields a null ArrowSize, which drops the arrow middleware and its
        // height from the side offset. A pipeline other than RenderPipeline gives ratio 0, which
        // turns snapping off.
        var arrow = scope.Arrow;
        var options = new PopperOptions
        {
            Side = Side,
            SideOffset = SideOffset,
            Align = Align,
            AlignOffset = AlignOffset,
            ArrowPadding = ArrowPadding,
            AvoidCollisions = AvoidCollisions,
            CollisionBoundary = CollisionBoundary,
            CollisionPadding = CollisionPadding,
            Sticky = Sticky,
            HideWhenDetached = HideWhenDetached,
            ArrowSize = arrow is not null && arrow.IsMounted ? new Size(arrow.Width, arrow.Height) : null,
            DevicePixelRatio = root.Pipeline is global::JalleDor.UI.RenderPipeline pipeline ? pipeline.Scale : 0f
        };

        // The wrapper, not the surface, is what gets moved, so its size is the one placed.
        var floating = wrapper.BoundingRect.Size;
        var result = PopperLayout.Compute(reference, floating, environment, options);
        wrapper.SetStyleOverride("left", Px(result.X));
        wrapper.SetStyleOverride("top", Px(result.Y));
        // An empty value, such as the transform origin when no data was produced, removes the
        // override instead of writing an empty property.
        foreach (var (name, value) in result.CssVariables)
            wrapper.SetStyleOverride(name, value.Length == 0 ? null : value);

        // The surface's own declared z-index, unless it is auto.
        var zIndex = surface?.ComputedStyle?.ZIndex;
        // Invariant culture keeps the number free of locale formatting; null removes the override
        // when there is no surface, no z-index, or it is auto.
        wrapper.SetStyleOverride("z-index", zIndex is { IsAuto: false } z
            ? z.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        // Hide on detach (default off): visibility/pointer-events overrides.
        bool hidden = HideWhenDetached && result.ReferenceHidden;
        wrapper.SetStyleOverride("visibility", hidden ? "hidden" : null);
        wrapper.SetStyleOverride("pointer-events", hidden ? "none" : null);
        // Data attributes live on the surface (the node whose style the theme keys on).
        if (surface is not null)
        {
            surface.SetAttributeOverride("data-side", result.DataSide);
            surface.SetAttributeOverride("data-align", result.DataAlign);
        }

        if (arrow is not null && arrow.IsMounted &&
            DismissableLayer.FirstElement(arrow) is { } arrowElement)
            PositionArrow(arrowElement, result, arrow.Height);

        // Only position and placement count as a change, so a change in available size or arrow
        // alone does not call OnPlaced. The first pass after mount, with LastLayout null, always
        // calls it.
        bool changed = scope.LastLayout is not { } prev ||
            prev.X != result.X || prev.Y != result.Y || prev.Placement != result.Placement;
        scope.LastLayout = result;
        if (changed)
            OnPlaced?.Invoke(result);
    }

    /// <summary>
    /// For a top or bottom placement the arrow follows ArrowX and is pushed its own height past the
    /// base edge. Example: placed on Bottom with height 5, base side Top gives top: -5px, inside
    /// the gap the offset middleware widened by that height. Unused edges are set to null to clear
    /// values from an earlier placement.
    /// </summary>
    private static void PositionArrow(Element arrow, PopperLayoutResult result, float height)
    {
        var baseSide = result.ArrowBaseSide;
        bool horizontalSide = result.PlacedSide is Side.Top or Side.Bottom;
        string hidden = Px(-height);
        arrow.SetStyleOverride("left", horizontalSide ? Px(result.ArrowX ?? 0f)
            : baseSide == Side.Left ? hidden : null);
        arrow.SetStyleOverride("top", horizontalSide ? (baseSide == Side.Top ? hidden : null) : Px(result.ArrowY ?? 0f));
        arrow.SetStyleOverride("right", !horizontalSide && baseSide == Side.Right ? hidden : null);
        arrow.SetStyleOverride("bottom", horizontalSide && baseSide == Side.Bottom ? hidden : null);
        arrow.SetAttributeOverride("data-side", result.DataSide);
        arrow.SetStyleOverride("visibility", result.CannotCenterArrow ? "hidden" : null);
    }

    private static string Px(float v) => TransformOriginMiddleware.Px(v);

    /// <inheritdoc />
    protected override bool PropsEqual(Component other)
        => other is PopperContent o &&
           Side == o.Side &&
           SideOffset.Equals(o.SideOffset) &&
           Align == o.Align &&
           AlignOffset.Equals(o.AlignOffset) &&
           ArrowPadding.Equals(o.ArrowPadding) &&
           AvoidCollisions == o.AvoidCollisions &&
           CollisionPadding.Equals(o.CollisionPadding) &&
           CollisionBoundary.Equals(o.CollisionBoundary) &&
           Sticky == o.Sticky &&
           HideWhenDetached == o.HideWhenDetached &&
           OnPlaced == o.OnPlaced &&
           Equals(Children, o.Children) &&
           Id == o.Id &&
           Equals(Role, o.Role) &&
           TabIndex == o.TabIndex &&
           Equals(Ref, o.Ref) &&
           Equals(Class, o.Class) &&
           Equals(Style, o.Style) &&
           Equals(Attributes, o.Attributes);

    /// <inheritdoc />
    protected override void AdoptProps(Component other)
    {
        // Copies the same props PropsEqual compares; the mount state fields below are left as they
        // are.
        var o = (PopperContent)other;
        Side = o.Side;
        SideOffset = o.SideOffset;
        Align = o.Align;
        AlignOffset = o.AlignOffset;
        ArrowPadding = o.ArrowPadding;
        AvoidCollisions = o.AvoidCollisions;
        CollisionPadding = o.CollisionPadding;
        CollisionBoundary = o.CollisionBoundary;
        Sticky = o.Sticky;
        HideWhenDetached = o.HideWhenDetached;
        OnPlaced = o.OnPlaced;
        Children = o.Children;
        Id = o.Id;
        Role = o.Role;
        TabIndex = o.TabIndex;
        Ref = o.Ref;
        Class = o.Class;
        Style = o.Style;
        Attributes = o.Attributes;
    }

    /// <summary>Mount state (kept out of PropsEqual/AdoptProps).</summary>
    private PopperScope? _scope;
    private UIRoot? _attachedRoot;
    private Action<UIRoot>? _handler;
}
