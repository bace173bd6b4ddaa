namespace JalleDor.Controls;

/// <summary>The standard 12- and 24-hour clock patterns accepted for a clock identifier
/// (wuxc §ClockIdentifiers).</summary>
public static class ClockIdentifiers
{
    /// <summary>
    /// These strings are matched literally, so changing their text breaks every value that already
    /// uses them.
    /// </summary>
    public const string TwelveHourClock = "12HourClock";
    public const string TwentyFourHourClock = "24HourClock";
}
