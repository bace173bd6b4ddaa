namespace JalleDor.Foundation;

/// <summary>A rectangle with an elliptical radius at each corner.</summary>
public readonly record struct RoundRect
{
    public RoundRect(Rect rect)
    {
        Rect = rect;
    }

    public RoundRect(Rect rect, float radius)
    {
        Rect = rect;
        TopLeft = TopRight = BottomRight = BottomLeft = new Size(radius, radius);
    }

    public RoundRect(Rect rect, Size topLeft, Size topRight, Size bottomRight, Size bottomLeft)
    {
        Rect = rect;
        TopLeft = topLeft;
        TopRight = topRight;
        BottomRight = bottomRight;
        BottomLeft = bottomLeft;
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
