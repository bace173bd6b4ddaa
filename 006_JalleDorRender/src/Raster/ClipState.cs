using System;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// The clip of one drawing state. Bounds is the rectangle every draw is cut to. On top of it a
/// clip may hold a coverage mask in [0,1] over MaskRect (a path clip), or a cached round-rect mask
/// placed at an integer device offset, in which case a parent clip whose mask also applies may
/// stand behind it. Pixels inside Bounds but outside MaskRect count as uncovered.
/// </summary>
internal sealed class ClipState
{
    /// <summary>
    /// This single instance serves every empty clip. It is not in any pool, so Reset and
    /// ClearReferences never reach it.
    /// </summary>
    public static readonly ClipState Empty = new(default);

    private RoundRectMask? _round;
    private ClipState? _parent;
    private int _roundX, _roundY;

    public ClipState(PixelRect bounds) => Bounds = bounds;

    public ClipState(PixelRect bounds, float[]? mask, PixelRect maskRect) => Reset(bounds, mask, maskRect);

    public PixelRect Bounds { get; private set; }
    public float[]? Mask { get; private set; }
    public PixelRect MaskRect { get; private set; }
    public bool IsEmpty => Bounds.IsEmpty;
    public bool HasMask => Mask is not null || _round is not null;

    /// <summary>Reinitializes a pooled instance as a rectangle or path clip.</summary>
    public void Reset(PixelRect bounds, float[]? mask = null, PixelRect maskRect = default)
    {
        Bounds = bounds;
        Mask = mask;
        MaskRect = maskRect;
        _round = null;
        _parent = null;
        _roundX = _roundY = 0;
    }

    /// <summary>
    /// Reinitializes a pooled instance as a round-rect clip whose mask row 0, column 0 sits at
    /// device (<paramref name="offsetX"/>, <paramref name="offsetY"/>). A parent with a mask is
    /// applied as well.
    /// </summary>
    public void Reset(PixelRect bounds, RoundRectMask roundMask, ClipState? parent, int offsetX = 0, int offsetY = 0)
    {
        Bounds = bounds;
        Mask = null;
        MaskRect = default;
        _round = roundMask;
        _parent = parent is { HasMask: true } ? parent : null;
        _roundX = offsetX;
        _roundY = offsetY;
    }

    /// <summary>Called at frame end so a pooled instance keeps no mask or parent alive.</summary>
    public void ClearReferences()
    {
        Mask = null;
        _round = null;
        _parent = null;
    }

    /// <summary>
    /// Copies this clip into <paramref name="target"/> with its bounds cut to
    /// <paramref name="bounds"/>; the masks are shared, not copied.
    /// </summary>
    public ClipState WithBoundsPooled(PixelRect bounds, ClipState target)
    {
        target.Bounds = Bounds.Intersect(bounds);
        target.Mask = Mask;
        target.MaskRect = MaskRect;
        target._round = _round;
        target._parent = _parent;
        target._roundX = _roundX;
        target._roundY = _roundY;
        return target;
    }

    /// <summary>
    /// Whether row <paramref name="y"/> has coverage below 1 anywhere. A round mask's solid middle
    /// band has none, so those rows can take the unmasked fast paths.
    /// </summary>
    public bool HasMaskAt(int y)
    {
        if (Mask is not null) { return true; }
        if (_round is null) { return false; }
        if (_parent is not null && _parent.HasMaskAt(y)) { return true; }
        int row = y - _roundY;
        return row < _round.TopEnd || row >= _round.BotStart || _round.MidStrip is not null;
    }

    /// <summary>Multiplies <paramref name="coverage"/>, the pixels from (x, y), by the clip masks.</summary>
    public void Apply(int y, int x, Span<float> coverage)
    {
        if (Mask is not null)
        {
            PixelRect r = MaskRect;
            if (y < r.Y || y >= r.Bottom) { coverage.Clear(); return; }
            int row = (y - r.Y) * r.Width;
            for (int i = 0; i < coverage.Length; i++)
            {
                int mx = x + i - r.X;
                coverage[i] = (uint)mx < (uint)r.Width ? coverage[i] * Mask[row + mx] : 0f;
            }
            return;
        }
        if (_round is null) { return; }
        _parent?.Apply(y, x, coverage);
        _round.Apply(y - _roundY, x - _roundX, coverage);
    }
}
