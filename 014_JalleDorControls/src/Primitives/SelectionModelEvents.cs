using System;
using System.Collections.Generic;

namespace JalleDor.Controls.Primitives;

/// <summary>Payload for <see cref="SelectionModel{T}.SelectionChanged"/>.</summary>
public sealed class SelectionModelSelectionChangedEventArgs<T> : EventArgs
{
    /// <summary>
    /// Stores the four lists as given, without copying. Each item list must match its index list
    /// position for position.
    /// </summary>
    internal SelectionModelSelectionChangedEventArgs(IReadOnlyList<int> selectedIndexes, IReadOnlyList<int> deselectedIndexes, IReadOnlyList<T> selectedItems, IReadOnlyList<T> deselectedItems)
    {
        SelectedIndexes = selectedIndexes;
        DeselectedIndexes = deselectedIndexes;
        SelectedItems = selectedItems;
        DeselectedItems = deselectedItems;
    }

    /// <summary>Indexes that were selected.</summary>
    public IReadOnlyList<int> SelectedIndexes { get; }

    /// <summary>Indexes that were deselected.</summary>
    public IReadOnlyList<int> DeselectedIndexes { get; }

    /// <summary>Items in <see cref="SelectedIndexes"/> order.</summary>
    public IReadOnlyList<T> SelectedItems { get; }

    /// <summary>Items in <see cref="DeselectedIndexes"/> order.</summary>
    public IReadOnlyList<T> DeselectedItems { get; }
}

/// <summary>Payload for <see cref="SelectionModel{T}.IndexesChanged"/>.</summary>
public sealed class SelectionModelIndexesChangedEventArgs : EventArgs
{
    /// <summary>
    /// Neither value is checked, so a zero Delta or a negative StartIndex is passed through
    /// unchanged.
    /// </summary>
    internal SelectionModelIndexesChangedEventArgs(int startIndex, int delta)
    {
        StartIndex = startIndex;
        Delta = delta;
    }

    /// <summary>The starting index of the change.</summary>
    public int StartIndex { get; }

    /// <summary>The offset (negative = removed, positive = inserted).</summary>
    public int Delta { get; }
}
