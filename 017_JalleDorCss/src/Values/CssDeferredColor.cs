namespace JalleDor.Css.Values;

/// <summary>
/// Base of the color forms whose sRGB value is known only at use: currentcolor, color-mix,
/// light-dark and system colors.
/// </summary>
internal abstract class CssDeferredColor
{
    /// <summary>The one shared currentcolor instance; CssColor.IsCurrentColor compares by reference.</summary>
    public static readonly CurrentColorSentinel Current = new CurrentColorSentinel();

    /// <summary>currentcolor: resolves to the element's color.</summary>
    internal sealed class CurrentColorSentinel : CssDeferredColor
    {
    }
}

/// <summary>The currentcolor case of ParsedColor; carries no data.</summary>
internal readonly struct CurrentColorMarker
{
}
