/*
 * Holds one navigation stack entry: its route, parameter, page component, stable UI key and
 * lifecycle state. It also carries a per-entry state dictionary and a completion source whose
 * continuations run asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>
/// 导航栈中的一个条目：路由、参数、页面实例与生命周期状态。
/// </summary>
public sealed class NavigationEntry
{
    /// <summary>
    /// Keys compare ordinally, so "Tab" and "tab" are separate entries.
    /// </summary>
    public IDictionary<string, object?> State { get; } = new Dictionary<string, object?>(System.StringComparer.Ordinal);

    /// <summary>条目的完成结果；后续处理异步执行。</summary>
    internal TaskCompletionSource<object?> Completion { get; }
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal NavigationEntry(object key, string route, object? parameter, Component page)
    {
        Key = key;
        Route = route;
        Parameter = parameter;
        Page = page;
        // Every entry starts as Created; only internal code can change LifecycleState.
        LifecycleState = NavigationLifecycleState.Created;
    }

    /// <summary>页面在 UI 树中的稳定键。</summary>
    public object Key { get; }

    public string Route { get; }
    public object? Parameter { get; }
    public Component Page { get; }

    public NavigationLifecycleState LifecycleState { get; internal set; }

    public override string ToString() => Route + " (" + LifecycleState + ")";
}
