/*
 * Renders a popover from the Popover primitives: a trigger button, and a portal holding the
 * content panel positioned against it. The content is the control's own content, optionally
 * followed by a close button. It is placed on the side and alignment taken from Placement, with
 * SideOffset as the gap. Open state comes from IsOpen when it is set, otherwise the root starts
 * from DefaultIsOpen, and changes are reported through IsOpenChanged.
 */
using System;
using System.Collections.Generic;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using PopoverClose = JalleDor.Controls.Primitives.Popover.Close;
using PopoverContent = JalleDor.Controls.Primitives.Popover.Content;
using PopoverPortal = JalleDor.Controls.Primitives.Popover.Portal;
using PopoverRoot = JalleDor.Controls.Primitives.Popover.Root;
using PopoverTrigger = JalleDor.Controls.Primitives.Popover.Trigger;

namespace JalleDor.Controls;

/// <summary>Controlled or uncontrolled trigger content, dismissible content, and reserved Close behavior.</summary>
public sealed class Flyout : ContentControl
{
	/// <inheritdoc />
	protected override string GlobalStyleSheet => "@layer aw-controls-defaults {\n  :where(.aw-flyout) { display: inline-block; }\n  :where(.aw-flyout-content) {\n    max-width: calc(100vw - 16px);\n    max-height: calc(100vh - 16px);\n    overflow: auto;\n    padding: var(--aw-content-padding, 12px);\n    border: 1px solid var(--aw-border, #c8ced6);\n    border-radius: var(--aw-radius, 6px);\n    color: var(--aw-text, #1f2328);\n    background-color: var(--aw-surface, #ffffff);\n  }\n}";
	/// <summary>Trigger content.</summary>
	public object? Trigger { get; set; }
	/// <summary>Trigger accessible name.</summary>
	public string? TriggerAriaLabel { get; set; } = null;
	/// <summary>Whether the trigger and content are enabled.</summary>
	public bool IsEnabled { get; set; } = true;
	/// <summary>Current open state; null uses <see cref="DefaultIsOpen"/>.</summary>
	public bool? IsOpen { get; set; }
	/// <summary>Initial state when uncontrolled.</summary>
	public bool DefaultIsOpen { get; set; }
	/// <summary>Open-state change callback.</summary>
	public Action<bool>? IsOpenChanged { get; set; }
	/// <summary>Requested preferred direction for collision-aware flyout placement.</summary>
	public Placement Placement { get; set; } = Placement.BottomStart;
	/// <summary>Preferred gap between trigger and flyout content.</summary>
	public float SideOffset { get; set; } = 4f;
	/// <summary>Adds a content-contributed reserved Close button.</summary>
	public bool ShowCloseButton { get; set; }
	/// <summary>Close label, defaulting to Close.</summary>
	public string CloseButtonText { get; set; } = "Close";
	/// <summary>Accessible label of the portalled dismissible content/dialog.</summary>
	public string? ContentAriaLabel { get; set; } = null;
	protected override Node BuildTemplate()
	{
		// A null Trigger falls back to the text "Open flyout", so a trigger is always rendered.
		// IsEnabled sets its disabled attribute through the shared helper.
		var trigger = new PopoverTrigger { Class = "aw-button aw-flyout-trigger", Attributes = DisclosureParts.TriggerAttributes(TriggerAriaLabel, IsEnabled), Children = { ContentControl.Present(Trigger ?? "Open flyout") } };
		var content = BuildContent();
		// The close button is added to a new NodeList made from the content, not to the list
		// BuildContent returned.
		if (ShowCloseButton) { content = new NodeList(content); content.Add(new PopoverClose { Class = "aw-button aw-flyout-close", Attributes = new AttributeDictionary { ["part"] = "close" }, Children = { CloseButtonText } }); }
		// The content's accessible name is ContentAriaLabel, else Trigger if it is a non-empty
		// string, else "Flyout". For example, a Trigger of "Filters" gives "Filters", while an
		// empty string or a non-string Trigger gives "Flyout". Placement is split into Side and
		// Align for the primitive.
		var popover = new PopoverContent
		{
			Class = "aw-flyout-content",
			Attributes = new AttributeDictionary { ["part"] = "content", ["aria-label"] = ContentAriaLabel ?? ((Trigger as string) is { Length: > 0 } name ? name : "Flyout") },
			Side = Placement.Side,
			Align = Placement.Align,
			SideOffset = SideOffset,
			CollisionPadding = 8,
			Children = content,
		};
		// Trigger and portal are siblings under the root, which owns the open state. An IsOpen of
		// null leaves the state to the root, which starts at DefaultIsOpen.
		var popoverRoot = new PopoverRoot { Open = IsOpen, DefaultOpen = DefaultIsOpen, OnOpenChange = IsOpenChanged, Children = { trigger, new PopoverPortal { Children = { popover } } } };
		// The plain Div wrapper is the element that Apply marks with the aw-flyout class, which
		// the stylesheet above gives display: inline-block.
		return Apply(new Div { Children = { popoverRoot } }, "aw-flyout");
	}
	/// <inheritdoc />
	protected override bool PropsEqual(Component other) => other is Flyout typed && base.PropsEqual(other) && EqualityComparer<object?>.Default.Equals(Trigger, typed.Trigger) && EqualityComparer<string?>.Default.Equals(TriggerAriaLabel, typed.TriggerAriaLabel) && EqualityComparer<string?>.Default.Equals(ContentAriaLabel, typed.ContentAriaLabel) && EqualityComparer<bool>.Default.Equals(IsEnabled, typed.IsEnabled) && EqualityComparer<bool?>.Default.Equals(IsOpen, typed.IsOpen) && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, typed.DefaultIsOpen) && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, typed.IsOpenChanged) && EqualityComparer<Placement>.Default.Equals(Placement, typed.Placement) && EqualityComparer<float>.Default.Equals(SideOffset, typed.SideOffset) && EqualityComparer<bool>.Default.Equals(ShowCloseButton, typed.ShowCloseButton) && EqualityComparer<string>.Default.Equals(CloseButtonText, typed.CloseButtonText);
	/// <inheritdoc />
	protected override void AdoptProps(Component other) { base.AdoptProps(other); var typed = (Flyout)other; Trigger = typed.Trigger; TriggerAriaLabel = typed.TriggerAriaLabel; ContentAriaLabel = typed.ContentAriaLabel; IsEnabled = typed.IsEnabled; IsOpen = typed.IsOpen; DefaultIsOpen = typed.DefaultIsOpen; IsOpenChanged = typed.IsOpenChanged; Placement = typed.Placement; SideOffset = typed.SideOffset; ShowCloseButton = typed.ShowCloseButton; CloseButtonText = typed.CloseButtonText; }
}
