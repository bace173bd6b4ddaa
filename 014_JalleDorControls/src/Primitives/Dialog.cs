using System;
using System.Linq;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// A window overlaid on the primary window, rendering its content above the page, typically
/// inside a <see cref="Portal"/> layer.
/// </summary>
public static class Dialog
{
    /// <summary>
    /// Shared context between the Dialog components.
    /// </summary>
    public sealed class Context : IEquatable<Context>
    {
        internal Context(bool open, bool modal, OpenableShared shared)
        {
            Open = open;
            Modal = modal;
            Shared = shared;
        }

        /// <summary>
        /// The open state.
        /// </summary>
        public bool Open { get; }

        /// <summary>
        /// Whether interaction outside the content is disabled.
        /// </summary>
        public bool Modal { get; }

        /// <summary>
        /// The internal shared state.
        /// </summary>
        public OpenableShared Shared { get; }

        /// <summary>
        /// Shared is compared by reference. Two roots never produce equal contexts even with the
        /// same open and modal values.
        /// </summary>
        public bool Equals(Context? other)
            => other != null
                && other.Open == Open
                && other.Modal == Modal
                && ReferenceEquals(other.Shared, Shared);

        public override bool Equals(object? obj) => Equals(obj as Context);

        /// <summary>
        /// Open and Modal use distinct bits (1 and 2), so the four flag combinations yield four
        /// different values for the same Shared.
        /// </summary>
        public override int GetHashCode()
            => Shared.GetHashCode() ^ (Open ? 1 : 0) ^ (Modal ? 2 : 0);
    }

    /// <summary>
    /// Root component, initializes state and context. Can be set as either controlled or uncontrolled
    /// via property <see cref="Open"/>. Works without a <see cref="Portal"/>; will render inline.
    /// </summary>
    public sealed class Root : Component
    {
        /// <summary>
        /// Created once per Root instance. AdoptProps copies only props, so the shared state and
        /// its ids survive re-renders.
        /// </summary>
        private readonly OpenableShared _shared = new("dialog");

        /// <summary>
        /// Whether interaction outside the content is disabled while open.
        /// </summary>
        public bool Modal { get; set; } = true;

        /// <summary>
        /// The controlled value. If <see langword="null"/>, the component will manage its own open
        /// state.
        /// </summary>
        public bool? Open { get; set; }

        /// <summary>
        /// The default value. Used for an uncontrolled component, when <see cref="Open"/> is not
        /// specified; otherwise, it is ignored.
        /// </summary>
        public bool DefaultOpen { get; set; }

        /// <summary>
        /// Callback that is called whenever the open state changes.
        /// </summary>
        public Action<bool>? OnOpenChange { get; set; }

        public NodeList? Children { get; set; }

        /// <summary>
        /// The internal shared state.
        /// </summary>
        public OpenableShared Shared => _shared;

        protected override Node Build()
        {
            // Sync takes the controlled value, the default and the callback on every build. The
            // returned value is what all parts see as Open.
            var open = _shared.State.Sync(Open, DefaultOpen, OnOpenChange);
            return Provide(new Context(open, Modal, _shared), new Fragment(Children ?? new()));
        }

        /// <summary>
        /// Callbacks compare by delegate equality. A fresh lambda per parent render counts as a
        /// change.
        /// </summary>
        protected override bool PropsEqual(Component other)
            => other is Root r
                && Open == r.Open
                && DefaultOpen == r.DefaultOpen
                && OnOpenChange == r.OnOpenChange
                && Modal == r.Modal
                && Equals(Children, r.Children);

        /// <summary>
        /// _shared is deliberately not copied, so the retained instance keeps its own state.
        /// </summary>
        protected override void AdoptProps(Component other)
        {
            var r = (Root)other;
            Open = r.Open;
            DefaultOpen = r.DefaultOpen;
            OnOpenChange = r.OnOpenChange;
            Modal = r.Modal;
            Children = r.Children;
        }
    }

    /// <summary>
    /// Toggles the open state of the associated content. Renders a button; with AsChild, it
    /// instead merges into its single child.
    /// </summary>
    public sealed class Trigger : Component
    {
        public bool AsChild { get; set; }
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public NodeList? Children { get; set; } = new();
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            // Publishing the trigger happens during every build, so the last trigger built for
            // this root wins.
            var ctx = Use<Context>();
            // Dismissing-by-toggle needs the trigger element we actually rendered: publish it so
            // the dismissable layer can tell a trigger press apart from a genuine outside press.
            ctx.Shared.Trigger = this;

            var trigger = new UI.Button
            {
                OnClick = PartProps.Internal(ctx.Shared.Toggle),
            };
            // State and aria attributes are set before the user's class, style and attributes are
            // applied.
            trigger.Attributes["type"] = "button";
            trigger.Attributes["aria-haspopup"] = "dialog";
            trigger.Attributes["aria-expanded"] = PartProps.Bool(ctx.Open);
            // Points at the content id that Content assigns from the same shared state.
            trigger.Attributes["aria-controls"] = ctx.Shared.ContentId;
            trigger.Attributes["data-state"] = PartProps.OpenState(ctx.Open);
            PartProps.Apply(trigger, Class, Style, Attributes);

            // With AsChild the button supplies behavior and attributes only. Children must hold
            // exactly one node for SingleChild.
            if (AsChild)
                return Slot.Merge(trigger, Slot.SingleChild(Children));

            trigger.Children = Children ?? new();
            return trigger;
        }

        protected override void OnUnmount()
        {
            // Clear only if this instance is still the published trigger. A newer trigger that
            // took over must not be cleared by an older one unmounting.
            if (TryUse<Context>(out var ctx) && ReferenceEquals(ctx.Shared.Trigger, this))
                ctx.Shared.Trigger = null;
        }

        protected override bool PropsEqual(Component other)
            => other is Trigger t
                && AsChild == t.AsChild
                && Equals(Children, t.Children)
                && Equals(Class, t.Class)
                && Equals(Style, t.Style)
                && Equals(Attributes, t.Attributes);

        protected override void AdoptProps(Component other)
        {
            var t = (Trigger)other;
            AsChild = t.AsChild;
            Children = t.Children;
            Class = t.Class;
            Style = t.Style;
            Attributes = t.Attributes;
        }
    }

    /// <summary>
    /// Hosts a dialog's content in a portal layer. While <see cref="ForceMount"/> is
    /// <see langword="false"/>, the portal is unmounted while closed.
    /// </summary>
    public sealed class Portal : Component
    {
        /// <summary>
        /// Keeps this part mounted regardless of the open state.
        /// </summary>
        public bool ForceMount { get; set; }
        /// <summary>
        /// Optional Z-order; defines ordering of Portals.
        /// </summary>
        public int ZOrder { get; set; }
        public NodeList? Children { get; set; } = new();

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // The gate wraps the library portal, so while closed the whole layer is removed unless
            // ForceMount is set.
            return new PresenceGate
            {
                Present = ctx.Open,
                ForceMount = ForceMount,
                Children = new()
                {
                    new JalleDor.UI.Portal
                    {
                        ZOrder = ZOrder,
                        Children = Children ?? new(),
                    },
                },
            };
        }

        protected override bool PropsEqual(Component other)
            => other is Portal p
                && ForceMount == p.ForceMount
                && ZOrder == p.ZOrder
                && Equals(Children, p.Children);

        protected override void AdoptProps(Component other)
        {
            var p = (Portal)other;
            ForceMount = p.ForceMount;
            ZOrder = p.ZOrder;
            Children = p.Children;
        }
    }

    /// <summary>
    /// Layer behind the content. Renders nothing for a non-modal <see cref="Root"/>.
    /// </summary>
    public sealed class Overlay : Component
    {
        /// <summary>
        /// Keeps this part mounted regardless of the open state.
        /// </summary>
        public bool ForceMount { get; set; }
        public NodeList? Children { get; set; }
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // A non-modal root keeps the page interactable, so there is no overlay at all; render
            // nothing rather than an inert fullscreen catcher.
            if (!ctx.Modal)
                return new Fragment();

            var overlay = new Div { Children = Children ?? new() };
            overlay.Attributes["data-state"] = PartProps.OpenState(ctx.Open);
            return new PresenceGate
            {
                Present = ctx.Open,
                ForceMount = ForceMount,
                Children = new() { PartProps.Apply(overlay, Class, Style, Attributes) },
            };
        }

        protected override bool PropsEqual(Component other)
            => other is Overlay o
                && ForceMount == o.ForceMount
                && Equals(Children, o.Children)
                && Equals(Class, o.Class)
                && Equals(Style, o.Style)
                && Equals(Attributes, o.Attributes);

        protected override void AdoptProps(Component other)
        {
            var o = (Overlay)other;
            ForceMount = o.ForceMount;
            Children = o.Children;
            Class = o.Class;
            Style = o.Style;
            Attributes = o.Attributes;
        }
    }

    /// <summary>
    /// A modal or non-modal dialog. Hosts focus scoping and outside-interaction dismissal;
    /// modal variants additionally trap focus and lock scrolling. Renders as a div with role
    /// dialog, labelled by <see cref="Title"/> and described by <see cref="Description"/>.
    /// </summary>
    public sealed class Content : Component
    {
        // The open state seen by the previous build, to detect a fresh open.
        private bool _wasOpen;
        // Outside interactions recorded during the current open cycle of a non-modal dialog.
        private bool _hasInteractedOutside;
        private bool _hasPointerDownOutside;

        /// <summary>
        /// Keeps this part mounted regardless of the open state, to allow animating.
        /// </summary>
        public bool ForceMount { get; set; }
        /// <summary>
        /// Callback that is executed when focus moves into the content after opening. Can be
        /// canceled.
        /// </summary>
        public Action<FocusScopeAutoFocusEvent>? OnOpenAutoFocus { get; set; }
        /// <summary>
        /// Callback that is executed when focus is returned after closing. Can be canceled.
        /// </summary>
        public Action<FocusScopeAutoFocusEvent>? OnCloseAutoFocus { get; set; }
        /// <summary>
        /// Callback that is executed when the Escape key is pressed. Can be canceled.
        /// </summary>
        public Action<DismissableLayerEvent<Element>>? OnEscapeKeyDown { get; set; }
        /// <summary>
        /// Callback that is executed when a pointer "down" event occurs outside the content. Can be
        /// canceled.
        /// </summary>
        public Action<DismissableLayerEvent<Element>>? OnPointerDownOutside { get; set; }
        /// <summary>
        /// Callback that is executed when focus moves outside the content. Can be canceled.
        /// </summary>
        public Action<DismissableLayerEvent<Element>>? OnFocusOutside { get; set; }
        /// <summary>
        /// Callback that is executed for pointer "down" or focus events outside the content. Can be
        /// canceled.
        /// </summary>
        public Action<DismissableLayerEvent<Element>>? OnInteractOutside { get; set; }
        /// <summary>
        /// The content's children.
        /// </summary>
        public NodeList? Children { get; set; }
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // Opened again while still mounted: outside interactions recorded in the previous
            // cycle must not decide this one.
            if (ctx.Open && !_wasOpen)
                ResetOutsideInteraction();
            _wasOpen = ctx.Open;
            var shared = ctx.Shared;
            var modal = ctx.Modal;

            var content = new Div
            {
                Id = shared.ContentId,
                Role = Role.Dialog,
                TabIndex = -1,
                Children = Children ?? new(),
            };
            content.Attributes["aria-labelledby"] = shared.TitleId;
            content.Attributes["aria-describedby"] = shared.DescriptionId;
            // Omitted rather than set to false for a non-modal dialog.
            if (modal) content.Attributes["aria-modal"] = "true";
            content.Attributes["data-state"] = PartProps.OpenState(ctx.Open);
            PartProps.Apply(content, Class, Style, Attributes);

            // Every handler, including OnDismiss, is null while closed. A force-mounted but closed
            // content therefore ignores Escape and outside presses.
            var layer = new DismissableLayer
            {
                DisableOutsidePointerEvents = modal,
                OnEscapeKeyDown = ctx.Open ? OnEscapeKeyDown : null,
                OnPointerDownOutside = !ctx.Open ? null
                    : modal ? e =>
                    {
                        ModalPointerDownOutside(e);
                    }
                    : OnPointerDownOutside,
                OnFocusOutside = !ctx.Open ? null
                    : modal
                    ? e =>
                    {
                        OnFocusOutside?.Invoke(e);
                        // The user handler runs first but cannot let a focus change dismiss a
                        // modal.
                        e.PreventDefault();  // focus moving outside never dismisses a modal
                    }
                    : OnFocusOutside,
                OnInteractOutside = !ctx.Open ? null
                    : modal ? OnInteractOutside
                    : e =>
                    {
                        NonModalInteractOutside(e, shared);
                    },
                // Any dismissal that was not prevented closes the dialog.
                OnDismiss = ctx.Open ? _ => shared.SetOpen(false) : null,
                Children = new() { content },
            };

            // Looping follows the open state. Trapping needs both modal and open, so a non-modal
            // dialog can be tabbed out of.
            var focus = new FocusScope
            {
                Loop = ctx.Open,
                Trapped = modal && ctx.Open,
                OnMountAutoFocus = OnOpenAutoFocus,
                OnUnmountAutoFocus = e =>
                {
                    CloseAutoFocus(e, shared, modal);
                },
                Children = new() { layer },
            };

            // A modal locks page scrolling while mounted; a non-modal dialog leaves the page
            // behind it interactive.
            return new PresenceGate
            {
                Present = ctx.Open,
                ForceMount = ForceMount,
                Children = new()
                {
                    modal ? new ScrollLock { Children = new() { focus } } : focus,
                },
            };
        }

        /// <summary>
        /// Right clicks are ignored only if the user handler left the event unprevented. A left
        /// click outside still dismisses.
        /// </summary>
        private void ModalPointerDownOutside(DismissableLayerEvent<Element> e)
        {
            OnPointerDownOutside?.Invoke(e);
            // A right click outside does not dismiss a modal dialog.
            if (!e.DefaultPrevented && PartProps.IsRightClick(e)) e.PreventDefault();
        }

        /// <summary>
        /// User handler runs first and sees the event unprevented. The outside interaction is
        /// recorded before the trigger check below, so a press on the trigger also counts as an
        /// outside interaction for close focus.
        /// </summary>
        private void NonModalInteractOutside(DismissableLayerEvent<Element> e, OpenableShared shared)
        {
            OnInteractOutside?.Invoke(e);
            // Record the outside interaction so closing leaves the focus where it went.
            if (!e.DefaultPrevented)
            {
                _hasInteractedOutside = true;
                if (e.Reason == DismissReason.PointerDownOutside)
                    _hasPointerDownOutside = true;
            }

            // Clicking the trigger toggles the dialog; don't let the outside press also dismiss.
            if (e.Target is Element target && shared.TriggerElement is Element trigger
                && trigger.IsInclusiveAncestorOf(target))
                e.PreventDefault();

            // A focus move that follows an outside press is left to that press.
            if (e.Reason == DismissReason.FocusOutside && _hasPointerDownOutside)
                e.PreventDefault();
        }

        /// <summary>
        /// Runs when the focus scope unmounts. The user handler may cancel. Otherwise focus goes to
        /// the trigger unless a non-modal dialog saw an outside interaction in this cycle.
        /// </summary>
        private void CloseAutoFocus(FocusScopeAutoFocusEvent e, OpenableShared shared, bool modal)
        {
            OnCloseAutoFocus?.Invoke(e);
            if (!e.DefaultPrevented)
            {
                // Non-modal outside press already selected something: leave that focus alone.
                if (modal || !_hasInteractedOutside) shared.TriggerElement?.Focus();
                // Always prevented once handled here, so the scope's own return-focus step does
                // not run after the trigger, or nothing, was focused.
                e.PreventDefault();
            }
            // The next open starts without recorded outside interactions.
            ResetOutsideInteraction();
        }

        private void ResetOutsideInteraction()
        {
            _hasInteractedOutside = false;
            _hasPointerDownOutside = false;
        }

        protected override bool PropsEqual(Component other)
            => other is Content c
                && ForceMount == c.ForceMount
                && OnOpenAutoFocus == c.OnOpenAutoFocus
                && OnCloseAutoFocus == c.OnCloseAutoFocus
                && OnEscapeKeyDown == c.OnEscapeKeyDown
                && OnPointerDownOutside == c.OnPointerDownOutside
                && OnFocusOutside == c.OnFocusOutside
                && OnInteractOutside == c.OnInteractOutside
                && Equals(Children, c.Children)
                && Equals(Class, c.Class)
                && Equals(Style, c.Style)
                && Equals(Attributes, c.Attributes);

        protected override void AdoptProps(Component other)
        {
            var c = (Content)other;
            ForceMount = c.ForceMount;
            OnOpenAutoFocus = c.OnOpenAutoFocus;
            OnCloseAutoFocus = c.OnCloseAutoFocus;
            OnEscapeKeyDown = c.OnEscapeKeyDown;
            OnPointerDownOutside = c.OnPointerDownOutside;
            OnFocusOutside = c.OnFocusOutside;
            OnInteractOutside = c.OnInteractOutside;
            Children = c.Children;
            Class = c.Class;
            Style = c.Style;
            Attributes = c.Attributes;
        }
    }

    /// <summary>
    /// Dialog heading, linked to the content via aria-labelledby.
    /// </summary>
    public sealed class Title : Component
    {
        public NodeList? Children { get; set; } = new();
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // Id comes from shared state so Content's aria-labelledby resolves to this element.
            return PartProps.Apply(new UI.Text
            {
                Id = ctx.Shared.TitleId,
                Role = Role.Heading,
                Children = Children ?? new(),
            }, Class, Style, Attributes);
        }

        protected override bool PropsEqual(Component other)
            => other is Title t
                && Equals(Children, t.Children)
                && Equals(Class, t.Class)
                && Equals(Style, t.Style)
                && Equals(Attributes, t.Attributes);

        protected override void AdoptProps(Component other)
        {
            var t = (Title)other;
            Children = t.Children;
            Class = t.Class;
            Style = t.Style;
            Attributes = t.Attributes;
        }
    }

    /// <summary>
    /// Dialog description, linked to the content via aria-describedby.
    /// </summary>
    public sealed class Description : Component
    {
        public NodeList? Children { get; set; }
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            // No role is set. The link comes only from the shared description id that Content
            // references.
            return PartProps.Apply(new UI.Text
            {
                Id = ctx.Shared.DescriptionId,
                Children = Children ?? new(),
            }, Class, Style, Attributes);
        }

        protected override bool PropsEqual(Component other)
            => other is Description d
                && Equals(Children, d.Children)
                && Equals(Class, d.Class)
                && Equals(Style, d.Style)
                && Equals(Attributes, d.Attributes);

        protected override void AdoptProps(Component other)
        {
            var d = (Description)other;
            Children = d.Children;
            Class = d.Class;
            Style = d.Style;
            Attributes = d.Attributes;
        }
    }

    /// <summary>
    /// Closes the dialog when activated. Renders a button; with AsChild, it merges behavior and
    /// attributes into its single child instead.
    /// </summary>
    public sealed class Close : Component
    {
        public bool AsChild { get; set; }
        [CaptureUnmatchedAttributes]
        public AttributeDictionary? Attributes { get; set; }
        public NodeList? Children { get; set; } = new();
        public ClassValue Class { get; set; }
        public StyleValue Style { get; set; }

        protected override Node Build()
        {
            var ctx = Use<Context>();
            var close = new UI.Button
            {
                OnClick = PartProps.Internal(() => ctx.Shared.SetOpen(false)),
            };
            close.Attributes["type"] = "button";
            PartProps.Apply(close, Class, Style, Attributes);

            // Same single-child rule as Trigger. Without AsChild, the children go inside the
            // button.
            if (AsChild)
                return Slot.Merge(close, Slot.SingleChild(Children));

            close.Children = Children ?? new();
            return close;
        }

        protected override bool PropsEqual(Component other)
            => other is Close c
                && AsChild == c.AsChild
                && Equals(Children, c.Children)
                && Equals(Class, c.Class)
                && Equals(Style, c.Style)
                && Equals(Attributes, c.Attributes);

        protected override void AdoptProps(Component other)
        {
            var c = (Close)other;
            AsChild = c.AsChild;
            Children = c.Children;
            Class = c.Class;
            Style = c.Style;
            Attributes = c.Attributes;
        }
    }
}
