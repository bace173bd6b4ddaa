using System;
using System.Collections.Generic;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Button-like menu trigger placing its arbitrary standard menu/flyout content as actual-tree siblings.</summary>
public sealed class DropDownButton : ContentControl
{
	/// <summary>Menu content shown in the drop-down.</summary>
	public NodeList? Items { get; set; }
	/// <summary>Menu accessible label.</summary>
	public string? MenuAriaLabel { get; set; } = null;
	/// <summary>Whether trigger and content are enabled.</summary>
	public bool IsEnabled { get; set; } = true;
	/// <summary>Current open state; null uses <see cref="DefaultIsOpen"/>.</summary>
	public bool? IsOpen { get; set; }
	/// <summary>Initial state when uncontrolled.</summary>
	public bool DefaultIsOpen { get; set; }
	/// <summary>Open-state change callback.</summary>
	public Action<bool>? IsOpenChanged { get; set; }
	/// <summary>Requested preferred direction for collision-aware menu placement.</summary>
	public Placement Placement { get; set; } = Placement.BottomStart;
	/// <summary>Preferred gap between trigger and menu.</summary>
	public float SideOffset { get; set; } = 4;

	/// <summary>
	/// Delegates everything to a MenuFlyout, passing on this control's Id, Class, Style, Ref and
	/// Attributes instead of wrapping the result in Apply.
	/// </summary>
	protected override Node BuildTemplate()
	{
		var content = BuildContent();
		var indicator = new Div { Attributes = { ["part"] = "indicator", ["aria-hidden"] = "true" } };
		return new MenuFlyout
		{
			Id = Id,
			Class = "aw-drop-down-button " + Class.Text,
			Style = Style,
			Ref = Ref,
			Attributes = Attributes,
			Trigger = new Fragment { Children = { content.Count == 0 ? ContentControl.Present("Open menu") : new Fragment(content), indicator } },
			TriggerClass = "aw-drop-down-button-trigger",
			TriggerAriaLabel = AriaLabel,
			MenuAriaLabel = MenuAriaLabel,
			IsEnabled = IsEnabled,
			IsOpen = IsOpen,
			DefaultIsOpen = DefaultIsOpen,
			IsOpenChanged = IsOpenChanged,
			Placement = Placement,
			SideOffset = SideOffset,
			Children = Items,
		};
	}
	/// <inheritdoc />
	protected override bool PropsEqual(Component other) => other is DropDownButton typed && base.PropsEqual(other) && EqualityComparer<NodeList?>.Default.Equals(Items, typed.Items) && EqualityComparer<string?>.Default.Equals(MenuAriaLabel, typed.MenuAriaLabel) && EqualityComparer<bool>.Default.Equals(IsEnabled, typed.IsEnabled) && EqualityComparer<bool?>.Default.Equals(IsOpen, typed.IsOpen) && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, typed.DefaultIsOpen) && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, typed.IsOpenChanged) && EqualityComparer<Placement>.Default.Equals(Placement, typed.Placement) && EqualityComparer<float>.Default.Equals(SideOffset, typed.SideOffset);
	/// <inheritdoc />
	protected override void AdoptProps(Component other) { base.AdoptProps(other); var typed = (DropDownButton)other; Items = typed.Items; MenuAriaLabel = typed.MenuAriaLabel; IsEnabled = typed.IsEnabled; IsOpen = typed.IsOpen; DefaultIsOpen = typed.DefaultIsOpen; IsOpenChanged = typed.IsOpenChanged; Placement = typed.Placement; SideOffset = typed.SideOffset; }
}
