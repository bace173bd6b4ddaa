/*
 * Renders a menu-item button. On click it runs the user handler, then the command, then closes the
 * enclosing MenuFlyout obtained through TryUse. Its disabled state combines IsEnabled with the
 * command's CanExecute, and an effect rebuilds the item when CanExecuteChanged fires. Outside a
 * MenuFlyout, or while that menu cannot invoke items, clicks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A command item inside a MenuFlyout. The ordinary JalleDor Button supplies pointer,
/// keyboard activation and disabled semantics; MenuFlyout owns roving focus and
/// type-ahead coordination.
/// </summary>
public sealed class MenuFlyoutItem : ContentControl
{
    public bool IsEnabled { get; set; } = true;
    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    public Action<PointerEvent>? OnClick { get; set; }
    public string? TextValue { get; set; }
    /// <summary>
    /// A null command counts as executable, so only IsEnabled applies.
    /// </summary>
    private bool CanActivate => IsEnabled && Command?.CanExecute(CommandParameter) != false;

    protected override Node BuildTemplate()
    {
        var command = Command;
        // Subscribes to each command instance. The cleanup unsubscribes when the command changes
        // or the item unmounts.
        UseEffect(() =>
        {
            if (command is null) return null;
            EventHandler refresh = (_, _) => Invalidate();
            command.CanExecuteChanged += refresh;
            return () => command.CanExecuteChanged -= refresh;
        }, command);

        // Leaves menu null when no MenuFlyout is above this item, which makes the click handler
        // return immediately.
        TryUse<MenuFlyout>(out var menu);
        var item = Apply(new UI.Button
        {
            Role = Role.MenuItem,
            TabIndex = -1,
            Disabled = !CanActivate,
            OnClick = OnClick,
            Children = BuildContent(),
        }, "aw-menu-flyout-item")!;
        item.Attributes["part"] = "item";
        item.Attributes["type"] = "button";
        item.Attributes["aria-disabled"] = item.Disabled ? "true" : null;
        // Read by the menu's type-ahead ahead of aria-label and text content.
        item.Attributes["data-menu-text-value"] = TextValue;
        // The caller's handler is captured so the wrapper below can run it inside the menu's
        // checks.
        var click = item.OnClick;
        item.OnClick = e =>
        {
            if (menu is null || !menu.CanInvokeItem || !CanActivate || e.CurrentTarget is not { IsDisabled: false }) return;
            click?.Invoke(e);
            // Checked again because the user handler may have prevented default, closed the menu
            // or changed CanExecute.
            if (e.DefaultPrevented || !menu.CanInvokeItem || !CanActivate) return;
            Command?.Execute(CommandParameter);
            menu.Close();
        };
        return item;
    }

    protected override bool PropsEqual(Component other) =>
        other is MenuFlyoutItem m &&
        base.PropsEqual(other) &&
        EqualityComparer<bool>.Default.Equals(IsEnabled, m.IsEnabled) &&
        EqualityComparer<ICommand?>.Default.Equals(Command, m.Command) &&
        EqualityComparer<object?>.Default.Equals(CommandParameter, m.CommandParameter) &&
        EqualityComparer<Action<PointerEvent>?>.Default.Equals(OnClick, m.OnClick) &&
        EqualityComparer<string?>.Default.Equals(TextValue, m.TextValue);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var item = (MenuFlyoutItem)other;
        IsEnabled = item.IsEnabled;
        Command = item.Command;
        CommandParameter = item.CommandParameter;
        OnClick = item.OnClick;
        TextValue = item.TextValue;
    }
}
