/*
 * Models a span of whole days that may be open-ended or stored in reverse, and answers whether a
 * day falls inside it.
 */
using System;

namespace JalleDor.Controls;

public readonly partial struct CalendarRange
{
    /// <summary>A range of whole days: the times of day are dropped; a null End leaves the range open.</summary>
    public CalendarRange(DateTime start, DateTime? end)
    {
        Start = start.Date;
        End = end?.Date;
    }

    public DateTime Start { get; }
    public DateTime? End { get; }

    public bool IsComplete => End is not null;

    /// <summary>
    /// Swaps reversed ends so Start comes first, e.g. day 10 to day 3 becomes day 3 to day 10; open
    /// or ordered ranges return as they are.
    /// </summary>
    public CalendarRange Order()
        => End is { } end && end < Start ? new CalendarRange(end, Start) : this;

    public bool Contains(DateTime date)
    {
        // Ordering first lets a reversed range still match the days between its ends; an open
        // range matches only its start day.
        CalendarRange ordered = Order();
        return ordered.End is { } end
            ? date.Date >= ordered.Start && date.Date <= end
            : date.Date == ordered.Start;
    }

    /// <summary>
    /// Does not call Order, so a reversed range prints its ends as stored.
    /// </summary>
    public override string ToString()
        => End is null
            ? Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                + ".." + End.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
