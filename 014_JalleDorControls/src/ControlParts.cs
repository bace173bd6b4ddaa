using System;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using U = JalleDor.UI;

namespace JalleDor.Controls;

// Shared scaffolding for binary toggles (checkbox, switch): the real-<button>
// node, checked-state mapping, and click behaviour.
internal static class ControlParts
{
    /// <summary>
    /// A null value renders as "mixed" in both aria-checked and data-state. The indicator is always
    /// the first child, and the label part is added only for a non-empty child list.
    /// </summary>
    internal static U.Button BinaryButton(Role role, bool? value, bool enabled, Node indicator, NodeList? children)
    {
        var button = new U.Button { Role = role, Disabled = !enabled, Children = new NodeList { indicator } };
        button.Attributes["aria-checked"] = value.HasValue ? PartProps.Bool(value.Value) : "mixed";
        button.Attributes["data-state"] = value.HasValue ? (value.Value ? "checked" : "unchecked") : "mixed";
        // Inside a form an HTML button defaults to submit; toggling the box must not submit it.
        button.Attributes["type"] = "button";
        if (children is not null && children.Count > 0)
        {
            var label = new U.Div { Children = children };
            label.Attributes["part"] = "label";
            button.Children.Add(label);
        }
        return button;
    }

    // Wraps the node's click: a cancelled click, or one whose target is
    // disabled, must not toggle.
    internal static void OnActivate(U.Button button, Action activate)
    {
        // The previous handler runs first so it can cancel with PreventDefault. The disabled check
        // uses the node as it is at click time.
        var click = button.OnClick;
        button.OnClick = e => {
            click?.Invoke(e);
            if (!e.DefaultPrevented && e.CurrentTarget is { IsDisabled: false })
                activate();
        };
    }
}
