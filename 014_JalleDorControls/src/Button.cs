using System;
using System.Collections.Generic;
using System.Windows.Input;
using JalleDor.UI;
using U = JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A semantic button that follows its paired ICommand's CanExecute (input is inert when it cannot run).
/// Owns the baked .aw-button/.accent class.
/// </summary>
public sealed class Button : Control
{
    /// <summary>Interaction-model flag: control disabled while its command cannot execute or callers disable it.</summary>
    public new bool IsEnabled { get; set; } = true;

    public bool IsAccent { get; set; }
    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    public Action<PointerEvent>? OnClick { get; set; }
    public NodeList? Children { get; set; }

    protected override Node Build()
    {
        // The effect is keyed on this captured command, so replacing Command unsubscribes the old
        // instance and subscribes the new one; the cleanup must detach from the same instance it
        // attached to.
        var command = Command;

        // Re-render when the command's admission state changes.
        UseEffect(() =>
        {
            if (command is null)
                return null;
            EventHandler refresh = (_, _) => Invalidate();
            command.CanExecuteChanged += refresh;
            // Without this detach, a replaced command would keep invalidating this control
            // whenever its CanExecute changes.
            return () => command.CanExecuteChanged -= refresh;
        }, command);

        var button = new U.Button
        {
            Disabled = !IsEnabled || (command is not null && !command.CanExecute(CommandParameter)),
            OnClick = OnClick,
            Children = Children ?? new NodeList(),
        };
        Apply(button, IsAccent ? "aw-button accent" : "aw-button");

        var click = button.OnClick;
        button.OnClick = e => {
            // Re-check at fire time so a command that just became inadmissible stays inert.
            if (!IsEnabled || (Command is { } runnable && !runnable.CanExecute(CommandParameter)))
                return;
            // The caller's handler runs before the command so it can cancel the command by calling
            // PreventDefault.
            click?.Invoke(e);
            // The command runs unless the click handler cancelled the event.
            if (!e.DefaultPrevented
                && Command is { } current
                && current.CanExecute(CommandParameter))
                current.Execute(CommandParameter);
        };
        return button;
    }

    /// <summary>
    /// Every property must appear both here and in AdoptProps, or changes to it are skipped or
    /// lost. Delegates compare by target and method, so a fresh lambda on each render always counts
    /// as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
        => other is Button o
           && base.PropsEqual(other)
           && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
           && EqualityComparer<bool>.Default.Equals(IsAccent, o.IsAccent)
           && EqualityComparer<ICommand?>.Default.Equals(Command, o.Command)
           && EqualityComparer<object?>.Default.Equals(CommandParameter, o.CommandParameter)
           && EqualityComparer<Action<PointerEvent>?>.Default.Equals(OnClick, o.OnClick)
           && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (Button)other;
        IsEnabled = o.IsEnabled;
        IsAccent = o.IsAccent;
        Command = o.Command;
        CommandParameter = o.CommandParameter;
        OnClick = o.OnClick;
        Children = o.Children;
    }
}
