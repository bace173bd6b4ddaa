/*
 * Turns pointer presses, focus moves and key presses into changes on a SelectionModel, guided by a
 * SelectionMode. PointerPressed and FocusMoved read shift as range and the platform primary
 * modifier as toggle, then hand off to Update. HandleKeyDown handles select-all and space itself
 * and routes the remaining navigation keys through RovingFocus and then FocusMoved.
 */
using System;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Selection-gesture interpretation shared by list-style controls: shift
/// extends from the anchor, control toggles, a plain click replaces,
/// ctrl+A selects all.
/// </summary>
public static class SelectionGestures
{
    /// <summary>Interprets a left-button pointer press on the item at <paramref name="index"/>.</summary>
    public static void PointerPressed<T>(SelectionModel<T> model, int index, KeyModifiers modifiers,
        SelectionMode mode, bool rightButton = false)
    {
        var range = (modifiers & KeyModifiers.Shift) != 0;
        var toggle = Shortcuts.HasPrimaryModifier(modifiers);
        Update(model, index, mode, range, toggle, rightButton, fromFocus: false);
    }

    /// <summary>Interprets keyboard focus moving onto the item at <paramref name="index"/>.</summary>
    public static void FocusMoved<T>(SelectionModel<T> model, int index, KeyModifiers modifiers,
        SelectionMode mode)
    {
        var range = (modifiers & KeyModifiers.Shift) != 0;
        var toggle = Shortcuts.HasPrimaryModifier(modifiers);
        Update(model, index, mode, range, toggle, rightButton: false, fromFocus: true);
    }

    /// <summary>Updates selection based on the click kind.</summary>
    public static void Update<T>(SelectionModel<T> model, int index, SelectionMode mode,
        bool range, bool toggle, bool rightButton, bool fromFocus)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        // Negative indexes are ignored. The upper bound is checked only when the model has a
        // Source.
        if (index < 0 || (model.Source is not null && index >= model.ItemCount))
            return;

        var multi = (mode & SelectionMode.Multiple) != 0;
        var always = (mode & SelectionMode.AlwaysSelected) != 0;
        var toggleMode = toggle || (mode & SelectionMode.Toggle) != 0;

        // This is set on every call, so the model follows the current mode before any selection
        // method runs.
        model.SingleSelect = !multi;

        if (rightButton)
        {
            // Right-click leaves the selection untouched when the item is already selected.
            if (!model.IsSelected(index))
                model.SelectedIndex = index;
            return;
        }

        if (multi && range)
        {
            // With no anchor yet, the range starts at the item itself: anchor -1 and index 5
            // select just 5.
            var anchor = model.AnchorIndex >= 0 ? model.AnchorIndex : index;
            using (model.BatchUpdate())
            {
                // Ctrl+shift click adds the range to the existing selection. A shift focus move
                // replaces the selection, even with ctrl held.
                if (!toggle || fromFocus)
                    model.Clear();
                model.SelectRange(anchor, index);
                // This is assigned after SelectRange, so the next shift gesture extends from the
                // same origin.
                model.AnchorIndex = anchor;
            }
        }
        else if (fromFocus && toggle)
        {
            // ctrl+arrow focus move — don't change selection.
        }
        else if (toggleMode && !fromFocus)
        {
            if (multi)
            {
                if (model.IsSelected(index))
                {
                    // With AlwaysSelected set, the last selected item cannot be toggled off.
                    if (always && model.Count == 1)
                        return;
                    model.Deselect(index);
                    model.AnchorIndex = index;
                }
                else
                {
                    model.Select(index);
                }
            }
            else
            {
                // In single mode, toggling the selected item sets SelectedIndex to -1 unless
                // AlwaysSelected forbids an empty selection.
                if (model.SelectedIndex == index)
                {
                    if (!always)
                        model.SelectedIndex = -1;
                }
                else
                    model.SelectedIndex = index;
            }
        }
        else
        {
            // Reached by plain clicks, by plain focus moves, and by focus moves in Toggle mode
            // without the primary modifier; each replaces the selection with this item.
            using (model.BatchUpdate())
            {
                model.Clear();
                model.Select(index);
            }
        }
    }

    /// <summary>
    /// Handle navigation + selection keys inside a selecting container with a
    /// roving focus ring. Returns <c>true</c> if the key was consumed;
    /// <paramref name="newFocusIndex"/> is the target index, or unchanged if
    /// navigation hit an edge. Shared by list and tree views.
    /// </summary>
    public static bool HandleKeyDown<T>(SelectionModel<T> model, string key, KeyModifiers modifiers,
        SelectionMode mode, int focusedIndex, int itemCount, Func<int, bool>? isEnabled,
        RovingFocusOptions? navigation, out int newFocusIndex)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        newFocusIndex = focusedIndex;
        navigation ??= RovingFocusOptions.Default;

        var primary = Shortcuts.HasPrimaryModifier(modifiers);
        var multi = (mode & SelectionMode.Multiple) != 0;

        if (primary && (key == "a" || key == "A") &&
            (modifiers & (KeyModifiers.Shift | KeyModifiers.Alt)) == 0)
        {
            // In single mode the key is left unconsumed.
            if (!multi) return false;
            model.SingleSelect = false;
            model.SelectAll();
            return true;
        }

        if (key == " ")
        {
            // Space is not consumed when focus is outside the items or on a disabled one.
            // Otherwise it acts like a click.
            if (focusedIndex < 0 || focusedIndex >= itemCount || isEnabled?.Invoke(focusedIndex) == false)
                return false;
            Update(model, focusedIndex, mode,
                range: (modifiers & KeyModifiers.Shift) != 0,
                toggle: primary, rightButton: false, fromFocus: false);
            return true;
        }

        var intent = RovingFocus.GetFocusIntent(key, navigation.Orientation, navigation.Direction, navigation.PageSize);
        if (intent == FocusIntent.None)
            return false;
        // Navigation is rejected when control, alt or meta is held, other than the primary
        // modifier.
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta) & ~Shortcuts.PrimaryModifier) != 0)
            return false;

        var target = RovingFocus.Navigate(intent, focusedIndex, itemCount, isEnabled,
            navigation.Loop, navigation.PageSize);
        // A negative target keeps focus where it is, but the key is still consumed.
        if (target < 0)
            return true;

        newFocusIndex = target;
        // Modifiers pass through, so shift+arrow extends from the anchor and primary+arrow moves
        // focus only.
        FocusMoved(model, target, modifiers, mode);
        return true;
    }
}
