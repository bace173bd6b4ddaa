using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Floating UI primitive: an absolutely-positioned marker rendered inside the floating
/// surface whose <see cref="Width"/>/<see cref="Height"/> the engine reads, while the arrow
/// is mounted, to offset the surface and resolve the arrow position.
/// </summary>
/// <remarks>
/// The arrow renders <c>&lt;div aria-hidden="true" data-aw-popper-arrow style="position:
/// absolute; width: {Width}px; height: {Height}px"&gt;</c> plus any captured attributes /
/// class / style / children; the positioning component later stamps <c>left/top</c>,
/// <c>data-side</c> and <c>visibility</c> overrides on it. It registers itself in the
/// nearest scope's <see cref="PopperScope.Arrow"/> and clears the registration when
/// unmounted (only while it is still that arrow).
/// </remarks>
public sealed class PopperArrow : Component
{
    /// <summary>The arrow's intrinsic width, in px. Default <c>10</c>.</summary>
    public float Width { get; set; } = 10f;

    /// <summary>The arrow's intrinsic height, in px. Default <c>5</c>.</summary>
    public float Height { get; set; } = 5f;

    /// <summary>The arrow's children, rendered inside the absolutely-positioned element.</summary>
    public NodeList? Children { get; set; }

    /// <summary>Applied to the arrow element.</summary>
    public ClassValue Class { get; set; }

    /// <summary>Merged after the always-applied <c>position/width/height</c> inline style.</summary>
    public StyleValue Style { get; set; }

    /// <summary>Forwarded alongside the always-applied default <c>aria-hidden</c>/<c>data-aw-popper-arrow</c> attributes.</summary>
    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    /// <inheritdoc />
    protected override Node Build()
    {
        // Registering on every build makes the most recently built arrow the one the scope uses;
        // the scope is kept so unmount can clear the registration.
        var scope = Use<PopperScope>();
        _scope = scope;
        scope.Arrow = this;

        // Width and height go into the base style, and caller class, style and attributes are
        // applied after it.
        return PartProps.Apply(new Div
        {
            Style = $"position: absolute; width: {TransformOriginMiddleware.Px(Width)}; height: {TransformOriginMiddleware.Px(Height)}",
            Children = Children ?? new NodeList(),
            Attributes =
            {
                ["aria-hidden"] = "true",
                ["data-aw-popper-arrow"] = ""
            }
        }, Class, Style, Attributes);
    }

    /// <inheritdoc />
    protected override void OnUnmount()
    {
        // Skipped when another arrow has since registered itself, so removing an old arrow does
        // not unregister the new one.
        if (_scope is not null && ReferenceEquals(_scope.Arrow, this))
            _scope.Arrow = null;
    }

    /// <inheritdoc />
    protected override bool PropsEqual(Component other)
        => other is PopperArrow a &&
           Width.Equals(a.Width) &&
           Height.Equals(a.Height) &&
           Equals(Children, a.Children) &&
           Equals(Class, a.Class) && Equals(Style, a.Style) &&
           Equals(Attributes, a.Attributes);

    /// <inheritdoc />
    protected override void AdoptProps(Component other)
    {
        // Copies exactly the props PropsEqual compares.
        var a = (PopperArrow)other;
        Width = a.Width;
        Height = a.Height;
        Children = a.Children;
        Class = a.Class;
        Style = a.Style;
        Attributes = a.Attributes;
    }

    private PopperScope? _scope;
}
