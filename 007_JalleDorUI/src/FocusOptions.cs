namespace JalleDor.UI;

/// <summary>
/// Options for <see cref="Element.Focus(FocusOptions)"/>; WHATWG's FocusOptions
/// extended with a recorded origin so observers (selector matching, events,
/// focus-visible) can tell how focus arrived.
/// </summary>
public sealed class FocusOptions
{
    /// <summary>
    /// Every property is init-only, so this shared instance cannot be changed after construction.
    /// </summary>
    public static readonly FocusOptions Default = new();

    /// <summary>Skips scrolling the element into view after focusing.</summary>
    public bool PreventScroll { get; init; }

    /// <summary>Select all text of a focused input.</summary>
    public bool SelectText { get; init; }

    /// <summary>How focus arrived; recorded for style and events.</summary>
    public FocusOrigin Origin { get; init; }

    /// <summary>
    /// Forces the :focus-visible decision for this focus transition; null lets
    /// the root's heuristic decide.
    /// </summary>
    public bool? FocusVisible { get; init; }
}
