/*
 * Renders a pressed/unpressed button. Each build syncs the controlled or uncontrolled value
 * through ControllableState, writes it to aria-pressed and data-state ("on" or "off"), and wraps
 * the click so it flips the state. Unlike the checkbox and switch, it does not use BinaryButton,
 * so it carries no checkbox-style role or aria-checked.
 */
using System;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using U = JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>A pressed/unpressed button with controllable state.</summary>
public sealed class ToggleButton : Control
{
    private readonly ControllableState<bool> _checked = new();

    public bool? IsChecked { get; set; }
    public bool DefaultIsChecked { get; set; }             // default false
    public Action<bool>? IsCheckedChanged { get; set; }

    /// <summary>Interaction-model flag: control disabled while not enabled.</summary>
    public new bool IsEnabled { get; set; } = true;

    public NodeList? Children { get; set; }

    protected override Node Build()
    {
        // The state is a plain bool, so a null IsChecked cannot be a value here; it goes straight
        // to Sync with no separate assigned flag.
        var isChecked = _checked.Sync(IsChecked, DefaultIsChecked, IsCheckedChanged);
        var button = new U.Button { Disabled = !IsEnabled, Children = Children ?? new NodeList() };
        // Stops the button from submitting an enclosing form.
        button.Attributes["type"] = "button";
        button.Attributes["aria-pressed"] = PartProps.Bool(isChecked);
        button.Attributes["data-state"] = isChecked ? "on" : "off";
        Apply(button, "aw-button aw-toggle-button");
        // Flips the live state rather than the isChecked captured in this build.
        ControlParts.OnActivate(button, () => _checked.Set(!_checked.Value)); // enable-gated
        return button;
    }

    protected override bool PropsEqual(Component other)
        => other is ToggleButton o && base.PropsEqual(other)
           && Equals(IsChecked, o.IsChecked)
           && Equals(DefaultIsChecked, o.DefaultIsChecked)
           && Equals(IsCheckedChanged, o.IsCheckedChanged)
           && Equals(IsEnabled, o.IsEnabled)
           && Equals(Children, o.Children);

    /// <summary>
    /// Only props are copied; _checked stays with this instance, so uncontrolled state survives
    /// reuse.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (ToggleButton)other;
        IsChecked = o.IsChecked; DefaultIsChecked = o.DefaultIsChecked; IsCheckedChanged = o.IsCheckedChanged;
        IsEnabled = o.IsEnabled; Children = o.Children;
    }
}
