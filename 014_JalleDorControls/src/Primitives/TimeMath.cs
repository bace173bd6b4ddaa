/*
 * Keeps time-of-day arithmetic within one day: Normalize folds any TimeSpan into 0..24h, and most
 * other helpers pass their values through it. The class snaps to minute or second grids, splits
 * and composes hour, minute and second parts, and converts hours between 12- and 24-hour form. It
 * lists the selectable values for a step, and formats and parses times by pattern. Times are
 * anchored on DateTime.MinValue so the date part never matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.Controls.Primitives;

/// <summary>日时间的短活动状态用到的纯算法：容忍范围外值、折叠到 00:00-23:59.999... 并补步进。</summary>
public static class TimeMath
{
    private static readonly TimeSpan s_day = TimeSpan.FromDays(1);

    /// <summary>把任意 <see cref="TimeSpan"/> 折叠进一天；负值会向后环绕。</summary>
    public static TimeSpan Normalize(TimeSpan value)
    {
        if (value >= TimeSpan.Zero && value < s_day) return value;
        // Example: -90 minutes leaves a negative remainder, and adding a day gives 22:30.
        long ticks = value.Ticks % s_day.Ticks;
        if (ticks < 0) ticks += s_day.Ticks;
        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>将时间吸附到整分钟；步进被裁剪/规范化为完整的 1-60 分钟网格。</summary>
    public static TimeSpan SnapMinutes(TimeSpan value, int increment)
    {
        int step = NormalizeIncrement(increment, 60);
        // A step of 1 just truncates seconds and smaller parts.
        if (step == 1) return new TimeSpan(Normalize(value).Hours, Normalize(value).Minutes, 0);
        TimeSpan normalized = Normalize(value);
        int total = normalized.Hours * 60 + normalized.Minutes;
        // Integer division floors to the grid. Example: 10:47 with step 15 is 647 minutes, which
        // becomes 645, or 10:45.
        int snapped = total / step * step;
        return new TimeSpan(snapped / 60, snapped % 60, 0);
    }

    /// <summary>将时间吸附到整秒；秒步进规范化为 1-60 内能整除 60 的步长。</summary>
    public static TimeSpan SnapSeconds(TimeSpan value, int increment)
    {
        int step = NormalizeIncrement(increment, 60);
        TimeSpan normalized = Normalize(value);
        if (step == 1) return new TimeSpan(normalized.Hours, normalized.Minutes, normalized.Seconds);
        int total = normalized.Hours * 3_600 + normalized.Minutes * 60 + normalized.Seconds;
        // The snapped total stays below one day, so no further normalizing is needed.
        return TimeSpan.FromSeconds(total / step * step);
    }

    /// <summary>在日内小时/分钟上做环绕加法。</summary>
    public static TimeSpan AddMinutes(TimeSpan value, int minutes)
        => Normalize(value + TimeSpan.FromMinutes(minutes));

    /// <summary>在日内秒上做环绕加法。</summary>
    public static TimeSpan AddSeconds(TimeSpan value, int seconds)
        => Normalize(value + TimeSpan.FromSeconds(seconds));

    /// <summary>分解规范化后的 24 小时制时间部件。</summary>
    public static void Split(TimeSpan value, out int hour, out int minute, out int second)
    {
        TimeSpan normalized = Normalize(value);
        hour = normalized.Hours;
        minute = normalized.Minutes;
        second = normalized.Seconds;
    }

    /// <summary>从 24 小时制部件构造规范化时间。</summary>
    public static TimeSpan Compose(int hour, int minute, int second = 0)
        => Normalize(TimeSpan.FromTicks((long)hour * TimeSpan.TicksPerHour + (long)minute * TimeSpan.TicksPerMinute
            + (long)second * TimeSpan.TicksPerSecond));

    /// <summary>转为 1-12 的 12 小时制小时和 AM/PM 标记。</summary>
    public static int ToTwelveHour(int hour24, out bool isPm)
    {
        // The double modulo also maps negative hours, so -1 becomes 23, which is 11 PM. Both 0 and
        // 12 display as 12.
        int normalized = ((hour24 % 24) + 24) % 24;
        isPm = normalized >= 12;
        int hour = normalized % 12;
        return hour == 0 ? 12 : hour;
    }

    /// <summary>由 12 小时制小时和 PM 标记生成唯一的 24 小时制小时。</summary>
    public static int ToTwentyFourHour(int hour12, bool isPm)
    {
        // 12 maps to 0 first, so 12 AM becomes hour 0 and 12 PM becomes hour 12.
        int normalized = hour12 % 12;
        return isPm ? normalized + 12 : normalized;
    }

    /// <summary>分钟步进后可选的整点/分钟值。</summary>
    public static IReadOnlyList<int> MinuteValues(int increment)
    {
        int step = NormalizeIncrement(increment, 60);
        var values = new List<int>();
        // Example: step 15 gives 0, 15, 30, 45. A step that does not divide 60 leaves a shorter
        // last gap, so step 25 gives 0, 25, 50.
        for (int value = 0; value < 60; value += step) values.Add(value);
        return values;
    }

    /// <summary>秒步进后可选的整数秒值。</summary>
    public static IReadOnlyList<int> SecondValues(int increment) => MinuteValues(increment);

    /// <summary>按显式格式或文化默认 12/24 小时制、可选秒数格式化一个日内时间。</summary>
    public static string Format(TimeSpan value, CultureInfo culture, ClockFormat clock, bool showSeconds,
        string? format = null)
    {
        if (culture is null) throw new ArgumentNullException(nameof(culture));
        string pattern = string.IsNullOrEmpty(format)
            ? clock == ClockFormat.TwelveHour
                ? (showSeconds ? "h:mm:ss tt" : "h:mm tt")
                : showSeconds ? "HH:mm:ss" : "HH:mm"
            : format!;
        // Adding to DateTime.MinValue yields a value whose only meaningful part is the time, so
        // standard time patterns apply.
        DateTime dateOnly = DateTime.MinValue.Add(Normalize(value));
        try { return dateOnly.ToString(pattern, culture); }
        catch (FormatException) { return dateOnly.ToString(clock == ClockFormat.TwelveHour ? "h:mm tt" : "HH:mm", culture); }
    }

    /// <summary>解析用户输入；先用当前格式，再用 12/24 小时制、可选秒数和无标记格式兜底。</summary>
    public static bool TryParse(string? text, CultureInfo? culture, ClockFormat clock, bool showSeconds,
        out TimeSpan value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        culture ??= CultureInfo.CurrentCulture;
        string source = text!.Trim();

        // Exact patterns are tried in list order: the culture's own first, then 24-hour, then
        // 12-hour with and without a space before the AM/PM designator.
        var formats = new List<string>
        {
            culture.DateTimeFormat.ShortTimePattern,
            culture.DateTimeFormat.LongTimePattern,
            "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss",
            "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt",
            "h:mmtt", "hh:mmtt", "h:mm:sstt", "hh:mm:sstt"
        };
        if (!showSeconds)
        {
            formats.Add("H:mm");
            formats.Add("HH:mm");
        }

        foreach (string format in formats)
        {
            if (DateTime.TryParseExact(source, format, culture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
            {
                value = Normalize(parsed.TimeOfDay);
                return true;
            }
        }

        // As a last resort the culture's general parser runs. NoCurrentDateDefault keeps today's
        // date out, and only TimeOfDay is kept anyway.
        if (DateTime.TryParse(source, culture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
            | DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault, out DateTime fallback))
        {
            value = Normalize(fallback.TimeOfDay);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clamps the step into 1..maximum, so zero or a negative step becomes 1.
    /// </summary>
    private static int NormalizeIncrement(int increment, int maximum)
        => increment < 1 ? 1 : increment > maximum ? maximum : increment;
}
