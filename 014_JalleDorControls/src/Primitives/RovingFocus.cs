/*
 * Maps navigation keys to a focus intent, then turns that intent into an item index using only
 * integers and a caller-supplied focusability test. GetFocusIntent swaps left and right for
 * right-to-left text, ignores arrows off the orientation axis and maps Home, End, PageUp and
 * PageDown. Navigate scans from the current index in the intent's direction, wrapping when
 * looping. HandleKeyDown chains the two: it returns -1 for unmapped or modified keys, and the
 * current index when no target is found.
 */
using System;
using JalleDor.Layout;
using JalleDor.Platform;

namespace JalleDor.Controls.Primitives;

/// <summary>私有键盘轴与方向配置；页步进由调用方从可见项派生。</summary>
public sealed class RovingFocusOptions
{
    public static readonly RovingFocusOptions Default = new();
    public Orientation? Orientation { get; init; }
    public Direction Direction { get; init; }
    public bool Loop { get; init; }
    public int PageSize { get; init; }
}

/// <summary>
/// 现有选择器共享的“私有漫游核心”。它故意不是公开 RadioGroup/Tabs/Toolbar/Menu 或 FocusScope 实体；
/// 公开 API 不引用任何元素、控制器或视图对象，也不会改变现有控件语义。调用方拥有当前索引、
/// 计数和可聚焦性回调，契约只基于 index-int，独立于实体对象身份。
/// </summary>
public static class RovingFocus
{
    /// <summary>由方向意愿解释方向键及 Home/End/PageUp/PageDown。</summary>
    public static FocusIntent GetFocusIntent(string? key, Orientation? orientation, Direction direction,
        int pageSize = 0)
    {
        if (key is null) return FocusIntent.None;
        if (direction == Direction.Rtl)
        {
            if (key == "ArrowLeft") key = "ArrowRight";
            else if (key == "ArrowRight") key = "ArrowLeft";
        }

        // A null orientation accepts arrows on both axes.
        if (orientation == Orientation.Vertical &&
            (key == "ArrowLeft" || key == "ArrowRight"))
            return FocusIntent.None;
        if (orientation == Orientation.Horizontal &&
            (key == "ArrowUp" || key == "ArrowDown"))
            return FocusIntent.None;

        return key switch
        {
            "ArrowLeft" or "ArrowUp" => FocusIntent.Previous,
            "ArrowDown" or "ArrowRight" => FocusIntent.Next,
            "Home" => FocusIntent.First,
            "End" => FocusIntent.Last,
            "PageUp" => pageSize > 0 ? FocusIntent.PageBackward : FocusIntent.First,
            "PageDown" => pageSize > 0 ? FocusIntent.PageForward : FocusIntent.Last,
            _ => FocusIntent.None,
        };
    }

    /// <summary>从当前索引安全扫描目标；无目标返回 -1，外部 DOM 顺序交由调用方决定。</summary>
    public static int Navigate(FocusIntent intent, int currentIndex, int count,
        Func<int, bool>? isFocusable, bool loop, int pageSize = 0)
    {
        if (count <= 0) return -1;
        // An out-of-range current index counts as no current item, so Next starts at the first
        // item and Previous at the last.
        if (currentIndex < 0 || currentIndex >= count) currentIndex = -1;

        switch (intent)
        {
            case FocusIntent.First:
                return Scan(0, 1, count, count, isFocusable);
            case FocusIntent.Last:
                return Scan(count - 1, -1, count, count, isFocusable);
            case FocusIntent.Next:
                if (currentIndex < 0) return Scan(0, 1, count, count, isFocusable);
                // A looping scan checks count-1 items after the current one, wrapping round, so
                // the current item is never returned. Example: with count 5 and current 4, Next
                // starts at 0. Without looping, the scan stops at the end.
                return loop
                    ? Scan((currentIndex + 1) % count, 1, count, count - 1, isFocusable, wrap: true)
                    : Scan(currentIndex + 1, 1, count, count - currentIndex - 1, isFocusable);
            case FocusIntent.Previous:
                if (currentIndex < 0) return Scan(count - 1, -1, count, count, isFocusable);
                return loop
                    ? Scan((currentIndex - 1 + count) % count, -1, count, count - 1, isFocusable, wrap: true)
                    : Scan(currentIndex - 1, -1, count, currentIndex, isFocusable);
            case FocusIntent.PageBackward:
            case FocusIntent.PageForward:
            {
                int page = Math.Max(1, pageSize);
                int direction = intent == FocusIntent.PageForward ? 1 : -1;
                // Computed in long so a large page size cannot overflow before it is clamped to
                // 0..count-1.
                long raw = currentIndex < 0 ? (direction > 0 ? 0 : count - 1)
                    : currentIndex + direction * (long)page;
                int pageStart = (int)Math.Max(0, Math.Min(count - 1, raw));
                // Example: count 20, current 3, page 5, PageForward. The scan starts at 8 and runs
                // to 19; if that finds nothing, it goes back over 7 down to 3.
                int pageFound = Scan(pageStart, direction, count,
                    direction > 0 ? count - pageStart : pageStart + 1, isFocusable);
                if (pageFound >= 0) return pageFound;

                // 目标页内没有可聚焦项时，沿反方向回扫到当前项为止，取最近的可聚焦项。
                int fallbackLimit = currentIndex < 0 ? count : Math.Abs(pageStart - currentIndex);
                return Scan(pageStart - direction, -direction, count, fallbackLimit, isFocusable);
            }
            default:
                return -1;
        }
    }

    /// <summary>键盘事件辅助，使实体以后只做少量连线修改（仍由各菜单自己决定是否拦截）。</summary>
    public static int HandleKeyDown(string? key, KeyModifiers modifiers, int currentIndex,
        int count, Func<int, bool>? isFocusable, RovingFocusOptions? options = null)
    {
        options ??= RovingFocusOptions.Default;
        FocusIntent intent = GetFocusIntent(key, options.Orientation, options.Direction, options.PageSize);
        if (intent is FocusIntent.None) return -1;
        // 修饰键保留给各实体和浏览器的传统行为；这仅影响这个新契约本身。
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta)) != 0)
            return -1;
        int result = Navigate(intent, currentIndex, count, isFocusable, options.Loop, options.PageSize);
        // When no target is found, the current index is kept.
        return result >= 0 ? result : currentIndex;
    }

    private static int Scan(int start, int step, int count, int limit, Func<int, bool>? isFocusable,
        bool wrap = false)
    {
        int index = start;
        for (int scanned = 0; scanned < limit; scanned++)
        {
            // A non-wrapping scan stops at either end, while a wrapping scan folds the index back
            // into range.
            if (index < 0 || index >= count)
            {
                if (!wrap) break;
                index = ((index % count) + count) % count;
            }
            if (isFocusable is null || isFocusable(index)) return index;
            index += step;
        }
        return -1;
    }
}
