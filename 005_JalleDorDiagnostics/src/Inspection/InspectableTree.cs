using System.Collections.Generic;
using JalleDor.Diagnostics.Protocol;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Host-side implementation point for inspecting a render tree. Node ids
/// are chosen by the implementation and must stay stable for as long as the
/// node exists.
/// </summary>
public abstract class InspectableTree
{
    /// <summary>
    /// Set internally on attach and null until then. Target exposes it read-only.
    /// </summary>
    internal DevToolsTarget? Owner;

    /// <summary>The target this tree belongs to, set when attached.</summary>
    public DevToolsTarget? Target => Owner;

    /// <summary>The id of the tree's root node.</summary>
    public abstract long RootId { get; }

    /// <summary>Describes one node, or null if the id is unknown.</summary>
    public abstract InspectableNodeInfo? DescribeNode(long nodeId);

    /// <summary>
    /// Appends this node's children in document order. Returns false if the node
    /// is unknown.
    /// </summary>
    public abstract bool GetChildren(long nodeId, List<long> children);

    /// <summary>Geometry for highlighting, or null if the node has no layout.</summary>
    public abstract BoxModelInfo? GetBoxModel(long nodeId);

    /// <summary>
    /// Appends every node matching a CSS selector within the scope node, in
    /// document order.
    /// </summary>
    public abstract void QuerySelectorAll(long scopeNodeId, string selector, List<long> results);

    /// <summary>
    /// The first node matching a CSS selector within the scope node, or 0 if none
    /// matches.
    /// </summary>
    public virtual long QuerySelector(long scopeNodeId, string selector)
    {
        // The default collects every match and keeps the first. A node with id 0 could not be told
        // apart from no match.
        var matches = new List<long>();
        QuerySelectorAll(scopeNodeId, selector, matches);
        return matches.Count > 0 ? matches[0] : 0;
    }

    /// <summary>Whether the node is known to this tree.</summary>
    public virtual bool ContainsNode(long nodeId) => DescribeNode(nodeId) is not null;

    /// <summary>
    /// The node under a point, or 0 if nothing is hit. With
    /// <paramref name="ignorePointerEvents"/> set, skip nodes that do not accept
    /// input.
    /// </summary>
    public virtual long GetNodeAt(Point point, bool ignorePointerEvents)
        => throw new System.NotSupportedException("Hit testing is not supported by this tree.");

    /// <summary>Scrolls the node into view. Returns false if the node cannot be scrolled to.</summary>
    public virtual bool ScrollIntoView(long nodeId)
        => throw new System.NotSupportedException("Scrolling nodes into view is not supported by this tree.");

    /// <summary>Moves keyboard focus to the node. Returns false if unknown or not focusable.</summary>
    public virtual bool Focus(long nodeId)
        => throw new System.NotSupportedException("Focusing nodes is not supported by this tree.");

    /// <summary>Layout details of the node.</summary>
    public virtual LayoutInfo? GetLayoutInfo(long nodeId)
        => throw new System.NotSupportedException("Layout information is not supported by this tree.");

    /// <summary>
    /// Sets one attribute. Returns false if the node is unknown or refuses the change.
    /// </summary>
    public virtual bool SetAttribute(long nodeId, string name, string value)
        => throw new System.NotSupportedException("Editing attributes is not supported by this tree.");

    /// <summary>Sets the whole class list.</summary>
    public virtual bool SetClasses(long nodeId, IReadOnlyList<string> classes)
        => throw new System.NotSupportedException("Editing classes is not supported by this tree.");

    /// <summary>Reports a new child.</summary>
    public void NotifyChildInserted(long parentId, long childId, long beforeId = 0)
    {
        // Notifications may be called at any time. They do nothing unless TryGetDomain finds an
        // enabled tree domain.
        if (TryGetDomain(out var target, out var domain)) domain!.OnChildInserted(target, parentId, childId, beforeId);
    }

    public void NotifyChildRemoved(long parentId, long childId)
    {
        if (TryGetDomain(out var target, out var domain)) domain!.OnChildRemoved(target, parentId, childId);
    }

    public void NotifyChildMoved(long parentId, long childId, long beforeId = 0)
    {
        if (TryGetDomain(out var target, out var domain)) domain!.OnChildMoved(target, parentId, childId, beforeId);
    }

    public void NotifyAttributeChanged(long nodeId, string name)
    {
        // The name is checked before the domain lookup, so a null name throws even when nothing is
        // listening.
        if (name is null) throw new System.ArgumentNullException(nameof(name));
        if (TryGetDomain(out var target, out var domain))
            domain!.OnNodeChanged(target, nodeId, TreeDevToolsDomain.ChangeKind.Attribute, name);
    }

    public void NotifyTextChanged(long nodeId)
    {
        if (TryGetDomain(out var target, out var domain))
            domain!.OnNodeChanged(target, nodeId, TreeDevToolsDomain.ChangeKind.Text, null);
    }

    public void NotifyPseudoStatesChanged(long nodeId)
    {
        if (TryGetDomain(out var target, out var domain))
            domain!.OnNodeChanged(target, nodeId, TreeDevToolsDomain.ChangeKind.PseudoStates, null);
    }

    /// <summary>For wholesale replacements when per-node changes would be noisier than a reload.</summary>
    public void NotifyDocumentUpdated()
    {
        if (TryGetDomain(out var target, out var domain)) domain!.OnDocumentUpdated(target);
    }

    private bool TryGetDomain(out DevToolsTarget? target, out TreeDevToolsDomain? domain)
    {
        target = Owner;
        domain = null;
        // The feature flag is tested first, so the target's agent is not read while diagnostics
        // are off.
        var d = DiagnosticsFeature.IsEnabled ? target?.Agent?.Tree : null;
        if (d is null || !d.IsEnabled) return false;
        // domain is non-null whenever this returns true, which is why callers use domain!.
        domain = d;
        return true;
    }
}
