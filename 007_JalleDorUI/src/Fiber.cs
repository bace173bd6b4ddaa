using System.Runtime.CompilerServices;

namespace JalleDor.UI;

/// <summary>
/// The runtime instance of one element in the rendered tree. One per element of the (conceptual) tree.
/// The element tree is a pure immutable description; fibers are the long-lived mechanism, stable across
/// re-renders when the element's type and key match.
///
/// The per-kind typed accessors (Component, ElementNode, …) read as fib.Component etc.; each is an
/// aggressively-inlined cast of the one payload slot.
/// </summary>
internal sealed class Fiber
{
    public FiberKind Kind;
    public bool HadDuplicateKeys;
    // The element's type (component type, "div", "#text", FragmentType, …).
    public Type? Type;
    // null for unkeyed siblings.
    public object? Key;

    public Fiber? Parent;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<Fiber> Children = new();

    // The element this fiber was created from.
    public Element Element = null!;
    // Per-fiber payload; set/read through the single slot below, per-kind accessors type it at use.
    public FiberPayload Payload;
    /// <summary>
    /// All five accessors share this one slot: setting any of them replaces what another stored,
    /// and assigning null resets the slot to default for every kind.
    /// </summary>
    public ElementNode? ElementNode
    {
        // A getter yields null when the slot holds another kind, so null here means either an
        // empty slot or a payload of a different kind.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Payload.Value as ElementNode;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Payload = value is null ? default : new(value);
    }
    public TextNode? TextNode
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Payload.Value as TextNode;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Payload = value is null ? default : new(value);
    }
    public Fragment? FragmentNode
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Payload.Value as Fragment;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Payload = value is null ? default : new(value);
    }
    public Portal? PortalNode
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Payload.Value as Portal;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Payload = value is null ? default : new(value);
    }
    public Component? Component
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Payload.Value as Component;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Payload = value is null ? default : new(value);
    }

    // A "host" fiber owns a scene node.
    public bool IsHost => Kind is FiberKind.Element or FiberKind.Text or FiberKind.Root or FiberKind.Portal;

    // Monotonic render stamp: which render visited this fiber last.
    public long Stamp;

    // Position of this fiber in ordering.
    public int Ordinal;

    /// <summary>
    /// Example: kind Element, a type named Button and key 3 give "Element:Button#3". An unkeyed
    /// fiber drops the "#" part, and a null Type leaves the name empty.
    /// </summary>
    public override string ToString() =>
        Kind + ":" + Type?.Name + (Key == null ? "" : "#" + Key);
}
