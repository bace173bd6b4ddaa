using System;
using System.Collections.Generic;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>
/// Records native-view attach operations without creating any OS control.
/// Transactions are counted too, so tests can assert begin/end pairing.
/// </summary>
public sealed class HeadlessNativeViewHostManager : NativeViewHostManager
{
    private readonly List<HeadlessNativeViewSlot> _slots = new();

    /// <summary>Gets or sets whether this manager reports itself as enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Gets every slot attached through this manager.</summary>
    public IReadOnlyList<HeadlessNativeViewSlot> Slots => _slots;

    /// <summary>Gets slots that were attached and not yet detached.</summary>
    public IReadOnlyList<HeadlessNativeViewSlot> ActiveSlots
    {
        get
        {
            // Built fresh on each read. A slot counts as active until it is disposed.
            var active = new List<HeadlessNativeViewSlot>();
            for (int i = 0; i < _slots.Count; i++)
            {
                if (!_slots[i].IsDisposed)
                {
                    active.Add(_slots[i]);
                }
            }

            return active;
        }
    }

    /// <summary>Gets how many transactions ended.</summary>
    public int TransactionCount { get; private set; }

    /// <summary>Gets whether a transaction is currently open.</summary>
    public bool InTransaction { get; private set; }

    /// <inheritdoc />
    public override NativeViewSlot Attach(NativeViewHandle handle)
    {
        // Attach works even when Enabled is false, and both inside and outside a transaction.
        HeadlessNativeViewSlot slot = new(this, handle);
        _slots.Add(slot);
        return slot;
    }

    /// <inheritdoc />
    public override void BeginLayoutTransaction()
    {
        // Transactions do not nest: a second Begin before End throws.
        if (InTransaction)
        {
            throw new InvalidOperationException("Layout transaction already open.");
        }

        InTransaction = true;
    }

    /// <inheritdoc />
    public override void EndLayoutTransaction()
    {
        if (!InTransaction)
        {
            throw new InvalidOperationException("No active layout transaction.");
        }

        // TransactionCount counts only completed Begin/End pairs. A transaction left open is not
        // counted.
        InTransaction = false;
        TransactionCount++;
    }
}
