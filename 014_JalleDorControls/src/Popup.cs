using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A headless popup layer anchored to another element by reference. The portal, presence, layer
/// stack, and outside interaction policies are handled here; applications provide the complete
/// surface behavior and style their own content.
/// </summary>
public sealed class Popup : ContentControl
{
    /// <summary>
    /// Shared with descendants through Provide, so exiting content keeps resolving this same scope
    /// after the popup closes.
    /// </summary>
    private readonly PopperScope _popper = new();
    private readonly string _contentId = PrimitiveIds.Next("popup");
    private bool _showing;
    /// <summary>
    /// Last anchor rect that was read as visible; MeasureAnchor falls back to it when the anchor
    /// can no longer be read.
    /// </summary>
    private Rect _lastAnchorRect;

    public Ref<Element>? Anchor { get; set; }

    public bool IsOpen { get; set; }

    public Action<bool>? IsOpenChanged { get; set; }

    public Side Side { get; set; } = Side.Bottom;

    public PopperAlign Align { get; set; } = PopperAlign.Center;

    public float SideOffset { get; set; } = 4f;

    public float AlignOffset { get; set; }

    public bool AvoidCollisions { get; set; } = true;

    public float CollisionPadding { get; set; } = 8f;

    /// <summary>
    /// Stacking order passed to the portal that hosts the popup.
    /// </summary>
    public int ZOrder { get; set; }

    public bool AutoFocus { get; set; } = true;

    public bool DismissOnEscape { get; set; } = true;

    public bool DismissOnPointerDownOutside { get; set; } = true;

    public bool DismissOnFocusOutside { get; set; }

    /// <summary>
    /// Lets pointer input pass through the positioning wrapper of a closed popup.
    /// </summary>
    protected override string GlobalStyleSheet =>
        ":where([data-aw-popper-content-wrapper]:has(> .aw-popup[data-state=\"closed\"])) { pointer-events: none; }";

    protected override Node BuildTemplate()
    {
        // While open, re-check the anchor after each layout pass so the surface appears
        // or hides when the anchor's visibility changes.
        UseEffect(() =>
        {
            // Nothing to subscribe to while closed or unmounted; the effect re-runs whenever
            // IsOpen changes.
            if (!IsOpen || Root is not { } layoutRoot)
            {
                return null;
            }

            layoutRoot.LayoutCompleted += OnLayout;

            // Unsubscribing on cleanup keeps a closed or unmounted popup from reacting to later
            // layout passes.
            return () => layoutRoot.LayoutCompleted -= OnLayout;
        }, IsOpen);

        var currentRoot = Root;
        // _showing drives every Active, Present and data-state flag below, so it must be true only
        // when open, mounted and the anchor is readable.
        _showing = IsOpen && currentRoot is not null && TryReadAnchor(currentRoot, out _);
        if (IsOpen && !_showing)
        {
            // Open, but the anchor cannot be read yet: render nothing until a layout pass shows it.
            return new Fragment();
        }

        var popper = _popper;
        // Assigned once; later builds keep the first delegate, which always measures through this
        // instance.
        popper.VirtualAnchor ??= MeasureAnchor;

        var contentAttrs = new AttributeDictionary(Attributes)
        {
            ["part"] = "content",
            ["data-state"] = PartProps.OpenState(_showing),
            ["aria-hidden"] = _showing ? null : "true",
            ["aria-label"] = AriaLabel ?? Attributes?["aria-label"],
        };

        var content = new PopperContent
        {
            Id = Id ?? _contentId,
            Ref = Ref,
            Role = Role.Generic,

            // Open content is programmatically focusable; closed content stays out of focus handling.
            TabIndex = _showing ? -1 : null,

            // A popup surface owns its visuals; the framework class/style only identify it.
            Class = Cx("aw-popup", (Class.Text, !Class.IsEmpty)),
            Style = SurfaceStyle(Style, _showing),
            Attributes = contentAttrs,
            Side = Side,
            Align = Align,
            SideOffset = SideOffset,
            AlignOffset = AlignOffset,
            AvoidCollisions = AvoidCollisions,
            CollisionPadding = CollisionPadding,
            Children = BuildContent(),
        };

        var scope = new FocusScope
        {
            Active = _showing,
            OnMountAutoFocus = e =>
            {
                // Suppresses the default focus move into the surface on mount.
                if (!AutoFocus)
                {
                    e.PreventDefault();
                }
            },
            OnUnmountAutoFocus = e =>
            {
                // Returning leaves the default restore in place.
                if (!IsOpen &&
                    (currentRoot?.FocusManager.FocusedElement is not { } focused ||
                     e.Container.IsInclusiveAncestorOf(focused)))
                {
                    return;
                }

                // Restore focus only when the popup closed while focus was inside it or
                // nowhere; otherwise leave focus where it landed.
                e.PreventDefault();
            },
            Children =
            {
                new DismissableLayer
                {
                    Active = _showing,
                    OnEscapeKeyDown = e =>
                    {
                        if (!DismissOnEscape)
                        {
                            e.PreventDefault();
                        }
                    },
                    OnPointerDownOutside = e => KeepOpenFor(e, DismissOnPointerDownOutside),
                    OnFocusOutside = e => KeepOpenFor(e, DismissOnFocusOutside),
                    OnDismiss = _ =>
                    {
                        // Reports a close only while the surface is showing. IsOpen itself is
                        // never changed here; the owner must set it from the callback.
                        if (_showing)
                        {
                            IsOpenChanged?.Invoke(false);
                        }
                    },
                    Children = { content },
                },
            },
        };

        // Provide leaf-ward around PresenceGate so exiting descendants still resolve the
        // popper scope they closed over.
        return Provide(
            _popper,
            new PresenceGate
            {
                Present = _showing,
                Children =
                {
                    new Portal
                    {
                        ZOrder = ZOrder,
                        Children = { scope },
                    },
                },
            });
    }

    /// <summary>
    /// Cancels an outside dismissal when that policy is off, or when the event target is inside the
    /// anchor.
    /// </summary>
    private void KeepOpenFor(DismissableLayerEvent<Element> e, bool dismissOutside)
    {
        // The anchor is owned reference state. A click that originated in the trigger
        // must reach its normal action rather than a close-then-reopen toggle.
        if (dismissOutside && (Anchor?.Current is not { } anchor || !anchor.IsInclusiveAncestorOf(e.Target)))
        {
            return;
        }

        e.PreventDefault();
    }

    private void OnLayout(UIRoot root)
    {
        // Invalidates only when the anchor's readability differs from the rendered state, so
        // ordinary layout passes cause no rebuild.
        if (IsOpen && TryReadAnchor(root, out _) != _showing)
        {
            InvalidateFromLayout();
        }
    }

    /// <summary>
    /// Refreshes the cached rect only on a successful read; a failed read returns the previous
    /// rect, or default if none was ever read.
    /// </summary>
    private Rect MeasureAnchor()
    {
        if (Root is { } root && TryReadAnchor(root, out var rect))
        {
            _lastAnchorRect = rect;
        }

        // A zero-sized origin would place the surface at the viewport corner while the
        // exit frame is being negotiated; the last accepted visible rect preserves continuity.
        return _lastAnchorRect;
    }

    private bool TryReadAnchor(UIRoot root, out Rect rect)
    {
        // An anchor attached to a different UIRoot is treated as unreadable, as is a hidden or
        // missing one.
        if (Anchor?.Current is { IsVisible: true } anchor && ReferenceEquals(anchor.Root, root))
        {
            rect = anchor.GetBoundingClientRect();

            // On the render pipeline an anchor whose rect is not finite or is fully
            // clipped counts as not visible.
            return root.Pipeline is not RenderPipeline ||
                   (rect.IsFinite && !rect.Intersect(anchor.GetClippingRect()).IsEmpty);
        }

        // On failure the rect is default and callers ignore it.
        rect = default;
        return false;
    }

    /// <summary>
    /// A closed popup never takes pointer input, even while its exit is still rendered.
    /// </summary>
    internal static StyleValue SurfaceStyle(StyleValue style, bool open)
    {
        if (open)
        {
            return style;
        }

        // Example: " color: red;; " becomes "color: red; pointer-events: none !important"; an
        // empty style yields only the pointer-events declaration.
        var authored = style.IsEmpty ? "" : style.Text.Trim().TrimEnd(';') + "; ";

        return new StyleValue(authored + "pointer-events: none !important");
    }

    /// <summary>
    /// Every public property must appear here and in AdoptProps. Otherwise a change to it either
    /// goes unnoticed or is not carried over.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not Popup p || !base.PropsEqual(other))
        {
            return false;
        }

        return EqualityComparer<Ref<Element>?>.Default.Equals(Anchor, p.Anchor)
            && EqualityComparer<bool>.Default.Equals(IsOpen, p.IsOpen)
            && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, p.IsOpenChanged)
            && EqualityComparer<Side>.Default.Equals(Side, p.Side)
            && EqualityComparer<PopperAlign>.Default.Equals(Align, p.Align)
            && EqualityComparer<float>.Default.Equals(SideOffset, p.SideOffset)
            && EqualityComparer<float>.Default.Equals(AlignOffset, p.AlignOffset)
            && EqualityComparer<bool>.Default.Equals(AvoidCollisions, p.AvoidCollisions)
            && EqualityComparer<float>.Default.Equals(CollisionPadding, p.CollisionPadding)
            && EqualityComparer<int>.Default.Equals(ZOrder, p.ZOrder)
            && EqualityComparer<bool>.Default.Equals(AutoFocus, p.AutoFocus)
            && EqualityComparer<bool>.Default.Equals(DismissOnEscape, p.DismissOnEscape)
            && EqualityComparer<bool>.Default.Equals(DismissOnPointerDownOutside, p.DismissOnPointerDownOutside)
            && EqualityComparer<bool>.Default.Equals(DismissOnFocusOutside, p.DismissOnFocusOutside);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);

        // Safe cast only because the framework adopts from a component of the same type.
        var p = (Popup)other;
        Anchor = p.Anchor;
        IsOpen = p.IsOpen;
        IsOpenChanged = p.IsOpenChanged;
        Side = p.Side;
        Align = p.Align;
        SideOffset = p.SideOffset;
        AlignOffset = p.AlignOffset;
        AvoidCollisions = p.AvoidCollisions;
        CollisionPadding = p.CollisionPadding;
        ZOrder = p.ZOrder;
        AutoFocus = p.AutoFocus;
        DismissOnEscape = p.DismissOnEscape;
        DismissOnPointerDownOutside = p.DismissOnPointerDownOutside;
        DismissOnFocusOutside = p.DismissOnFocusOutside;
    }
}
