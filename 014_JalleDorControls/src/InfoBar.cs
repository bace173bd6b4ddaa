/*
 * Renders a status message whose visibility comes from `_open`, which is synced on each build from
 * `IsOpen`, `DefaultIsOpen` and `IsOpenChanged`. While the state is closed, nothing is shown.
 * While open, a div is built with a severity role, an optional glyph, a title-and-message column,
 * an optional action slot and an optional close button. The close button first lets
 * `CloseButtonClick` veto the close, then sets the shared state to false. `PropsEqual` and
 * `AdoptProps` cover the same property set, so a new property must be added to both.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A compact status message with an optional title, action, and close button.
/// </summary>
public sealed class InfoBar : Control
{
    /// <summary>
    /// Lives on this instance rather than in a property, so `AdoptProps` never copies it and the
    /// open state carries across reconciliation.
    /// </summary>
    private readonly ControllableState<bool> _open = new();

    /// <summary>Gets or sets the initial open state when not controlled.</summary>
    public bool DefaultIsOpen { get; set; } = true;

    /// <summary>Gets or sets whether the close button is shown.</summary>
    public bool IsClosable { get; set; } = true;

    /// <summary>Gets or sets the close button's accessible name.</summary>
    public string? CloseButtonAriaLabel { get; set; } = "Close";

    /// <summary>Gets or sets whether a textual severity indicator is shown.</summary>
    public bool IsIconVisible { get; set; } = true;

    /// <inheritdoc />
    protected override string? GlobalStyleSheet => """
@layer aw-controls-defaults {
  :where(.aw-infobar) {
    display: flex;
    flex-direction: row;
    align-items: flex-start;
    gap: 8px;
    padding: 8px 12px;
    min-width: 0;
  }
  :where(.aw-infobar [part="icon"]) {
    flex: 0 0 auto;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    min-width: 20px;
    min-height: 20px;
  }
  :where(.aw-infobar [part="content"]) {
    display: flex;
    flex: 1 1 auto;
    flex-direction: column;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-infobar [part="title"]) {
    font-weight: 600;
  }
  :where(.aw-infobar [part="action"]) {
    flex: 0 0 auto;
  }
  :where(.aw-infobar [part="close"]) {
    flex: 0 0 auto;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    min-width: 24px;
    min-height: 24px;
    padding: 0;
    border: 0;
    background: transparent;
    color: inherit;
    font: inherit;
    cursor: pointer;
  }
  :where(.aw-infobar[data-severity="success"] [part="icon"]) { color: currentColor; }
  :where(.aw-infobar[data-severity="warning"] [part="icon"]),
  :where(.aw-infobar[data-severity="error"] [part="icon"]) { font-weight: 700; }
}
""";

    /// <summary>Gets or sets the informational, success, warning, or error severity.</summary>
    public InfoBarSeverity Severity { get; set; }

    /// <summary>Gets or sets the message title.</summary>
    public string? Title { get; set; }

    /// <summary>Gets or sets the message body.</summary>
    public string? Message { get; set; }

    /// <summary>Gets or sets a controlled open state.</summary>
    public bool? IsOpen { get; set; }

    /// <summary>Gets or sets the callback for a requested open-state change.</summary>
    public Action<bool>? IsOpenChanged { get; set; }

    /// <summary>Gets or sets optional content shown before the close button.</summary>
    public Node? ActionButton { get; set; }

    /// <summary>Gets or sets the callback invoked before the close button changes open state.</summary>
    public Action<PointerEvent>? CloseButtonClick { get; set; }

    /// <inheritdoc />
    protected override Node Build()
    {
        // Sync runs first on every build so the state sees the latest controlled value, default
        // and callback. A false result means the bar is closed.
        if (!_open.Sync(IsOpen, DefaultIsOpen, IsOpenChanged))
        {
            // An empty Fragment keeps `Build` returning a node while rendering nothing for a
            // closed bar.
            return new Fragment();
        }

        // Only Error gets the alert role and an assertive live region. For example, Warning gives
        // role status with aria-live polite.
        bool error = Severity == InfoBarSeverity.Error;
        Div result = Apply(
            new Div { Role = error ? Role.Alert : Role.Status },
            "aw-infobar");
        result.AriaLabel = AriaLabel;
        result.Attributes["aria-live"] = error ? "assertive" : "polite";
        // Atomic lets assistive technology announce the whole bar again instead of just the
        // changed text.
        result.Attributes["aria-atomic"] = "true";
        // The stylesheet keys on this value. For example, Warning yields "warning", which matches
        // the bold icon rule.
        result.Attributes["data-severity"] = SeverityName(Severity);

        if (IsIconVisible)
        {
            Div icon = new()
            {
                Children = { new UI.Text(SeverityGlyph(Severity)) }
            };
            icon.Attributes["part"] = "icon";
            // The glyph repeats what data-severity and the role already convey, so it is hidden
            // from assistive technology.
            icon.Attributes["aria-hidden"] = "true";
            result.Children.Add(icon);
        }

        Div content = new();
        content.Attributes["part"] = "content";
        // Only null omits the title element; an empty string still renders an empty title div. The
        // message check below works the same way.
        if (Title is not null)
        {
            Div titleElement = new() { Children = { new UI.Text(Title) } };
            titleElement.Attributes["part"] = "title";
            content.Children.Add(titleElement);
        }

        if (Message is not null)
        {
            Div messageElement = new() { Children = { new UI.Text(Message) } };
            messageElement.Attributes["part"] = "message";
            content.Children.Add(messageElement);
        }

        result.Children.Add(content);
        if (ActionButton is not null)
        {
            // The wrapper carries part="action", so the stylesheet can keep the supplied node at
            // its natural width beside the flexible content column.
            Div action = new() { Children = { ActionButton } };
            action.Attributes["part"] = "action";
            result.Children.Add(action);
        }

        if (IsClosable)
        {
            UI.Button close = new()
            {
                AriaLabel = CloseButtonAriaLabel,
                Children = { new UI.Text("×") }
            };
            close.Attributes["type"] = "button";
            close.Attributes["part"] = "close";
            // The handler exits early if an earlier handler already prevented the default. After
            // that, `CloseButtonClick` can call `PreventDefault` to keep the bar open. The state
            // is set to false only if nothing prevented the default.
            close.OnClick = e =>
            {
                if (e.DefaultPrevented)
                {
                    return;
                }

                CloseButtonClick?.Invoke(e);
                if (!e.DefaultPrevented)
                {
                    _open.Set(false);
                }
            };
            result.Children.Add(close);
        }

        return result;
    }

    /// <summary>
    /// Success, Warning and Error have their own names. Any other value falls back to
    /// "informational", which no stylesheet rule targets.
    /// </summary>
    private static string SeverityName(InfoBarSeverity severity) =>
        severity switch
        {
            InfoBarSeverity.Success => "success",
            InfoBarSeverity.Warning => "warning",
            InfoBarSeverity.Error => "error",
            _ => "informational"
        };

    /// <summary>
    /// Uses the same mapping as `SeverityName`, so any unnamed severity shows the "i" glyph.
    /// </summary>
    private static string SeverityGlyph(InfoBarSeverity severity) =>
        severity switch
        {
            InfoBarSeverity.Success => "✓",
            InfoBarSeverity.Warning => "!",
            InfoBarSeverity.Error => "✕",
            _ => "i"
        };

    /// <inheritdoc />
    protected override bool PropsEqual(Component other) =>
        other is InfoBar typed
        && base.PropsEqual(other)
        && EqualityComparer<InfoBarSeverity>.Default.Equals(Severity, typed.Severity)
        && EqualityComparer<string?>.Default.Equals(Title, typed.Title)
        && EqualityComparer<string?>.Default.Equals(Message, typed.Message)
        && EqualityComparer<bool?>.Default.Equals(IsOpen, typed.IsOpen)
        && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, typed.DefaultIsOpen)
        && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, typed.IsOpenChanged)
        && EqualityComparer<bool>.Default.Equals(IsClosable, typed.IsClosable)
        && EqualityComparer<Node?>.Default.Equals(ActionButton, typed.ActionButton)
        && EqualityComparer<Action<PointerEvent>?>.Default.Equals(CloseButtonClick, typed.CloseButtonClick)
        && EqualityComparer<string?>.Default.Equals(CloseButtonAriaLabel, typed.CloseButtonAriaLabel)
        && EqualityComparer<bool>.Default.Equals(IsIconVisible, typed.IsIconVisible);

    /// <inheritdoc />
    protected override void AdoptProps(Component other)
    {
        // Copies the same properties that `PropsEqual` compares. `_open` is left untouched, so a
        // user-closed uncontrolled bar stays closed after new props arrive.
        base.AdoptProps(other);
        InfoBar typed = (InfoBar)other;
        Severity = typed.Severity;
        Title = typed.Title;
        Message = typed.Message;
        IsOpen = typed.IsOpen;
        DefaultIsOpen = typed.DefaultIsOpen;
        IsOpenChanged = typed.IsOpenChanged;
        IsClosable = typed.IsClosable;
        ActionButton = typed.ActionButton;
        CloseButtonClick = typed.CloseButtonClick;
        CloseButtonAriaLabel = typed.CloseButtonAriaLabel;
        IsIconVisible = typed.IsIconVisible;
    }
}
