/*
 * Wraps either a single Child or a Children list in a Div classed aw-decorator, adding no
 * behaviour of its own.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A non-interactive wrapper that renders <see cref="Child"/>, or else <see cref="Children"/>,
/// as-is inside a wrapper node.
/// </summary>
public class Decorator : Control
{
    public Node? Child { get; set; }
    public NodeList? Children { get; set; }

    /// <summary>
    /// Child takes precedence: when set, it is placed in a new one-item list and Children is
    /// ignored. With neither set, the result is an empty list.
    /// </summary>
    protected NodeList BuildChildren()
    {
        if (Child is { } child)
        {
            var scratch = new NodeList();
            scratch.Add(child);
            return scratch;
        }
        return Children ?? new NodeList();
    }

    protected override Node Build() => Apply(new Div { Children = BuildChildren() }, "aw-decorator");

    protected override bool PropsEqual(Component other) =>
        other is Decorator d && base.PropsEqual(other) && Equals(Child, d.Child) && Equals(Children, d.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var d = (Decorator)other;
        Child = d.Child;
        Children = d.Children;
    }
}
