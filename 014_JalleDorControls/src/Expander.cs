/*
 * Renders a disclosure widget: a header button that toggles an open flag in controllable state,
 * and a content region that is built and shown only while open. The header carries aria-expanded,
 * plus aria-controls pointing at the content's generated id, and both parts report open or closed
 * through data-state. When the expander closes while keyboard focus sits in its content, or in an
 * overlay it owns, focus moves back to the header after layout.
 */
using System;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A header button that shows or hides its content. The open state is controlled through
/// <see cref="IsExpanded"/> or starts from <see cref="DefaultIsExpanded"/>.
/// </summary>
public sealed class Expander : ContentControl
{
    public object? Header { get; set; }
    public Func<object, Node?>? HeaderTemplate { get; set; }

    public string? HeaderAriaLabel { get; set; }
    public bool IsEnabled { get; set; } = true;

    public bool? IsExpanded { get; set; }
    public bool DefaultIsExpanded { get; set; }
    public Action<bool>? IsExpandedChanged { get; set; }

    private readonly ControllableState<bool> _expanded = new();
    private readonly Ref<Element> _header = new();
    private readonly Ref<Element> _body = new();
    /// <summary>
    /// Assigned once when the instance is created, so the content id and the header's aria-controls
    /// stay the same across rebuilds.
    /// </summary>
    private readonly string _bodyId = PrimitiveIds.Next("expander-content");

    protected override string GlobalStyleSheet => """
        @layer aw-controls-defaults {
          :where(.aw-expander > [part="header"] > [part="indicator"]) {
            width: 9px;
            height: 6px;
            flex-shrink: 0;
            background-color: currentColor;
            clip-path: polygon(0 0, 50% 70%, 100% 0, 100% 30%, 50% 100%, 0 30%);
            rotate: -90deg;
          }
          :where(.aw-expander > [part="header"][data-state="open"] > [part="indicator"]) {
            rotate: 0deg;
          }
        }
        """;

    protected override Node BuildTemplate()
    {
        var open = _expanded.Sync(IsExpanded, DefaultIsExpanded, IsExpandedChanged);
        var state = PartProps.OpenState(open);
        // Root and body come from the previous render. Focus is captured only when open is false
        // and an earlier body exists; while open, or before the first render, there is nothing to
        // restore.
        var root = _body.Current?.Root;
        var body = _body.Current;
        var focused = open || body is null ? null : root?.FocusManager.FocusedElement;
        var restoreFocus = !open && body is not null && focused is not null && FocusIsInside(body, focused, root);

        // The effect reruns only when open changes. The header is focused after layout, and only
        // if focus ended up nowhere, the header is still visible, is attached to the same root and
        // is not blocked from pointer input. Otherwise focus stays where it went.
        UseEffect(() =>
        {
            if (restoreFocus && root is not null)
            {
                root.RequestAfterLayout(() =>
                {
                    if (root.FocusManager.FocusedElement is null
                        && _header.Current is { IsVisible: true, Root: var currentRoot } candidate
                        && ReferenceEquals(currentRoot, root)
                        && !root.IsPointerBlocked(candidate))
                    {
                        candidate.Focus();
                    }
                });
            }
            return null;
        }, open);

        var indicator = new Div();
        indicator.Attributes["part"] = "indicator";
        indicator.Attributes["aria-hidden"] = "true";
        var header = new UI.Button
        {
            Class = "aw-button",
            Ref = _header,
            Disabled = !IsEnabled,
            AriaLabel = HeaderAriaLabel,
            Children = new NodeList
            {
                indicator,
                Header is { } headerContent ? Present(headerContent, HeaderTemplate) : new UI.Text("Details"),
            },
        };
        header.Attributes["part"] = "header";
        header.Attributes["type"] = "button";
        header.Attributes["aria-expanded"] = PartProps.Bool(open);
        header.Attributes["aria-controls"] = _bodyId;
        header.Attributes["data-state"] = state;
        // Activation toggles whatever the state holds when it fires, not the open value captured
        // during this build.
        ControlParts.OnActivate(header, () => _expanded.Set(!_expanded.Value));

        // While closed, the content is hidden with display: none and gets no children, so
        // BuildContent is not called and nothing inside can keep focus.
        var content = new Div
        {
            Id = _bodyId,
            Ref = _body,
            Style = open ? default : new StyleValue("display: none"),
            Children = open ? BuildContent() : new NodeList(),
        };
        content.Attributes["part"] = "content";
        content.Attributes["data-state"] = state;
        content.Attributes["aria-hidden"] = open ? null : "true";

        var scope = new Div { Children = new NodeList { header, content } };
        scope.Attributes["data-state"] = state;
        return Apply(scope, "aw-expander");
    }

    /// <summary>
    /// Returns true when focused is body itself or one of its descendants. It also returns true
    /// when focus sits in an overlay layer whose owner component, or any ancestor of that owner, is
    /// this expander.
    /// </summary>
    private bool FocusIsInside(Element body, Element focused, UIRoot root)
    {
        if (body.IsInclusiveAncestorOf(focused)) return true;

        // Overlay content opened from inside the expander counts as inside, even though the
        // overlay root is not a tree descendant.
        for (Component? owner = root.Overlay.LayerOf(focused)?.Owner; owner is not null; owner = owner.ParentComponent)
        {
            if (ReferenceEquals(owner, this)) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares every public setting; HeaderTemplate and IsExpandedChanged use Equals, so a
    /// delegate with a different target or method counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not Expander o) return false;
        return base.PropsEqual(other)
            && Equals(Header, o.Header)
            && Equals(HeaderTemplate, o.HeaderTemplate)
            && Equals(HeaderAriaLabel, o.HeaderAriaLabel)
            && IsEnabled == o.IsEnabled
            && Equals(IsExpanded, o.IsExpanded)
            && DefaultIsExpanded == o.DefaultIsExpanded
            && Equals(IsExpandedChanged, o.IsExpandedChanged);
    }

    /// <summary>
    /// Copies the settings PropsEqual compares; the open state, refs and content id stay with this
    /// instance.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (Expander)other;
        Header = o.Header;
        HeaderTemplate = o.HeaderTemplate;
        HeaderAriaLabel = o.HeaderAriaLabel;
        IsEnabled = o.IsEnabled;
        IsExpanded = o.IsExpanded;
        DefaultIsExpanded = o.DefaultIsExpanded;
        IsExpandedChanged = o.IsExpandedChanged;
    }
}
