namespace JalleDor.UI;

/// <summary>
/// Reverse hit test: finds the last-placed element containing the point (spec §4).
/// </summary>
public abstract class HitTester
{
    /// <summary>Element under the point; the app root when nothing narrower (spec §4).</summary>
    public abstract Element HitTest(Point position);
}
