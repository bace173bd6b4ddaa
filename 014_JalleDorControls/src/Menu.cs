/*
 * Renders a horizontal menu bar. Build numbers the MenuItem children in order, wraps them in a
 * list-role div, and provides a shared MenuBarContext and a top-level MenuLevel to everything
 * beneath it. Arrow keys on the bar move focus among items that can activate. Movement loops at
 * the ends and flips left and right when the bar's computed direction is right-to-left. The bar
 * context's OpenItem and ActiveIndex carry state between items: if a menu is already open when the
 * arrow key arrives, moving to another item that has a submenu opens that submenu too.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class Menu : Control
{
    private readonly MenuLevel _level;
    private readonly MenuBarContext _bar = new();
    private readonly Ref<Element> _barElement = new();

    public Menu()
    {
        // The top level is created once per instance and receives the internal bar ref and 0 as
        // its last argument.
        _level = new MenuLevel(null, null, _barElement, 0);
    }

    protected override string GlobalStyleSheet => """
        @layer aw-controls-defaults {
          :where(.aw-menu) {
            display: flex;
            flex-direction: row;
            align-items: center;
            gap: 2px;
            min-width: 0;
          }
          :where(.aw-menu-item) {
            display: flex;
            flex: 0 0 auto;
            align-items: center;
            gap: 8px;
            box-sizing: border-box;
            min-height: 28px;
            padding: 4px 8px;
            border: 0;
            border-radius: var(--aw-radius, 6px);
            background-color: transparent;
            color: inherit;
            white-space: nowrap;
          }
          :where(.aw-menu-item:enabled:hover,
                 .aw-menu-item:enabled:focus,
                 .aw-menu-item[data-state="open"]) {
            background-color: var(--aw-control-hover, #edf1f5);
          }
          :where(.aw-menu-item:disabled) { opacity: 0.55; }
          :where(.aw-menu-item > [part="indicator"][data-indicator="check"]) {
            display: block;
            width: 9px;
            height: 5px;
            flex: none;
            margin-bottom: 3px;
            border-left: 1.5px solid currentColor;
            border-bottom: 1.5px solid currentColor;
            transform: rotate(-45deg);
          }
          :where(.aw-menu-item > [part="indicator"][data-indicator="chevron"]) {
            display: block;
            width: 5px;
            height: 5px;
            flex: none;
            margin-left: auto;
            border-top: 1px solid currentColor;
            border-right: 1px solid currentColor;
            transform: rotate(45deg);
          }
          :where(.aw-menu-item > [part="gesture"]) {
            margin-left: auto;
            padding-left: 16px;
            color: var(--aw-text-muted, #6b7280);
            font-size: 12px;
          }
          :where(.aw-menu-content) {
            display: flex;
            flex-direction: column;
            box-sizing: border-box;
            width: max-content;
            min-width: min(160px, var(--aw-popper-available-width, calc(100vw - 16px)));
            max-width: var(--aw-popper-available-width, calc(100vw - 16px));
            max-height: var(--aw-popper-available-height, calc(100vh - 16px));
            overflow: auto;
            overscroll-behavior: contain;
            padding: 4px;
            border: 1px solid var(--aw-border, #c8ced6);
            border-radius: var(--aw-radius, 6px);
            background-color: var(--aw-surface, #ffffff);
            color: var(--aw-text, #1f2328);
            z-index: var(--aw-z-popup, 50);
          }
          :where(.aw-menu-content[data-state="closed"],
                 [data-aw-popper-content-wrapper]:has(> .aw-menu-content[data-state="closed"])) {
            pointer-events: none;
          }
          :where(.aw-menu-content .aw-menu-item) {
            display: flex;
            flex: 0 0 auto;
            width: 100%;
            box-sizing: border-box;
            justify-content: flex-start;
          }
          :where(.aw-menu-content [part="indicator"][data-indicator="chevron"]) { margin-left: auto; }
        }
        """;

    public NodeList? Children { get; set; }

    /// <summary>
    /// The caller's Ref is checked first because Build hands that ref to the bar div when it is
    /// set. Otherwise only the internal ref is populated.
    /// </summary>
    internal Element? BarElement => Ref?.Current ?? _barElement.Current;

    protected override Node Build()
    {
        var children = Children ?? [];
        // Only direct MenuItem children are counted. For the children [item, other node, item],
        // the items get indexes 0 and 1. ActiveIndex later stores these indexes during keyboard
        // moves.
        var subIndex = 0;
        foreach (var child in children)
            if (child is MenuItem sub)
                sub.Index = subIndex++;
        var bar = new Div
        {
            Role = JalleDor.UI.Role.List,
            TabIndex = -1,
            Children = new(children),
            // The bar's own roving handler for arrow keys on its items.
            OnKeyDown = OnBarKeyDown,
        };
        bar.Attributes["part"] = "bar";
        Apply(bar, "aw-menu");
        bar.Ref = Ref ?? _barElement;
        // Context and level are provided around the bar, so every descendant item can reach both.
        return Component.Provide(_bar, Component.Provide(_level, bar));
    }

    // Arrow-key focus across the bar's own items: horizontal, with the direction flipped
    // under an RTL computed direction.
    private void OnBarKeyDown(KeyEvent e)
    {
        // An event that is already handled, or any key pressed with a modifier, is left alone, so
        // for example Ctrl+Arrow is not consumed here.
        if (e.DefaultPrevented || e.Modifiers != JalleDor.Platform.KeyModifiers.None) return;
        if (BarElement is not { } bar) return;
        var dir = bar.ComputedStyle is { Direction: JalleDor.Css.Values.CssDirection.Rtl }
            ? JalleDor.Layout.Direction.Rtl
            : JalleDor.Layout.Direction.Ltr;
        var intent = RovingFocus.GetFocusIntent(e.Key, Orientation.Horizontal, dir);
        if (intent == FocusIntent.None) return;

        var items = new List<MenuItem>();
        // Items are collected in the order of the bar's element children. Children that do not
        // resolve to an activatable MenuItem are left out of the navigation.
        foreach (var child in bar.ElementChildren)
        {
            // The trigger element is owned by the item's popper anchor, so the item is found up
            // the component chain.
            var owner = child.Owner;
            while (owner is not null and not MenuItem && owner != this) owner = owner.ParentComponent;
            if (owner is MenuItem item && item.CanActivate)
                items.Add(item);
        }
        if (items.Count == 0) return;

        var focused = Root?.FocusManager.FocusedElement;
        // current is -1 when focus is on none of the collected triggers.
        var current = focused is null ? -1 : items.FindIndex(item => item.OwnsTrigger(focused));
        var next = RovingFocus.Navigate(intent, current, items.Count, _ => true, loop: true);
        // The arrow key is consumed here, before the early return, so it is prevented even when
        // focus does not move.
        e.PreventDefault();
        if (next < 0 || next == current) return;

        // While a menu is open, moving to another item opens that item's menu too.
        var reopenTarget = _bar.OpenItem is not null;
        var target = items[next];
        // ActiveIndex is updated before focusing. If FocusTrigger then fails, the index has
        // already changed, but no submenu is opened.
        _bar.ActiveIndex.Value = target.Index;
        if (!target.FocusTrigger(FocusOrigin.Keyboard)) return;
        if (reopenTarget && target.HasSubMenu)
            target.OpenSubMenu(FocusIntent.First, FocusOrigin.Keyboard);
    }

    protected override bool PropsEqual(Component other)
    {
        if (other is not Menu o) return false;
        if (!base.PropsEqual(other)) return false;
        // Beyond the base props, Children is the only prop compared, using NodeList's default
        // equality.
        return EqualityComparer<NodeList?>.Default.Equals(Children, o.Children);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (Menu)other;
        // Copies the only Menu-specific prop after the base props, mirroring what PropsEqual
        // compares.
        Children = o.Children;
    }
}
