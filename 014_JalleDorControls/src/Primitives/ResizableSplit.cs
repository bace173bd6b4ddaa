/*
 * Renders two panes with a focusable separator between them; its position is the first pane's
 * fraction of the container. Pointer drags and arrow, Home and End keys change that fraction. It
 * lives in a ControllableState that each Build syncs with Position, DefaultPosition and
 * PositionChanged. The handlers write it through Clamp, which keeps both panes at MinSize using
 * the container's measured size. The first pane gets the fraction as its flex basis and the second
 * takes the rest. PropsEqual and AdoptProps compare and copy every settable property.
 */
using System.Globalization;
using JalleDor.Platform;
using JalleDor.UI;
using Role = JalleDor.UI.Role;

namespace JalleDor.Controls.Primitives;

public sealed class ResizableSplit : Control
{
    private readonly ControllableState<double> _position = new();
    private readonly Ref<Element> _container = new();
    private readonly Ref<Element> _bar = new();

    /// <summary>
    /// Drag state: Begin records the handle, the pointer's start position and the fraction at press
    /// time, and OnPointerMove reads them back.
    /// </summary>
    private PointerDragSession<double> _drag;

    /// <summary>Renderer class for the container; defaults to <c>aw-resizable-split</c>.</summary>
    public string? BaseClass { get; set; } = "aw-resizable-split";

    public Orientation Orientation { get; set; }

    /// <summary>Controlled first-pane fraction in [0, 1].</summary>
    public double? Position { get; set; }

    public double DefaultPosition { get; set; } = 0.5;

    /// <summary>Fires on every change (drag frames, keys).</summary>
    public Action<double>? PositionChanged { get; set; }

    /// <summary>Minimum size per pane, in pixels (0 disables the clamp).</summary>
    public double MinSize { get; set; } = 64;

    public double SplitterSize { get; set; } = 6;

    /// <summary>
    /// Handle-level enablement: false keeps the handle mounted but ignores
    /// drag and keys, like WAI-ARIA <c>aria-disabled</c>.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Accessible name for the splitter's separator role.</summary>
    public string? SplitterAriaLabel { get; set; }

    public Node? First { get; set; }

    public Node? Second { get; set; }

    protected override Node Build()
    {
        var horizontal = Orientation == Orientation.Horizontal;
        // Clamp reads the mounted container's size. Before mount there is none, so only the [0, 1]
        // bound applies.
        var position = Clamp(_position.Sync(Position, DefaultPosition, PositionChanged), horizontal);

        // Pane-base: `flex:0 0 ratio%` sets the flex base; min-size 0 lets
        // the flex layout shrink below the content's intrinsic width.
        var first = new Div
        {
            Children = First is { } ? [First] : [],
            Attributes = { ["part"] = "pane" },
            Style = new StyleValue(
                "overflow:auto;min-width:0;min-height:0;"
                + $"flex:0 0 {Percent(position)}%;"),
        };

        // aria-valuenow is the rounded percentage of the whole container —
        // the first pane's base fraction; Second's 1 - position is implied.
        var splitter = new Div
        {
            Role = Role.Separator,
            TabIndex = IsEnabled ? 0 : -1,
            Ref = _bar,
            OnPointerDown = e => OnPointerDown(e, horizontal),
            OnPointerMove = e => OnPointerMove(e, horizontal),
            OnPointerUp = e => _drag.EndIfMatches(e),
            OnPointerCancel = _ => _drag.End(),
            OnKeyDown = e => OnKeyDown(e, horizontal),
            Attributes =
            {
                ["part"] = "splitter",
                ["aria-orientation"] = horizontal ? "vertical" : "horizontal",
                ["aria-valuemin"] = "0",
                ["aria-valuemax"] = "100",
                ["aria-valuenow"] = Math
                    .Round(position * 100)
                    .ToString(CultureInfo.InvariantCulture),
                ["aria-disabled"] = IsEnabled ? null : "true",
            },
            AriaLabel = SplitterAriaLabel,
            Style = new StyleValue(
                $"flex:0 0 {Length(SplitterSize)}px;"
                + "touch-action:none;"
                + (IsEnabled
                    ? horizontal ? "cursor:col-resize;" : "cursor:row-resize;"
                    : "cursor:default;")),
        };

        // flex 1 1 0 lets the second pane fill whatever the first pane and the splitter leave.
        var second = new Div
        {
            Children = Second is { } ? [Second] : [],
            Attributes = { ["part"] = "pane" },
            Style = "overflow:auto;min-width:0;min-height:0;flex:1 1 0;",
        };

        var container = new Div
        {
            Ref = _container,
            Children = [first, splitter, second],
            Attributes = { ["part"] = "container" },
            Style = new StyleValue(
                "display:flex;box-sizing:border-box;min-width:0;min-height:0;"
                + (horizontal ? "flex-direction:row;" : "flex-direction:column;")),
        };
        Apply(container, BaseClass);
        // A caller-supplied Ref replaces the internal one after Apply, so every size lookup reads
        // Ref ?? _container to match.
        container.Ref = Ref ?? _container;
        return container;
    }

    private void OnPointerDown(PointerEvent e, bool horizontal)
    {
        // Only a left-button press that is not already handled, on an enabled control with a
        // non-disabled handle, starts a drag.
        if (!IsEnabled
            || e.DefaultPrevented
            || e.Button != PointerButtons.Left
            || e.CurrentTarget is not { IsDisabled: false } target)
        {
            return;
        }

        e.PreventDefault();
        // The fraction at press time is the base that each move adds to.
        _drag.Begin(target, e, _position.Value);
    }

    private void OnPointerMove(PointerEvent e, bool horizontal)
    {
        if (!_drag.IsActiveFor(e)
            || (Ref ?? _container).Current is not { } element)
        {
            return;
        }

        var rect = element.BoundingRect;
        var extent = horizontal ? rect.Width : rect.Height;
        // Written as !(extent > 0) so that zero, negative and NaN extents all skip the move.
        if (!(extent > 0))
        {
            return;
        }

        var start = _drag.StartPosition;
        // The pixel delta is divided by the container extent, splitter included. For example,
        // start 0.5, extent 800 and the pointer 80 px further gives 0.6 before clamping.
        var delta = horizontal ? e.Position.X - start.X : e.Position.Y - start.Y;
        _position.Set(Clamp(_drag.State + delta / extent, horizontal));
    }

    private void OnKeyDown(KeyEvent e, bool horizontal)
    {
        // Only unmodified or Shift-only presses are handled.
        if (!IsEnabled
            || e.DefaultPrevented
            || e.Modifiers != KeyModifiers.None && e.Modifiers != KeyModifiers.Shift)
        {
            return;
        }

        // Shift steps by 0.1, otherwise by 0.02. Arrows on the other axis map to null and are left
        // unhandled.
        var step = (e.Modifiers & KeyModifiers.Shift) != 0 ? 0.1 : 0.02;
        double? fraction = e.Key switch
        {
            "ArrowLeft" when horizontal => _position.Value - step,
            "ArrowRight" when horizontal => _position.Value + step,
            "ArrowUp" when !horizontal => _position.Value - step,
            "ArrowDown" when !horizontal => _position.Value + step,
            "Home" => 0,
            "End" => 1,
            _ => null,
        };
        if (fraction is not { } f)
        {
            return;
        }

        e.PreventDefault();
        // Home and End also pass through Clamp, so they stop at the MinSize bounds.
        _position.Set(Clamp(f, horizontal));
    }

    /// <summary>
    /// Clamps a fraction so both panes keep at least <see cref="MinSize"/>,
    /// accounting for the splitter size.
    /// </summary>
    private double Clamp(double fraction, bool horizontal)
    {
        // A NaN fraction resets to the middle.
        if (double.IsNaN(fraction))
        {
            return 0.5;
        }

        var rect = (Ref ?? _container).Current?.BoundingRect;
        var extent = horizontal ? rect?.Width ?? 0 : rect?.Height ?? 0;
        var lower = 0.0;
        var upper = 1.0;
        // With extent 1000, MinSize 64 and SplitterSize 6, the range is [0.064, 0.93]. The 0.5
        // caps mean a container too small for both minimums, such as extent 100, pins the fraction
        // at 0.5.
        if (extent > 0 && MinSize > 0)
        {
            // Each side below half: MinSize <= fraction * extent.
            // Each side above half: MinSize <= (1 - fraction) * extent - SplitterSize.
            lower = Math.Min(0.5, MinSize / extent);
            upper = Math.Max(0.5, 1 - (MinSize + SplitterSize) / extent);
        }

        return Math.Min(upper, Math.Max(lower, fraction));
    }

    /// <summary>
    /// Fraction to percent text: 0.12345 becomes 12.345.
    /// </summary>
    private static string Percent(double value) => Length(value * 100);

    /// <summary>Renders a length with up to 3 decimals, invariant culture.</summary>
    private static string Length(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    protected override bool PropsEqual(Component other)
    {
        if (other is not ResizableSplit o)
        {
            return false;
        }

        return base.PropsEqual(other)
            && string.Equals(BaseClass, o.BaseClass, StringComparison.Ordinal)
            && Orientation == o.Orientation
            && Nullable.Equals(Position, o.Position)
            && DefaultPosition.Equals(o.DefaultPosition)
            && PositionChanged == o.PositionChanged
            && MinSize.Equals(o.MinSize)
            && SplitterSize.Equals(o.SplitterSize)
            && IsEnabled == o.IsEnabled
            && string.Equals(SplitterAriaLabel, o.SplitterAriaLabel, StringComparison.Ordinal)
            && Equals(First, o.First)
            && Equals(Second, o.Second);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        // Copies each property that PropsEqual compares.
        var o = (ResizableSplit)other;
        BaseClass = o.BaseClass;
        Orientation = o.Orientation;
        Position = o.Position;
        DefaultPosition = o.DefaultPosition;
        PositionChanged = o.PositionChanged;
        MinSize = o.MinSize;
        SplitterSize = o.SplitterSize;
        IsEnabled = o.IsEnabled;
        SplitterAriaLabel = o.SplitterAriaLabel;
        First = o.First;
        Second = o.Second;
    }
}
