namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// Skyline (bottom-left style) incremental rectangle packer.
/// The frontier is a list of horizontal segments (x, y, width) that span the surface, left to right;
/// each insertion drops the rectangle onto the lowest available gap wide enough (best-fit), lifts
/// the skyline to the rectangle's top, and re-merges neighbours. Not compacting: total height only
/// grows, so freeing a slot never moves the others and un-freed intervals are reclaimed only on
/// <see cref="Reset"/> (a full repack). O(n) per insert in the segment count, which stays small for
/// glyph-sized atlases (merged skylines).
/// </summary>
internal sealed class SkylinePacker
{
    private struct Segment
    {
        public int X; public int Y; public int Width;
        public Segment(int x, int y, int width) { X = x; Y = y; Width = width; }
    }

    private readonly List<Segment> _skyline = new();

    public SkylinePacker(int width, int height)
    {
        if (width <= 0) { throw new ArgumentOutOfRangeException(nameof(width)); }
        if (height <= 0) { throw new ArgumentOutOfRangeException(nameof(height)); }
        Width = width;
        Height = height;
        Reset();
    }

    public int Width { get; }
    public int Height { get; }
    public long UsedArea { get; private set; }

    /// <summary>Number of skyline segments.</summary>
    public int SegmentCount => _skyline.Count;

    internal (int X, int Y, int Width) GetSegment(int index)
    {
        Segment s = _skyline[index];
        return (s.X, s.Y, s.Width);
    }

    /// <summary>Empty the atlas back to a single surface-width interval at y = 0.</summary>
    public void Reset()
    {
        _skyline.Clear();
        // Every segment list spans exactly 0..Width, sorted by X; packing relies on this.
        _skyline.Add(new Segment(0, 0, Width));
        UsedArea = 0;
    }

    /// <summary>Forget the packed intervals AND release the list's current allocation; nothing
    /// packs again until <see cref="Reset"/>.</summary>
    internal void Clear()
    {
        _skyline.Clear();
        // This releases the backing array; until Reset, the empty list makes TryPack fail.
        _skyline.TrimExcess();
        UsedArea = 0;
    }

    /// <summary>
    /// Best-fit insertion. On success <paramref name="x"/>/<paramref name="y"/> are the decided slot's top-left and the interval is owned by this
    /// packer until <see cref="Reset"/> (the atlas is a rebuild cache, not a free list). Candidates are segment boundaries: lowest bottom wins,
    /// an equal bottom wins only on a narrower segment, so near-ties go left. The walk exits once the next skyline step sits past Width - width:
    /// no later start can fit.
    /// </summary>
    public bool TryPack(int width, int height, out int x, out int y)
    {
        x = y = 0;
        // Rejects empty sizes and anything larger than the surface.
        if (width <= 0 || height <= 0 || width > Width || height > Height) { return false; }

        int best = -1;
        int bestBottom = int.MaxValue;
        int bestWidth = int.MaxValue;
        int bestTop = 0;
        // For example, Width 256 and width 40 give limit 216: a segment starting at x 220 has only
        // 36 pixels left, and since segments are sorted by X, no later one fits either.
        int limit = Width - width;   // starts with skyline X past this cannot fit horizontally — the walk exits there
        for (int i = 0, segmentCount = _skyline.Count; i < segmentCount; i++)
        {
            Segment seg = _skyline[i];
            if (seg.X > limit) { break; }
            // accepts bottom == bestBottom only while strictly narrower: a lower-or-narrower gap wins, and a near-tie keeps the left.
            int maxY = bestBottom < int.MaxValue
                ? (seg.Width < bestWidth ? bestBottom : bestBottom - 1)
                : Height;                 // highest allowed bottom
            maxY -= height;               // highest allowed placement top
            // The placement top is the highest segment under the span. A candidate is taken only
            // if its bottom stays within maxY + height.
            if (seg.Y <= maxY && Fits(i, width, maxY, out int placementTop))
            {
                best = i;
                bestBottom = placementTop + height;
                bestWidth = seg.Width;
                bestTop = placementTop;
            }
        }

        if (best < 0) { return false; }  // not necessarily saturation: fragmentation can leave no fitting gap

        x = _skyline[best].X;
        y = bestTop;
        // Place receives the new skyline height, the rectangle's bottom.
        Place(best, x, y + height, width);
        UsedArea += (long)width * height;
        return true;
    }

    /// <summary>Whether a width wide rect fits starting at segment <paramref name="index"/>, walking the width wide span; a segment above maxY fails.</summary>
    private bool Fits(int index, int width, int maxY, out int top)
    {
        top = 0;
        int remaining = width;
        int i = index;
        // This cannot run off the list: X + width <= Width and the segments span the full width.
        while (remaining > 0)
        {
            Segment s = _skyline[i];
            if (s.Y > maxY) { return false; }
            if (s.Y > top) { top = s.Y; }
            remaining -= s.Width;
            i++;
        }
        return true;
    }

    /// <summary>Insert the rectangle's skyline step at x, erase the skyline under its width wide span, then merge equal height neighbours.</summary>
    private void Place(int index, int x, int y, int width)
    {
        int rectangleRight = x + width;
        int covered = index;
        // Counts the segments lying entirely under the rectangle.
        while (covered < _skyline.Count && _skyline[covered].X + _skyline[covered].Width <= rectangleRight) { covered++; }
        // A segment partly under the rectangle is shortened to start at the rectangle's right
        // edge.
        if (covered < _skyline.Count && _skyline[covered].X < rectangleRight)
        {
            Segment clipped = _skyline[covered];
            _skyline[covered] = new Segment(rectangleRight, clipped.Y, clipped.X + clipped.Width - rectangleRight);
        }

        int erased = covered - index;
        var step = new Segment(x, y, width);
        // No segment was fully covered: the rect sits on part of the (now clipped) segment, so the
        // step is inserted before it. For example, [(0,0,256)] plus a 40x10 rect gives
        // [(0,10,40),(40,0,216)].
        if (erased == 0)
        {
            _skyline.Insert(index, step);
        }
        else
        {
            _skyline[index] = step;
            if (erased > 1) { _skyline.RemoveRange(index + 1, erased - 1); }
        }

        // The right neighbour is merged first so that index still names the step for the left
        // merge.
        if (index + 1 < _skyline.Count && _skyline[index].Y == _skyline[index + 1].Y)
        {
            _skyline[index] = new Segment(_skyline[index].X, _skyline[index].Y,
                _skyline[index].Width + _skyline[index + 1].Width);
            _skyline.RemoveAt(index + 1);
        }
        if (index > 0 && _skyline[index - 1].Y == _skyline[index].Y)
        {
            _skyline[index - 1] = new Segment(_skyline[index - 1].X, _skyline[index - 1].Y,
                _skyline[index - 1].Width + _skyline[index].Width);
            _skyline.RemoveAt(index);
        }
    }
}
