/*
 * Immutable value describing one moment of an AsyncResource: a status plus value, error and
 * refreshing flag, with derived booleans for the UI to read. Equality compares all five fields and
 * the error by reference, so two snapshots holding distinct exception objects differ even when the
 * messages match.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// <see cref="AsyncResource{T}"/> 的不可变状态切片。
/// </summary>
/// <remarks>
/// 状态只取三项:<see cref="AsyncResourceStatus.Pending"/> · <see cref="AsyncResourceStatus.Ready"/> · <see cref="AsyncResourceStatus.Error"/>。<br/>
/// 额外的判定字段(是否持有值、是否正在刷新)与状态独立存在,它们不占状态位。
/// </remarks>
public readonly struct AsyncResourceSnapshot<T> : IEquatable<AsyncResourceSnapshot<T>>
{
    public AsyncResourceSnapshot(
        AsyncResourceStatus status,
        T? value = default,
        bool hasValue = false,
        Exception? error = null,
        bool isRefreshing = false)
    {
        // Only Error demands an exception; the other statuses accept a null error.
        if (status == AsyncResourceStatus.Error && error == null)
        {
            throw new ArgumentNullException(nameof(error), "错误状态必须提供异常。");
        }

        Status = status;
        Value = value;
        // Ready 生而持值;其他状态按显式传参判定
        HasValue = hasValue || status == AsyncResourceStatus.Ready;
        Error = error;
        IsRefreshing = isRefreshing;
    }

    public AsyncResourceStatus Status { get; }

    public T? Value { get; }

    /// <summary>
    /// 是否可以使用值。
    /// <c>Ready</c> 必有值;<c>Error</c> 保留旧值时也为真,以便界面不因失败拆掉已显示内容。
    /// </summary>
    public bool HasValue { get; }

    public Exception? Error { get; }

    /// <summary>
    /// 是否在保留旧值的同时重新拉取。<br/>
    /// 不替代 <see cref="IsPending"/>:无值时请求由 Pending 表达。
    /// </summary>
    public bool IsRefreshing { get; }

    public bool IsPending => Status == AsyncResourceStatus.Pending;

    public bool IsReady => Status == AsyncResourceStatus.Ready;

    public bool IsError => Status == AsyncResourceStatus.Error;

    /// <summary>请求在途(首次 Pending 或保留旧值的刷新),驱动加载指示。</summary>
    public bool IsBusy => IsPending || IsRefreshing;

    /// <summary>生成只改刷新标记的副本,其他字段保持不变。</summary>
    internal AsyncResourceSnapshot<T> WithRefreshing(bool isRefreshing)
    {
        // HasValue is passed through, so an Error snapshot keeps its held-value flag when only
        // refreshing changes.
        return new AsyncResourceSnapshot<T>(Status, Value, HasValue, Error, isRefreshing);
    }

    public bool Equals(AsyncResourceSnapshot<T> other)
    {
        // Values are compared with the default comparer for T.
        return Status == other.Status
            && HasValue == other.HasValue
            && IsRefreshing == other.IsRefreshing
            && EqualityComparer<T?>.Default.Equals(Value, other.Value)
            && ReferenceEquals(Error, other.Error);
    }

    public override bool Equals(object? obj)
    {
        return obj is AsyncResourceSnapshot<T> other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Fields are folded in with a factor of 31; the error contributes its own GetHashCode.
        int hash = (int)Status;
        hash = hash * 31 + (HasValue ? 1 : 0);
        hash = hash * 31 + (IsRefreshing ? 1 : 0);
        hash = hash * 31 + (Error == null ? 0 : Error.GetHashCode());
        hash = hash * 31 + (Value == null ? 0 : EqualityComparer<T>.Default.GetHashCode(Value));
        return hash;
    }

    public static bool operator ==(AsyncResourceSnapshot<T> left, AsyncResourceSnapshot<T> right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(AsyncResourceSnapshot<T> left, AsyncResourceSnapshot<T> right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        // A Ready snapshot with a null value prints "Ready()"; every status other than Ready and
        // Error prints Pending.
        return Status switch
        {
            AsyncResourceStatus.Ready => "Ready(" + (Value?.ToString() ?? "") + ")",
            AsyncResourceStatus.Error => "Error(" + Error?.Message + ")",
            _ => "Pending",
        };
    }
}
