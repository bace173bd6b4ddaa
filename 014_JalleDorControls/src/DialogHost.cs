/*
 * Renders a modal dialog from the Dialog primitives: a root holding the open state, an optional
 * trigger, and a portal that holds a backdrop overlay and the content panel. BuildTemplate builds
 * the content from the title, the description, the control's own content and an optional close
 * button. It also wires the content's auto-focus events to RememberFocus and RestoreFocus. Those
 * two share _focusBeforeOpen: opening records the focused element, and closing uses it to move
 * focus back. Open state comes from IsOpen when it is set, otherwise the root starts from
 * DefaultIsOpen, and changes are reported through IsOpenChanged.
 */
using System;
using System.Collections.Generic;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using DialogClose = JalleDor.Controls.Primitives.Dialog.Close;
using DialogContent = JalleDor.Controls.Primitives.Dialog.Content;
using DialogDescription = JalleDor.Controls.Primitives.Dialog.Description;
using DialogOverlay = JalleDor.Controls.Primitives.Dialog.Overlay;
using DialogPortal = JalleDor.Controls.Primitives.Dialog.Portal;
using DialogRoot = JalleDor.Controls.Primitives.Dialog.Root;
using DialogTitle = JalleDor.Controls.Primitives.Dialog.Title;
using DialogTrigger = JalleDor.Controls.Primitives.Dialog.Trigger;

namespace JalleDor.Controls;

/// <summary>Modal dialog with actual-tree-placed visual backdrop and strong pointer barrier while open.</summary>
public sealed class DialogHost : ContentControl
{
	/// <summary>
	/// Element that had focus when the content opened. RememberFocus sets it and RestoreFocus
	/// clears it, so it only lasts from one open to the next close.
	/// </summary>
	Element? _focusBeforeOpen;

	/// <inheritdoc />
	protected override string GlobalStyleSheet => "@layer aw-controls-defaults {\n  :where(.aw-dialog-host) { display: inline-block; }\n  :where(.aw-dialog-overlay) {\n    position: fixed;\n    inset: 0;\n    pointer-events: none;\n    background-color: var(--aw-dialog-scrim, #0006);\n  }\n  :where(.aw-dialog-content) {\n    position: fixed;\n    top: 50%;\n    left: 50%;\n    translate: -50% -50%;\n    width: 420px;\n    max-width: calc(100vw - 32px);\n    max-height: calc(100vh - 32px);\n    overflow: auto;\n    display: flex;\n    flex-direction: column;\n    align-items: stretch;\n    gap: var(--aw-control-gap, 8px);\n    padding: var(--aw-content-padding, 12px);\n    border: 1px solid var(--aw-border, #c8ced6);\n    border-radius: var(--aw-radius, 6px);\n    color: var(--aw-text, #1f2328);\n    background-color: var(--aw-surface, #ffffff);\n  }\n  :where(.aw-dialog-title) { font-weight: 600; }\n  :where(.aw-dialog-close) { align-self: flex-end; }\n}";
	/// <summary>Arbitrary trigger content; null renders no trigger.</summary>
	public object? Trigger { get; set; }
	/// <summary>Trigger accessible name.</summary>
	public string? TriggerAriaLabel { get; set; } = null;
	/// <summary>Dialog accessible title and title content.</summary>
	public string Title { get; set; } = "Dialog";
	/// <summary>Optional description; hidden when null.</summary>
	public string? Description { get; set; }
	/// <summary>Current open state; null uses <see cref="DefaultIsOpen"/>.</summary>
	public bool? IsOpen { get; set; }
	/// <summary>Initial state when uncontrolled.</summary>
	public bool DefaultIsOpen { get; set; }
	/// <summary>Open-state change callback.</summary>
	public Action<bool>? IsOpenChanged { get; set; }
	/// <summary>When enabled, a pointer press outside the content may dismiss the dialog.</summary>
	public bool IsLightDismissEnabled { get; set; }
	/// <summary>Adds a close button inside the dialog content.</summary>
	public bool ShowCloseButton { get; set; } = true;
	/// <summary>Visible and accessible close label.</summary>
	public string CloseButtonText { get; set; } = "Close";

	protected override Node BuildTemplate()
	{
		var children = new NodeList();
		children.Add(new DialogTitle { Class = "aw-dialog-title", Attributes = new AttributeDictionary { ["part"] = "title" }, Children = { Title } });
		// The description node is always emitted. When Description is null it is empty and hidden
		// with display: none, so the content list has the same shape with or without a
		// description.
		children.Add(new DialogDescription { Class = "aw-dialog-description", Style = Description is null ? "display: none" : null, Attributes = new AttributeDictionary { ["part"] = "description" }, Children = Description is null ? new NodeList() : new NodeList { Description } });
		var content = children;
		content.AddRange(BuildContent());
		if (ShowCloseButton) content.Add(new DialogClose { Class = "aw-button aw-dialog-close", Attributes = new AttributeDictionary { ["part"] = "close" }, Children = { CloseButtonText } });
		// Unless light dismiss is on, a pointer press outside the content has its default
		// cancelled, which keeps the open dialog in place. With light dismiss on, no handler is
		// set and the primitive handles outside presses itself.
		var popover = new DialogContent { Class = "aw-dialog-content", Attributes = new AttributeDictionary { ["part"] = "content", ["aria-label"] = Title }, OnPointerDownOutside = IsLightDismissEnabled ? null : e => e.PreventDefault(), OnOpenAutoFocus = RememberFocus, OnCloseAutoFocus = RestoreFocus, Children = content };
		var overlay = new DialogOverlay { Class = "aw-dialog-overlay", Attributes = new AttributeDictionary { ["part"] = "overlay", ["aria-hidden"] = "true" } };
		var triggerChildren = new NodeList();
		// The trigger is always passed as enabled to the shared attribute helper, so its disabled
		// attribute is false. A null Trigger produces no trigger node at all.
		if (Trigger is not null) triggerChildren.Add(new DialogTrigger { Class = "aw-button aw-dialog-trigger", Attributes = DisclosureParts.TriggerAttributes(TriggerAriaLabel, true), Children = { ContentControl.Present(Trigger) } });
		// The fixed key lets the portal be matched across builds whether it is first in the list
		// (no trigger) or second.
		triggerChildren.Add(new DialogPortal { Key = "portal", Children = { overlay, popover } });
		// Without a trigger the wrapper uses display: contents, so the host adds no box of its own
		// to the layout. An IsOpen of null leaves the state to the root, which starts at
		// DefaultIsOpen.
		return Apply(new Div { Style = Trigger is null ? "display: contents" : null, Children = { new DialogRoot { Open = IsOpen, DefaultOpen = DefaultIsOpen, OnOpenChange = IsOpenChanged, Children = triggerChildren } } }, "aw-dialog-host");
	}

	/// <summary>
	/// Reads the focused element from the container's root when the content auto-focuses on open. A
	/// container with no root stores null.
	/// </summary>
	void RememberFocus(FocusScopeAutoFocusEvent e) => _focusBeforeOpen = e.Container.Root?.FocusManager.FocusedElement;

	/// <summary>
	/// Runs when the content auto-focuses on close. PreventDefault marks focus as handled here in
	/// two cases: some element already has focus, or the remembered element is visible, not
	/// pointer-blocked, and accepts focus. If nothing was remembered, or it has no root, the event
	/// is left alone.
	/// </summary>
	void RestoreFocus(FocusScopeAutoFocusEvent e)
	{
		var previous = _focusBeforeOpen;
		// Cleared before use, so a later close cannot restore a stale element.
		_focusBeforeOpen = null;
		var root = previous?.Root;
		if (root is null) return;
		if (root.FocusManager.FocusedElement is not null || (previous is not null && previous.IsVisible && !root.IsPointerBlocked(previous) && previous.Focus())) e.PreventDefault();
	}

	/// <inheritdoc />
	protected override bool PropsEqual(Component other) => other is DialogHost typed && base.PropsEqual(other) && EqualityComparer<object?>.Default.Equals(Trigger, typed.Trigger) && EqualityComparer<string?>.Default.Equals(TriggerAriaLabel, typed.TriggerAriaLabel) && EqualityComparer<string>.Default.Equals(Title, typed.Title) && EqualityComparer<string?>.Default.Equals(Description, typed.Description) && EqualityComparer<bool?>.Default.Equals(IsOpen, typed.IsOpen) && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, typed.DefaultIsOpen) && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, typed.IsOpenChanged) && EqualityComparer<bool>.Default.Equals(IsLightDismissEnabled, typed.IsLightDismissEnabled) && EqualityComparer<bool>.Default.Equals(ShowCloseButton, typed.ShowCloseButton) && EqualityComparer<string>.Default.Equals(CloseButtonText, typed.CloseButtonText);
	/// <inheritdoc />
	protected override void AdoptProps(Component other) { base.AdoptProps(other); var typed = (DialogHost)other; Trigger = typed.Trigger; TriggerAriaLabel = typed.TriggerAriaLabel; Title = typed.Title; Description = typed.Description; IsOpen = typed.IsOpen; DefaultIsOpen = typed.DefaultIsOpen; IsOpenChanged = typed.IsOpenChanged; IsLightDismissEnabled = typed.IsLightDismissEnabled; ShowCloseButton = typed.ShowCloseButton; CloseButtonText = typed.CloseButtonText; }
}
