using System.Collections.Generic;

namespace JalleDor.UI.Accessibility;

/// <summary>
/// Informs an attached accessibility consumer that the accessibility tree
/// changed in some way. Events carry only the delta — a consumer that needs
/// full context reads the new tree snapshot for the affected node.
/// </summary>
public abstract record AccessibilityEvent(long Version, string? NodeId)
{
    /// <summary>
    /// Sealing this override stops derived records from generating their own ToString, so every
    /// event prints through this switch. The switch has no fallback arm: a new event type without
    /// its own arm here makes ToString throw SwitchExpressionException. Null focus ids print as
    /// "-", so focus arriving from nowhere reads "FocusChanged - -&gt; n1". A null name, value or
    /// text prints as empty quotes. Structure changes show only counts, for example "+2 -0".
    /// </summary>
    public sealed override string ToString() => this switch
    {
        FocusChangedAccessibilityEvent focus =>
            $"FocusChanged {focus.PreviousNodeId ?? "-"} -> {focus.NodeId ?? "-"}",
        NameChangedAccessibilityEvent name =>
            $"NameChanged {name.NodeId} \"{name.PreviousName}\" -> \"{name.Name}\"",
        ValueChangedAccessibilityEvent value =>
            $"ValueChanged {value.NodeId} \"{value.PreviousValue}\" -> \"{value.Value}\"",
        StructureChangedAccessibilityEvent structure =>
            $"StructureChanged +{structure.AddedNodeIds.Count} -{structure.RemovedNodeIds.Count}",
        AnnouncementAccessibilityEvent announcement =>
            $"Announcement {announcement.Politeness} \"{announcement.Text}\"",
    };
}

/// <summary>
/// Focus moved from one node to another.
/// </summary>
public sealed record FocusChangedAccessibilityEvent(long Version, string? NodeId, string? PreviousNodeId)
    : AccessibilityEvent(Version, NodeId);

/// <summary>
/// The accessible name of a node changed.
/// </summary>
public sealed record NameChangedAccessibilityEvent(
    long Version,
    string NodeId,
    string? PreviousName,
    string? Name) : AccessibilityEvent(Version, NodeId);

/// <summary>
/// The value of a node changed.
/// </summary>
public sealed record ValueChangedAccessibilityEvent(
    long Version,
    string NodeId,
    string? PreviousValue,
    string? Value) : AccessibilityEvent(Version, NodeId);

/// <summary>
/// The accessibility tree structure changed — nodes were added and/or
/// removed.
/// </summary>
public sealed record StructureChangedAccessibilityEvent(
    long Version,
    IReadOnlyList<string> AddedNodeIds,
    IReadOnlyList<string> RemovedNodeIds) : AccessibilityEvent(Version, NodeId: null);

/// <summary>
/// A one-shot status announcement for assistive technology consumers.
/// </summary>
/// <remarks>
/// <see cref="Politeness"/> tells the consumer how urgently the
/// <see cref="Text"/> should be conveyed.
/// </remarks>
public sealed record AnnouncementAccessibilityEvent(
    long Version,
    string NodeId,
    AccessibilityLiveRegion Politeness,
    string? Text) : AccessibilityEvent(Version, NodeId);
