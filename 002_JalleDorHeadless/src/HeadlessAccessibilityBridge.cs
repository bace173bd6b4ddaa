using System.Collections.Generic;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>Records accessibility snapshots and action requests in memory.</summary>
public sealed class HeadlessAccessibilityBridge : AccessibilityBridge
{
    private readonly List<AccessibilityActionRequest> _requests = new();

    /// <summary>Gets the last snapshot received.</summary>
    public AccessibilitySnapshot? LastSnapshot { get; private set; }

    /// <summary>Gets the number of snapshots received.</summary>
    public int UpdateCount { get; private set; }

    /// <summary>Gets recorded action requests.</summary>
    public IReadOnlyList<AccessibilityActionRequest> Requests => _requests;

    /// <inheritdoc />
    public override void Update(AccessibilitySnapshot snapshot)
    {
        // A null snapshot throws before anything changes, so LastSnapshot and UpdateCount stay in
        // step.
        LastSnapshot = snapshot ?? throw new global::System.ArgumentNullException(nameof(snapshot));
        UpdateCount++;
    }

    /// <summary>Finds a node in the current snapshot.</summary>
    public AccessibilityNodeSnapshot? Find(string id) => LastSnapshot?.Find(id);

    /// <summary>Raises an accessibility action request.</summary>
    public bool Perform(AccessibilityActionKind action, string nodeId, string? value = null)
    {
        // A null id returns false without recording or raising anything, so Requests never holds a
        // null id.
        if (nodeId is null)
        {
            return false;
        }

        // The request is recorded before it is raised, so it stays in Requests even when no
        // handler accepts it.
        AccessibilityActionRequest request = new(nodeId, action, value);
        _requests.Add(request);
        return RaiseActionRequested(request);
    }

    /// <summary>Clears recorded requests.</summary>
    public void ClearRequests() => _requests.Clear();
}
