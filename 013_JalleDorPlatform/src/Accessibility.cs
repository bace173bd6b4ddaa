/*
 * Describes an accessibility tree as flat snapshots linked by id, and defines the bridge that
 * carries it to a platform adapter and carries action requests back. Each
 * AccessibilityNodeSnapshot refers to other nodes only by string id (parent, children,
 * labelled-by, controls, described-by). AccessibilitySnapshot.Find resolves an id by scanning its
 * node list. A bridge gets snapshots either from its SnapshotFactory or through Update. A subclass
 * reports user actions through RaiseActionRequested, which notifies the event first and then asks
 * the handler for the result.
 */
namespace JalleDor.Platform;

using System;
using System.Collections.Generic;

/// <summary>
/// Text editing state attached to a node through AccessibilityNodeSnapshot.Text; positions are
/// plain ints and are not range-checked here.
/// </summary>
public sealed class AccessibilityTextSnapshot
{
    public string Value { get; set; } = "";
    public int SelectionStart { get; set; }
    public int SelectionEnd { get; set; }
    public string SelectedText { get; set; } = "";
    public int SelectionAnchor { get; set; }
    public int SelectionFocus { get; set; }
    public bool IsComposing { get; set; }
    public int CompositionStart { get; set; }
    public string CompositionText { get; set; } = "";
    public int CompositionSelectionStart { get; set; }
    public int CompositionSelectionEnd { get; set; }
}

public sealed class AccessibilityNodeSnapshot
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Value { get; set; }
    public IReadOnlyList<string> States { get; set; } = Array.Empty<string>();
    public IReadOnlyList<AccessibilityActionKind> Actions { get; set; } = Array.Empty<AccessibilityActionKind>();
    public Rect Bounds { get; set; }
    public string? ParentId { get; set; }
    public IReadOnlyList<string> ChildIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> LabelledBy { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Controls { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> DescribedBy { get; set; } = Array.Empty<string>();
    public AccessibilityPoliteness LiveRegion { get; set; }
    public int? HeadingLevel { get; set; }
    public int? PosInSet { get; set; }
    public int? SetSize { get; set; }
    public AccessibilityTextSnapshot? Text { get; set; }
}

public sealed class AccessibilitySnapshot
{
    public long Version { get; set; }
    public string? RootId { get; set; }
    public IReadOnlyList<AccessibilityNodeSnapshot> Nodes { get; set; } = Array.Empty<AccessibilityNodeSnapshot>();

    /// <summary>
    /// Linear, ordinal, case-sensitive search; with duplicate ids the first node in list order
    /// wins, and a null id or no match returns null.
    /// </summary>
    public AccessibilityNodeSnapshot? Find(string id)
    {
        if (id == null)
            return null;
        for (int i = 0; i < Nodes.Count; i++)
            if (string.Equals(Nodes[i].Id, id, StringComparison.Ordinal))
                return Nodes[i];
        return null;
    }
}

public sealed class AccessibilityActionRequest
{
    public AccessibilityActionRequest(string nodeId, AccessibilityActionKind action, string? value = null)
    {
        // A null node id throws at construction, so NodeId is never null; the value stays
        // optional.
        NodeId = nodeId ?? throw new ArgumentNullException(nameof(nodeId));
        Action = action;
        Value = value;
    }

    public string NodeId { get; }
    public AccessibilityActionKind Action { get; }
    public string? Value { get; }
}

/// <summary>The platform-side accessibility adapter protocol. A platform's accessibility controller implements this.</summary>
public abstract class AccessibilityBridge
{
    /// <summary>Pull callback set by the owning controller.</summary>
    public Func<AccessibilitySnapshot>? SnapshotFactory { get; set; }

    /// <summary>Handler for action requests; when attached, its result decides whether a request was handled.</summary>
    public Func<AccessibilityActionRequest, bool>? ActionHandler { get; set; }

    public virtual bool NeedsUpdates => true;

    /// <summary>Push a snapshot into the bridge.</summary>
    public abstract void Update(AccessibilitySnapshot snapshot);

    public event Action<AccessibilityActionRequest>? ActionRequested;

    /// <summary>Raise an action request: notifies <see cref="ActionRequested"/>, then returns the result of
    /// <see cref="ActionHandler"/>, or whether any event handler was attached when there is no handler.</summary>
    protected bool RaiseActionRequested(AccessibilityActionRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // Captured before invoking, so the fallback result reflects whether anyone was subscribed
        // at call time.
        var handled = ActionRequested != null;
        ActionRequested?.Invoke(request);
        // The handler's answer overrides subscribers: with a subscriber and a handler returning
        // false the result is false, with only a subscriber it is true, and with neither it is
        // false.
        return ActionHandler?.Invoke(request) ?? handled;
    }
}
