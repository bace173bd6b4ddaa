namespace JalleDor.UI;

/// <summary>
/// Description node that mounts its children in the root's overlay layer (<c>ele.md</c>
/// §9.19) — positioned absolutely against the viewport, painted on top, hit-tested before
/// the body. Identity is its source position; <see cref="ZOrder"/> changes move it among
/// the root's portals. Composition content needs it for every overlay surface that has to
/// escape its host's clip.
/// </summary>
public sealed class Portal : Node {
    /// <summary>
    /// Null until Children is read or assigned, so empty portals allocate no list. ChildrenOrNull
    /// exposes that null state without forcing allocation.
    /// </summary>
    private NodeList? _children;

    /// <summary>Initializes an empty portal.</summary>
    public Portal() { }

    /// <summary>Initializes a portal from an existing child collection.</summary>
    public Portal(NodeList children) => _children = children;

    /// <summary>Gets or initializes the retained child nodes.</summary>
    public NodeList Children { get => _children ??= new NodeList(); set => _children = value; }

    /// <summary>Returns portal children without allocating for an empty portal.</summary>
    internal NodeList? ChildrenOrNull => _children;

    /// <summary>
    /// Stacking among the root's portals; higher paints later (on top) and
    /// is hit-tested first. Ties keep mount order.
    /// </summary>
    public int ZOrder { get; set; }
}
