/*
 * Renders a sliding on/off switch. Each build syncs the controlled or uncontrolled value through
 * ControllableState, builds an indicator holding a thumb part, and hands both to the shared binary
 * button with the Switch role. The wrapped click flips the state, and PropsEqual and AdoptProps
 * let the renderer skip or reuse an instance.
 */
using System;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using U = JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>A sliding two-state control, distinct from .aw-toggle-button.</summary>
public sealed class ToggleSwitch : Control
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
        // IsChecked is nullable but the state is bool, so a null IsChecked is not a value here and
        // is passed straight to Sync.
        var isChecked = _checked.Sync(IsChecked, DefaultIsChecked, IsCheckedChanged);
        var thumb = new U.Div();
        thumb.Attributes["part"] = "thumb";
        var indicator = new U.Div { Children = new NodeList { thumb } };
        // The indicator is hidden from assistive technology because the button's own aria-checked
        // already conveys the state.
        indicator.Attributes["aria-hidden"] = "true";
        indicator.Attributes["part"] = "indicator";
        // A bool always maps aria-checked and data-state to checked or unchecked, never mixed;
        // non-empty Children become a label part.
        var button = ControlParts.BinaryButton(Role.Switch, isChecked, IsEnabled, indicator, Children);
        Apply(button, "aw-toggle-switch");
        // Flips the live state rather than the value captured in this build.
        ControlParts.OnActivate(button, () => _checked.Set(!_checked.Value)); // enable-gated
        return button;
    }

    protected override bool PropsEqual(Component other)
        => other is ToggleSwitch o && base.PropsEqual(other)
           && Equals(IsChecked, o.IsChecked)
           && Equals(DefaultIsChecked, o.DefaultIsChecked)
           && Equals(IsCheckedChanged, o.IsCheckedChanged)
           && Equals(IsEnabled, o.IsEnabled)
           && Equals(Children, o.Children);

    /// <summary>
    /// Copies props only; _checked is not copied, so uncontrolled state stays with this instance.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (ToggleSwitch)other;
        IsChecked = o.IsChecked; DefaultIsChecked = o.DefaultIsChecked; IsCheckedChanged = o.IsCheckedChanged;
        IsEnabled = o.IsEnabled; Children = o.Children;
    }
}
