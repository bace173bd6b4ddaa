/*
 * Wraps ContentControl content in a keyed container that is replaced whenever the content's
 * identity key changes. On a change, the previous children can stay as a hidden, inert, absolutely
 * positioned copy for TransitionDuration; a clock timer then removes it through a state bump. The
 * new container is marked for an entry animation, and keyboard focus that sat inside the old
 * content is moved to the new container after layout. Unmounting resets this tracking so the next
 * build counts as the first and does not animate.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>A content control whose direct entering content opts into deterministic entry animation and
/// retains direct previous content only while the platform owns a settled exit animation.</summary>
public sealed class TransitioningContentControl : ContentControl
{
    static readonly FocusOptions s_focus = new() { PreventScroll = true };
    readonly Ref<Element> _content = new();
    object? _lastKey;
    object _instanceKey = new();
    /// <summary>
    /// EndExit increments this value; BuildTemplate reads it, so the increment leads to a rebuild
    /// that drops the exiting copy.
    /// </summary>
    readonly State<int> _exitVersion = new(0);
    bool _initialized, _animateEntry;
    Div? _outgoing;
    NodeList? _contentChildren;
    IDisposable? _exitTimer;

    /// <summary>The logical identity of <see cref="ContentControl.Content"/>. Defaults to the node key or object.</summary>
    public object? ContentKey { get; set; }

    /// <summary>Whether direct content entry and last-child exit animations render.</summary>
    public bool IsTransitionEnabled { get; set; } = true;

    /// <summary>The deterministic entry and retained-exit duration.</summary>
    public TimeSpan TransitionDuration { get; set; } = TimeSpan.FromMilliseconds(150);

    protected override string? GlobalStyleSheet => """
        @layer aw-controls-defaults {
          @keyframes aw-content-enter {
            from { opacity: .75; transform: translateY(4px); }
          }
          @keyframes aw-content-exit {
            from { opacity: 1; }
          }
          :where(.aw-transitioning-content) {
            position: relative;
          }
          :where(.aw-transitioning-content > [part="content"][data-entering]) {
            animation: aw-content-enter var(--aw-content-transition-duration, 150ms) ease-out;
          }
          :where(.aw-transitioning-content > [part="content"][data-exiting]) {
            position: absolute;
            inset: 0;
            opacity: 0;
            pointer-events: none;
            animation: aw-content-exit var(--aw-content-transition-duration, 150ms) ease-in;
          }
          @media (prefers-reduced-motion: reduce) {
            :where(.aw-transitioning-content > [part="content"][data-entering]),
            :where(.aw-transitioning-content > [part="content"][data-exiting]) { animation: none; }
          }
        }
        """;

    protected override Node BuildTemplate()
    {
        _ = _exitVersion.Value;
        // Identity comes from ContentKey, else a Node's Key, else the content object itself, and
        // is compared with Equals.
        var key = ContentKey ?? (Content is Node node ? node.Key : Content);
        var root = Root;
        if (!_initialized || !Equals(key, _lastKey))
        {
            // If focus was inside the content being replaced, it would be lost with the old
            // element, so focus moves to the new container after layout.
            if (_initialized && root?.FocusManager.FocusedElement is { } focused
                && _content.Current?.IsInclusiveAncestorOf(focused) == true)
                root.RequestAfterLayout(() => RestoreFocus(root));
            // The first build never animates; only later key changes do.
            _animateEntry = _initialized && IsTransitionEnabled;
            // An exit copy needs a positive duration, a clock for its timer and children from an
            // earlier build; otherwise any existing exit copy is discarded at once.
            if (_initialized && IsTransitionEnabled && TransitionDuration > TimeSpan.Zero
                && root?.Clock is not null && _contentChildren is { } previousChildren)
                BeginExit(previousChildren);
            else
                FinishExit();
            // A new key makes the content Div a new element. BeginExit has already given the old
            // key to the exiting copy, so the old element becomes that copy.
            _instanceKey = new object();
            _lastKey = key;
            _initialized = true;
        }
        if (!IsTransitionEnabled) _animateEntry = false;
        var duration = "--aw-content-transition-duration: "
            + TransitionDuration.TotalMilliseconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "ms";
        var content = new Div
        {
            Key = _instanceKey,
            Ref = _content,
            TabIndex = -1,
            Children = BuildContent(),
            Style = duration,
        };
        content.Attributes["part"] = "content";
        content.Attributes["data-entering"] = _animateEntry ? "" : null;
        // The marker appears only on the build that follows a key change; the next rebuild removes
        // it.
        _animateEntry = false;
        _contentChildren = content.Children;
        var children = new NodeList();
        if (_outgoing is { } outgoing)
        {
            outgoing.Style = duration;
            // The exiting copy is placed before the new content, and CSS positions it over the
            // same area.
            children.Add(outgoing);
        }
        children.Add(content);
        return Apply(new Div { Children = children }, "aw-transitioning-content");
    }

    void BeginExit(NodeList previousChildren)
    {
        // A second change during an exit replaces the copy and restarts the timer, so at most one
        // previous content is kept.
        _exitTimer?.Dispose();
        _exitTimer = null;
        var outgoing = new Div { Key = _instanceKey, TabIndex = -1, Children = previousChildren };
        outgoing.Attributes["part"] = "content";
        outgoing.Attributes["data-exiting"] = "";
        // The copy is hidden from assistive technology and made inert so it cannot be used while
        // it fades.
        outgoing.Attributes["aria-hidden"] = "true";
        outgoing.Attributes["inert"] = "";
        _outgoing = outgoing;
        // Root is non-null here, because the caller checked that Root's clock is available.
        _exitTimer = Root!.Clock.Schedule(TransitionDuration, EndExit);
    }

    void EndExit()
    {
        _exitTimer = null;
        FinishExit();
        _exitVersion.Value++;
    }

    void FinishExit()
    {
        _exitTimer?.Dispose();
        _exitTimer = null;
        _outgoing = null;
    }

    void RestoreFocus(UIRoot root)
    {
        // Focus is taken only if nothing else gained focus in the meantime, and the container is
        // visible, still in this root and not pointer-blocked; PreventScroll avoids jumping the
        // view.
        if (root is { FocusManager.FocusedElement: null } && _content.Current is { IsVisible: true } focus
            && focus.Root == root && !root.IsPointerBlocked(focus)) focus.Focus(s_focus);
    }

    protected override void OnUnmount()
    {
        // Clearing this makes the next mount treat its first build as initial, with no entry or
        // exit animation.
        _initialized = false;
        _lastKey = null;
        _animateEntry = false;
        FinishExit();
    }

    protected override bool PropsEqual(Component other) =>
        other is TransitioningContentControl t && base.PropsEqual(other)
        && EqualityComparer<object?>.Default.Equals(ContentKey, t.ContentKey)
        && EqualityComparer<bool>.Default.Equals(IsTransitionEnabled, t.IsTransitionEnabled)
        && EqualityComparer<TimeSpan>.Default.Equals(TransitionDuration, t.TransitionDuration);
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var new_ = (TransitioningContentControl)other;
        ContentKey = new_.ContentKey; IsTransitionEnabled = new_.IsTransitionEnabled;
        TransitionDuration = new_.TransitionDuration;
    }
}
