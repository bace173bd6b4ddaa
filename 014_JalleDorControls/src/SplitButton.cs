/*
 * Renders a primary action button joined to a drop-down toggle whose menu holds secondary actions,
 * and keeps the open state of that menu across rebuilds. Each Build turns IsOpen, DefaultIsOpen
 * and IsOpenChanged into a current open value through the _open state object. It then packs that
 * value, the state object and every other property into one SplitButtonParts.Options and lets the
 * _parts instance build the node tree. PropsEqual and AdoptProps both walk the same list of public
 * properties. A property added to Build must also be added to both of them, or changes to it can
 * be missed or dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A primary action button with an adjacent drop-down toggle. The toggle
/// opens a menu of secondary actions. The control owns only the open state.
/// </summary>
public sealed class SplitButton : Control
{
    /// <summary>
    /// One parts builder per control instance, reused by every Build call; being readonly, it is
    /// never replaced when props are adopted from another instance.
    /// </summary>
    private readonly SplitButtonParts _parts = new SplitButtonParts();
    /// <summary>
    /// Holds the menu's open state for this instance; AdoptProps does not touch it, so it persists
    /// while incoming props replace the public properties.
    /// </summary>
    private readonly ControllableState<bool> _open = new ControllableState<bool>();

    /// <summary>
    /// Default styles sit in the aw-controls-defaults cascade layer, and every selector is wrapped
    /// in :where, which gives it zero specificity so that consumer rules override these defaults.
    /// The primary part loses its right-hand corner radii and the toggle loses its left-hand radii
    /// and its inline-start border, so the two parts meet in one seam without a doubled border. The
    /// toggle's indicator is a small box with only two borders, rotated 45 degrees into a chevron.
    /// The menu content is capped by the popper's available width and height variables, falling
    /// back to the viewport minus 16px, and a closed menu gets pointer-events none.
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
    /// Defaults to true, so a control that never sets it is enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public NodeList Children { get; set; }
    public NodeList Items { get; set; }

    public string MenuAriaLabel { get; set; }
    public Action<PointerEvent> OnClick { get; set; }
    public ICommand Command { get; set; }
    public object CommandParameter { get; set; }
    public string DropDownAriaLabel { get; set; }
    /// <summary>
    /// Nullable so that null can differ from an explicit false; DefaultIsOpen and IsOpenChanged are
    /// passed with it to _open.Sync in Build.
    /// </summary>
    public bool? IsOpen { get; set; }
    public bool DefaultIsOpen { get; set; }
    public Action<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// Passed through unchanged to SplitButtonParts in the options.
    /// </summary>
    public int ZOrder { get; set; }

    protected override Node Build()
    {
        // The open value for this build comes from _open.Sync, which receives the incoming IsOpen,
        // the DefaultIsOpen fallback and the change callback together.
        bool open = _open.Sync(IsOpen, DefaultIsOpen, IsOpenChanged);
        // A fresh Options object is filled on each build, so no values are left over from the
        // previous build.
        SplitButtonParts.Options options = new SplitButtonParts.Options();
        options.Host = this;
        options.Open = open;
        // The state object itself is handed over along with its current value, so SplitButtonParts
        // gets both the value for this build and the object it came from.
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
        return _parts.Build(options);
    }

    /// <summary>
    /// Returns false when other is not a SplitButton, since the as-cast yields null. Otherwise,
    /// after the base comparison passes, it compares every public property using
    /// EqualityComparer.Default. Delegates such as OnClick count as equal only when they share the
    /// same target and method, so passing a new lambda on each render is seen as a change. NodeList
    /// comparison uses NodeList's own Equals.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        SplitButton o = other as SplitButton;
        if (o == null) return false;
        // The base comparison runs first, so a difference there ends the check before any
        // SplitButton property is compared.
        if (!base.PropsEqual(other)) return false;
        return EqualityComparer<NodeList>.Default.Equals(Children, o.Children)
            && EqualityComparer<NodeList>.Default.Equals(Items, o.Items)
            && EqualityComparer<string>.Default.Equals(MenuAriaLabel, o.MenuAriaLabel)
            && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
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
    /// Copies every public property from other after the base class has adopted its own. It expects
    /// other to be a SplitButton; the direct cast throws InvalidCastException for any other type.
    /// The _parts and _open fields are left as they are.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        SplitButton o = (SplitButton)other;
        Children = o.Children;
        Items = o.Items;
        MenuAriaLabel = o.MenuAriaLabel;
        IsEnabled = o.IsEnabled;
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
