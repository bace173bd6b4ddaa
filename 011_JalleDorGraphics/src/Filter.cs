using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Graphics;

// ─────────────────────────────────────────────────────────────────────────────
//  Declarative composable filter chain that wraps layers. Operations apply in
//  order, and their outsets add up across the chain.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// An immutable, composable chain of image filter operations, applied by
/// value to layers via <see cref="LayerOptions.Filter"/>.
/// Equality and hashing are value based, and the collection-expression
/// builder lets call sites write a filter as a collection expression.
/// </summary>
[CollectionBuilder(typeof(FilterBuilder), nameof(FilterBuilder.Create))]
public sealed class Filter : IEquatable<Filter>
{
    /// <summary>
    /// Never null and never holds a null entry. The public constructors copy their input, so later
    /// changes to a caller's array or list do not reach the chain.
    /// </summary>
    private readonly FilterOperation[] _operations;

    /// <summary>
    /// Skips the copy when clone is false; only the shared Empty instance uses that, passing an
    /// empty array nothing else holds.
    /// </summary>
    private Filter(FilterOperation[] operations, bool clone) =>
        _operations = clone ? (FilterOperation[])operations.Clone() : operations;

    public Filter(ReadOnlySpan<FilterOperation> operations)
    {
        if (operations.Length == 0) { _operations = []; return; }
        var copy = new FilterOperation[operations.Length];
        for (int i = 0; i < copy.Length; i++)
            copy[i] = operations[i] ?? throw new ArgumentException("Null filter operation.", nameof(operations));
        _operations = copy;
    }

    public Filter(IReadOnlyList<FilterOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        if (operations.Count == 0) { _operations = []; return; }
        var copy = new FilterOperation[operations.Count];
        for (int i = 0; i < copy.Length; i++)
            copy[i] = operations[i] ?? throw new ArgumentException("Null filter operation.", nameof(operations));
        _operations = copy;
    }

    public IReadOnlyList<FilterOperation> Operations => _operations;

    public bool IsEmpty => _operations.Length == 0;

    /// <summary>Enumerates the operations in order; also what lets a collection expression build a Filter.</summary>
    public IEnumerator<FilterOperation> GetEnumerator() => ((IEnumerable<FilterOperation>)_operations).GetEnumerator();

    /// <summary>The shared identity filter.</summary>
    public static Filter Empty { get; } = new(Array.Empty<FilterOperation>(), clone: false);

    /// <summary>
    /// Accumulated worst-case outset of the whole chain: each operation adds its
    /// own outset, so chained blurs and shadows are not merged; 0 for
    /// point-only chains. Each side is capped at 1e7 so repeated additions
    /// cannot overflow float.
    /// </summary>
    public void GetOutset(out float left, out float top, out float right, out float bottom)
    {
        left = top = right = bottom = 0;
        foreach (FilterOperation op in _operations)
        {
            // Outsets add rather than take the maximum: two operations with left outsets 4 and 6
            // give 10.
            op.GetOutset(out float l, out float t, out float r, out float b);
            left = MathF.Min(left + l, 1e7f);
            top = MathF.Min(top + t, 1e7f);
            right = MathF.Min(right + r, 1e7f);
            bottom = MathF.Min(bottom + b, 1e7f);
        }
    }

    /// <summary>Grows <paramref name="rect"/> by the accumulated outset.</summary>
    public Rect Inflate(Rect rect)
    {
        GetOutset(out float l, out float t, out float r, out float b);
        return Rect.FromLTRB(
            rect.Left - l, rect.Top - t,
            rect.Right + r, rect.Bottom + b);
    }

    public bool Equals(Filter? o)
    {
        if (ReferenceEquals(this, o)) return true;
        // Order matters: the same operations in another order are unequal.
        if (o is null || o._operations.Length != _operations.Length) return false;
        for (int i = 0; i < _operations.Length; i++)
            if (!_operations[i].Equals(o._operations[i])) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Filter f && Equals(f);

    public override int GetHashCode()
    {
        // Seeding with the count and folding in order keeps the hash order-sensitive, matching
        // Equals.
        int h = _operations.Length;
        foreach (FilterOperation op in _operations)
            h = HashCodeCompat.Combine(h, op.GetHashCode());
        return h;
    }

    /// <summary>Space-joined operation forms, mirroring a CSS filter value.</summary>
    public override string ToString() => string.Join(" ", _operations);
}

/// <summary>
/// Collection-expression builder for <see cref="Filter"/>; empty spans map
/// to the shared <see cref="Filter.Empty"/>.
/// </summary>
public static class FilterBuilder
{
    /// <summary>
    /// Only empty input reuses Empty; any other span gets its own copy.
    /// </summary>
    public static Filter Create(ReadOnlySpan<FilterOperation> operations) =>
        operations.Length == 0 ? Filter.Empty : new Filter(operations);
}
