using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// The closed set of event-handler slots on an element node, keyed by wire
/// name. Each slot can copy a handler from one node to another, merge a slot
/// node's handler into a target by chaining, or compose an external handler
/// into a target's slot.
/// </summary>
internal abstract class EventSlots {
    /// <summary>Every slot the composites and bindings know, in binding order.</summary>
    public static readonly EventSlots[] All = [
        // Pointer
        new Slot<PointerEvent>("onclick",              n => n.OnClick,              (n, h) => n.OnClick = h),
        new Slot<PointerEvent>("onpointerdown",        n => n.OnPointerDown,        (n, h) => n.OnPointerDown = h),
        new Slot<PointerEvent>("onpointerup",          n => n.OnPointerUp,          (n, h) => n.OnPointerUp = h),
        new Slot<PointerEvent>("onpointermove",        n => n.OnPointerMove,        (n, h) => n.OnPointerMove = h),
        new Slot<PointerEvent>("onpointerenter",       n => n.OnPointerEnter,       (n, h) => n.OnPointerEnter = h),
        new Slot<PointerEvent>("onpointerleave",       n => n.OnPointerLeave,       (n, h) => n.OnPointerLeave = h),
        new Slot<PointerEvent>("onpointercancel",      n => n.OnPointerCancel,      (n, h) => n.OnPointerCancel = h),
        // Key
        new Slot<KeyEvent>("onkeydown",                n => n.OnKeyDown,            (n, h) => n.OnKeyDown = h),
        new Slot<KeyEvent>("onkeyup",                  n => n.OnKeyUp,              (n, h) => n.OnKeyUp = h),
        // Focus
        new Slot<FocusEvent>("onfocus",                n => n.OnFocus,              (n, h) => n.OnFocus = h),
        new Slot<FocusEvent>("onblur",                 n => n.OnBlur,               (n, h) => n.OnBlur = h),
        new Slot<FocusEvent>("onfocusin",              n => n.OnFocusIn,            (n, h) => n.OnFocusIn = h),
        new Slot<FocusEvent>("onfocusout",             n => n.OnFocusOut,           (n, h) => n.OnFocusOut = h),
        // Synthesized gestures
        new Slot<TapEvent>("ontap",                    n => n.OnTap,                (n, h) => n.OnTap = h),
        new Slot<PanEvent>("onpan",                    n => n.OnPan,                (n, h) => n.OnPan = h),
        new Slot<LongPressEvent>("onlongpress",        n => n.OnLongPress,          (n, h) => n.OnLongPress = h),
        new Slot<DoubleTapEvent>("ondoubletap",        n => n.OnDoubleTap,          (n, h) => n.OnDoubleTap = h),
        new Slot<SwipeEvent>("onswipe",                n => n.OnSwipe,              (n, h) => n.OnSwipe = h),
        new Slot<PinchEvent>("onpinch",                n => n.OnPinch,              (n, h) => n.OnPinch = h),
        new Slot<RotateEvent>("onrotate",              n => n.OnRotate,             (n, h) => n.OnRotate = h),
        new Slot<EdgeSwipeEvent>("onedgeswipe",        n => n.OnEdgeSwipe,          (n, h) => n.OnEdgeSwipe = h),
        new Slot<ScrollEvent>("onscroll",              n => n.OnScroll,             (n, h) => n.OnScroll = h),
        new Slot<WheelEvent>("onwheel",                n => n.OnWheel,              (n, h) => n.OnWheel = h),
        // Tunnel-phase (capture) slots
        new Slot<PointerEvent>("onclickcapture",       n => n.OnClickCapture,       (n, h) => n.OnClickCapture = h),
        new Slot<PointerEvent>("onpointerdowncapture", n => n.OnPointerDownCapture, (n, h) => n.OnPointerDownCapture = h),
        new Slot<PointerEvent>("onpointerupcapture",   n => n.OnPointerUpCapture,   (n, h) => n.OnPointerUpCapture = h),
        new Slot<PointerEvent>("onpointermovecapture", n => n.OnPointerMoveCapture, (n, h) => n.OnPointerMoveCapture = h),
        new Slot<KeyEvent>("onkeydowncapture",         n => n.OnKeyDownCapture,     (n, h) => n.OnKeyDownCapture = h),
        new Slot<KeyEvent>("onkeyupcapture",           n => n.OnKeyUpCapture,       (n, h) => n.OnKeyUpCapture = h),
    ];

    /// <summary>
    /// Static fields initialize in textual order, so this must stay below All. Placed above it,
    /// CreateIndex would iterate a null array and the type initializer would throw.
    /// </summary>
    private static readonly Dictionary<string, EventSlots> s_byName = CreateIndex();

    private static Dictionary<string, EventSlots> CreateIndex() {
        // Lookup ignores case, so "onClick" and "ONCLICK" find the same slot. Assigning through
        // the indexer means a duplicated name never throws; the later entry in All wins.
        Dictionary<string, EventSlots> dictionary = new(StringComparer.OrdinalIgnoreCase);
        foreach (EventSlots slot in All) {
            dictionary[slot.Name] = slot;
        }

        return dictionary;
    }

    /// <summary>
    /// Each slot captures a typed getter and setter, so callers can move handlers between nodes by
    /// name without knowing the event type.
    /// </summary>
    private sealed class Slot<T> : EventSlots
        where T : Event {
        private readonly Func<ElementNode, Action<T>?> _get;
        private readonly Action<ElementNode, Action<T>?> _set;

        public Slot(string name, Func<ElementNode, Action<T>?> get, Action<ElementNode, Action<T>?> set)
            : base(name) {
            _get = get;
            _set = set;
        }

        public override void Copy(ElementNode from, ElementNode to) {
            Action<T>? handler = _get(from);
            // A null source handler leaves the target's current handler in place rather than
            // clearing it.
            if (handler is not null) {
                _set(to, handler);
            }
        }

        public override void MergeSlot(ElementNode slot, ElementNode target) {
            Action<T>? incoming = _get(slot);
            // With no handler on the slot node, the target stays untouched and Chain is never
            // called.
            if (incoming is null) {
                return;
            }

            // The target's existing handler goes first and the incoming one second. Swapping them
            // changes the order the handlers are chained in.
            _set(target, EventComposition.Chain(_get(target), incoming));
        }

        public override bool ComposeExternal(ElementNode target, object handler) {
            // Action<T> is contravariant, so a handler declared for a base type such as
            // Action<Event> also matches the first arm. A parameterless Action is adapted by
            // discarding the event. Any other shape, including a handler for a different event
            // type, yields null.
            Action<T>? incoming = handler switch {
                Action<T> typed => typed,
                Action untyped => _ => untyped(),
                _ => null,
            };
            if (incoming is null) {
                return false;
            }

            // Unlike MergeSlot, the external handler is passed first and the target's existing
            // handler second.
            _set(target, EventComposition.Compose(incoming, _get(target)));
            return true;
        }
    }

    protected EventSlots(string name) {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Finds a slot by wire name.
    /// </summary>
    public static EventSlots? Find(string name) =>
        s_byName.TryGetValue(name, out EventSlots? slot) ? slot : null;

    /// <summary>
    /// Copies the source's handler for this slot onto the target, replacing the
    /// target's handler. Nothing changes when the source has no handler.
    /// </summary>
    public abstract void Copy(ElementNode from, ElementNode to);

    /// <summary>
    /// Merges the handler of the slot node into the target by chaining it after
    /// the target's existing handler.
    /// </summary>
    public abstract void MergeSlot(ElementNode slot, ElementNode target);

    /// <summary>
    /// Composes a consumer handler, typed or parameterless, into the target's
    /// slot. Returns false when the handler has neither shape.
    /// </summary>
    public abstract bool ComposeExternal(ElementNode target, object handler);
}
