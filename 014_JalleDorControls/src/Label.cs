using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// Renders a native <c>&lt;label for="target"&gt;</c>; clicking it focuses the labelled control and
/// activates button-like targets.
/// </summary>
public sealed class Label : Control
{
    /// <summary>The id of the element this label is <i>for</i>.</summary>
    public string? Target { get; set; }
    public NodeList? Children { get; set; }

    protected override Node Build()
    {
        // A distinct element type, so the reconciler never adopts this <label> as a generic box.
        LabelNode node = new() { Children = Children ?? new() };
        node.Attributes["for"] = Target;
        Apply(node, "aw-label");
        // A handler already on the node runs first and can cancel the label behaviour by
        // preventing default.
        Action<PointerEvent>? down = node.OnPointerDown;
        node.OnPointerDown = e =>
        {
            down?.Invoke(e);
            // Only the main pointer button interacts with the target.
            if (e.DefaultPrevented || e.Button != Platform.PointerButtons.Left) return;
            Element? labeled = FindTarget(e);
            // Cancelling the press while the target already has focus is meant to stop the label
            // from taking focus away from it.
            if (labeled is not null && labeled.IsFocused) e.PreventDefault();
        };
        Action<PointerEvent>? click = node.OnClick;
        node.OnClick = e =>
        {
            click?.Invoke(e);
            if (e.DefaultPrevented || FindTarget(e) is not { } t || t.Root is not { } root) return;
            // Synthetic clicks keep their own focus origin. Only button, checkbox and radio
            // targets are activated, and only when focus succeeds.
            bool focused = root.FocusManager.Focus(t, e.IsSynthetic ? FocusOrigin.Programmatic : FocusOrigin.Pointer)
                && t is ButtonElement { Role: Role.Button or Role.CheckBox or Role.Radio };
            // Activate after focus commits.
            if (focused) root.Input.Activate(t);
        };
        return node;
    }

    // Finds the element whose id matches this label's for attribute; an unfocusable, hidden or
    // pointer-blocked match yields no target.
    static Element? FindTarget(PointerEvent e)
    {
        // A missing or empty for attribute yields no target.
        if (e.CurrentTarget is not { } label || label.Root is not { } root ||
            label.GetAttribute("for") is not { Length: > 0 } target) return null;
        // An interactive element between the label and the clicked element claims the activation itself.
        for (Element? walk = e.Target; walk is not null && walk != label; walk = walk.Parent)
            if (walk.IsFocusable || walk.CanBeDisabled || walk.Role == Role.Link) return null;
        Stack<Element> stack = new();
        stack.Push(root.RootElement);
        while (stack.Count > 0)
        {
            Element element = stack.Pop();
            if (string.Equals(element.Id, target, StringComparison.Ordinal))
                return element.IsFocusable && element.IsVisible && !root.IsPointerBlocked(element) ? element : null;
            // Children are pushed in reverse, so the search runs depth-first in document order.
            // The first id match decides, and a later duplicate is never tried.
            for (int i = element.Children.Count - 1; i >= 0; i--) stack.Push(element.Children[i]);
        }
        return null;
    }

    protected override bool PropsEqual(Component other) =>
        other is Label l && base.PropsEqual(other) && Equals(Target, l.Target) && Equals(Children, l.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        Label l = (Label)other;
        Target = l.Target;
        Children = l.Children;
    }

    /// <summary>A <c>label</c> element type keeps its reconciliation identity distinct from base boxes.</summary>
    sealed class LabelNode : ElementNode
    {
        protected override Element CreateElement() => new("label");
    }
}
