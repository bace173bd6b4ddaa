/*
 * Declares a container node whose element is a plain div.
 */
namespace JalleDor.UI;

/// <summary>Structural container element.</summary>
public sealed class Div : ElementNode
{
    protected internal override Element CreateElement() => new("div");
}
