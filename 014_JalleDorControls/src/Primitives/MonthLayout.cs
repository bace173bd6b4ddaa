using System.Collections.ObjectModel;
using System.Globalization;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// One rendering of a month: a fixed grid of days starting with the leading days of the preceding month that
/// fill the first row before the month's first day. `FirstDayOfWeek` records which weekday leads each row;
/// `LayoutMonth` below is its producer.
/// </summary>
public readonly struct CalendarMonthLayout
{
    private readonly ReadOnlyCollection<DateTime> _days;
    public CalendarMonthLayout(DateTime monthStart, DateTime gridStart, DayOfWeek firstDayOfWeek, DateTime[] days)
    {
        MonthStart = monthStart.Date;
        GridStart = gridStart.Date;
        FirstDayOfWeek = firstDayOfWeek;
        _days = new ReadOnlyCollection<DateTime>(days ?? throw new ArgumentNullException(nameof(days)));
    }

    public DateTime MonthStart { get; }
    public DateTime GridStart { get; }
    public DayOfWeek FirstDayOfWeek { get; }
    public IReadOnlyList<DateTime> Days => _days;
    public int WeekCount => CalendarMath.WeeksPerMonth;
    /// <summary>
    /// Only year and month are compared, so leading and trailing cells from neighboring months
    /// report false.
    /// </summary>
    public bool IsInMonth(DateTime date) =>
        date.Year == MonthStart.Year && date.Month == MonthStart.Month;
}

/// <summary>
/// Calendar/date arithmetic for month grids: week starts, week numbers, and range clamping that saturates at
/// the limits of DateTime instead of throwing.
/// </summary>
public static class CalendarMath
{
    /// <summary>
    /// Six rows always fit a 31-day month that starts in the last column, so every grid has the
    /// same height.
    /// </summary>
    public const int WeeksPerMonth = 6;
    public const int DaysPerMonthGrid = WeeksPerMonth * 7;

    public static DateTime MonthStart(DateTime value) => new DateTime(value.Year, value.Month, 1);

    public static DayOfWeek ResolveFirstDayOfWeek(CultureInfo culture, DayOfWeek? configured) =>
        configured ?? (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.FirstDayOfWeek;

    /// <summary>Grid leading-cell count: days between weekday(monthStart) and firstDayOfWeek, in
    /// [0, 6]. The preceding month owns the first row's leading `LeadingDayCount` columns; the rest of that
    /// row is the month's own first week.</summary>
    public static int LeadingDayCount(DateTime month, DayOfWeek firstDayOfWeek) =>
        ((int)MonthStart(month).DayOfWeek - (int)firstDayOfWeek + 7) % 7;

    /// <summary>Six rows × seven columns, starting at the first `firstDayOfWeek` on or before the month's first
    /// day.</summary>
    public static CalendarMonthLayout LayoutMonth(DateTime month, DayOfWeek firstDayOfWeek)
    {
        DateTime monthStart = MonthStart(month);
        // Example: a month starting on Wednesday with Monday as the first day has (3 − 1 + 7) % 7
        // = 2 leading cells, so the grid starts on the preceding Monday.
        DateTime gridStart = monthStart.AddDays(-LeadingDayCount(monthStart, firstDayOfWeek));
        var days = new DateTime[DaysPerMonthGrid];
        for (int i = 0; i < days.Length; i++) { days[i] = gridStart.AddDays(i); }
        return new CalendarMonthLayout(monthStart, gridStart, firstDayOfWeek, days);
    }

    /// <summary>Start of the week containing `value` under `firstDayOfWeek`, saturating at DateTime.MinValue.</summary>
    public static DateTime StartOfWeek(DateTime value, DayOfWeek firstDayOfWeek)
    {
        DateTime date = value.Date;
        // Same offset formula as `LeadingDayCount`, applied to an arbitrary date rather than a
        // month start.
        int leading = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        // Subtracting days can only underflow near `DateTime.MinValue`, where the result
        // saturates.
        try { date = value.Date.AddDays(-leading); }
        catch (ArgumentOutOfRangeException) { date = DateTime.MinValue.Date; }
        return date;
    }

    /// <summary>Culture's week-of-year for `value` under the culture's week rule and the given first day of
    /// the week.</summary>
    public static int WeekOfYear(DateTime value, CultureInfo culture, DayOfWeek firstDayOfWeek)
    {
        if (culture == null) { throw new ArgumentNullException(nameof(culture)); }
        return culture.Calendar.GetWeekOfYear(
            value.Date,
            culture.DateTimeFormat.CalendarWeekRule,
            firstDayOfWeek);
    }

    public static DateTime ClampDate(DateTime value, DateTime? min, DateTime? max)
    {
        DateTime result = value.Date;
        // The date parts are compared, so time-of-day is dropped. If min > max, max wins because
        // it is applied last.
        if (min is DateTime lo && result < lo.Date) { result = lo.Date; }
        if (max is DateTime hi && result > hi.Date) { result = hi.Date; }
        return result;
    }

    public static DateTime ClampMonth(DateTime month, DateTime? min, DateTime? max)
    {
        DateTime value = MonthStart(month);
        // Clamping is at month granularity: a minimum of 15 March still allows March itself.
        if (min is DateTime lo) { DateTime first = MonthStart(lo); if (value < first) { value = first; } }
        if (max is DateTime hi) { DateTime last = MonthStart(hi); if (value > last) { value = last; } }
        return value;
    }

    /// <summary>Inclusive [min, max] containment over the date boundary — time-of-day never matters.</summary>
    public static bool IsWithin(DateTime value, DateTime? min, DateTime? max)
    {
        DateTime d = value.Date;
        if (min is DateTime lo && d < lo.Date) { return false; }
        if (max is DateTime hi && d > hi.Date) { return false; }
        return true;
    }

    /// <summary>Month add saturating at DateTime.MaxValue/MinValue instead of throwing.</summary>
    public static DateTime AddMonthsClamped(DateTime value, int months)
    {
        DateTime intermediate;
        try { intermediate = value.AddMonths(months); }
        catch (ArgumentOutOfRangeException)
        { return months < 0 ? DateTime.MinValue : DateTime.MaxValue; }
        // The day is capped at the target month's length, e.g. 31 January + 1 month gives 28 or 29
        // February. Time-of-day and `Kind` are carried over.
        int day = Math.Min(value.Day, DateTime.DaysInMonth(intermediate.Year, intermediate.Month));
        return new DateTime(
            intermediate.Year, intermediate.Month, day,
            value.Hour, value.Minute, value.Second, value.Millisecond, value.Kind);
    }

    public static DateTime AddDaysClamped(DateTime value, int days)
    {
        try { return value.AddDays(days); }
        catch (ArgumentOutOfRangeException) { return days < 0 ? DateTime.MinValue : DateTime.MaxValue; }
    }

    public static DateTime AddYearsClamped(DateTime value, int years) =>
        AddMonthsClamped(value, years * 12);

    // Clamped to DateTime's [1, 9999] reach and the configured range.
    public static int ClampYear(int year, int minYear, int maxYear)
    {
        // Swapped bounds are tolerated: (2030, 2000) still yields the range 2000–2030, then
        // narrowed to DateTime's year range.
        int lo = Math.Max(1, Math.Min(minYear, maxYear));
        int hi = Math.Min(9999, Math.Max(minYear, maxYear));
        return year < lo ? lo : year > hi ? hi : year;
    }

    /// <summary>
    /// A day below 1 becomes 1, and a day past the month's end becomes its last day, e.g. 31 in
    /// April gives 30.
    /// </summary>
    public static int ClampDay(int day, int year, int month) =>
        Math.Max(1, Math.Min(day, DateTime.DaysInMonth(year, month)));
}
