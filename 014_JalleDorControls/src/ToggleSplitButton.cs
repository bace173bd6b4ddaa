/*
 * Renders a primary action button with a drop-down toggle, as a split button does, and adds a
 * checked state for a two-state primary action. Two separate state objects, _open and _checked,
 * each take a nullable value, a default and a change callback. Each Build syncs them in turn and
 * passes both results, plus the state objects, into one SplitButtonParts.Options. The _parts
 * instance then builds the node tree from those options. PropsEqual and AdoptProps walk the same
 * list of public properties, which includes the three checked properties. A new property must be
 * added to Build and to both of these methods, or changes to it can be missed or dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A primary action button with an adjacent drop-down toggle and an
/// optional two-state checked mode. The toggle opens a menu of secondary
/// actions. Open and checked state are independently controllable and
/// independent of each other.
/// </summary>
public sealed class ToggleSplitButton : Control
{
    /// <summary>
    /// One parts builder per instance, shared by every Build call; being readonly, it stays in
    /// place when props are adopted.
    /// </summary>
    private readonly SplitButtonParts _parts = new SplitButtonParts();
    /// <summary>
    /// Open state of the drop-down menu. It is kept apart from _checked, so opening the menu and
    /// checking the button never share one value.
    /// </summary>
    private readonly ControllableState<bool> _open = new ControllableState<bool>();
    /// <summary>
    /// Checked state of the primary action. Neither AdoptProps nor PropsEqual reads it, so it
    /// persists while incoming props replace the public properties.
    /// </summary>
    private readonly ControllableState<bool> _checked = new ControllableState<bool>();

    /// <summary>
    /// The same layered, zero-specificity :where rules are used for split-button parts and menus.
    /// Any consumer rule outside the layer overrides them. Primary and toggle parts drop their
    /// facing corner radii and the toggle drops its inline-start border, so both join into one
    /// button. Menu content is sized by the popper's available width and height variables, with
    /// viewport-minus-16px fallbacks. A closed menu, and a popper wrapper directly holding one,
    /// ignore pointer events.
    /// </summary>
    protected override string GlobalStyleSheet =>
        "@layer aw-controls-defaults {\n" +
        "  :where(.aw-split-button) {\n" +
        "    display: inline-flex;\n" +
        "    flex-direction: row;\n" +
        "    align-items: stretch;\n" +
        "    box-sizing: border-box;\n" +
        "  }\n" +
        "  :where(.aw-split-button > [part=\"primary\"]) {\n" +
        "    border-top-right-radius: 0;\n" +
        "    border-bottom-right-radius: 0;\n" +
        "  }\n" +
        "  :where(.aw-split-button > [part=\"toggle\"]) {\n" +
        "    display: inline-flex;\n" +
        "    align-items: center;\n" +
        "    justify-content: center;\n" +
        "    min-width: 26px;\n" +
        "    padding: 0 6px;\n" +
        "    border-top-left-radius: 0;\n" +
        "    border-bottom-left-radius: 0;\n" +
        "    border-inline-start-width: 0;\n" +
        "  }\n" +
        "  :where(.aw-split-button > [part=\"toggle\"] > [part=\"indicator\"]) {\n" +
        "    display: block;\n" +
        "    width: 6px;\n" +
        "    height: 6px;\n" +
        "    margin-bottom: 3px;\n" +
        "    border-right: 1px solid currentColor;\n" +
        "    border-bottom: 1px solid currentColor;\n" +
        "    transform: rotate(45deg);\n" +
        "  }\n" +
        "}" +
        "@layer aw-controls-defaults {\n" +
        "  :where(.aw-menu) {\n" +
        "    display: flex;\n" +
        "    flex-direction: row;\n" +
        "    align-items: center;\n" +
        "    gap: 2px;\n" +
        "    min-width: 0;\n" +
        "  }\n" +
        "  :where(.aw-menu-item) {\n" +
        "    display: flex;\n" +
        "    flex: 0 0 auto;\n" +
        "    align-items: center;\n" +
        "    gap: 8px;\n" +
        "    box-sizing: border-box;\n" +
        "    min-height: 28px;\n" +
        "    padding: 4px 8px;\n" +
        "    border: 0;\n" +
        "    border-radius: var(--aw-radius, 6px);\n" +
        "    background-color: transparent;\n" +
        "    color: inherit;\n" +
        "    white-space: nowrap;\n" +
        "  }\n" +
        "  :where(.aw-menu-item:enabled:hover,\n" +
        "         .aw-menu-item:enabled:focus,\n" +
        "         .aw-menu-item[data-state=\"open\"]) {\n" +
        "    background-color: var(--aw-control-hover, #edf1f5);\n" +
        "  }\n" +
        "  :where(.aw-menu-item:disabled) { opacity: 0.55; }\n" +
        "  :where(.aw-menu-item > [part=\"indicator\"][data-indicator=\"check\"]) {\n" +
        "    display: block;\n" +
        "    width: 9px;\n" +
        "    height: 5px;\n" +
        "    flex: none;\n" +
        "    margin-bottom: 3px;\n" +
        "    border-left: 1.5px solid currentColor;\n" +
        "    border-bottom: 1.5px solid currentColor;\n" +
        "    transform: rotate(-45deg);\n" +
        "  }\n" +
        "  :where(.aw-menu-item > [part=\"indicator\"][data-indicator=\"chevron\"]) {\n" +
        "    display: block;\n" +
        "    width: 5px;\n" +
        "    height: 5px;\n" +
        "    flex: none;\n" +
        "    margin-left: auto;\n" +
        "    border-top: 1px solid currentColor;\n" +
        "    border-right: 1px solid currentColor;\n" +
        "    transform: rotate(45deg);\n" +
        "  }\n" +
        "  :where(.aw-menu-item > [part=\"gesture\"]) {\n" +
        "    margin-left: auto;\n" +
        "    padding-left: 16px;\n" +
        "    color: var(--aw-text-muted, #6b7280);\n" +
        "    font-size: 12px;\n" +
        "  }\n" +
        "  :where(.aw-menu-content) {\n" +
        "    display: flex;\n" +
        "    flex-direction: column;\n" +
        "    box-sizing: border-box;\n" +
        "    width: max-content;\n" +
        "    min-width: min(160px, var(--aw-popper-available-width, calc(100vw - 16px)));\n" +
        "    max-width: var(--aw-popper-available-width, calc(100vw - 16px));\n" +
        "    max-height: var(--aw-popper-available-height, calc(100vh - 16px));\n" +
        "    overflow: auto;\n" +
        "    overscroll-behavior: contain;\n" +
        "    padding: 4px;\n" +
        "    border: 1px solid var(--aw-border, #c8ced6);\n" +
        "    border-radius: var(--aw-radius, 6px);\n" +
        "    background-color: var(--aw-surface, #ffffff);\n" +
        "    color: var(--aw-text, #1f2328);\n" +
        "    z-index: var(--aw-z-popup, 50);\n" +
        "  }\n" +
        "  :where(.aw-menu-content[data-state=\"closed\"],\n" +
        "         [data-aw-popper-content-wrapper]:has(> .aw-menu-content[data-state=\"closed\"])) {\n" +
        "    pointer-events: none;\n" +
        "  }\n" +
        "  :where(.aw-menu-content .aw-menu-item) {\n" +
        "    display: flex;\n" +
        "    flex: 0 0 auto;\n" +
        "    width: 100%;\n" +
        "    box-sizing: border-box;\n" +
        "    justify-content: flex-start;\n" +
        "  }\n" +
        "  :where(.aw-menu-content [part=\"indicator\"][data-indicator=\"chevron\"]) { margin-left: auto; }\n" +
        "}";

    /// <summary>
    /// Defaults to true; the value goes straight into options.IsEnabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public NodeList Children { get; set; }
    public NodeList Items { get; set; }

    public string MenuAriaLabel { get; set; }
    /// <summary>
    /// Nullable so that null differs from an explicit false. It is passed with DefaultIsChecked and
    /// IsCheckedChanged to _checked.Sync when Build sets options.Toggle.
    /// </summary>
    public bool? IsChecked { get; set; }
    public bool DefaultIsChecked { get; set; }
    public Action<bool> IsCheckedChanged { get; set; }
    public Action<PointerEvent> OnClick { get; set; }
    public ICommand Command { get; set; }
    public object CommandParameter { get; set; }
    public string DropDownAriaLabel { get; set; }
    /// <summary>
    /// Nullable so that null differs from an explicit false. It is passed with DefaultIsOpen and
    /// IsOpenChanged to _open.Sync at the start of Build.
    /// </summary>
    public bool? IsOpen { get; set; }
    public bool DefaultIsOpen { get; set; }
    public Action<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// Handed through to SplitButtonParts unchanged.
    /// </summary>
    public int ZOrder { get; set; }

    protected override Node Build()
    {
        // The open state is synced first, from IsOpen, DefaultIsOpen and IsOpenChanged, before the
        // options object exists.
        bool open = _open.Sync(IsOpen, DefaultIsOpen, IsOpenChanged);
        // A new Options object is filled on each build, so no values are left over from the
        // previous build.
        SplitButtonParts.Options options = new SplitButtonParts.Options();
        options.Host = this;
        options.Open = open;
        // The state object goes along with its value, so SplitButtonParts receives both the value
        // and the object it came from.
        options.OpenState = _open;
        options.IsEnabled = IsEnabled;
        options.Children = Children;
        options.Items = Items;
        options.MenuAriaLabel = MenuAriaLabel;
        options.DropDownAriaLabel = DropDownAriaLabel;
        options.OnClick = OnClick;
        options.Command = Command;
        options.CommandParameter = CommandParameter;
        options.ZOrder = ZOrder;
        // The checked value comes from a second, independent Sync call on _checked, from
        // IsChecked, DefaultIsChecked and IsCheckedChanged. Setting Toggle is the only place this
        // Build differs from SplitButton's Build, apart from ToggleState below.
        options.Toggle = _checked.Sync(IsChecked, DefaultIsChecked, IsCheckedChanged);
        // As with OpenState, the checked state object is passed alongside its current value.
        options.ToggleState = _checked;
        return _parts.Build(options);
    }

    /// <summary>
    /// Returns false for any other type, since the as-cast yields null. If the base comparison also
    /// passes, it compares all fifteen public properties with EqualityComparer.Default. Delegate
    /// properties such as OnClick, IsCheckedChanged and IsOpenChanged count as equal only when they
    /// share the same target and method, so a new lambda each render counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        ToggleSplitButton o = other as ToggleSplitButton;
        if (o == null) return false;
        // The base props are checked first, so a base difference skips the property-by-property
        // comparison.
        if (!base.PropsEqual(other)) return false;
        return EqualityComparer<NodeList>.Default.Equals(Children, o.Children)
            && EqualityComparer<NodeList>.Default.Equals(Items, o.Items)
            && EqualityComparer<string>.Default.Equals(MenuAriaLabel, o.MenuAriaLabel)
            && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
            && EqualityComparer<bool?>.Default.Equals(IsChecked, o.IsChecked)
            && EqualityComparer<bool>.Default.Equals(DefaultIsChecked, o.DefaultIsChecked)
            && EqualityComparer<Action<bool>>.Default.Equals(IsCheckedChanged, o.IsCheckedChanged)
            && EqualityComparer<Action<PointerEvent>>.Default.Equals(OnClick, o.OnClick)
            && EqualityComparer<ICommand>.Default.Equals(Command, o.Command)
            && EqualityComparer<object>.Default.Equals(CommandParameter, o.CommandParameter)
            && EqualityComparer<string>.Default.Equals(DropDownAriaLabel, o.DropDownAriaLabel)
            && EqualityComparer<bool?>.Default.Equals(IsOpen, o.IsOpen)
            && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, o.DefaultIsOpen)
            && EqualityComparer<Action<bool>>.Default.Equals(IsOpenChanged, o.IsOpenChanged)
            && EqualityComparer<int>.Default.Equals(ZOrder, o.ZOrder);
    }

    /// <summary>
    /// Copies every public property, including the three checked properties, after base.AdoptProps.
    /// The direct cast throws InvalidCastException if other is not a ToggleSplitButton. The _open,
    /// _checked and _parts fields stay with this instance.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        ToggleSplitButton o = (ToggleSplitButton)other;
        Children = o.Children;
        Items = o.Items;
        MenuAriaLabel = o.MenuAriaLabel;
        IsEnabled = o.IsEnabled;
        IsChecked = o.IsChecked;
        DefaultIsChecked = o.DefaultIsChecked;
        IsCheckedChanged = o.IsCheckedChanged;
        OnClick = o.OnClick;
        Command = o.Command;
        CommandParameter = o.CommandParameter;
        DropDownAriaLabel = o.DropDownAriaLabel;
        IsOpen = o.IsOpen;
        DefaultIsOpen = o.DefaultIsOpen;
        IsOpenChanged = o.IsOpenChanged;
        ZOrder = o.ZOrder;
    }
}
