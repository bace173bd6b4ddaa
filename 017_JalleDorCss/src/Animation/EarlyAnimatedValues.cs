using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Animated font-size, line-height and custom-property values, kept apart from the rest of
/// the frame fold.
/// </summary>
internal sealed class EarlyAnimatedValues
{
    public float? FontSize;
    public LineHeight? LineHeight;
    public Dictionary<string, CustomPropertyValue>? Custom;
    /// <summary>
    /// A custom dictionary that exists but holds no entries still counts as empty.
    /// </summary>
    public bool IsEmpty => FontSize is null && LineHeight is null && (Custom is null || Custom.Count == 0);
}
