using System.Windows.Input;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// An inline navigation-command button that uses button semantics.
/// </summary>
public sealed class HyperlinkButton : Control
{
    /// <summary>Gets or sets whether the hyperlink can be activated. The default is true.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Gets or sets the absolute HTTP or HTTPS address exposed on the rendered part.</summary>
    public string? NavigateUri { get; set; }

    /// <summary>Gets or sets the application navigation callback. It receives the validated absolute URI.</summary>
    public Action<Uri>? OnNavigate { get; set; }

    /// <summary>Gets or sets the command to execute when the hyperlink is activated.</summary>
    public ICommand? Command { get; set; }

    /// <summary>Gets or sets a parameter passed to <see cref="Command"/>. The value is compared per the framework's general equality rules.</summary>
    public object? CommandParameter { get; set; }

    /// <summary>Gets or sets the callback chained before navigation. Call <see cref="Event.PreventDefault"/> to suppress hyperlink activation.</summary>
    public Action<PointerEvent>? OnClick { get; set; }

    /// <summary>Gets or sets the hyperlink's inline content. An empty list is used when omitted.</summary>
    public NodeList? Children { get; set; }

    /// <inheritdoc />
    protected override Node Build()
    {
        // Captured so the subscription and its dependency use the command this build saw. The
        // click handler reads Command again at click time.
        ICommand? command = Command;
        UI.Button result = new()
        {
            Disabled = !CanActivate,
            Role = Role.Link,
            Children = Children ?? [],
            OnClick = OnClick
        };
        result.Attributes["part"] = "link";
        result.Attributes["type"] = "button";
        Apply(result, "aw-hyperlink-button");
        // Read back from the built button so href, aria-disabled, the tab index and the blur
        // effect all follow one value.
        bool disabled = result.Disabled;
        Uri? destination = disabled ? null : GetDestination(NavigateUri);
        result.Attributes["href"] = destination?.AbsoluteUri;
        result.Attributes["aria-disabled"] = disabled ? "true" : null;
        if (disabled)
        {
            result.TabIndex = null;
        }

        // The effect tracks the resolved command's CanExecuteChanged subscription.
        UseEffect(() =>
        {
            if (command is null)
            {
                return null;
            }

            // A CanExecuteChanged event triggers a rebuild, so Disabled and href follow the
            // command. When the command instance changes, the cleanup unsubscribes from the old
            // one.
            EventHandler refresh = (_, _) => Invalidate();
            command.CanExecuteChanged += refresh;
            return () => command.CanExecuteChanged -= refresh;
        }, command);

        // Remove an inherited focus owner from the disabled subtree.
        UseEffect(() =>
        {
            // Runs only when disabled changes. Becoming enabled does nothing.
            if (disabled)
            {
                foreach (Element element in GetRootElements())
                {
                    element.Blur();
                }
            }

            return null;
        }, disabled);

        // Taken before OnClick is replaced, so the caller's handler is chained rather than lost.
        System.Action<PointerEvent>? userClick = result.OnClick;
        // The activation state is checked again after each step so a disabled link never navigates.
        result.OnClick = e =>
        {
            // Checked at click time, because the command or the attachment may have changed since
            // build.
            if (!CanActivate || e.CurrentTarget is not { IsDisabled: false, IsAttached: true })
            {
                return;
            }

            userClick?.Invoke(e);
            // The caller's handler may prevent default, disable the link or detach it, so the
            // state is rechecked before the command runs.
            if (e.DefaultPrevented || !IsEnabled || e.CurrentTarget is not { IsDisabled: false, IsAttached: true })
            {
                return;
            }

            ICommand? current = Command;
            if (current is not null)
            {
                // CanExecute is asked again just before Execute, because the caller's handler may
                // have changed it.
                if (!current.CanExecute(CommandParameter))
                {
                    return;
                }

                current.Execute(CommandParameter);
            }

            // Execute may itself prevent default or disable the link. Navigation uses the address
            // validated at build time, which is null whenever the link was disabled then.
            if (!e.DefaultPrevented && IsEnabled && e.CurrentTarget is { IsDisabled: false, IsAttached: true } && destination is not null)
            {
                OnNavigate?.Invoke(destination);
            }
        };
        result.OnKeyDown = EventComposition.Chain(
            result.OnKeyDown,
            (KeyEvent e) =>
            {
                // Acts only when the button itself is the key target, not a descendant.
                if (e.PhysicalKey == PhysicalKey.ContextMenu && ReferenceEquals(e.Target, e.CurrentTarget))
                {
                    e.PreventDefault();
                }
            });
        return result;
    }

    /// <summary>
    /// No command counts as executable, because null != false. With IsEnabled true and no Command
    /// the link can activate; a command that returns false from CanExecute disables it.
    /// </summary>
    private bool CanActivate => IsEnabled && Command?.CanExecute(CommandParameter) != false;

    /// <summary>
    /// Accepts only absolute, well-formed http or https addresses with a host and no user info.
    /// Null, relative paths, other schemes and user-info forms all return null, which leaves href
    /// unset and skips navigation.
    /// </summary>
    private static Uri? GetDestination(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? result)
        && result is not null
        && result.IsWellFormedOriginalString()
        && result.Scheme is "http" or "https"
        && result.Host.Length > 0
        && result.UserInfo.Length == 0
            ? result
            : null;

    /// <summary>
    /// Delegates compare by target and method, so a new capturing lambda on each parent render
    /// counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other) =>
        other is HyperlinkButton o
        && base.PropsEqual(other)
        && EqualityComparer<string?>.Default.Equals(NavigateUri, o.NavigateUri)
        && EqualityComparer<Action<Uri>?>.Default.Equals(OnNavigate, o.OnNavigate)
        && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
        && EqualityComparer<ICommand?>.Default.Equals(Command, o.Command)
        && EqualityComparer<object?>.Default.Equals(CommandParameter, o.CommandParameter)
        && EqualityComparer<Action<PointerEvent>?>.Default.Equals(OnClick, o.OnClick)
        && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        HyperlinkButton old = (HyperlinkButton)other;
        NavigateUri = old.NavigateUri;
        OnNavigate = old.OnNavigate;
        IsEnabled = old.IsEnabled;
        Command = old.Command;
        CommandParameter = old.CommandParameter;
        OnClick = old.OnClick;
        Children = old.Children;
    }
}
