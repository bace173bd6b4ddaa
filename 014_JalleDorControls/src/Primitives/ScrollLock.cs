using System;
using System.Collections.Generic;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Prevents document and nested scrolling while enabled without adding a DOM
/// element of its own.
/// </summary>
public sealed class ScrollLock : Component
{
    /// <summary>Gets or sets whether scrolling is locked.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Gets the rendered subtree.</summary>
    public NodeList Children { get; set; } = null!;

    private IDisposable? _lock;

    /// <inheritdoc/>
    protected override Node Build()
    {
        // Depends only on Enabled. Changing Children neither releases nor retakes the lock.
        UseEffect(() =>
        {
            // Nothing is locked while disabled or before the component has a root.
            if (!Enabled || Root is null)
            {
                return null;
            }
            var scopeSource = DismissableLayer.FirstElement(this);
            var token = Root.LockScroll(scopeSource);
            _lock = token;
            return () =>
            {
                token.Dispose();
                // Only clears _lock when it is still this token, so a late cleanup cannot hide a
                // lock taken after it.
                if (ReferenceEquals(_lock, token))
                {
                    _lock = null;
                }
            };
        }, Enabled);

        // A fragment, so no element of its own is added around the children.
        return new Fragment(Children ?? []);
    }

    /// <summary>Gets whether this node currently owns an active scroll lock.</summary>
    public bool IsLocked => _lock is not null;

    /// <inheritdoc/>
    protected override bool PropsEqual(Component other) => other is ScrollLock o &&
        EqualityComparer<bool>.Default.Equals(Enabled, o.Enabled) &&
        EqualityComparer<NodeList>.Default.Equals(Children, o.Children);

    /// <inheritdoc/>
    protected override void AdoptProps(Component other)
    {
        var o = (ScrollLock)other;
        Enabled = o.Enabled;
        Children = o.Children;
    }
}
