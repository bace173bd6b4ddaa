using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Describes one component instance in the tree. Only <see cref="Id"/> and
/// <see cref="Type"/> are required; the rest are optional.
/// </summary>
public sealed class ComponentNodeInfo
{
    /// <summary>
    /// Only id and type are fixed here. RootNodeId and ChildCount stay 0 and Children stays null
    /// unless set, and ChildCount may be given without Children.
    /// </summary>
    public ComponentNodeInfo(long id, string type)
    {
        Id = id;
        Type = type ?? throw new ArgumentNullException(nameof(type));
    }

    /// <summary>Stable id for this component instance.</summary>
    public long Id { get; }

    /// <summary>The component's type name.</summary>
    public string Type { get; }

    /// <summary>Optional local key/identifier.</summary>
    public string? Key { get; set; }

    /// <summary>Root tree node id of this component, when known.</summary>
    public long RootNodeId { get; set; }

    /// <summary>Source location of the component when it can be resolved.</summary>
    public SourceLocation? Source { get; set; }

    /// <summary>Number of direct child components, when known.</summary>
    public int ChildCount { get; set; }

    /// <summary>Child components, when included.</summary>
    public IReadOnlyList<ComponentNodeInfo>? Children { get; set; }
}
