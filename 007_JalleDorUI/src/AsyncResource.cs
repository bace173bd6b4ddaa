using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// <see cref="AsyncResource{T}"/> 的非泛型工厂入口。
/// </summary>
public static class AsyncResource
{
    /// <summary>
    /// 以 <paramref name="source"/> 的值为输入建立异步资源。
    /// 源被 <see cref="Computed{T}"/> 包裹,每次加载时读取其当前值并交给 <paramref name="fetcher"/>。
    /// </summary>
    /// <param name="sourceComparer">
    /// 传给 <see cref="Computed{T}"/> 的源值比较器;null 时使用默认比较。
    /// </param>
    public static AsyncResource<TResult> From<TSource, TResult>(
        Func<TSource> source,
        Func<TSource, CancellationToken, Task<TResult>> fetcher,
        IEqualityComparer<TSource>? sourceComparer = null,
        IDispatcher? dispatcher = null,
        bool keepPreviousDataOnError = true)
    {
        // Both delegates are checked before any Computed or load is created.
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        if (fetcher == null)
        {
            throw new ArgumentNullException(nameof(fetcher));
        }

        var computedSource = new Computed<TSource>(source, sourceComparer);
        // The source value is read synchronously as each load starts, inside the effect run that
        // calls the loader, not after any await in fetcher.
        return new AsyncResource<TResult>(
            ct => fetcher(computedSource.Value, ct),
            dispatcher,
            keepPreviousDataOnError);
    }
}
