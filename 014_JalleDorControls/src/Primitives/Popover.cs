using System;
using System.Collections.Generic;
using JalleDor.Foundation;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// A quiet, click-initiated container: the trigger toggles open state and the content dismisses
/// itself on an outside press, Escape, or focus leaving both the trigger and the content. By
/// default the content holds a non-modal <see cref="DismissableLayer"/> without a focus trap, so
/// an ordinary click on background content happens normally. Pass <see cref="Root.Modal"/> for
/// the full dialog behavior: a focus trap, a scroll lock and blocked outside pointer events. The
/// content floats anchored to the trigger through the shared <see cref="PopperScope"/>.
/// </summary>
public static class Popover
{
    /// <summary>The state a popover part tree observes: the open state plus the shared handles the parts coordinate through.</summary>
    public sealed class Context : IEquatable<Context>
    {
        internal Context(bool open, bool modal, OpenableShared shared, PopperScope popper)
        {
            Open = open;
            Modal = modal;
            Shared = shared;
            Popper = popper;
        }

        /// <summary>Whether the popover is currently open.</summary>
        public bool Open { get; }

        /// <summary>Whether the content traps focus and inerts the background.</summary>
        public bool Modal { get; }

        /// <summary>The shared part of the dialog state the parts coordinate through.</summary>
        public OpenableShared Shared { get; }

        internal PopperScope Popper { get; }

        /// <summary>
        /// Popper takes no part in equality, so two contexts that differ only in their popper scope
        /// compare equal. Shared is compared by reference, not by value.
        /// </summary>
        public bool Equals(Context? other) =>
            other is not null && other.Open == Open && other.Modal == Modal && ReferenceEquals(other.Shared, Shared);

        public override bool Equals(object? obj) => Equals(obj as Context);

        /// <summary>
        /// Open and Modal flip separate bits, so open plus modal XORs 3 into the shared hash and
        /// closed non-modal adds nothing. Contexts that are equal under Equals hash alike.
        /// </summary>
        public override int GetHashCode() => Shared.GetHashCode() ^ (Open ? 1 : 0) ^ (Modal ? 2 : 0);
    }

    public sealed class Root : Component
    {
        /// <summary>
        /// Both handles are created once per Root instance and are never replaced. AdoptProps
        /// leaves them alone, so open state and the popper scope survive a rebuild.
        /// </summary>
        private readonly OpenableShared _shared = new("popover");
        private readonly PopperScope _popper = new();

        /// <summary>The shared part of the dialog state the parts coordinate through.</summary>
        public OpenableShared Shared => _shared;

        public bool? Open { get; set; }
        public bool DefaultOpen { get; set; }
        public Action<bool>? OnOpenChange { get; set; }
        public bool Modal { get; set; }
        public NodeList? Children { get; set; } = new();

        protected override Node Build()
        {
            // This build renders the open value Sync returns, not the raw Open or DefaultOpen
            // prop.
            bool open = _shared.State.Sync(Open, DefaultOpen, OnOpenChange);
            return Provide(
                new Context(open, Modal, _shared, _popper),
                // The popper scope is provided below the context: the anchors among these
                // children resolve the trigger as their default reference.
                Provide(_popper, new Fragment(Children ?? new NodeList())));
        }

        /// <summary>
        /// OnOpenChange is compared by delegate equality. A lambda that captures fresh state on
        /// each parent render makes the props unequal every time.
        /// </summary>
        protected override bool PropsEqual(Component other) =>
            other is Root o && Open == o.Open && DefaultOpen == o.DefaultOpen
            && OnOpenChange == o.OnOpenChange && Modal == o.Modal
            && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children);

        protected override void AdoptProps(Component other)
        {
            // The cast throws if a component of another type is passed in.
            var o = (Root)other;
            Open = o.Open; DefaultOpen = o.DefaultOpen; OnOpenChange = o.OnOpenChange;
            Modal = o.Modal; Children = o.Children;
        }
    }

    // Parts ----------------------------------------------------------------

    public sealed class Trigger : Component
    {
        /// <summary>Merge the trigger onto its child instead of rendering a button.</summary>
        public bool AsChild { get; set; }

        /// <summary>The single child the trigger merges onto under <see cref="AsChild"/>.</summary>
        public NodeList? Children { get; set; } = new();

        public ClassValue? Class { get; set; }

        public StyleValue? Style { get; set; }

        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // Rebuilding re-registers this trigger, so the last trigger to build is the one the
            // shared state points at.
            ctx.Shared.Trigger = this;
            // The default popper anchor: a content whose own scope has no reference floats
            // against this trigger.
            ctx.Popper.DefaultAnchor = this;
            var button = new UI.Button { OnClick = PartProps.Internal(ctx.Shared.Toggle) };
            button.Attributes["type"] = "button";
            button.Attributes["aria-haspopup"] = "dialog";
            button.Attributes["aria-expanded"] = PartProps.Bool(ctx.Open);
            // This matches the Id the content panel renders, so the button points at its own
            // popover's content.
            button.Attributes["aria-controls"] = ctx.Shared.ContentId;
            button.Attributes["data-state"] = PartProps.OpenState(ctx.Open);
            PartProps.Apply(button, Class, Style, Attributes);
            // Under AsChild the button's handler and ARIA attributes are carried onto the
            // consumer's single child.
            if (AsChild)
            {
                // Consumer props win; their children replace the default content.
                return Slot.Merge(button, Slot.SingleChild(Children));
            }
            button.Children = Children ?? new NodeList();
            return button;
        }

        protected override void OnUnmount()
        {
            // TryUse is used because the context may no longer be reachable during unmount. The
            // reference check keeps a trigger that mounted later from losing its registration.
            if (TryUse<Context>(out var ctx) && ReferenceEquals(ctx.Shared.Trigger, this))
            {
                ctx.Shared.Trigger = null;
            }
        }

        protected override bool PropsEqual(Component other) =>
            other is Trigger o && AsChild == o.AsChild && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
            && EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class)
            && EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style)
            && EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, o.Attributes);

        protected override void AdoptProps(Component other)
        {
            var o = (Trigger)other;
            AsChild = o.AsChild; Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
        }
    }

    /// <summary>Names a custom reference element for the popover content.</summary>
    public sealed class Anchor : Component
    {
        /// <summary>Merge the anchor onto its child instead of the default element.</summary>
        public bool AsChild { get; set; }

        /// <summary>The single child the anchor merges onto under <see cref="AsChild"/>.</summary>
        public NodeList? Children { get; set; }

        public ClassValue? Class { get; set; }
        public StyleValue? Style { get; set; }

        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }

        protected override Node Build() => new PopperAnchor
        { AsChild = AsChild, Children = Children, Class = Class ?? default, Style = Style ?? default, Attributes = Attributes };

        protected override bool PropsEqual(Component other) =>
            other is Anchor o && AsChild == o.AsChild && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
            && EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class)
            && EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style)
            && EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, o.Attributes);

        protected override void AdoptProps(Component other)
        {
            var o = (Anchor)other;
            AsChild = o.AsChild; Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
        }
    }

    /// <summary>Holds the content while open so it can render out of the composition flow.</summary>
    public sealed class Portal : Component
    {
        /// <summary>Render even while closed.</summary>
        public bool ForceMount { get; set; }

        /// <summary>Stack order against sibling portal buckets.</summary>
        public int ZOrder { get; set; }

        public NodeList? Children { get; set; } = new();

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // The gate sits outside the portal, so a closed popover mounts nothing into the portal
            // layer unless ForceMount is set.
            return new PresenceGate
            {
                Present = ctx.Open,
                ForceMount = ForceMount,
                Children =
                [
                    new JalleDor.UI.Portal { ZOrder = ZOrder, Children = Children ?? new NodeList() },
                ],
            };
        }

        protected override bool PropsEqual(Component other) =>
            other is Portal o && ForceMount == o.ForceMount && ZOrder == o.ZOrder
            && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children);

        protected override void AdoptProps(Component other)
        {
            var o = (Portal)other;
            ForceMount = o.ForceMount; ZOrder = o.ZOrder; Children = o.Children;
        }
    }

    public sealed class Content : Component
    {
        /// <summary>Render even while closed, so an exit animation can play; the content is
        /// marked hidden until it opens.</summary>
        public bool ForceMount { get; set; }

        // Placement — forwarded to the popper content.

        /// <summary>Which side of the trigger the content floats on (popper default: bottom).</summary>
        public Side Side { get; set; } = Side.Bottom;

        /// <summary>Gap between trigger and content along the placement axis, in dp.</summary>
        public float SideOffset { get; set; }

        /// <summary>How the content is aligned along the placement side.</summary>
        public PopperAlign Align { get; set; }

        /// <summary>Alignment-axis offset in dp.</summary>
        public float AlignOffset { get; set; }

        /// <summary>Re-place instead of overflowing at the surface edge (default on).</summary>
        public bool AvoidCollisions { get; set; } = true;

        /// <summary>Collision boundary padding in dp.</summary>
        public float CollisionPadding { get; set; }

        /// <summary>How the content tracks a reference that moves along its alignment axis.</summary>
        public PopperSticky Sticky { get; set; }

        /// <summary>Hide when the reference scrolls off its clipping boundary.</summary>
        public bool HideWhenDetached { get; set; }

        /// <summary>Inset of the arrow from the content corners, in dp.</summary>
        public float ArrowPadding { get; set; }

        // Event seams — each handler runs first; the part may adjust the outcome after it
        // returns. The seams are only wired while the content is open.

        /// <summary>Before open-time focus enters the content.</summary>
        public Action<FocusScopeAutoFocusEvent>? OnOpenAutoFocus { get; set; }

        /// <summary>Before close-time focus resumes onto the trigger — a consumer may reroute it.</summary>
        public Action<FocusScopeAutoFocusEvent>? OnCloseAutoFocus { get; set; }

        /// <summary>Before an Escape dismissal. Non-modal default: dismiss.</summary>
        public Action<DismissableLayerEvent<Element>>? OnEscapeKeyDown { get; set; }

        /// <summary>Before an outside pointer dismissal. Non-modal default: dismiss.</summary>
        public Action<DismissableLayerEvent<Element>>? OnPointerDownOutside { get; set; }

        /// <summary>When focus moves outside the content. Modal default: suppressed.</summary>
        public Action<DismissableLayerEvent<Element>>? OnFocusOutside { get; set; }

        /// <summary>When an outside pointer down or focus lands outside the content.</summary>
        public Action<DismissableLayerEvent<Element>>? OnInteractOutside { get; set; }

        public NodeList? Children { get; set; }

        public ClassValue? Class { get; set; }

        public StyleValue? Style { get; set; }

        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }

        private bool _wasOpen;
        private bool _hasInteractedOutside;
        private bool _hasPointerDownOutside;
        private bool _isRightClickOutside;

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // Outside-interaction flags are cleared on each closed-to-open transition, so flags
            // from an earlier open session cannot suppress focus return in this one.
            if (ctx.Open && !_wasOpen)
            {
                ResetOutsideInteraction();
            }
            _wasOpen = ctx.Open;
            var shared = ctx.Shared;
            bool modal = ctx.Modal;

            // Consumer attributes spread first: the dialog contract (data-state) always wins.
            var attributes = new AttributeDictionary(Attributes)
            { ["data-state"] = PartProps.OpenState(ctx.Open) };
            if (!ctx.Open)
            {
                // This is only reachable under ForceMount, because the presence gate otherwise
                // unmounts closed content.
                attributes["aria-hidden"] = "true";
            }

            // The content lives inside the focus scope and the dismiss layer below.
            var panel = new PopperContent
            {
                Side = Side,
                SideOffset = SideOffset,
                Align = Align,
                AlignOffset = AlignOffset,
                AvoidCollisions = AvoidCollisions,
                CollisionPadding = CollisionPadding,
                Sticky = Sticky,
                HideWhenDetached = HideWhenDetached,
                ArrowPadding = ArrowPadding,
                Id = shared.ContentId,
                Role = Role.Dialog,
                TabIndex = ctx.Open ? -1 : null,
                Class = Class ?? default,
                Style = Style ?? default,
                Attributes = attributes,
                Children = Children,
            };
            // Every seam is null while closed, so force-mounted closed content never dismisses or
            // records interactions.
            var layer = new DismissableLayer
            {
                // Outside pointer events are blocked only under the modal policy.
                Active = ctx.Open,
                DisableOutsidePointerEvents = modal,
                OnEscapeKeyDown = ctx.Open ? OnEscapeKeyDown : null,
                OnPointerDownOutside = !ctx.Open ? null
                    : modal ? Compose(OnPointerDownOutside, e => _isRightClickOutside = PartProps.IsRightClick(e))
                    : OnPointerDownOutside,
                OnFocusOutside = !ctx.Open ? null
                    : modal ? Compose(OnFocusOutside, e => e.PreventDefault())
                    : OnFocusOutside,
                OnInteractOutside = !ctx.Open ? null
                    : modal ? OnInteractOutside
                    : e => NonModalInteractOutside(e, shared),
                OnDismiss = ctx.Open ? _ => shared.SetOpen(false) : null,
                Children = [panel],
            };
            var scope = new FocusScope
            {
                // Loops while open; traps focus only under the modal policy.
                Active = ctx.Open,
                Loop = ctx.Open,
                Trapped = modal && ctx.Open,
                OnMountAutoFocus = OnOpenAutoFocus,
                OnUnmountAutoFocus = e => CloseAutoFocus(e, shared, modal),
                Children = [layer],
            };
            // Modal: a scroll lock wraps the focus scope.
            Node content = modal
                ? new ScrollLock { Children = [scope] }
                : scope;

            // Mounted while open, or always under ForceMount.
            return new PresenceGate
            {
                Present = ctx.Open,
                ForceMount = ForceMount,
                Children = [content],
            };
        }

        /// <summary>
        /// Composes the part's own seam behavior after any user seam: the user observes the
        /// event first, then the part's own step runs.
        /// </summary>
        private static Action<DismissableLayerEvent<Element>> Compose(
            Action<DismissableLayerEvent<Element>>? user, Action<DismissableLayerEvent<Element>> own) => e =>
            { user?.Invoke(e); own(e); };
        private void NonModalInteractOutside(
            DismissableLayerEvent<Element> e, OpenableShared shared)
        {
            // Flags are set only when the consumer leaves the event unprevented. A consumer that
            // prevents the dismissal also keeps focus return on the trigger.
            OnInteractOutside?.Invoke(e);
            if (!e.DefaultPrevented)
            {
                _hasInteractedOutside = true;
                if (e.Reason == DismissReason.PointerDownOutside)
                {
                    _hasPointerDownOutside = true;
                }
            }
            // Clicking the trigger itself resolves by toggling: suppressing the dismissal keeps
            // the toggle from seeing a dismiss-then-reopen, so the trigger's click is the whole
            // story.
            if (e.Target is { } target)
            {
                var trigger = shared.TriggerElement;
                // The inclusive check also covers a press that lands on the trigger element
                // itself, not only on its descendants.
                if (trigger is not null && trigger.IsInclusiveAncestorOf(target))
                {
                    e.PreventDefault();
                }
            }
            // After a pointerdown outside, the focus-outside event is suppressed.
            if (e.Reason == DismissReason.FocusOutside && _hasPointerDownOutside)
            {
                e.PreventDefault();
            }
        }

        private void CloseAutoFocus(
            FocusScopeAutoFocusEvent e, OpenableShared shared, bool modal)
        {
            // The consumer sees the event first. Preventing it skips the trigger focus step below,
            // but the flags are still reset.
            OnCloseAutoFocus?.Invoke(e);
            // Focus resumes onto the trigger when nothing outside the content holds it; a
            // trigger that is gone or detached skips the resume.
            if (!e.DefaultPrevented)
            {
                // Suppressed after a non-modal outside interaction, so clicking background
                // content leaves focus where that press put it; under the modal policy only a
                // right-button press suppresses it.
                if (modal ? !_isRightClickOutside : !_hasInteractedOutside)
                {
                    var trigger = shared.TriggerElement;
                    if (trigger is not null)
                    {
                        var root = trigger.Root;
                        if (root is not null)
                        {
                            var focused = root.FocusManager.FocusedElement;
                            // Focus that already moved outside the content stays where it is. The
                            // trigger is focused only when nothing holds focus or focus is still
                            // inside the closing content.
                            if (focused is null || e.Container.IsInclusiveAncestorOf(focused))
                            {
                                trigger.Focus();
                            }
                        }
                    }
                }
                // The event is prevented whether or not the trigger got focus, so the scope's
                // default close-time focus step is skipped in every case.
                e.PreventDefault();
            }
            // The flags are also cleared after close, so one session's interactions never reach
            // the next.
            ResetOutsideInteraction();
        }

        private void ResetOutsideInteraction()
        {
            _hasInteractedOutside = false;
            _hasPointerDownOutside = false;
            _isRightClickOutside = false;
        }

        /// <summary>
        /// Delegate seams are compared by delegate equality, so inline lambdas force a rebuild on
        /// every parent render.
        /// </summary>
        protected override bool PropsEqual(Component other) =>
            other is Content o && ForceMount == o.ForceMount
            && Side == o.Side && SideOffset == o.SideOffset && Align == o.Align
            && AlignOffset == o.AlignOffset && AvoidCollisions == o.AvoidCollisions
            && CollisionPadding == o.CollisionPadding && Sticky == o.Sticky
            && HideWhenDetached == o.HideWhenDetached && ArrowPadding == o.ArrowPadding
            && OnOpenAutoFocus == o.OnOpenAutoFocus && OnCloseAutoFocus == o.OnCloseAutoFocus
            && OnEscapeKeyDown == o.OnEscapeKeyDown && OnPointerDownOutside == o.OnPointerDownOutside
            && OnFocusOutside == o.OnFocusOutside && OnInteractOutside == o.OnInteractOutside
            && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
            && EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class)
            && EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style)
            && EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, o.Attributes);

        protected override void AdoptProps(Component other)
        {
            var o = (Content)other;
            ForceMount = o.ForceMount;
            Side = o.Side; SideOffset = o.SideOffset; Align = o.Align;
            AlignOffset = o.AlignOffset; AvoidCollisions = o.AvoidCollisions;
            CollisionPadding = o.CollisionPadding; Sticky = o.Sticky;
            HideWhenDetached = o.HideWhenDetached; ArrowPadding = o.ArrowPadding;
            OnOpenAutoFocus = o.OnOpenAutoFocus; OnCloseAutoFocus = o.OnCloseAutoFocus;
            OnEscapeKeyDown = o.OnEscapeKeyDown; OnPointerDownOutside = o.OnPointerDownOutside;
            OnFocusOutside = o.OnFocusOutside; OnInteractOutside = o.OnInteractOutside;
            Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
        }
    }

    public sealed class Close : Component
    {
        /// <summary>Merge the close onto its child instead of rendering a button.</summary>
        public bool AsChild { get; set; }

        /// <summary>The single child the close merges onto under <see cref="AsChild"/>.</summary>
        public NodeList? Children { get; set; } = new();

        public ClassValue? Class { get; set; }

        public StyleValue? Style { get; set; }

        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // This always closes, unlike the trigger, which toggles.
            var button = new UI.Button { OnClick = PartProps.Internal(() => ctx.Shared.SetOpen(false)) };
            button.Attributes["type"] = "button";
            PartProps.Apply(button, Class, Style, Attributes);
            if (AsChild)
            {
                return Slot.Merge(button, Slot.SingleChild(Children));
            }
            button.Children = Children ?? new NodeList();
            return button;
        }

        protected override bool PropsEqual(Component other) =>
            other is Close o && AsChild == o.AsChild && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
            && EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class)
            && EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style)
            && EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, o.Attributes);

        protected override void AdoptProps(Component other)
        {
            var o = (Close)other;
            AsChild = o.AsChild; Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
        }
    }

    /// <summary>Arrow pointing at the trigger — the popper arrow reading the scope.</summary>
    public sealed class Arrow : Component
    {
        /// <summary>
        /// The default arrow is 10 by 5 dp, twice as wide as it is tall.
        /// </summary>
        public float Width { get; set; } = 10f;

        public float Height { get; set; } = 5f;

        public NodeList? Children { get; set; }

        public ClassValue? Class { get; set; }

        public StyleValue? Style { get; set; }

        protected override Node Build() =>
            new PopperArrow { Width = Width, Height = Height, Children = Children, Class = Class ?? default, Style = Style ?? default };

        protected override bool PropsEqual(Component other) =>
            other is Arrow o && Width == o.Width && Height == o.Height
            && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
            && EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class)
            && EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style);

        protected override void AdoptProps(Component other)
        {
            var o = (Arrow)other;
            Width = o.Width; Height = o.Height; Children = o.Children; Class = o.Class; Style = o.Style;
        }
    }
}
