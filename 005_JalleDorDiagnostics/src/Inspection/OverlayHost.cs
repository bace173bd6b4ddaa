using System;
using JalleDor.Diagnostics.Protocol;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Host-side implementation point for drawing inspection highlights and for
/// click-to-inspect.
/// </summary>
public abstract class OverlayHost
{
    /// <summary>
    /// Set internally on attach and null until then. Target exposes it read-only.
    /// </summary>
    internal DevToolsTarget? Owner;

    /// <summary>The target this overlay observes, set when attached.</summary>
    public DevToolsTarget? Target => Owner;

    /// <summary>Highlights the node's box.</summary>
    public abstract bool HighlightNode(long nodeId, HighlightConfig config);
    public abstract void HideHighlight();
    public abstract void SetInspectMode(InspectMode mode);

    /// <summary>Replaces the persistent overlays; see <see cref="OverlayShowOptions"/>.</summary>
    public virtual void SetShowOptions(OverlayShowOptions options)
        => throw new NotSupportedException("Showing overlay options is not supported by this overlay.");

    /// <summary>Reports a node that inspect mode resolved to on click.</summary>
    public void NotifyNodePicked(long nodeId)
    {
        // Dropped unless diagnostics are enabled and the owner's overlay domain is attached and
        // enabled.
        if (TryGetDomain(out var target, out var domain)) domain!.OnNodePicked(target, nodeId);
    }

    /// <summary>Reports that the user dismissed inspect mode without picking a node.</summary>
    public void NotifyInspectModeCanceled()
    {
        if (TryGetDomain(out var target, out var domain)) domain!.OnInspectModeCanceled(target);
    }

    private bool TryGetDomain(out DevToolsTarget? target, out OverlayDevToolsDomain? domain)
    {
        target = Owner;
        domain = null;
        // Same gating as the tree: the feature flag is checked before the owner's agent is read.
        var d = DiagnosticsFeature.IsEnabled ? target?.Agent?.Overlay : null;
        if (d is null || !d.IsEnabled) return false;
        domain = d;
        return true;
    }
}
