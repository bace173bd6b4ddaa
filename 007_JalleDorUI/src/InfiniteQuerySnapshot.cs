/*
 * Immutable value describing an infinite query at one moment: status, the loaded pages, the last
 * error, the fetch-direction flags, whether more pages exist, staleness and the data timestamp.
 * The cache entry replaces it wholesale, or copies it through WithStale and WithFetching. Equality
 * compares Data and Error by reference, so a new page-list instance always counts as a change.
 */
using System;

namespace JalleDor.UI;

/// <summary>
/// 无限列表分页查询的完整不可变状态快照。
/// </summary>
public readonly struct InfiniteQuerySnapshot<TPage, TPageParam>
    : IEquatable<InfiniteQuerySnapshot<TPage, TPageParam>>
{
    /// <summary>
    /// Omitted arguments give no data, no error, nothing fetching, no further pages and isStale
    /// true.
    /// </summary>
    public InfiniteQuerySnapshot(
        QueryStatus status,
        InfiniteData<TPage, TPageParam>? data = null,
        Exception? error = null,
        bool isFetching = false,
        bool isFetchingNextPage = false,
        bool isFetchingPreviousPage = false,
        bool hasNextPage = false,
        bool hasPreviousPage = false,
        bool isStale = true,
        TimeSpan? dataUpdatedAt = null)
    {
        Status = status;
        Data = data;
        Error = error;
        IsFetching = isFetching;
        IsFetchingNextPage = isFetchingNextPage;
        IsFetchingPreviousPage = isFetchingPreviousPage;
        HasNextPage = hasNextPage;
        HasPreviousPage = hasPreviousPage;
        IsStale = isStale;
        DataUpdatedAt = dataUpdatedAt;
    }

    public QueryStatus Status { get; }
    public InfiniteData<TPage, TPageParam>? Data { get; }
    public Exception? Error { get; }
    public bool IsFetching { get; }
    public bool IsFetchingNextPage { get; }
    public bool IsFetchingPreviousPage { get; }
    public bool HasNextPage { get; }
    public bool HasPreviousPage { get; }
    public bool IsStale { get; }
    public TimeSpan? DataUpdatedAt { get; }

    public bool HasData => Data != null;
    /// <summary>
    /// Pending with data present reports false here. Only a query that has never loaded counts as
    /// pending.
    /// </summary>
    public bool IsPending => Status == QueryStatus.Pending && Data == null;
    public bool IsSuccess => Status == QueryStatus.Success;
    public bool IsError => Status == QueryStatus.Error;

    internal InfiniteQuerySnapshot<TPage, TPageParam> WithStale(bool isStale) =>
        new(Status, Data, Error, IsFetching, IsFetchingNextPage,
            IsFetchingPreviousPage, HasNextPage, HasPreviousPage, isStale, DataUpdatedAt);

    /// <summary>
    /// Next and previous default to false, so WithFetching(false) clears all three fetching flags
    /// at once.
    /// </summary>
    internal InfiniteQuerySnapshot<TPage, TPageParam> WithFetching(
        bool isFetching, bool next = false, bool prev = false) =>
        new(Status, Data, Error, isFetching, next, prev,
            HasNextPage, HasPreviousPage, IsStale, DataUpdatedAt);

    /// <summary>
    /// Data and Error are compared by identity, not content. Two snapshots holding equal but
    /// separate page lists are unequal.
    /// </summary>
    public bool Equals(InfiniteQuerySnapshot<TPage, TPageParam> other)
        => Status == other.Status
           && ReferenceEquals(Data, other.Data)
           && ReferenceEquals(Error, other.Error)
           && IsFetching == other.IsFetching
           && IsFetchingNextPage == other.IsFetchingNextPage
           && IsFetchingPreviousPage == other.IsFetchingPreviousPage
           && HasNextPage == other.HasNextPage
           && HasPreviousPage == other.HasPreviousPage
           && IsStale == other.IsStale
           && DataUpdatedAt == other.DataUpdatedAt;

    public override bool Equals(object? obj) =>
        obj is InfiniteQuerySnapshot<TPage, TPageParam> s && Equals(s);

    /// <summary>
    /// Hashes a subset of the fields Equals compares. Equal snapshots still hash alike, because
    /// each included field matches whenever Equals returns true.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine((int)Status, Data, IsFetching, IsFetchingNextPage, HasNextPage, IsStale);

    public static bool operator ==(
        InfiniteQuerySnapshot<TPage, TPageParam> a,
        InfiniteQuerySnapshot<TPage, TPageParam> b) => a.Equals(b);
    public static bool operator !=(
        InfiniteQuerySnapshot<TPage, TPageParam> a,
        InfiniteQuerySnapshot<TPage, TPageParam> b) => !a.Equals(b);
}
