/*
 * Event payloads for navigation. NavigationEventArgs describes a finished navigation, and
 * NavigatingEventArgs adds a Cancel flag for the event raised before navigating.
 * BackRequestedEventArgs carries a Handled flag for a platform back request, and
 * NavigationException reports a failed navigation operation as an InvalidOperationException.
 */
using System;

namespace JalleDor.UI;

/// <summary>导航完成后的事件数据。</summary>
public class NavigationEventArgs
{
    internal NavigationEventArgs(NavigationKind kind, NavigationEntry? sourceEntry,
        NavigationEntry? targetEntry, string? targetRoute, object? parameter, object? result = null)
    {
        Kind = kind;
        SourceEntry = sourceEntry;
        TargetEntry = targetEntry;
        // SourceRoute is derived from the source entry, while the target route is passed
        // separately, so TargetRoute can be set even when TargetEntry is null.
        SourceRoute = sourceEntry?.Route;
        TargetRoute = targetRoute;
        Parameter = parameter;
        Result = result;
    }

    public NavigationKind Kind { get; }

    /// <summary>离开的栈条目；无来源时为 null。</summary>
    public NavigationEntry? SourceEntry { get; }

    /// <summary>进入的栈条目。</summary>
    public NavigationEntry? TargetEntry { get; }

    /// <summary>离开条目的路由；无来源时为 null。</summary>
    public string? SourceRoute { get; }

    /// <summary>目标路由。</summary>
    public string? TargetRoute { get; }

    /// <summary>目标页面参数。</summary>
    public object? Parameter { get; }

    /// <summary>返回时携带的结果；未提供时为 null。</summary>
    public object? Result { get; }
}

/// <summary>导航前的事件数据；设置 <see cref="Cancel"/> 可取消导航。</summary>
public sealed class NavigatingEventArgs : NavigationEventArgs
{
    /// <summary>
    /// This constructor never passes a result, so Result on pre-navigation args is always null.
    /// </summary>
    internal NavigatingEventArgs(NavigationKind kind, NavigationEntry? sourceEntry,
        NavigationEntry? targetEntry, string? targetRoute, object? parameter = null)
        : base(kind, sourceEntry, targetEntry, targetRoute, parameter)
    {
    }

    public bool Cancel { get; set; }
}

/// <summary>平台返回请求事件数据；设置 <see cref="Handled"/> 表示已处理。</summary>
public sealed class BackRequestedEventArgs
{
    /// <summary>返回请求是否已被处理。</summary>
    public bool Handled { get; set; }
}

/// <summary>导航操作失败时抛出的异常。</summary>
public class NavigationException : InvalidOperationException
{
    public NavigationException(string message) : base(message) { }
    public NavigationException(string message, Exception innerException) : base(message, innerException) { }
}
