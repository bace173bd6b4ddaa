using System.Collections.Generic;
using System.Threading.Tasks;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>
/// Records drags in memory and returns a configurable effect, so tests can assert what a
/// drag source offered and react without a real OS drag loop (which a headless backend cannot run).
/// </summary>
public sealed class HeadlessDragSource : DragSource
{
    private readonly List<HeadlessDragStarted> _starts = new();

    /// <summary>Gets or sets the effect a started drag resolves to.</summary>
    public DragDropEffects Result { get; set; } = DragDropEffects.Copy;

    /// <summary>Optional: computes the effect dynamically from the payload. Takes precedence over <see cref="Result"/>.</summary>
    public global::System.Func<DataTransfer, DragDropEffects, DragDropEffects>? Handler { get; set; }

    /// <summary>Gets every drag started through <see cref="StartDragAsync"/>.</summary>
    public IReadOnlyList<HeadlessDragStarted> Starts => _starts;

    /// <summary>Gets the number of drags started.</summary>
    public int StartCount => _starts.Count;

    /// <inheritdoc />
    public override Task<DragDropEffects> StartDragAsync(DataTransfer data, DragDropEffects allowedEffects)
    {
        if (data is null)
        {
            throw new global::System.ArgumentNullException(nameof(data));
        }

        // The start is recorded before Handler runs, so a throwing Handler still leaves it in
        // Starts.
        _starts.Add(new HeadlessDragStarted(data, allowedEffects));
        DragDropEffects effect = Handler is null ? Result : Handler(data, allowedEffects);
        // The effect is clipped to what the source allowed and to the Copy, Move and Link bits. For example,
        // Result = Copy with allowedEffects = Move resolves to zero.
        return Task.FromResult(effect & (allowedEffects & (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link)));
    }
}

/// <summary>One recorded <see cref="HeadlessDragSource.StartDragAsync"/> call.</summary>
public sealed class HeadlessDragStarted
{
    internal HeadlessDragStarted(DataTransfer data, DragDropEffects allowedEffects)
    {
        Data = data;
        AllowedEffects = allowedEffects;
    }

    /// <summary>Gets the payload that was dragged.</summary>
    public DataTransfer Data { get; }

    /// <summary>Gets the effects the source offered.</summary>
    public DragDropEffects AllowedEffects { get; }
}
