using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Owns active drag state for a bottom sheet element. Downward drags reposition the sheet through a transform
/// override; ending a gesture reports whether it crossed the distance or velocity threshold for dismissal.
/// </summary>
public sealed class BottomSheetDragBehavior
{
    private PointerDragSession<TimeSpan> _drag;
    private Element? _sheet;
    private float _offset;

    /// <summary>Current visual drag displacement in DIP; reset to zero when the drag ends.</summary>
    public float Offset => _offset;

    /// <summary>Whether a pointer drag is currently active.</summary>
    public bool IsDragging => _drag.IsActive;

    /// <summary>Begin a primary-button drag of the sheet.</summary>
    public bool Begin(Element sheet, PointerEvent e)
    {
        if (sheet == null) { throw new ArgumentNullException(nameof(sheet)); }
        // Events already handled elsewhere and non-primary buttons never start a drag.
        if (e.DefaultPrevented || e.Button != PointerButtons.Left || e.CurrentTarget is not Element target)
        { return false; }
        // Drop any leftover transform and attributes from an earlier drag before this sheet
        // becomes the tracked one.
        EndVisualState();
        _drag.Begin(target, e, e.Timestamp);
        _sheet = sheet;
        _offset = 0f;
        sheet.SetAttributeOverride("data-dragging", "true");
        // With the transition off, the transform follows the pointer instead of animating toward
        // it.
        sheet.SetStyleOverride("transition", "none");
        sheet.SetStyleOverride("transform", "translate3d(0px, 0px, 0px)");
        e.PreventDefault();
        return true;
    }

    public void Move(PointerEvent e)
    {
        if (!_drag.IsActiveFor(e) || _sheet is not Element sheet) { return; }
        // Upward movement is clamped to zero; the sheet is only ever pushed down.
        _offset = Math.Max(0f, (float)(e.Position.Y - _drag.StartPosition.Y));
        sheet.SetStyleOverride("transform", "translate3d(0px, " + Format(_offset) + "px, 0px)");
        e.PreventDefault();
    }

    /// <summary>Returns true for a completed tracked gesture; dismiss is true past max(64, 25% of the sheet height)
    /// or at a speed above 0.5 DIP per millisecond.</summary>
    public bool End(PointerEvent e, out bool dismiss)
    {
        dismiss = false;
        if (!_drag.EndIfMatches(e, out TimeSpan started)) { return false; }
        float offset = _offset;
        // Height must be read before `EndVisualState` clears `_sheet`; with no sheet it is 0, so
        // the 64 DIP floor applies.
        float height = _sheet?.GetBoundingClientRect().Height ?? 0f;
        // Floored at 1 ms so an instantaneous gesture does not divide by zero. Example: 40 DIP in
        // 50 ms is 0.8 DIP/ms, which dismisses despite being short.
        double elapsedMs = Math.Max(1d, (e.Timestamp - started).TotalMilliseconds);
        EndVisualState();
        if (offset > 0f)
        {
            // Example: a 400 DIP sheet needs more than 100 DIP; a 200 DIP sheet needs more than
            // the 64 DIP floor.
            float distanceLimit = Math.Max(64f, height * 0.25f);
            dismiss = offset > distanceLimit || offset / elapsedMs > 0.5d;
        }
        e.PreventDefault();
        return true;
    }

    public bool Cancel(PointerEvent e)
    {
        if (!_drag.EndIfMatches(e)) { return false; }
        EndVisualState();
        return true;
    }

    /// <summary>Abandon any active drag and clear its visual state.</summary>
    public void Reset()
    {
        _drag.End();
        EndVisualState();
    }

    private void EndVisualState()
    {
        Element? sheet = _sheet;
        if (sheet == null) { return; }
        sheet.SetAttributeOverride("data-dragging", null);
        sheet.SetStyleOverride("transition", null);
        sheet.SetStyleOverride("transform", null);
        _sheet = null;
        _offset = 0f;
    }

    private static string Format(float value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
