namespace JalleDor.Foundation;

/// <summary>A rectangle with an elliptical radius at each corner.</summary>
public readonly record struct RoundRect
{
    public RoundRect(Rect rect)
    {
        Rect = rect;
    }

    public RoundRect(Rect rect, float radius)
        : this(rect, new Size(radius, radius), new Size(radius, radius), new Size(radius, radius), new Size(radius, radius))
    {
    }

    /// <summary>
    /// Radii whose sum along a side passes that side are all scaled down by the same factor
    /// (CSS overlapping curves), so a 9999 radius on a 100x30 box gives a pill with radii 15.
    /// </summary>
    public RoundRect(Rect rect, Size topLeft, Size topRight, Size bottomRight, Size bottomLeft)
    {
        static float Fit(float f, float side, float sum) => sum > side && sum > 0 ? Math.Min(f, side / sum) : f;
        float f = 1f;
        f = Fit(f, rect.Width, topLeft.Width + topRight.Width);
        f = Fit(f, rect.Width, bottomLeft.Width + bottomRight.Width);
        f = Fit(f, rect.Height, topLeft.Height + bottomLeft.Height);
        f = Fit(f, rect.Height, topRight.Height + bottomRight.Height);
        static Size Scale(Size s, float f) => f < 1f ? new Size(s.Width * f, s.Height * f) : s;
        Rect = rect;
        TopLeft = Scale(topLeft, f);
        TopRight = Scale(topRight, f);
        BottomRight = Scale(bottomRight, f);
        BottomLeft = Scale(bottomLeft, f);
    }

    public Rect Rect { get; }
    public Size TopLeft { get; }
    public Size TopRight { get; }
    public Size BottomRight { get; }
    public Size BottomLeft { get; }

    /// <summary>True when no corner is rounded.</summary>
    public bool IsRect => TopLeft.IsEmpty && TopRight.IsEmpty && BottomRight.IsEmpty && BottomLeft.IsEmpty;

    public RoundRect Offset(float dx, float dy) => new(Rect.Offset(dx, dy), TopLeft, TopRight, BottomRight, BottomLeft);

    /// <summary>Grows the rectangle and each radius by <paramref name="amount"/>, radii not below zero.</summary>
    public RoundRect Inflate(float amount)
    {
        static Size Grow(Size s, float d) => s.IsEmpty ? s : new Size(Math.Max(0, s.Width + d), Math.Max(0, s.Height + d));
        return new(Rect.Inflate(amount), Grow(TopLeft, amount), Grow(TopRight, amount), Grow(BottomRight, amount), Grow(BottomLeft, amount));
    }
}
