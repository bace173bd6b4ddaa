/*
 * Formats DateTime values as date-only text and parses typed dates back, dropping the time of day
 * in both directions. Format uses an explicit pattern or the culture's short date pattern, and
 * retries with the short pattern if the explicit one throws. TryParse tries the culture's lenient
 * parser first and then a fixed list of exact patterns. TryParseExact accepts only the single
 * pattern the caller chose.
 */
using System;
using System.Globalization;

namespace JalleDor.Controls.Primitives;

/// <summary>DatePicker 共享的本地日期格式化与解析；真实 `DateTime` 数据模型保留不变。</summary>
public static class DateText
{
    /// <summary>
    /// These are tried in order, and only after the culture-aware parse fails, so the first pattern
    /// that matches wins. Where a text could be read in both US and European order, the US patterns
    /// win because they are listed first.
    /// </summary>
    private static readonly string[] s_fallbackFormats =
    [
        "d", "D",
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd",
        "M/d/yyyy", "MM/dd/yyyy", "d/M/yyyy", "dd/MM/yyyy", "d.M.yyyy", "dd.MM.yyyy",
    ];

    /// <summary>按显式格式或 <paramref name="culture"/> 的短日期格式化；时间部分不参与显示值。</summary>
    public static string Format(DateTime value, CultureInfo culture, string? format = null)
    {
        if (culture is null) throw new ArgumentNullException(nameof(culture));
        string pattern = string.IsNullOrEmpty(format) ? culture.DateTimeFormat.ShortDatePattern : format!;
        // An invalid custom pattern makes ToString throw FormatException. The catch retries with
        // the culture's short date pattern, so formatting still produces text.
        try { return value.Date.ToString(pattern, culture); }
        catch (FormatException) { return value.Date.ToString(culture.DateTimeFormat.ShortDatePattern, culture); }
    }

    /// <summary>格式化可空日期；空值返回空字符串，供 WinUI 占位提示继续生效。</summary>
    public static string Format(DateTime? value, CultureInfo culture, string? format = null)
        => value is { } d ? Format(d, culture, format) : string.Empty;

    /// <summary>先按当前文化用户输入解析，再回退到常见 ISO、美式和欧式短日期。</summary>
    public static bool TryParse(string? text, CultureInfo? culture, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        culture ??= CultureInfo.CurrentCulture;

        string source = text!.Trim();
        if (DateTime.TryParse(source, culture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
        {
            // Only the date is kept, so any time component in the input is discarded.
            value = parsed.Date;
            return true;
        }

        foreach (string format in s_fallbackFormats)
        {
            if (DateTime.TryParseExact(source, format, culture, DateTimeStyles.AllowWhiteSpaces, out parsed))
            {
                value = parsed.Date;
                return true;
            }
        }

        return false;
    }

    /// <summary>按调用方明确采用的格式解析输入；无效或不匹配输入保持未提交。</summary>
    public static bool TryParseExact(string? text, CultureInfo? culture, string? format, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        culture ??= CultureInfo.CurrentCulture;

        string pattern = string.IsNullOrEmpty(format) ? culture.DateTimeFormat.ShortDatePattern : format!;
        try
        {
            // A FormatException from the pattern is reported as failure, the same as a mismatch,
            // so the out value stays default.
            if (DateTime.TryParseExact(text!.Trim(), pattern, culture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
            {
                value = parsed.Date;
                return true;
            }
        }
        catch (FormatException)
        {
            return false;
        }

        return false;
    }

    /// <summary>日历只比较日期部分，避免本地时间或无关时间组件破坏同一天判断。</summary>
    public static bool IsSameDay(DateTime left, DateTime right) => left.Date == right.Date;
}
