/*
 * Represents each open menu as a MenuLevel linked to its parent, so openness, closing and focus
 * restoration behave as a chain, while MenuBarContext records which bar item currently has its
 * submenu open. A level finds its navigable items by walking its content element, and its key
 * handler turns arrows and typed characters into focus moves among them, while Tab and the back
 * arrow close levels. Pointer moves toward an open submenu are tested against a grace polygon
 * owned by the level, which decides whether that submenu's grace zone is kept.
 */
using System;
using System.Collections.Generic;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// A null surface means the level has no open state of its own and counts as open.
/// </summary>
internal sealed class MenuLevel(
    MenuLevel? parent,
    ControllableState<bool>? surface,
    Ref<Element> content,
    int zOrder)
{
    internal MenuLevel? Parent { get; } = parent;
    internal ControllableState<bool>? Surface { get; } = surface;
    internal Ref<Element> Content { get; } = content;
    internal int ZOrder { get; } = zOrder;
    internal TypeAhead Search { get; } = new();
    /// <summary>
    /// Set by CloseChain when focus should not be restored; nothing in this class clears it again.
    /// </summary>
    internal bool SkipRestore { get; set; }
    internal SubmenuGraceArea Grace { get; } = new();
    /// <summary>
    /// The submenu whose grace polygon is currently in use; ClearGrace clears the polygon only when
    /// asked for this same submenu.
    /// </summary>
    internal ControllableState<bool>? GraceOwner { get; set; }

    /// <summary>
    /// A level is open only if its own surface is open and every ancestor is too, so closing a
    /// parent makes all its descendants report closed.
    /// </summary>
    internal bool IsOpen => (Surface?.Value ?? true) && (Parent?.IsOpen ?? true);

    /// <summary>
    /// Follows the content's computed CSS direction and defaults to left-to-right when there is no
    /// element or style.
    /// </summary>
    internal Direction Direction =>
        Content?.Current?.ComputedStyle is { Direction: Css.Values.CssDirection.Rtl }
            ? Direction.Rtl
            : Direction.Ltr;

    /// <summary>
    /// Walks from this level up to the root, so closing a submenu this way closes every menu above
    /// it as well; with restoreFocus false, each level is flagged before its surface is set to
    /// false.
    /// </summary>
    internal void CloseChain(bool restoreFocus = true)
    {
        for (var level = this; level is not null; level = level.Parent)
        {
            if (!restoreFocus)
            {
                level.SkipRestore = true;
            }
            level.Surface?.Set(false);
        }
    }

    internal void ClearGrace(ControllableState<bool> submenu)
    {
        // A clear request for a submenu that no longer owns the zone is ignored, so a different
        // submenu's newer zone survives.
        if (!ReferenceEquals(GraceOwner, submenu))
        {
            return;
        }
        Grace.Clear();
        GraceOwner = null;
    }

    internal bool InPointerGrace(PointerEvent e)
    {
        // The pointer direction is tracked on every move, even with no owner, so the first move
        // after a zone begins already has a direction to compare.
        Grace.TrackPointerMove(e.Position);
        var submenu = GraceOwner;
        if (submenu is null)
        {
            return false;
        }
        // Grace holds only while the owning submenu is still open and the pointer is inside the
        // polygon, moving toward it; otherwise the zone is dropped and false is returned.
        if (submenu.Value &&
            Grace.IsPointerMovingToSubmenu(e.Position, e.Timestamp))
        {
            return true;
        }
        ClearGrace(submenu);
        return false;
    }

    internal void FocusFirst(FocusOrigin origin) =>
        FocusFirst(Content?.Current, origin);

    /// <summary>
    /// Tries the items in order until one accepts focus, then falls back to the container itself,
    /// so focus still enters a menu that has no focusable items.
    /// </summary>
    internal static void FocusFirst(Element? content, FocusOrigin origin)
    {
        if (content is null)
        {
            return;
        }
        var options = new FocusOptions { Origin = origin };
        foreach (var item in Items(content))
        {
            if (item.Focus(options))
            {
                return;
            }
        }
        content.Focus(options);
    }

    /// <summary>
    /// Mirrors FocusFirst but tries the items from last to first.
    /// </summary>
    internal void FocusLast(FocusOrigin origin)
    {
        var content = Content?.Current;
        if (content is null)
        {
            return;
        }
        var options = new FocusOptions { Origin = origin };
        var items = Items(content);
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Focus(options))
            {
                return;
            }
        }
        content.Focus(options);
    }

    internal void HandleKeyDown(KeyEvent e, Action? closeToTrigger)
    {
        // Keys already handled elsewhere, keys for a closed level and keys for a level with no
        // content element are ignored.
        if (e.DefaultPrevented || !IsOpen || Content?.Current is not { } content)
        {
            return;
        }
        // Shift is not part of this check, so Shift+Tab closes the chain too.
        if (e.Key == "Tab" && (e.Modifiers &
                (JalleDor.Platform.KeyModifiers.Control |
                 JalleDor.Platform.KeyModifiers.Alt |
                 JalleDor.Platform.KeyModifiers.Meta)) == 0)
        {
            // Keyboard focus has already reached or escaped the menu; the whole
            // active chain closes without moving focus a second time.
            CloseChain(restoreFocus: false);
            return;
        }
        // The back arrow depends on direction: ArrowLeft in left-to-right and ArrowRight in
        // right-to-left, with no modifiers, and only when the caller passes a way back to the
        // trigger.
        if (closeToTrigger is not null && e.Modifiers == JalleDor.Platform.KeyModifiers.None &&
            e.Key == (Direction == Direction.Rtl ? "ArrowRight" : "ArrowLeft"))
        {
            e.PreventDefault();
            closeToTrigger();
            return;
        }
        var items = Items(content);
        if (items.Count == 0)
        {
            return;
        }
        var root = content.Root;
        // current is -1 when nothing is focused or the focused element is not one of the items.
        var current = root?.FocusManager.FocusedElement is { } focused
            ? items.IndexOf(focused)
            : -1;
        var intent = RovingFocus.GetFocusIntent(
            e.Key, Orientation.Vertical, Direction, 0);
        var target = -1;
        // Arrow intents are acted on only without modifiers, and navigation wraps around using
        // IsFocusable as the filter.
        if (intent != FocusIntent.None && e.Modifiers == JalleDor.Platform.KeyModifiers.None)
        {
            e.PreventDefault();
            target = RovingFocus.Navigate(
                intent, current, items.Count,
                i => items[i].IsFocusable, loop: true, pageSize: 0);
        }
        else if (TypeAhead.IsTypeAheadKey(e.Key, e.Modifiers) &&
                 (e.Key is not " " || Search.IsTypingAhead(e.Timestamp)))
        {
            target = Search.HandleKey(
                e.Key, e.Timestamp,
                items.ConvertAll(MenuText), current,
                i => items[i].IsFocusable);
            // A Space gets this far only while a search is already in progress, so a lone Space is
            // left alone; once it is part of a search, its default is prevented even when nothing
            // matched.
            if (target >= 0 || e.Key == " ")
            {
                e.PreventDefault();
            }
        }
        if (target >= 0)
        {
            items[target].Focus(new FocusOptions { Origin = FocusOrigin.Keyboard });
        }
    }

    /// <summary>
    /// The string type-ahead matches against: data-menu-text-value first, then aria-label, then the
    /// text content, trimmed.
    /// </summary>
    internal static string MenuText(Element item) =>
        (item.GetAttribute("data-menu-text-value") ?? item.GetAttribute("aria-label") ?? item.TextContent).Trim();

    /// <summary>
    /// Depth-first, document-order collection of visible menu items. A nested menu is skipped
    /// together with its whole subtree, so submenu items are not navigable from the parent, and a
    /// menu item's own descendants are not searched.
    /// </summary>
    internal static List<Element> Items(Element menu)
    {
        var result = new List<Element>();
        Collect(menu);
        return result;

        void Collect(Element parent)
        {
            foreach (var child in parent.ElementChildren)
            {
                if (child.Role is Role.Menu || child.GetAttribute("role") == "menu")
                {
                    continue;
                }
                if (child.Role is Role.MenuItem ||
                    child.GetAttribute("role") is "menuitemcheckbox" or "menuitemradio")
                {
                    if (child.IsVisible)
                    {
                        result.Add(child);
                    }
                    continue;
                }
                Collect(child);
            }
        }
    }
}

/// <summary>
/// At most one bar item is recorded as open at a time; ActiveIndex starts at -1.
/// </summary>
internal sealed class MenuBarContext
{
    internal readonly State<int> ActiveIndex = new(-1);
    internal MenuItem? OpenItem;

    internal void Open(MenuItem item)
    {
        if (ReferenceEquals(OpenItem, item))
        {
            return;
        }
        // OpenItem is replaced before the previous item's submenu is closed, so a Closed call for
        // the previous item made during that close does not clear the new entry.
        var previous = OpenItem;
        OpenItem = item;
        previous?.CloseSubMenu();
    }

    internal void Closed(MenuItem item)
    {
        // Only the recorded item clears the entry; a late Closed from an item that was already
        // replaced is ignored.
        if (ReferenceEquals(OpenItem, item))
        {
            OpenItem = null;
        }
    }
}
