/*
 * Builds a split button: a primary button that runs a click handler and command, plus a drop-down
 * button that opens a menu anchored to the pair. Open state lives in options.OpenState. Open and
 * Close set it and record in instance fields how the menu was opened. The focus scope's mount
 * handler later reads those fields to choose first or last item and the focus origin. The
 * MenuLevel created on the first Build persists across rebuilds, is provided to the items through
 * context and handles keyboard navigation. Its SkipRestore flag decides whether closing returns
 * focus to the drop-down button.
 */
using JalleDor.UI;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using System;
using System.Windows.Input;
namespace JalleDor.Controls;

/// <summary>Shared primitive assembly for <see cref="SplitButton"/> and <see cref="SplitToggleButton"/>.</summary>
internal sealed class SplitButtonParts
{
    /// <summary>
    /// Two cascade layers of default styles, each wrapped in :where so they add no specificity and
    /// any author rule overrides them. The primary part drops its right radii and the toggle drops
    /// its left radii and inline-start border, so the two buttons read as one control. Indicators
    /// are small bordered boxes rotated into chevrons or a check mark. Menu content is capped by
    /// the popper's available-size variables, falling back to the viewport minus 16px. Closed
    /// content and its wrapper ignore pointer events.
    /// </summary>
    internal const string StyleSheet =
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
    /// Per-render inputs from the owning control. Host, OpenState, Children and Items are declared
    /// non-null, but Build still falls back to empty lists for Children and Items.
    /// </summary>
    internal sealed class Options
    {
        internal Control Host = null!;
        internal bool Open;
        internal ControllableState<bool> OpenState = null!;
        internal bool IsEnabled;
        internal NodeList Children = null!;
        internal NodeList Items = null!;
        internal string? MenuAriaLabel;
        internal string? DropDownAriaLabel;
        internal Action<PointerEvent>? OnClick;
        internal ICommand? Command;
        internal object? CommandParameter;
        internal int ZOrder;
        /// <summary>
        /// When non-null, the primary button exposes a pressed on/off state, and ToggleState is
        /// flipped on each accepted primary click.
        /// </summary>
        internal bool? Toggle;
        internal ControllableState<bool>? ToggleState;

    }

    /// <summary>
    /// Created once on the first Build and reused afterwards, so the closures built in later
    /// renders all see the same level.
    /// </summary>
    private MenuLevel _level = null!;
    private readonly Ref<Element> _group = new();
    private readonly Ref<Element> _dropDown = new();
    private readonly Ref<Element> _content = new();
    /// <summary>
    /// Generated once per instance so the drop-down's aria-controls and the content's Id stay equal
    /// across renders.
    /// </summary>
    private readonly string _contentId = PrimitiveIds.Next("split-button-menu");
    /// <summary>
    /// The previous render's Open value, used to detect the closed-to-open edge.
    /// </summary>
    private bool _wasOpen;
    private bool _openAtEnd;
    /// <summary>
    /// Set by Open and read by the mount autofocus handler to decide where focus lands.
    /// </summary>
    private FocusOrigin _revealOrigin;
    internal Node Build(Options options)
    {
        // Because of ??=, the OpenState and ZOrder passed on the first call stay bound to the
        // level; later changes to those options never reach it.
        _level ??= new MenuLevel(
            parent: null, surface: options.OpenState,
            content: _content, zOrder: options.ZOrder);

        // Both buttons are disabled unless the control is enabled and any command agrees. For
        // example, IsEnabled true with a command whose CanExecute returns false gives canActivate
        // false.
        bool canActivate = options.IsEnabled &&
            (options.Command is not { } gateCommand ||
             gateCommand.CanExecute(options.CommandParameter));
        // Clear a stale bypass only on closed->open.
        if (options.Open && !_wasOpen) _level.SkipRestore = false;
        // Stored after the check, so a menu that stays open across rebuilds keeps SkipRestore as
        // it was; only a false-then-true sequence clears it.
        _wasOpen = options.Open;

        // The click lambda captures this render's options and canActivate, so a click always acts
        // on the values from the latest build that produced the button.
        UI.Button primary = new()
        {
            Class = "aw-button aw-split-button-primary",
            Disabled = !canActivate,
            OnClick = e => OnPrimaryClick(e, options, canActivate),
            Children = options.Children ?? new NodeList(),
            Attributes =
            {
                ["part"] = "primary",
                ["type"] = "button",
            },
        };
        // A null Toggle leaves the primary button with no pressed state at all, rather than an
        // "off" state.
        if (options.Toggle is { } toggled)
        {
            primary.Attributes["aria-pressed"] = PartProps.Bool(toggled);
            primary.Attributes["data-state"] = toggled ? "on" : "off";
        }

        // The drop-down label falls back to the menu label. aria-controls points at the content
        // only while open, which matches the presence gate that renders the content only then.
        UI.Button dropDown = new()
        {
            Ref = _dropDown,
            Class = "aw-button aw-split-button-toggle",
            AriaLabel = options.DropDownAriaLabel ?? options.MenuAriaLabel,
            Disabled = !canActivate,
            OnClick = e => OnDropDownClick(e, options),
            OnKeyDown = e => OnDropDownKeyDown(e, options, canActivate),
            Children =
            [
                new Span
                {
                    Attributes =
                    {
                        ["part"] = "indicator",
                        ["aria-hidden"] = "true",
                    },
                },
            ],
            Attributes =
            {
                ["part"] = "toggle",
                ["type"] = "button",
                ["aria-haspopup"] = "menu",
                ["aria-expanded"] = PartProps.Bool(options.Open),
                ["aria-controls"] = options.Open ? _contentId : null,
                ["data-state"] = PartProps.OpenState(options.Open),
            },
        };

        // Uses the host's ref when given; in that case _group stays empty and Root falls back to
        // the content element.
        Div group = new()
        {
            Ref = options.Host.Ref ?? _group,
            Class = "aw-split-button",
            Id = options.Host.Id,
            AriaLabel = options.Host.AriaLabel,
            Children = [primary, dropDown],
            Attributes =
            {
                ["role"] = "group",
                ["data-state"] = PartProps.OpenState(options.Open),
            },
        };
        PartProps.Apply(group, options.Host.Class, options.Host.Style, options.Host.Attributes);
        // Set after the host attributes are applied, so a host-supplied part value never replaces
        // "group".
        group.Attributes["part"] = "group";

        // AsChild makes the group itself the anchor, so the menu is positioned against the whole
        // split button.
        PopperAnchor anchor = new()
        {
            AsChild = true,
            Children = [group],
        };

        return new Popper
        {
            Children =
            [
                anchor,
                BuildSurface(options),
            ],
        };
    }
    private Node BuildSurface(Options options)
    {
        // Captured into a local so the closures below hold the level of this build; the mount
        // handler compares it with _level.
        var level = _level;
        // aria-labelledby is used only without a menu label, and it reads the drop-down element's
        // Id. On a render before that element is mounted it is null. Key presses inside the
        // content go to the level's handler.
        AttributeDictionary contentMarkers = new()
        {
            ["part"] = "content",
            ["data-state"] = PartProps.OpenState(options.Open),
            ["aria-hidden"] = options.Open ? null : "true",
            ["aria-label"] = options.MenuAriaLabel,
            ["aria-labelledby"] = options.MenuAriaLabel is null
                ? _dropDown.Current?.Id
                : null,
            ["onkeydown"] = new Action<KeyEvent>(e => level.HandleKeyDown(e, null)),
        };
        // TabIndex -1 lets the menu receive programmatic focus without joining the tab order. The
        // menu opens below, aligned to the start edge, 4px from the anchor and kept 8px from
        // collision edges.
        PopperContent content = new()
        {
            Id = _contentId,
            Ref = _content,
            Role = Role.Menu,
            TabIndex = -1,
            Class = "aw-menu-content",
            Side = Side.Bottom,
            Align = PopperAlign.Start,
            SideOffset = 4,
            CollisionPadding = 8,
            Attributes = contentMarkers,
            Children =
            [
                Context.Provide(
                    level,
                    new Fragment(options.Items ?? new NodeList())),
            ],
        };
        DismissableLayer layer = new()
        {
            Active = options.Open,
            OnInteractOutside = e =>
            {
                // Presses on the drop-down button are not treated as outside interaction, leaving
                // open and close to OnDropDownClick.
                if (_dropDown.Current is { } host &&
                    host.IsInclusiveAncestorOf(e.Target))
                    e.PreventDefault();
            },
            OnDismiss = reason =>
            {
                // Ignores dismissals arriving while this render already considers the menu closed.
                if (!options.Open) return;
                // An outside dismissal moves focus elsewhere, so this stops the unmount focus
                // handler from pulling focus back to the drop-down button. Escape leaves it on.
                if (reason != DismissReason.EscapeKey) level.SkipRestore = true;
                options.OpenState.Set(false);
            },
            Children = [content],
        };

        // The gate, portal, focus scope and layer all follow options.Open, so the content exists
        // only while the menu is open.
        return new PresenceGate
        {
            Present = options.Open,
            Children =
            [
                new Portal
                {
                    ZOrder = options.ZOrder,
                    Children = [BuildScope(layer, options, level)],
                },
            ],
        };
    }
    private Node BuildScope(
        DismissableLayer layer,
        Options options,
        MenuLevel level)
    {
        return new FocusScope
        {
            Active = options.Open,
            OnMountAutoFocus = e =>
            {
                // Default focusing is cancelled in both handlers so focus is placed by the level
                // or restored manually.
                e.PreventDefault();
                // Skips stale handlers: the captured options say closed, or the captured level is
                // no longer the current one.
                if (!options.Open || !ReferenceEquals(_level, level)) return;
                // A menu opened by pointer is treated as keyboard-opened when the focus manager
                // last saw keyboard input. For example, a Pointer origin with a keyboard last
                // interaction gives Keyboard.
                FocusOrigin origin = _revealOrigin == FocusOrigin.Pointer &&
                    (Root?.FocusManager.LastInteractionWasKeyboard ?? false)
                    ? FocusOrigin.Keyboard
                    : _revealOrigin;
                // _openAtEnd is true only after ArrowUp, which lands focus on the last item.
                if (_openAtEnd) level.FocusLast(origin);
                else level.FocusFirst(origin);
            },
            OnUnmountAutoFocus = e =>
            {
                e.PreventDefault();
                // SkipRestore is set by Close and by non-Escape dismissal, both of which already
                // settled focus.
                if (Root is not { } root || level.SkipRestore) return;
                Element? focused = root.FocusManager.FocusedElement;
                // Focus that has moved to an element outside the menu is left alone. Focus still
                // inside the menu, or no focus at all, returns to the drop-down button.
                if (focused is not null && !e.Container.IsInclusiveAncestorOf(focused))
                    return;
                _dropDown.Current?.Focus(new FocusOptions
                {
                    Origin = FocusOrigin.Programmatic,
                    PreventScroll = true,
                });
            },
            Children = [layer],
        };
    }
    /// <summary>
    /// Either mounted element can supply the root, since the group ref may belong to the host.
    /// </summary>
    private UIRoot? Root => _group.Current?.Root ?? _content.Current?.Root;

    private void OnPrimaryClick(
        PointerEvent e,
        Options options,
        bool canActivate)
    {
        // Also returns when CurrentTarget is null, because null != false is true.
        if (e.DefaultPrevented || !canActivate ||
            e.CurrentTarget?.IsDisabled != false)
            return;

        // The toggle flips before OnClick runs. A handler that prevents default stops the command
        // but does not undo the flip.
        options.ToggleState?.Set(!options.ToggleState.Value);
        options.OnClick?.Invoke(e);
        // CanExecute is checked again right before Execute, since OnClick may have changed the
        // command's state.
        if (e.DefaultPrevented || !canActivate ||
            options.Command is not { } command ||
            !command.CanExecute(options.CommandParameter))
            return;
        command.Execute(options.CommandParameter);
    }
    private void OnDropDownClick(PointerEvent e, Options options)
    {
        // Reads the live element's disabled state, not the captured canActivate, so a stale
        // closure cannot open a disabled button.
        if (e.DefaultPrevented || _dropDown.Current is not { } host || host.IsDisabled)
            return;
        e.PreventDefault();
        if (options.Open)
        {
            Close(options);
        }
        else
        {
            // Synthetic clicks are treated as keyboard-originated, so the focused item shows
            // keyboard focus styling.
            Open(options, FocusIntent.First, e.IsSynthetic
                ? FocusOrigin.Keyboard
                : FocusOrigin.Pointer);
        }
    }
    private void OnDropDownKeyDown(
        KeyEvent e,
        Options options,
        bool canActivate)
    {
        // Only unmodified keys pressed on the button itself open the menu; keys bubbling from
        // descendants are ignored.
        if (e.DefaultPrevented || !canActivate || e.Modifiers != 0 ||
            !ReferenceEquals(e.Target, e.CurrentTarget))
            return;
        if (e.Key == "ArrowDown")
        {
            e.PreventDefault();
            Open(options, FocusIntent.First, FocusOrigin.Keyboard);
        }
        else if (e.Key == "ArrowUp")
        {
            e.PreventDefault();
            Open(options, FocusIntent.Last, FocusOrigin.Keyboard);
        }
    }
    private void Open(
        Options options,
        FocusIntent intent,
        FocusOrigin origin)
    {
        // Both fields must be set before OpenState changes, because the mount autofocus handler
        // reads them once the menu appears.
        _openAtEnd = intent == FocusIntent.Last;
        _revealOrigin = origin;
        options.OpenState.Set(true);
    }
    private void Close(Options options)
    {
        // Focus moves to the drop-down first, and SkipRestore then stops the unmount handler from
        // focusing it a second time.
        _dropDown.Current?.Focus(new FocusOptions
        {
            Origin = FocusOrigin.Keyboard,
            PreventScroll = true,
        });
        _level.SkipRestore = true;
        options.OpenState.Set(false);
    }
}
