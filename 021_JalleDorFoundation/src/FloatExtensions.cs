namespace JalleDor.Foundation;

/// <summary>Float helpers shared by layout and rendering.</summary>
public static class FloatExtensions
{
    private const float NearIntegerTolerance = 1f / 1024f;

    /// <summary>True when <paramref name="value"/> lies within 1/1024 of a whole number, given in <paramref name="nearest"/>.</summary>
    public static bool IsNearInteger(this float value, out float nearest)
    {
        nearest = MathF.Round(value);
        return MathF.Abs(value - nearest) <= NearIntegerTolerance;
    }
}
