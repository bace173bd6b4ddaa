/*
 * Renders a text node holding Text, with Children beneath it (an empty list when Children is
 * null), and stamps it with the aw-textblock class and the common props.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class TextBlock : Control
{
    public string? Text { get; set; }
    public NodeList? Children { get; set; }

    protected override Node Build()
    {
        return Apply(new UI.Text(Text) { Children = Children ?? [] }, "aw-textblock");
    }

    protected override bool PropsEqual(Component other) => other is TextBlock typed
        && base.PropsEqual(other)
        && EqualityComparer<string?>.Default.Equals(Text, typed.Text)
        && EqualityComparer<NodeList?>.Default.Equals(Children, typed.Children);
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var existing = (TextBlock)other;
        Text = existing.Text;
        Children = existing.Children;
    }
}
