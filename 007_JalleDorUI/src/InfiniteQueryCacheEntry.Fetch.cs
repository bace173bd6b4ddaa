using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>
/// The entry's fetch cores: one page in either direction, or every loaded page again. Each page
/// goes through the entry's retry policy. Results and failures go to the snapshot; the returned
/// task completes with true on success and false on failure or cancellation.
/// </summary>
internal sealed partial class InfiniteQueryCacheEntry<TPage, TPageParam>
{
    private async Task RunFetchPageAsync(
        int generation,
        CancellationTokenSource cts,
        TaskCompletionSource<bool> tcs,
        InfiniteData<TPage, TPageParam> oldData,
        TPageParam cursor,
        bool next)
    {
        SetFetching(generation, true, next, !next);
        try
        {
            var page = await FetchPageWithRetryAsync(cursor, cts.Token).ConfigureAwait(false);
            var pages = new List<TPage>(oldData.Pages.Count + 1);
            var pageParams = new List<TPageParam>(oldData.Pages.Count + 1);
            // A next page is appended, a previous page is prepended.
            if (!next) { pages.Add(page); pageParams.Add(cursor); }
            pages.AddRange(oldData.Pages);
            pageParams.AddRange(oldData.PageParams);
            if (next) { pages.Add(page); pageParams.Add(cursor); }
            ApplyData(generation, new InfiniteData<TPage, TPageParam>(pages, pageParams));
            tcs.TrySetResult(true);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A cancel through the caller's token leaves the generation current, so the fetching
            // flags are cleared here; after CancelInFlight or Dispose this is a no-op.
            SetFetching(generation, false, false, false);
            tcs.TrySetResult(false);
        }
        catch (Exception ex)
        {
            ApplyError(generation, ex);
            tcs.TrySetResult(false);
        }
        finally
        {
            ReleaseInFlight(generation, cts);
        }
    }

    /// <summary>
    /// Reloads count pages from the initial cursor, following the next-page cursor; it stops early
    /// when a page has no next cursor.
    /// </summary>
    private async Task RunRefetchAllAsync(
        int generation,
        CancellationTokenSource cts,
        TaskCompletionSource<bool> tcs,
        int count)
    {
        SetFetching(generation, true, false, false);
        try
        {
            var pages = new List<TPage>(count);
            var pageParams = new List<TPageParam>(count);
            var cursor = _initialPageParam;
            for (var i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    cursor = _getNextPageParam(pages[^1], pages);
                    if (!HasCursor(cursor)) break;
                }
                pages.Add(await FetchPageWithRetryAsync(cursor, cts.Token).ConfigureAwait(false));
                pageParams.Add(cursor);
            }
            ApplyData(generation, new InfiniteData<TPage, TPageParam>(pages, pageParams));
            tcs.TrySetResult(true);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A cancel through the caller's token leaves the generation current, so the fetching
            // flags are cleared here; after CancelInFlight or Dispose this is a no-op.
            SetFetching(generation, false, false, false);
            tcs.TrySetResult(false);
        }
        catch (Exception ex)
        {
            ApplyError(generation, ex);
            tcs.TrySetResult(false);
        }
        finally
        {
            ReleaseInFlight(generation, cts);
        }
    }

    private async Task<TPage> FetchPageWithRetryAsync(TPageParam cursor, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await _fetcher(cursor, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && _retryPolicy.CanRetry(attempt, ex))
            {
                await _client.DelayAsync(_retryPolicy.RetryDelay(attempt, ex), ct).ConfigureAwait(false);
            }
        }
    }
}
