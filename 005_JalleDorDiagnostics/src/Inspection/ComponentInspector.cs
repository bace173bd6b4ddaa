using System.Collections.Generic;
using JalleDor.Diagnostics.Protocol;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Host-side implementation point for inspecting the component tree, state, and
/// props behind a running UI.
/// </summary>
public abstract class ComponentInspector
{
    /// <summary>
    /// Set internally on attach and null until then. Target exposes it read-only.
    /// </summary>
    internal DevToolsTarget? Owner;

    /// <summary>The target this inspector observes, set when attached.</summary>
    public DevToolsTarget? Target => Owner;

    /// <summary>
    /// Returns the component tree to <paramref name="depth"/>
    /// (<c>-1</c> for the full tree), or null if no such tree exists.
    /// </summary>
    public abstract IReadOnlyList<ComponentNodeInfo>? GetTree(int depth = -1);

    /// <summary>Returns one component's state as displayable values, or null if unknown.</summary>
    public abstract IReadOnlyList<ComponentValueInfo>? GetState(long componentId);

    /// <summary>Returns one component's props as displayable values, or null if unknown.</summary>
    public abstract IReadOnlyList<ComponentValueInfo>? GetProps(long componentId);

    /// <summary>The source location of a component, or null if unknown.</summary>
    public virtual SourceLocation? GetSourceLocation(long componentId) => null;

    /// <summary>Whether the component is known to this inspector.</summary>
    public virtual bool ContainsComponent(long componentId)
    {
        // The default may call both GetState and GetProps. Override it when a direct lookup is
        // cheaper.
        return GetState(componentId) is not null || GetProps(componentId) is not null;
    }
}
