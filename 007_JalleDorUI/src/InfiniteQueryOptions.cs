/*
 * Init-only settings for an infinite query, plus the immutable pair of page and page-parameter
 * lists the query accumulates. InfiniteQuery reads Enabled, RefetchInterval and
 * RefetchIntervalInBackground when it starts. Enabled defaults to true, and background polling
 * defaults to off.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// 无限加载查询的选项。
/// </summary>
public sealed class InfiniteQueryOptions<TPage, TPageParam>
{
    /// <summary>
    /// 由第一页与已加载的全部页决定前一页的参数。
    /// </summary>
    public Func<TPage, IReadOnlyList<TPage>, TPageParam>? GetPreviousPageParam { get; init; }

    /// <summary>数据的有效期;null 时使用默认值。</summary>
    public TimeSpan? StaleTime { get; init; }

    /// <summary>重试次数;null 时使用默认值。</summary>
    public int? RetryCount { get; init; }

    /// <summary>按重试次数与异常给出重试前的等待时间;null 时使用默认值。</summary>
    public Func<int, Exception, TimeSpan>? RetryDelay { get; init; }

    /// <summary>定时重新拉取的间隔;null 时使用默认值。</summary>
    public TimeSpan? RefetchInterval { get; init; }

    /// <summary>在后台时是否仍定时重新拉取。</summary>
    public bool RefetchIntervalInBackground { get; init; }

    /// <summary>
    /// 窗口获得焦点时是否重新拉取;null 时使用默认值。
    /// </summary>
    public bool? RefetchOnWindowFocus { get; init; }

    /// <summary>
    /// 是否启用查询,默认 <c>true</c>。
    /// </summary>
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// 无限加载的累积页数据。
/// </summary>
public sealed class InfiniteData<TPage, TPageParam>
{
    public InfiniteData(IReadOnlyList<TPage> pages, IReadOnlyList<TPageParam> pageParams)
    {
        // Both lists are required. PageParams holds the parameter that fetched each page in Pages,
        // so a fresh value is built for each change rather than mutated.
        Pages = pages ?? throw new ArgumentNullException(nameof(pages));
        PageParams = pageParams ?? throw new ArgumentNullException(nameof(pageParams));
    }

    /// <summary>已加载的页。</summary>
    public IReadOnlyList<TPage> Pages { get; }

    /// <summary>各页对应的页参数。</summary>
    public IReadOnlyList<TPageParam> PageParams { get; }
}
