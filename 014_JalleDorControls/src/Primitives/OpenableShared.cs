using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// State shared by an openable primitive and its content component:
/// element ids for the trigger's ARIA wiring and the rendered trigger for focus.
/// </summary>
public sealed class OpenableShared
{
    /// <summary>
    /// Ids are fixed at construction, so they stay the same across renders.
    /// </summary>
    internal OpenableShared(string prefix)
    {
        ContentId = PrimitiveIds.Next(prefix + "-content");
        TitleId = PrimitiveIds.Next(prefix + "-title");
        DescriptionId = PrimitiveIds.Next(prefix + "-description");
    }

    /// <summary>
    /// Internal so that only the primitives drive the state directly; other callers use SetOpen and
    /// Toggle.
    /// </summary>
    internal ControllableState<bool> State { get; } = new();

    public Component? Trigger { get; internal set; }

    /// <summary>
    /// The rendered trigger's layer-outermost element, for focus management;
    /// null if not mounted.
    /// </summary>
    public Element? TriggerElement =>
        Trigger is { IsMounted: true } trigger
            ? DismissableLayer.FirstElement(trigger)
            : null;

    public string ContentId { get; }

    public string TitleId { get; }

    public string DescriptionId { get; }

    public bool IsOpen => State.Value;

    public void SetOpen(bool open) => State.Set(open);

    public void Toggle() => State.Set(!State.Value);
}
