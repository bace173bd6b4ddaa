/*
 * Turns a caller-supplied element into a headless slider. Attach builds a single-value button
 * slider and AttachRange a multi-thumb range slider; each writes ARIA and data attributes, builds
 * track, range and thumb divs with inline positioning, and chains key and pointer handlers onto
 * the root. Both paths store the scale, orientation, inversion and right-to-left flags in shared
 * fields that every attach call overwrites, so handlers act on the latest render's settings. Keys
 * change values in steps and commit at once; a pointer press captures the pointer, maps its track
 * position to a fraction, updates while moving and commits on an unprevented pointer up.
 * CommitAvailability and CommitRangeAvailability end a drag when the control becomes disabled and
 * return the matching stop action.
 */
using System.Globalization;
using JalleDor.Layout;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls.Primitives;

/// <summary>Headless pointer/keyboard behavior for <c>&lt;button role="slider"&gt;</c>.</summary>
/// <remarks>
/// Ownership is confined to the slider: the root owns slider semantics/interactions, the track is
/// never a pointer target, and the positioned thumb observes both pointer values and keyboard
/// clamping without retaining any component.
/// </remarks>
public sealed class SliderBehavior
{
    /// <summary>
    /// Single-slider value: Attach syncs it each render, and keys, pointer drags and
    /// SetCurrentValue all write it through SetValue.
    /// </summary>
    private readonly ControllableState<double> _value = new();
    /// <summary>
    /// Range stops, compared by content through RangeValuesComparer rather than by array reference.
    /// </summary>
    private readonly ControllableState<double[]> _values = new(RangeValuesComparer.Instance);
    /// <summary>
    /// Active single-slider drag, or null when idle; whether it is set at render time decides the
    /// "dragging" data-state.
    /// </summary>
    private readonly State<Drag?> _drag = new(initial: null);
    /// <summary>
    /// Active range drag, kept the same way for AttachRange.
    /// </summary>
    private readonly State<RangeDrag?> _rangeDrag = new(initial: null);
    /// <summary>
    /// Track element: TryPointerFraction measures pointer positions against it, and
    /// CommitAvailability walks two parents up from it to reach the root.
    /// </summary>
    private readonly Ref<Element> _track = new();
    /// <summary>
    /// Single-slider thumb; StartDrag uses it to tell a thumb press from a track press.
    /// </summary>
    private readonly Ref<Element> _thumb = new();
    /// <summary>
    /// One ref per range thumb in sorted stop order, replaced on every AttachRange so ThumbIndex
    /// matches the latest render.
    /// </summary>
    private List<Ref<Element>> _thumbs = [];
    /// <summary>
    /// Settings copied from the latest attach call; the key and pointer handlers read these fields.
    /// </summary>
    private SliderScale _scale;
    /// <summary>
    /// Minimum distance between neighbouring range stops, in value units.
    /// </summary>
    private double _gap;
    /// <summary>
    /// Stop moved by a key event that did not land on a thumb; set by the last handled key or
    /// pointer press.
    /// </summary>
    private int _activeIndex;
    private Orientation _orientation;
    private bool _inverted;
    private bool _rtl;
    /// <summary>
    /// Commit callbacks fire after each handled key and after a pointer up whose default was not
    /// prevented, separately from the change callback handed to Sync.
    /// </summary>
    private Action<double>? _onValueCommit;
    private Action<IReadOnlyList<double>>? _onValuesCommit;

    /// <summary>Installs ARIA state and interaction on the caller-owned root.</summary>
    public (Div Track, Div Range, Div Thumb) Attach(UI.Button root, double min, double max, double step, double? value,
        double? defaultValue, Action<double>? onValueChange, string? valueText = null,
        Func<double, string>? formatValueText = null,
        bool readOnly = false, Orientation orientation = Orientation.Horizontal, bool inverted = false,
        Layout.Direction? dir = null, Action<double>? onValueCommit = null)
    {
        // A new scale is built every render and stored in _scale, so SetCurrentValue and the range
        // handlers use the latest bounds.
        var scale = new SliderScale(min, max, step);
        _scale = scale;
        _orientation = orientation;
        _inverted = inverted;
        _rtl = dir == Layout.Direction.Rtl;
        _onValueCommit = onValueCommit;
        var vertical = orientation == Orientation.Vertical;
        // The default falls back to min and goes through scale.Clamp before Sync, and the synced
        // result goes through it again, so a controlled value outside the bounds still renders in
        // range.
        var current = scale.Clamp(_value.Sync(value, scale.Clamp(defaultValue ?? min), onValueChange));
        var fraction = scale.Fraction(current);
        // The thumb offset flips when inverted: fraction 0.25 gives "25%", or "75%" inverted. Up
        // to ten decimals are kept, and the invariant culture keeps commas out of the CSS.
        var percent = ((inverted ? 1d - fraction : fraction) * 100d)
            .ToString("0.##########", CultureInfo.InvariantCulture) + "%";
        var orientationName = vertical ? "vertical" : "horizontal";
        root.Role = Role.Slider;
        var disabled = root.Disabled;
        // Disabled outranks dragging; the drag is read at render time, so a drag in progress shows
        // as "dragging".
        var state = disabled ? "disabled" : _drag.Value is null ? "idle" : "dragging";
        SetPart(root, "slider", state, disabled);
        root.Attributes["type"] = "button";
        root.Attributes["data-orientation"] = orientationName;
        root.Attributes["aria-orientation"] = orientationName;
        if (dir is { } direction) root.Attributes["dir"] = direction == Layout.Direction.Rtl ? "rtl" : "ltr";
        root.Attributes["aria-valuemin"] = Number(min);
        root.Attributes["aria-valuemax"] = Number(max);
        root.Attributes["aria-valuenow"] = Number(current);
        // A formatter wins over fixed text; with neither, any aria-valuetext already on the root
        // is kept.
        root.Attributes["aria-valuetext"] = formatValueText?.Invoke(current) ?? valueText
            ?? root.Attributes["aria-valuetext"];
        root.Attributes["aria-disabled"] = disabled ? "true" : null;
        root.Attributes["aria-readonly"] = readOnly ? "true" : null;
        // Read-only blocks key and pointer input but, unlike disabled, leaves data-state and
        // data-disabled untouched.
        var interactionDisabled = disabled || readOnly;

        // True when exactly one of inverted and right-to-left holds, which anchors the horizontal
        // fill on the right; inverted in RTL cancels back to the left.
        var horizontalEnd = inverted != _rtl;
        // The fill always spans the value's fraction of the track, anchored at the low end: bottom
        // or top when vertical, left or right when horizontal.
        var range = new Div { Style = vertical
            ? inverted ? "top: 0; bottom: auto; height: " + Percent(fraction) : "bottom: 0; top: auto; height: " + Percent(fraction)
            : horizontalEnd ? "left: auto; right: 0; width: " + Percent(fraction) : "left: 0; right: auto; width: " + Percent(fraction) };
        SetPart(range, "slider-range", state, disabled); range.Attributes["data-orientation"] = orientationName;
        // Vertical thumbs ignore RTL; horizontal ones measure from the right in RTL, and the
        // transform centres the thumb on that point.
        var thumb = new Div { Ref = _thumb, Style = vertical
            ? "bottom: " + percent + "; left: 50%; transform: translate(-50%, 50%)"
            : _rtl ? "right: " + percent + "; transform: translate(50%, -50%)"
            : "left: " + percent + "; transform: translate(-50%, -50%)" };
        SetPart(thumb, "slider-thumb", state, disabled); thumb.Attributes["data-orientation"] = orientationName;
        var track = new Div { Ref = _track, Children = { range } };
        SetPart(track, "slider-track", state, disabled); track.Attributes["data-orientation"] = orientationName;
        // Lays track and thumb along the chosen axis; the wrapper is aria-hidden because the root
        // alone carries the slider's ARIA values.
        var handle = new Div { Style = vertical
            ? "position: relative; display: flex; flex-direction: column; align-items: center; height: 100%; "
              + "flex-grow: 1; min-height: 0"
            : "position: relative; display: flex; align-items: center; width: 100%; flex-grow: 1; min-width: 0",
            Children = { track, thumb } };
        handle.Attributes["aria-hidden"] = "true";
        root.Children.Add(handle);

        // Compose keeps any key handler the caller already set. Space and Enter are suppressed
        // even when interaction is off, because KeyDown checks disabled only after them.
        root.OnKeyDown = EventComposition.Compose<KeyEvent>(root.OnKeyDown, e => KeyDown(e, scale, interactionDisabled));
        root.OnPointerDown = EventComposition.Compose<PointerEvent>(root.OnPointerDown, e =>
        {
            if (!interactionDisabled) StartDrag(e, scale);
        });
        // Moves count only for the pointer that started the current drag.
        root.OnPointerMove = EventComposition.Compose<PointerEvent>(root.OnPointerMove, e =>
        {
            if (!interactionDisabled && _drag.Peek() is { } active && active.PointerId == e.PointerId)
            {
                MoveDrag(e, scale, active);
            }
        });
        // The caller's up and cancel handlers are wrapped rather than composed, so EndDrag runs
        // them first and a prevented default can skip the final move and commit.
        var up = root.OnPointerUp;
        var cancel = root.OnPointerCancel;
        root.OnPointerUp = e =>
        {
            EndDrag(e, up, scale, update: !interactionDisabled);
        };
        // A cancel never commits; it runs the caller's handler and ends the drag.
        root.OnPointerCancel = e => EndDrag(e, cancel, scale, update: false);
        return (track, range, thumb);
    }

    /// <summary>Installs a controlled-or-not range slider with one focusable thumb per stop.</summary>
    public (Div Track, Div Range, IReadOnlyList<Div> Thumbs) AttachRange(Div root, double min, double max,
        double step, IReadOnlyList<double>? values, IReadOnlyList<double>? defaultValues,
        Action<IReadOnlyList<double>>? onValuesChange, int? minStepsBetweenThumbs, string? valueText = null,
        Func<double, string>? formatValueText = null, bool disabled = false,
        Orientation orientation = Orientation.Horizontal, bool inverted = false, Layout.Direction? dir = null,
        Action<IReadOnlyList<double>>? onValuesCommit = null)
    {
        var scale = new SliderScale(min, max, step);
        _scale = scale;
        // Gap in value units: minStepsBetweenThumbs 2 with step 5 gives 10, and null or negative
        // gives 0.
        _gap = Math.Max(0, minStepsBetweenThumbs ?? 0) * step;
        _orientation = orientation;
        _inverted = inverted;
        _rtl = dir == Layout.Direction.Rtl;
        _onValuesCommit = onValuesCommit;
        var vertical = orientation == Orientation.Vertical;
        var orientationName = vertical ? "vertical" : "horizontal";
        // Adapts the caller's list callback to the array type that _values holds.
        var callback = onValuesChange is null ? null : (Action<double[]>)(next => onValuesChange(next));
        // Synchronize and defensively copy caller-supplied stops before forming DOM/focus identities.
        var sourceValues = _values.Sync(values is not null, ToArray(values), ToArray(defaultValues, min), callback);
        // Stops are normalized before thumbs are built, so thumb i shows the i-th smallest stop,
        // spaced at least the gap apart.
        var current = Normalize(scale, sourceValues, _gap);
        var parentState = disabled ? "disabled" : _rangeDrag.Value is null ? "idle" : "dragging";

        SetPart(root, "slider", parentState, disabled);
        root.Attributes["data-orientation"] = orientationName;
        if (dir is { } direction) root.Attributes["dir"] = direction == Layout.Direction.Rtl ? "rtl" : "ltr";

        // One focusable slider per stop. Each thumb carries its own ARIA values, while the root
        // gets only data attributes.
        var thumbs = new List<Ref<Element>>(current.Length);
        var thumbNodes = new List<Div>(current.Length);
        for (var i = 0; i < current.Length; i++)
        {
            var thumbRef = new Ref<Element>();
            var fraction = scale.Fraction(current[i]);
            var inset = Percent(inverted ? 1d - fraction : fraction);
            var thumb = new Div
            {
                Ref = thumbRef,
                Style = vertical
                    ? "bottom: " + inset + "; left: 50%; transform: translate(-50%, 50%)"
                    : _rtl ? "right: " + inset + "; transform: translate(50%, -50%)"
                    : "left: " + inset + "; transform: translate(-50%, -50%)"
            };
            SetPart(thumb, "slider-thumb", parentState, disabled);
            thumb.Role = Role.Slider;
            // Disabled thumbs leave the tab order.
            thumb.TabIndex = disabled ? -1 : 0;
            thumb.Attributes["aria-valuemin"] = Number(min);
            thumb.Attributes["aria-valuemax"] = Number(max);
            thumb.Attributes["aria-valuenow"] = Number(current[i]);
            thumb.Attributes["aria-orientation"] = orientationName;
            thumb.Attributes["data-orientation"] = orientationName;
            thumb.Attributes["aria-disabled"] = disabled ? "true" : null;
            // Unlike Attach, a thumb with neither formatter nor text gets no aria-valuetext at
            // all.
            var announcedValue = formatValueText?.Invoke(current[i]) ?? valueText;
            if (announcedValue is not null)
            {
                thumb.Attributes["aria-valuetext"] = announcedValue;
            }
            thumbs.Add(thumbRef);
            thumbNodes.Add(thumb);
        }
        // Swaps in this render's refs so ThumbIndex and focus follow the thumbs just built.
        _thumbs = thumbs;

        var range = new Div();
        var horizontalEnd = inverted != _rtl;
        // With one stop the fill starts at the low end, as in Attach. Normalize never returns an
        // empty array, so current[0] exists.
        if (current.Length <= 1)
        {
            var fraction = scale.Fraction(current[0]);
            range.Style = vertical
                ? inverted ? "top: 0; bottom: auto; height: " + Percent(fraction) : "bottom: 0; top: auto; height: " + Percent(fraction)
                : horizontalEnd ? "left: auto; right: 0; width: " + Percent(fraction) : "left: 0; right: auto; width: " + Percent(fraction);
        }
        else
        {
            // With several stops the fill runs from the lowest to the highest stop: fractions 0.2
            // and 0.7 give left 20% and right 30% in left-to-right layout.
            var start = scale.Fraction(current[0]);
            var end = scale.Fraction(current[^1]);
            range.Style = vertical
                ? inverted ? "top: " + Percent(start) + "; bottom: " + Percent(1d - end) : "bottom: " + Percent(start) + "; top: " + Percent(1d - end)
                : horizontalEnd ? "right: " + Percent(start) + "; left: " + Percent(1d - end) : "left: " + Percent(start) + "; right: " + Percent(1d - end);
        }
        SetPart(range, "slider-range", parentState, disabled);
        range.Attributes["data-orientation"] = orientationName;
        range.Attributes["aria-hidden"] = "true";
        var track = new Div { Ref = _track, Children = { range } };
        SetPart(track, "slider-track", parentState, disabled);
        track.Attributes["data-orientation"] = orientationName;
        track.Attributes["aria-hidden"] = "true";
        var handle = new Div
        {
            Style = vertical
                ? "position: relative; display: flex; flex-direction: column; align-items: center; height: 100%; flex-grow: 1; min-height: 0"
                : "position: relative; display: flex; align-items: center; width: 100%; flex-grow: 1; min-width: 0"
        };
        handle.Children.Add(track);
        foreach (var thumb in thumbNodes) handle.Children.Add(thumb);
        root.Children.Add(handle);

        // Key handling sits on the root; RangeKeyDown finds the thumb from the event target.
        root.OnKeyDown = EventComposition.Compose<KeyEvent>(root.OnKeyDown, e => RangeKeyDown(e, disabled));
        root.OnPointerDown = EventComposition.Compose<PointerEvent>(root.OnPointerDown, e =>
        {
            if (!disabled) StartRangeDrag(e);
        });
        root.OnPointerMove = EventComposition.Compose<PointerEvent>(root.OnPointerMove, e =>
        {
            if (!disabled && _rangeDrag.Peek() is { } active && active.PointerId == e.PointerId)
            {
                MoveRangeDrag(e, active);
            }
        });
        // Wrapped for the same reason as in Attach, so the caller's handler can prevent the
        // commit.
        var up = root.OnPointerUp;
        var cancel = root.OnPointerCancel;
        root.OnPointerUp = e =>
        {
            EndRangeDrag(e, up, update: !disabled);
        };
        root.OnPointerCancel = e => EndRangeDrag(e, cancel, update: false);
        return (track, range, thumbNodes);
    }

    /// <summary>
    /// The stored value as held by _value, not passed through the scale here.
    /// </summary>
    public double CurrentValue => _value.Value;

    /// <summary>
    /// Programmatic set: clamps to the latest scale and skips the write when equal to the current
    /// clamped value. No commit callback runs.
    /// </summary>
    public void SetCurrentValue(double value) => SetValue(_scale, _scale.Clamp(value));

    /// <summary>Starts the render scope that demotes a freshly-disabled range thumb.</summary>
    public Action CommitRangeAvailability(bool disabled)
    {
        // Ends a running range drag at once when disabled; the returned action lets the caller end
        // one later as well.
        if (disabled) StopRangeDrag();
        return StopRangeDrag;
    }

    /// <summary>Starts the render scope that demotes a freshly-disabled primary slider.</summary>
    public Action CommitAvailability()
    {
        // The track sits in the handle and the handle in the root, so two parents up is the root
        // Attach built. If that root is disabled, the drag ends and focus leaves it.
        var parent = _track.Current?.Parent?.Parent;
        if (parent is not null && parent.IsDisabled) { StopDrag(); parent.Blur(); }
        return StopDrag;
    }

    /// <summary>
    /// Writes the shared slot and state attributes; data-disabled is an empty string when disabled
    /// and null otherwise.
    /// </summary>
    private static void SetPart(ElementNode part, string slot, string state, bool disabled)
    {
        part.Attributes["data-slot"] = slot;
        part.Attributes["data-state"] = state;
        part.Attributes["data-disabled"] = disabled ? "" : null;
    }

    /// <summary>
    /// GrabOffset is the pointer's distance from the thumb's fraction at press time, so a grabbed
    /// thumb does not jump. LastFraction and LastValue let repeated moves be skipped.
    /// </summary>
    private sealed class Drag(Element host, long pointerId, double grabOffset)
    {
        public Element Host { get; } = host;
        public long PointerId { get; } = pointerId;
        public double GrabOffset { get; } = grabOffset;
        public double? LastFraction { get; set; }
        public double? LastValue { get; set; }
    }

    /// <summary>
    /// Range counterpart of Drag, with the index of the stop being moved; only the last fraction is
    /// remembered.
    /// </summary>
    private sealed class RangeDrag(Element host, long pointerId, int index, double grabOffset)
    {
        public Element Host { get; } = host;
        public long PointerId { get; } = pointerId;
        public int Index { get; } = index;
        public double GrabOffset { get; } = grabOffset;
        public double? LastFraction { get; set; }
    }

    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    /// <summary>
    /// "R" writes enough digits for the double to parse back to the same value.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static string Percent(double fraction) => (fraction * 100d).ToString("0.##########", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Copies into a new array so stored state is not the caller's list; null or empty yields a
    /// single stop at start, which is min for defaults.
    /// </summary>
    private static double[] ToArray(IReadOnlyList<double>? values, double start = 0)
    {
        if (values is null || values.Count == 0) return [start];
        var result = new double[values.Count];
        for (var i = 0; i < result.Length; i++) result[i] = values[i];
        return result;
    }
    /// <summary>
    /// Clamps, sorts and spaces stops. With Min 0, Max 10, gap 3 and input [9, 8], the sort gives
    /// [8, 9], the forward pass [8, 11], and the overflow pass [7, 10] (if scale.Clamp keeps those
    /// in-range numbers).
    /// </summary>
    private static double[] Normalize(SliderScale scale, IReadOnlyList<double> values, double gap)
    {
        if (values.Count == 0) return [scale.Min];
        var result = new double[values.Count];
        for (var i = 0; i < result.Length; i++) result[i] = scale.Clamp(values[i]);
        // Sorting lets stops passed in any order map onto thumbs in ascending order.
        Array.Sort(result);
        for (var i = 1; i < result.Length; i++)
        {
            var floor = result[i - 1] + gap;
            if (result[i] < floor) result[i] = floor;
        }
        // Pushing stops up by the gap can overshoot Max; the last stop is then pinned at Max and
        // earlier ones are pushed down.
        if (result[^1] > scale.Max)
        {
            result[^1] = scale.Max;
            for (var i = result.Length - 2; i >= 0; i--)
            {
                var ceiling = result[i + 1] - gap;
                if (result[i] > ceiling) result[i] = ceiling;
            }
        }
        // The backward pass can push low stops below Min when the gaps do not fit, so every stop
        // is clamped once more.
        for (var i = 0; i < result.Length; i++) result[i] = scale.Clamp(result[i]);
        return result;
    }
    /// <summary>
    /// Bounds one stop by its neighbours plus or minus the gap and by the scale. For values [2, 6,
    /// 9], gap 1 and index 1, the window is 3 to 8.
    /// </summary>
    private static double ClampAt(SliderScale scale, double value, int index, IReadOnlyList<double> values, double gap)
    {
        var lower = index > 0 ? values[index - 1] + gap : scale.Min;
        var upper = index < values.Count - 1 ? values[index + 1] - gap : scale.Max;
        lower = Math.Max(lower, scale.Min); upper = Math.Min(upper, scale.Max);
        // When the neighbours leave no room, the window collapses and the stop sits at the upper
        // bound.
        if (lower > upper) lower = upper;
        return Math.Max(lower, Math.Min(upper, scale.Clamp(value)));
    }
    /// <summary>
    /// Returns a fresh array each call, so callers may change it before passing it to SetValues.
    /// </summary>
    private double[] CurrentValues() => _values.Value is { } stored ? Normalize(_scale, stored, _gap) : [_scale.Min];
    private void SetValues(double[] next) { var normalized = Normalize(_scale, next, _gap); _values.Set(normalized); }
    /// <summary>
    /// Finds the thumb containing the target, or -1 when the target is outside every thumb.
    /// </summary>
    private int ThumbIndex(Element? target)
    {
        if (target is null) return -1;
        for (var i = 0; i < _thumbs.Count; i++)
            if (_thumbs[i].Current is { } thumb && thumb.IsInclusiveAncestorOf(target)) return i;
        return -1;
    }
    /// <summary>
    /// Chooses the stop closest in track fraction; because of the strict comparison, a tie goes to
    /// the lower index.
    /// </summary>
    private static int NearestThumb(SliderScale scale, double fraction, IReadOnlyList<double> values)
    {
        var result = 0; var distance = double.PositiveInfinity;
        for (var i = 0; i < values.Count; i++)
        {
            var d = Math.Abs(scale.Fraction(values[i]) - fraction);
            if (d < distance) { distance = d; result = i; }
        }
        return result;
    }

    /// <summary>
    /// Range key handling moves only one stop per key, commits after each accepted key, and uses
    /// the thumb under the event target.
    /// </summary>
    private void RangeKeyDown(KeyEvent e, bool disabled)
    {
        switch (e.Key)
        {
            case KeyCodes.Enter: case KeyCodes.Space: e.PreventDefault(); return;
        }
        if (disabled || (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return;
        var index = ThumbIndex(e.Target);
        // A key event off the thumbs moves the only thumb, or otherwise the last active one.
        if (index < 0) index = _thumbs.Count == 1 ? 0 : _activeIndex;
        if (index < 0 || index >= _thumbs.Count) return;
        var values = CurrentValues();
        // Skips the key if there are more thumbs than stored stops.
        if (index >= values.Length) return;
        var current = values[index]; var large = (e.Modifiers & KeyModifiers.Shift) != 0;
        // A page is a tenth of the span; PageUp and PageDown skip StepFrom, and ClampAt later
        // passes the result through scale.Clamp.
        var pageStep = (_scale.Max - _scale.Min) / 10d;
        // Horizontal arrows flip once for inversion and once for horizontal RTL: RTL alone makes
        // ArrowRight step down, and RTL plus inverted makes it step up again.
        var horizontalSign = (_inverted ? -1 : 1) * (_orientation == Orientation.Horizontal && _rtl ? -1 : 1);
        var candidate = e.Key switch
        {
            KeyCodes.Home => _scale.Min,
            KeyCodes.End => _scale.Max,
            KeyCodes.ArrowLeft => _scale.StepFrom(current, (large ? -10 : -1) * horizontalSign),
            KeyCodes.ArrowRight => _scale.StepFrom(current, (large ? 10 : 1) * horizontalSign),
            KeyCodes.ArrowDown => _scale.StepFrom(current, (large ? -10 : -1) * (_inverted ? -1 : 1)),
            KeyCodes.ArrowUp => _scale.StepFrom(current, (large ? 10 : 1) * (_inverted ? -1 : 1)),
            KeyCodes.PageUp => current + pageStep * (_inverted ? -1 : 1),
            KeyCodes.PageDown => current - pageStep * (_inverted ? -1 : 1),
            _ => (double?)null
        };
        if (candidate is not { } requested) return;
        e.PreventDefault();
        _activeIndex = index;
        // ClampAt keeps the stop between its neighbours, so keys never reorder stops.
        values[index] = ClampAt(_scale, requested, index, values, _gap);
        SetValues(values);
        // Commits the normalized stops after every accepted key.
        _onValuesCommit?.Invoke(CurrentValues());
    }

    private void StartRangeDrag(PointerEvent e)
    {
        // Accepts a left-button press, or a press reporting no button from a pointer that is not
        // touch.
        if (e.Button != PointerButtons.Left && (e.PointerType == PointerType.Touch || e.Button != PointerButtons.None)) return;
        // A second pointer is ignored while the first still holds capture; a drag that lost
        // capture can be replaced.
        if (_rangeDrag.Peek() is { } existing && existing.Host.HasPointerCapture(existing.PointerId)) return;
        if (e.CurrentTarget is not { } host || !TryPointerFraction(e, out var fraction)) return;
        var values = CurrentValues(); if (values.Length == 0) return;
        var grabbed = ThumbIndex(e.Target); var hasThumb = grabbed >= 0;
        if (!hasThumb) grabbed = NearestThumb(_scale, fraction, values);
        grabbed = Clamp(grabbed, 0, values.Length - 1);
        // A thumb press keeps its offset so the stop does not jump; a track press uses offset 0
        // and jumps to the pointer.
        var offset = hasThumb ? fraction - _scale.Fraction(values[grabbed]) : 0;
        var drag = new RangeDrag(host, e.PointerId, grabbed, offset);
        host.SetPointerCapture(e.PointerId);
        _rangeDrag.Value = drag;
        _activeIndex = grabbed;
        e.PreventDefault();
        // Focus moves to the grabbed thumb so later keys target the same stop.
        _thumbs[grabbed].Current?.Focus();
        // A thumb press only records the fraction; a track press moves the nearest stop
        // immediately.
        if (hasThumb) drag.LastFraction = fraction;
        else ApplyRangeFraction(drag, fraction);
    }
    private void MoveRangeDrag(PointerEvent e, RangeDrag drag)
    {
        // A lost capture ends the drag instead of applying the move.
        if (!drag.Host.HasPointerCapture(drag.PointerId)) { StopRangeDrag(); return; }
        if (TryPointerFraction(e, out var fraction)) ApplyRangeFraction(drag, fraction);
    }
    private void ApplyRangeFraction(RangeDrag drag, double fraction)
    {
        // An unchanged fraction is skipped; otherwise only the dragged stop moves, limited by its
        // neighbours.
        if (fraction == drag.LastFraction) return;
        drag.LastFraction = fraction; var values = CurrentValues(); if (values.Length == 0) return;
        var index = Clamp(drag.Index, 0, values.Length - 1);
        var requested = _scale.AtFraction(fraction - drag.GrabOffset);
        values[index] = ClampAt(_scale, requested, index, values, _gap);
        SetValues(values);
    }
    /// <summary>
    /// Runs the caller's handler first; a prevented default skips both the final move and the
    /// commit.
    /// </summary>
    private void EndRangeDrag(PointerEvent e, Action<PointerEvent>? caller, bool update)
    {
        var drag = _rangeDrag.Peek();
        var owns = drag is not null && drag.PointerId == e.PointerId;
        try
        {
            caller?.Invoke(e);
            if (owns && update && !e.DefaultPrevented) MoveRangeDrag(e, drag!);
        }
        finally
        {
            // The finally block ends the drag even if the caller's handler throws, but only when
            // this event's drag is still the current one.
            if (owns && ReferenceEquals(_rangeDrag.Peek(), drag))
            {
                StopRangeDrag();
                if (update && !e.DefaultPrevented) _onValuesCommit?.Invoke(CurrentValues());
            }
        }
    }
    /// <summary>
    /// Releases capture and clears the drag; calling it with no drag does nothing, which lets it
    /// serve as the returned cleanup.
    /// </summary>
    private void StopRangeDrag()
    {
        var drag = _rangeDrag.Peek();
        if (drag is null) return;
        drag.Host.ReleasePointerCapture(drag.PointerId);
        _rangeDrag.Value = null;
    }

    private void KeyDown(KeyEvent e, SliderScale scale, bool disabled)
    {
        switch (e.Key)
        {
            // A native button can synthesize click for keyboard activation. The behavior is
            // deliberately keyboard-only: Space/Enter suppress that click instead of committing
            // an arbitrary value; programmatic value changes use SetCurrentValue.
            case KeyCodes.Enter: case KeyCodes.Space: e.PreventDefault(); return;
        }

        // Key presses with Control, Alt or Meta are left to other handlers.
        if (disabled || (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return;
        var horizontalSign = (_inverted ? -1 : 1) * (_orientation == Orientation.Horizontal && _rtl ? -1 : 1);
        var requested = e.Key switch
        {
            KeyCodes.Home => scale.Min,
            KeyCodes.End => scale.Max,
            KeyCodes.ArrowLeft => scale.StepFrom(_value.Value, -1 * horizontalSign),
            KeyCodes.ArrowRight => scale.StepFrom(_value.Value, 1 * horizontalSign),
            KeyCodes.ArrowDown => scale.StepFrom(_value.Value, _inverted ? 1 : -1), // independent of RTL
            KeyCodes.ArrowUp => scale.StepFrom(_value.Value, _inverted ? -1 : 1),   // independent of RTL
            _ => (double?)null
        };
        if (requested is not { } next) return;
        e.PreventDefault();
        // SetValue skips an unchanged value, but the commit still fires with the clamped value,
        // e.g. pressing End when already at max.
        SetValue(scale, next);
        _onValueCommit?.Invoke(scale.Clamp(_value.Value));
    }

    private void StartDrag(PointerEvent e, SliderScale scale)
    {
        // Same button filter as StartRangeDrag.
        if (e.Button != PointerButtons.Left && (e.PointerType == PointerType.Touch || e.Button != PointerButtons.None)) return;
        if (_drag.Peek() is { } existing && existing.Host.HasPointerCapture(existing.PointerId)) return;
        if (e.CurrentTarget is not { } host) return;
        // Validate the full track rectangle first: no partial or first-event thumb selection.
        if (!TryPointerFraction(e, out var fraction)) return;
        // Direct thumb contact marks grabbed; direct track press uses pure jump+drag math.
        var grabbedThumb = e.Target is { } target && _thumb.Current is { } thumb && thumb.IsInclusiveAncestorOf(target);
        // If the value sits at fraction 0.4 and the thumb is pressed at 0.43, the offset is 0.03,
        // so a later pointer at 0.63 requests the value at 0.6.
        var drag = new Drag(host, e.PointerId, grabbedThumb ? fraction - scale.Fraction(_value.Value) : 0);
        host.SetPointerCapture(e.PointerId);
        _drag.Value = drag;
        // A thumb press changes nothing until the pointer moves.
        if (grabbedThumb) { drag.LastFraction = fraction; return; }
        ApplyPointerFraction(scale, drag, fraction);
    }

    private void MoveDrag(PointerEvent e, SliderScale scale, Drag drag)
    {
        // A lost capture ends the drag instead of applying the move.
        if (!drag.Host.HasPointerCapture(drag.PointerId)) { StopDrag(); return; }
        if (TryPointerFraction(e, out var fraction)) ApplyPointerFraction(scale, drag, fraction);
    }

    /// <summary>
    /// Single-slider counterpart of EndRangeDrag: the caller's handler runs first, and a prevented
    /// default skips the final move and the commit.
    /// </summary>
    private void EndDrag(PointerEvent e, Action<PointerEvent>? caller, SliderScale scale, bool update)
    {
        var drag = _drag.Peek();
        var owns = drag is not null && drag.PointerId == e.PointerId;
        try
        {
            caller?.Invoke(e);
            if (owns && update && !e.DefaultPrevented) MoveDrag(e, scale, drag!);
        }
        finally
        {
            // The finally block ends the drag even if the caller's handler throws, but only while
            // this event's drag is still the current one.
            if (owns && ReferenceEquals(_drag.Peek(), drag))
            {
                StopDrag();
                if (update && !e.DefaultPrevented) _onValueCommit?.Invoke(scale.Clamp(_value.Value));
            }
        }
    }

    private void StopDrag()
    {
        var drag = _drag.Peek();
        if (drag is null) return;
        drag.Host.ReleasePointerCapture(drag.PointerId);
        _drag.Value = null;
    }

    /// <summary>
    /// Maps the pointer to a fraction from the low end. With left 100, width 200 and X 150 the
    /// fraction is 0.25, turned into 0.75 by RTL and back to 0.25 if also inverted. Vertical
    /// measures up from the bottom.
    /// </summary>
    private bool TryPointerFraction(PointerEvent e, out double fraction)
    {
        fraction = 0;
        if (_track.Current is not { } track || !track.IsAttached) return false;
        var rect = track.BoundingRect;
        var point = e.Position;
        // With a render pipeline the point is first mapped into the track's coordinates, and a
        // failed mapping aborts.
        if (track.Root?.Pipeline is RenderPipeline pipeline && pipeline.TryMapToElement(track, point, out point) is false) return false;
        if (_orientation == Orientation.Vertical)
        {
            // A track with zero or non-finite size gives no fraction, so the press or move is
            // ignored.
            if (!rect.IsFinite || rect.Height <= 0f) return false;
            fraction = (rect.Bottom - (double)point.Y) / rect.Height;
        }
        else
        {
            if (!rect.IsFinite || rect.Width <= 0f) return false;
            fraction = (point.X - (double)rect.Left) / rect.Width;
            if (_rtl) fraction = 1 - fraction;
        }
        if (_inverted) fraction = 1 - fraction;
        // NaN and infinite fractions are rejected so they never reach the scale.
        return !double.IsNaN(fraction) && !double.IsInfinity(fraction);
    }

    private void ApplyPointerFraction(SliderScale scale, Drag drag, double fraction)
    {
        // Skips repeated fractions and repeated requested values, so SetValue runs only when the
        // pointer's value changes.
        if (fraction == drag.LastFraction) return;
        drag.LastFraction = fraction;
        var requested = scale.AtFraction(fraction - drag.GrabOffset);
        if (requested == drag.LastValue) return;
        drag.LastValue = requested;
        SetValue(scale, requested);
    }

    private void SetValue(SliderScale scale, double next)
    {
        // Writes only when the new value differs from the current clamped value.
        if (next != scale.Clamp(_value.Value)) _value.Set(next);
    }

    private sealed class RangeValuesComparer : IEqualityComparer<double[]>
    {
        public static readonly RangeValuesComparer Instance = new();

        /// <summary>
        /// Arrays are equal when they have the same length and the same numbers at each index; two
        /// nulls count as equal by reference.
        /// </summary>
        public bool Equals(double[]? x, double[]? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null || x.Length != y.Length)
            {
                return false;
            }

            for (var i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Arrays that are equal by content get the same hash, in keeping with Equals.
        /// </summary>
        public int GetHashCode(double[] values)
        {
            var hash = 17;
            foreach (var value in values)
            {
                hash = (hash * 31) + value.GetHashCode();
            }

            return hash;
        }
    }
}
