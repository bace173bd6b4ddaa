/*
 * Renders a horizontal slide carousel whose selected index lives in a controllable state that
 * Build syncs with SelectedIndex, DefaultSelectedIndex and SelectedIndexChanged, then clamps to
 * the slide range. Build emits a track shifted by whole viewport widths, plus optional
 * previous/next buttons and a tablist of indicators. Clicks, arrow keys and horizontal pointer
 * drags all end in setting that state. While a drag is active, the track's transition and
 * transform are overridden inline in pixels. When the drag ends, the overrides are removed so the
 * stylesheet transition animates the snap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Css;
using JalleDor.Platform;
using JalleDor.UI;
using UI = JalleDor.UI;
using PointerEvent = JalleDor.UI.PointerEvent;
using JalleDor.Controls.Primitives;
using static System.FormattableString;

namespace JalleDor.Controls;

/// <summary>A horizontal slide carousel with previous/next buttons, slide indicators and drag snapping.</summary>
public sealed class Carousel : Control
{
    /// <summary>
    /// The defaults sit in a cascade layer and inside :where(), which gives them zero specificity.
    /// Any application style therefore wins over them. The reduced-motion query removes the track
    /// transition.
    /// </summary>
    private const string BaseStyle =
        "@layer aw-controls-defaults {\n" +
        "  :where(.aw-carousel) {\n" +
        "    position: relative;\n" +
        "    display: flex;\n" +
        "    flex-direction: column;\n" +
        "    min-width: 0;\n" +
        "    box-sizing: border-box;\n" +
        "  }\n" +
        "  :where(.aw-carousel > [part=\"viewport\"]) {\n" +
        "    position: relative;\n" +
        "    overflow: clip;\n" +
        "    flex: 1 1 auto;\n" +
        "    min-width: 0;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"track\"]) {\n" +
        "    transition: transform 300ms ease;\n" +
        "    touch-action: pan-y;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"slide\"]) {\n" +
        "    position: relative;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"previous\"]),\n" +
        "  :where(.aw-carousel [part=\"next\"]) {\n" +
        "    position: absolute;\n" +
        "    top: 50%;\n" +
        "    width: 32px;\n" +
        "    height: 32px;\n" +
        "    margin-top: -16px;\n" +
        "    padding: 0;\n" +
        "    border-radius: 50%;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"previous\"]) { inset-inline-start: 8px; }\n" +
        "  :where(.aw-carousel [part=\"next\"]) { inset-inline-end: 8px; }\n" +
        "  :where(.aw-carousel [part=\"indicators\"]) {\n" +
        "    display: flex;\n" +
        "    flex-direction: row;\n" +
        "    align-items: center;\n" +
        "    justify-content: center;\n" +
        "    gap: 8px;\n" +
        "    padding: 8px 0;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"indicator\"]) {\n" +
        "    width: 8px;\n" +
        "    height: 8px;\n" +
        "    min-width: 0;\n" +
        "    padding: 0;\n" +
        "    border-radius: 50%;\n" +
        "  }\n" +
        "  :where(.aw-carousel [part=\"indicator\"][aria-selected=\"true\"]) {\n" +
        "    width: 20px;\n" +
        "    border-radius: 4px;\n" +
        "  }\n" +
        "}\n" +
        "@media (prefers-reduced-motion: reduce) {\n" +
        "  :where(.aw-carousel [part=\"track\"]) { transition: none; }\n" +
        "}";

    /// <summary>
    /// Holds the selected slide index. Build reconciles it with the controlled and default props
    /// through Sync. Each interaction path in this class changes the slide through Set.
    /// </summary>
    private readonly ControllableState<int> _selected = new();
    private readonly Ref<UI.Element> _viewport = new();
    private readonly Ref<UI.Element> _track = new();
    /// <summary>
    /// Refs to the indicator buttons, refilled in slide order on each Build so entry i belongs to
    /// slide i. Keyboard navigation uses them to move focus.
    /// </summary>
    private readonly List<Ref<UI.Element>> _indicators = new();
    /// <summary>
    /// Per-instance prefix for slide ids, so each indicator's aria-controls points at a slide of
    /// this carousel only.
    /// </summary>
    private readonly string _baseId = PrimitiveIds.Next("carousel");
    /// <summary>
    /// While active, its State holds the latest horizontal pixel offset from the pointer-down
    /// position.
    /// </summary>
    private PointerDragSession<float> _drag;
    /// <summary>
    /// Set only by indicator keyboard navigation and cleared by Select. A click that selects before
    /// the deferred focus runs therefore cancels that focus.
    /// </summary>
    private bool _focusIndicator;

    protected override string GlobalStyleSheet => BaseStyle;

    /// <summary>Slides, one element per page in order.</summary>
    public UI.NodeList Children { get; set; }

    /// <summary>Controlled slide index. Null uncontrols the component.</summary>
    public int? SelectedIndex { get; set; }

    public int DefaultSelectedIndex { get; set; }

    public Action<int> SelectedIndexChanged { get; set; }

    public bool ShowNavigation { get; set; } = true;

    public bool ShowIndicators { get; set; } = true;

    public bool IsLooping { get; set; } = true;

    public bool IsEnabled { get; set; } = true;

    /// <summary>Announced name of the previous-slide button.</summary>
    public string PreviousLabel { get; set; } = "Previous slide";

    /// <summary>Announced name of the next-slide button.</summary>
    public string NextLabel { get; set; } = "Next slide";

    public string IndicatorsAriaLabel { get; set; }

    public string CarouselAriaLabel { get; set; }

    protected override Node Build()
    {
        var children = Children ?? new NodeList();
        var count = children.Count;
        // Example: with three slides, a synced value of 7 becomes min(7, 2) = 2 and -1 becomes 0.
        // With no slides the index is 0.
        var index = count == 0 ? 0 : System.Math.Max(0, System.Math.Min(_selected.Sync(SelectedIndex, DefaultSelectedIndex, SelectedIndexChanged), count - 1));
        var track = new Div { Ref = _track };
        track.Attributes["part"] = "track";
        // Each slide is 100% wide, so index 2 gives translateX(-200%). Round-trip formatting with
        // the invariant culture keeps a dot as the decimal separator in the CSS.
        track.Style = Invariant($"display:flex;width:100%;transform:translateX(-{(index * 100d).ToString("R", CultureInfo.InvariantCulture)}%);");
        for (var i = 0; i < count; i++)
        {
            var slide = new Div { Children = new NodeList { children[i] } };
            slide.Attributes["id"] = Invariant($"{_baseId}-slide-{i + 1}");
            slide.Attributes["part"] = "slide";
            slide.Attributes["role"] = "group";
            slide.Attributes["aria-roledescription"] = "slide";
            slide.Attributes["aria-label"] = Invariant($"{i + 1} of {count}");
            // Only the visible slide stays exposed to assistive technology.
            slide.Attributes["aria-hidden"] = i == index ? null : "true";
            slide.Style = "flex:0 0 100%;min-width:0;box-sizing:border-box;";
            track.Children.Add(slide);
        }

        var viewport = new Div
        {
            Ref = _viewport,
            Children = new NodeList { track },
            OnPointerDown = OnPointerDown,
            OnPointerMove = OnPointerMove,
            OnPointerUp = OnPointerUp,
            OnPointerCancel = _ => EndDrag(index, cancel: true),
            OnKeyDown = e => OnKeyDown(e, index, count)
        };
        viewport.Attributes["part"] = "viewport";
        var region = new Div { Children = new NodeList { viewport } };
        region.Attributes["part"] = "region";
        region.Attributes["role"] = "region";
        region.Attributes["aria-roledescription"] = "carousel";
        region.AriaLabel = CarouselAriaLabel;
        region.Attributes["data-orientation"] = "horizontal";
        region.Attributes["data-disabled"] = IsEnabled ? null : "true";

        // With fewer than two slides there is nowhere to move, so neither buttons nor indicators
        // are rendered.
        if (ShowNavigation && count > 1)
        {
            region.Children.Add(NavigationButton("previous", PreviousLabel, index, count, -1));
            region.Children.Add(NavigationButton("next", NextLabel, index, count, 1));
        }
        if (ShowIndicators && count > 1)
        {
            // Cleared before refilling so stale refs from the previous build cannot shift the
            // indices.
            _indicators.Clear();
            var indicators = new Div();
            indicators.Attributes["part"] = "indicators";
            indicators.Attributes["role"] = "tablist";
            indicators.AriaLabel = IndicatorsAriaLabel;
            for (var i = 0; i < count; i++)
            {
                // Copies the loop variable so each click handler selects its own slide rather than
                // the final value of i.
                var target = i;
                var indicator = new UI.Button
                {
                    Disabled = !IsEnabled,
                    Children = new NodeList(),
                    OnClick = e =>
                    {
                        // If another handler already prevented default, the click is ignored.
                        // Preventing default here marks the click as handled.
                        if (e.DefaultPrevented) return;
                        e.PreventDefault();
                        Select(target);
                    },
                    OnKeyDown = e => OnIndicatorKeyDown(e, index, count)
                };
                indicator.Attributes["type"] = "button";
                indicator.Ref = new Ref<UI.Element>();
                _indicators.Add(indicator.Ref);
                indicator.Class = "aw-carousel-indicator";
                indicator.Attributes["part"] = "indicator";
                indicator.Attributes["role"] = "tab";
                indicator.Attributes["aria-selected"] = PartProps.Bool(i == index);
                indicator.Attributes["aria-controls"] = Invariant($"{_baseId}-slide-{i + 1}");
                // Roving tabindex: only the selected indicator is in the tab order, and the arrow
                // keys move between indicators.
                indicator.Attributes["tabindex"] = i == index ? "0" : "-1";
                indicator.AriaLabel = Invariant($"Go to slide {i + 1}");
                indicators.Children.Add(indicator);
            }
            region.Children.Add(indicators);
        }
        return Apply(region, "aw-carousel");
    }

    private UI.Button NavigationButton(string part, string label, int index, int count, int delta) => new()
    {
        Disabled = !IsEnabled || !IsLooping && (delta < 0 ? index == 0 : index == count - 1),
        Children = new NodeList(),
        OnClick = e =>
        {
            if (e.DefaultPrevented) return;
            e.PreventDefault();
            MoveTo(index, count, delta);
        },
        Class = "aw-carousel-nav",
        Attributes = { ["type"] = "button", ["part"] = part },
        AriaLabel = label
    };

    /// <summary>
    /// Example with four slides: index 0 and delta -1 give (-1 + 4) % 4 = 3 when looping and 0
    /// otherwise. Callers pass a delta of ±1, so adding count once keeps the value non-negative.
    /// </summary>
    private void MoveTo(int index, int count, int delta)
    {
        if (count == 0) return;
        var next = index + delta;
        next = IsLooping ? ((next + count) % count) : System.Math.Max(0, System.Math.Min(next, count - 1));
        Select(next);
    }

    private void Select(int index)
    {
        _focusIndicator = false;
        _selected.Set(index);
    }

    // --- Pointer dragging

    private void OnPointerDown(PointerEvent e)
    {
        // Ignores the event when the carousel is disabled, the event is already handled, the
        // button is not the left one, or the current target is missing or disabled. Otherwise it
        // starts a session with a zero offset.
        if (!IsEnabled || e.DefaultPrevented || e.Button != PointerButtons.Left || e.CurrentTarget is not { IsDisabled: false } target) return;
        e.PreventDefault();
        _drag.Begin(target, e, 0f);
    }

    private void OnPointerMove(PointerEvent e)
    {
        if (!_drag.IsActiveFor(e) || _viewport.Current is not { } viewport || _track.Current is not { } track) return;
        // Positive when the pointer moves right, which reveals the previous slide.
        var delta = e.Position.X - _drag.StartPosition.X;
        _drag.State = delta;
        var width = viewport.BoundingRect.Width;
        // The negated comparison also rejects a NaN width.
        if (!(width > 0)) return;
        var selected = _selected.Value;
        // With the transition off, the track follows the pointer without lag. Example: slide 1,
        // width 400 and delta -50 give translateX(-450px).
        track.SetStyleOverride("transition", "none");
        track.SetStyleOverride("transform", Invariant($"translateX({(-selected * width + delta).ToString("R", CultureInfo.InvariantCulture)}px)"));
    }

    private void OnPointerUp(PointerEvent e)
    {
        // The snap starts from the current state value, not from an index captured at build time.
        if (_drag.EndIfMatches(e, out var delta)) FinishDrag(_selected.Value, delta);
    }

    private void EndDrag(int index, bool cancel)
    {
        if (_drag.End(out var delta)) FinishDrag(index, delta, cancel);
    }

    private void FinishDrag(int index, float delta, bool cancel = false)
    {
        // Removing both overrides restores the percentage transform and transition from Build. The
        // track then animates back, or on to the new slide if one is selected.
        _track.Current?.SetStyleOverride("transition", null);
        _track.Current?.SetStyleOverride("transform", null);
        if (cancel || delta == 0) return;
        var width = _viewport.Current?.BoundingRect.Width ?? 0;
        if (width <= 0) return;
        var count = Children?.Count ?? 0;
        if (count <= 1) return;
        // The threshold is a fifth of the viewport width. Example: at width 400, a -100px drag
        // passes the 80px threshold and moves forward one slide; a +60px drag snaps back.
        if (System.Math.Abs(delta) >= width / 5f)
        {
            MoveTo(index, count, delta < 0 ? 1 : -1);
        }
    }

    private void OnIndicatorKeyDown(KeyEvent e, int index, int count)
    {
        // Shift is allowed alongside the navigation keys; any other modifier leaves the key
        // unhandled.
        if (!IsEnabled || e.DefaultPrevented || e.Modifiers is not (KeyModifiers.None or KeyModifiers.Shift)) return;
        var target = e.Key switch
        {
            "ArrowLeft" => index - 1,
            "ArrowRight" => index + 1,
            "Home" => 0,
            "End" => count - 1,
            _ => (int?)null
        };
        if (target is not { } value) return;
        e.PreventDefault();
        // Wraps or clamps the same way MoveTo does. Example: with five slides and no looping,
        // ArrowRight on the last slide gives 5, which is clamped to 4.
        value = IsLooping ? ((value + count) % count) : System.Math.Max(0, System.Math.Min(value, count - 1));
        _focusIndicator = true;
        _selected.Set(value);
        // Focus is deferred to after layout so it reads the indicator refs as they stand then,
        // since Build replaces them. It checks the flag, in case Select ran meanwhile, and the
        // indicator count.
        Root?.RequestAfterLayout(() =>
        {
            if (_focusIndicator && value < _indicators.Count) _indicators[value].Current?.Focus();
        });
    }

    private void OnKeyDown(KeyEvent e, int index, int count)
    {
        // Acts only with no modifiers and at least two slides, and only when the event target is
        // the previous or next button.
        if (!IsEnabled || e.DefaultPrevented || e.Modifiers != KeyModifiers.None || count <= 1) return;
        var part = e.Target?.GetAttribute("part");
        if (part != "previous" && part != "next") return;
        var target = e.Key switch
        {
            "ArrowLeft" => index - 1,
            "ArrowRight" => index + 1,
            "Home" => 0,
            "End" => count - 1,
            _ => (int?)null
        };
        if (target is not { } value) return;
        e.PreventDefault();
        value = IsLooping ? ((value + count) % count) : System.Math.Max(0, System.Math.Min(value, count - 1));
        Select(value);
    }

    /// <summary>
    /// Compares every public prop. Delegates and the node list are compared with their default
    /// equality.
    /// </summary>
    protected override bool PropsEqual(Component other) =>
        other is Carousel c && base.PropsEqual(other) &&
        EqualityComparer<NodeList>.Default.Equals(Children, c.Children) &&
        EqualityComparer<int?>.Default.Equals(SelectedIndex, c.SelectedIndex) &&
        EqualityComparer<int>.Default.Equals(DefaultSelectedIndex, c.DefaultSelectedIndex) &&
        EqualityComparer<Action<int>>.Default.Equals(SelectedIndexChanged, c.SelectedIndexChanged) &&
        EqualityComparer<bool>.Default.Equals(ShowNavigation, c.ShowNavigation) &&
        EqualityComparer<bool>.Default.Equals(ShowIndicators, c.ShowIndicators) &&
        EqualityComparer<bool>.Default.Equals(IsLooping, c.IsLooping) &&
        EqualityComparer<bool>.Default.Equals(IsEnabled, c.IsEnabled) &&
        EqualityComparer<string>.Default.Equals(PreviousLabel, c.PreviousLabel) &&
        EqualityComparer<string>.Default.Equals(NextLabel, c.NextLabel) &&
        EqualityComparer<string>.Default.Equals(IndicatorsAriaLabel, c.IndicatorsAriaLabel) &&
        EqualityComparer<string>.Default.Equals(CarouselAriaLabel, c.CarouselAriaLabel);

    /// <summary>
    /// Copies every public prop but leaves the selection state, refs and drag session untouched.
    /// Current selection and any active drag therefore carry over. The cast expects other to be a
    /// Carousel.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var c = (Carousel)other;
        Children = c.Children;
        SelectedIndex = c.SelectedIndex;
        DefaultSelectedIndex = c.DefaultSelectedIndex;
        SelectedIndexChanged = c.SelectedIndexChanged;
        ShowNavigation = c.ShowNavigation;
        ShowIndicators = c.ShowIndicators;
        IsLooping = c.IsLooping;
        IsEnabled = c.IsEnabled;
        PreviousLabel = c.PreviousLabel;
        NextLabel = c.NextLabel;
        IndicatorsAriaLabel = c.IndicatorsAriaLabel;
        CarouselAriaLabel = c.CarouselAriaLabel;
    }
}
