/*
 * Data structures of the reactive dependency graph. Each ReactiveCell keeps its subscriber edges
 * as a linked list and its dependency edges in a list. Each Edge joins a source to a target with a
 * version. TrackingFrame collects the cells and versions read while one observer runs.
 */
using System.Diagnostics.CodeAnalysis;

namespace JalleDor.UI;

/// <summary>
/// 所有响应式节点的公共基类。
/// 用于图管理的内部字段由各类节点共享。
/// </summary>
[SuppressMessage("Major Code Smell", "S1144:修复此未使用的 'private' 字段。", Justification = "<Pending>")]
public abstract class ReactiveCell
{
    // 输出边（订阅此节点的观察者）。
    internal Edge? _subs;
    internal int _version;

    // 此节点追踪的输入边。
    internal List<Edge>? _deps;

    internal CellStatus _status;

    // Refresh 遍历期间的拓扑标记。
    internal long _mark;

    // 最近一次标记本节点的入边。
    internal Edge? _markEdge;

    /// <summary>
    /// private protected, so only subclasses in this assembly can derive.
    /// </summary>
    private protected ReactiveCell()
    {
    }

    internal virtual bool IsLinked => true;

    internal virtual void Schedule()
    {
    }

    internal virtual void Refresh()
    {
    }

    internal bool HasSubscribers => _subs is not null;
}

/// <summary>
/// 从一个响应式节点指向另一个的单向依赖引用。
/// </summary>
internal sealed class Edge(ReactiveCell source, ReactiveCell target, int version)
{
    public readonly ReactiveCell Source = source;
    public readonly ReactiveCell Target = target;
    public int Version = version;

    // 此边在源头"输出列表"中与兄弟边的双向链接，以 O(1) 复杂度实现取消订阅。
    public Edge? Prev;
    public Edge? Next;
    public bool Linked;
}

/// <summary>
/// 在计算执行期间，追踪读取了哪些输入。
/// </summary>
internal sealed class TrackingFrame
{
    /// <summary>
    /// Null for untracked reads, as pushed by Reactive.Untrack.
    /// </summary>
    public ReactiveCell? Observer;

    // 并行列表（内存布局比字典更紧凑）。
    public readonly List<ReactiveCell> Sources = [];
    /// <summary>
    /// Versions[i] belongs to Sources[i], so both lists grow together.
    /// </summary>
    public readonly List<int> Versions = [];
}
