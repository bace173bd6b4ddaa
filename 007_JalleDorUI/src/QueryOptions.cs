using System;

namespace JalleDor.UI;

/// <summary>
/// Per-query configuration for queries created through a <see cref="QueryClient"/>.
/// Every property is optional — leaving a value null falls back to the
/// client-wide default.
///
/// <para>
/// Mirrors TanStack Query v5's per-query options:
/// <see cref="StaleTime"/> ~ <c>staleTime</c>,
/// <see cref="RetryCount"/> + <see cref="RetryDelay"/> + <see cref="ShouldRetry"/>
/// ~ the retry triple, <see cref="RefetchInterval"/> + <see cref="RefetchIntervalInBackground"/>
/// ~ <c>refetchInterval</c> + <c>refetchIntervalInBackground</c>,
/// <see cref="RefetchOnWindowFocus"/> ~ <c>refetchOnWindowFocus</c>,
/// <see cref="InitialData"/> + <see cref="HasInitialData"/> ~ <c>initialData</c>,
/// and <see cref="Enabled"/> controls whether the query actively observes
/// the cache in the current attach pass.
/// </para>
/// </summary>
public sealed class QueryOptions<T>
{
    /// <summary>
    /// How long after a successful fetch the entry counts as fresh. While
    /// fresh, new observers reuse the cached value without triggering a
    /// network refetch; once the elapsed time crosses this threshold the
    /// entry is marked stale and the next attach kicks a refetch.
    /// <c>null</c> = inherit client default.
    /// </summary>
    public TimeSpan? StaleTime { get; init; }

    /// <summary>
    /// Maximum number of additional fetch attempts after the initial one
    /// fails. <c>null</c> = inherit client default. <c>0</c> = no retry.
    /// </summary>
    public int? RetryCount { get; init; }

    /// <summary>
    /// Compute the delay before the next retry, given the retry attempt
    /// number and the exception observed.
    /// </summary>
    public Func<int, Exception, TimeSpan>? RetryDelay { get; init; }

    /// <summary>
    /// Decide whether a specific exception should be retried, given the
    /// attempt number and the exception observed.
    /// </summary>
    public Func<int, Exception, bool>? ShouldRetry { get; init; }

    /// <summary>
    /// Background poll cadence. While set to a positive value, the query
    /// schedules a refetch every interval and registers with the client so
    /// it is told about visibility changes. <c>null</c> disables polling.
    /// </summary>
    public TimeSpan? RefetchInterval { get; init; }

    /// <summary>
    /// Continue polling when the app is backgrounded or the window has
    /// lost focus. Defaults to <c>false</c> (poll only while visible +
    /// focused) - mirrors TanStack's
    /// <c>refetchIntervalInBackground: false</c>.
    /// </summary>
    public bool RefetchIntervalInBackground { get; init; }

    /// <summary>
    /// Per-query override for the client-wide window-focus refetch
    /// default. <c>true</c> opts into focus-driven refetch even when the
    /// client default is OFF; <c>false</c> opts out of an ON default;
    /// <c>null</c> inherits.
    /// </summary>
    public bool? RefetchOnWindowFocus { get; init; }

    /// <summary>
    /// Pre-existing cached value to seed when the entry is first
    /// created. While set (and <see cref="HasInitialData"/> is
    /// <c>true</c>), the query starts in the <see cref="QueryStatus.Success"/>
    /// state with this value so the consuming UI renders it without
    /// flicker; an observer attach refetches once the seed counts as
    /// stale and replaces the value when the response arrives.
    /// </summary>
    public T? InitialData { get; init; }

    /// <summary>
    /// Marks whether <see cref="InitialData"/> is meaningful. Required
    /// because <c>T</c> may itself be nullable and a literal <c>null</c>
    /// is a legitimate seed value.
    /// </summary>
    public bool HasInitialData { get; init; }

    /// <summary>When <c>false</c>, the query does not fetch on attach. Defaults to <c>true</c>.</summary>
    public bool Enabled { get; init; } = true;
}
