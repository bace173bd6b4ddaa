/*
 * Renders the content chosen by ContentControl inside a div carrying the aw-border class, and
 * keeps its base comparison and prop copying.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class Border : ContentControl
{
    protected override Node BuildTemplate()
    {
        return Apply(new Div { Children = BuildContent() }, "aw-border");
    }

    protected override bool PropsEqual(Component other) => other is Border
        ? base.PropsEqual(other)
        : false;

    protected override void AdoptProps(Component other) => base.AdoptProps(other);
}
