/*
 * Immutable value describing one observation of a query: status, last data and error, fetching and
 * staleness flags, failure count and update times. The With helpers copy every field but one flag.
 * Equals compares every field, Error by reference.
 */
using System;

namespace JalleDor.UI;

/// <summary>
/// 查询的完整观察结果。
/// </summary>
public readonly struct QuerySnapshot<T>(
    QueryStatus status,
    T data = default!,
    bool hasData = false,
    Exception? error = null,
    bool isFetching = false,
    bool isStale = true,
    int failureCount = 0,
    TimeSpan? dataUpdatedAt = null,
    TimeSpan? errorUpdatedAt = null) : IEquatable<QuerySnapshot<T>>
{
    public QueryStatus Status { get; } = status;
    public T Data { get; } = data;
    /// <summary>
    /// Success implies HasData even if the argument was false; other statuses keep the argument, so
    /// an Error snapshot can still carry earlier data.
    /// </summary>
    public bool HasData { get; } = hasData || status == QueryStatus.Success;
    public Exception? Error { get; } = error;
    public bool IsFetching { get; } = isFetching;
    public bool IsStale { get; } = isStale;
    public int FailureCount { get; } = failureCount;
    public TimeSpan? DataUpdatedAt { get; } = dataUpdatedAt;
    public TimeSpan? ErrorUpdatedAt { get; } = errorUpdatedAt;

    /// <summary>
    /// A pending snapshot that already holds data does not count as pending.
    /// </summary>
    public bool IsPending => Status == QueryStatus.Pending && !HasData;
    public bool IsSuccess => Status == QueryStatus.Success;
    public bool IsError => Status == QueryStatus.Error;

    /// <summary>
    /// Passing HasData back in keeps it; data, error and update times are copied unchanged.
    /// </summary>
    internal QuerySnapshot<T> WithFetching(bool isFetching)
    {
        return new QuerySnapshot<T>(
            Status,
            Data,
            HasData,
            Error,
            isFetching,
            IsStale,
            FailureCount,
            DataUpdatedAt,
            ErrorUpdatedAt);
    }

    internal QuerySnapshot<T> WithStale(bool isStale)
    {
        return new QuerySnapshot<T>(
            Status,
            Data,
            HasData,
            Error,
            IsFetching,
            isStale,
            FailureCount,
            DataUpdatedAt,
            ErrorUpdatedAt);
    }

    public bool Equals(QuerySnapshot<T> other)
    {
        // Data uses EqualityComparer<T>.Default, but Error compares by reference, so two distinct
        // exceptions with the same message make the snapshots unequal.
        return Status == other.Status
            && HasData == other.HasData
            && IsFetching == other.IsFetching
            && IsStale == other.IsStale
            && FailureCount == other.FailureCount
            && DataUpdatedAt == other.DataUpdatedAt
            && ErrorUpdatedAt == other.ErrorUpdatedAt
            && EqualityComparer<T>.Default.Equals(Data, other.Data)
            && ReferenceEquals(Error, other.Error);
    }

    public override bool Equals(object? obj) => obj is QuerySnapshot<T> other && Equals(other);

    public override int GetHashCode()
    {
        // Mixes a subset of the fields compared in Equals with repeated * 31, so equal snapshots
        // hash alike.
        int hash = ((int)Status * 31 + (HasData ? 1 : 0)) * 31;
        hash = (hash + (IsFetching ? 1 : 0)) * 31;
        hash = (hash + (IsStale ? 1 : 0)) * 31;
        hash = (hash + FailureCount) * 31;
        hash = (hash + (DataUpdatedAt?.GetHashCode() ?? 0)) * 31;
        hash = (hash + (Error is null ? 0 : Error.GetHashCode())) * 31;
        hash = (hash + (Data is null ? 0 : EqualityComparer<T>.Default.GetHashCode(Data)));
        return hash;
    }

    public static bool operator ==(QuerySnapshot<T> left, QuerySnapshot<T> right) => left.Equals(right);

    public static bool operator !=(QuerySnapshot<T> left, QuerySnapshot<T> right) => !left.Equals(right);
}
