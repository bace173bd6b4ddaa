/*
 * Keeps the per-thread reactive bookkeeping: a stack of pooled tracking frames that record each
 * read, the edge lists linking sources to observers, push marking after writes, pull-time
 * verification, and the effect queue. A write calls Propagate, which marks direct subscribers
 * Dirty and cells farther downstream Check; effects are queued, while computeds are only marked.
 * Flushing runs the queued effects, and ShouldRun with DependenciesChanged refreshes their sources
 * and compares versions before any effect actually runs. After every run, FinishTracking diffs the
 * frame's sources against the previous edges and links or unlinks as needed.
 */
namespace JalleDor.UI;

///
/// 反应式运行时：当前线程的依赖跟踪上下文、裁决标记与副作用刷新。
///
/// 全局状态
///
/// Current 按线程隔离（[ThreadStatic]）：每个线程首次访问时创建自己的运行时。
///
/// GlobalVersion（图级版本）由任何 State 写入递增，是 Computed 跳过冗余依赖检查的快路径：自上次验证以来
/// 没有任何写入就说明无需逐边轮询
///
internal sealed class ReactiveRuntime
{
    [ThreadStatic]
    private static ReactiveRuntime t_current;

    public static ReactiveRuntime Current => t_current ?? (t_current = new ReactiveRuntime());

    // --- 全局版本号（快路径）---
    public long GlobalVersion;

    // --- 当前线程的调度器 ---
    // State 写入与副作用刷新须能回到所属 UI 线程，据此调度
    public JalleDor.Threading.IDispatcher Dispatcher;

    // --- 追踪栈 ---
    // 计算/执行期间，栈顶帧收集本次读取的依赖；State.Value 每次读取都调用 Track 登记自己。
    // 栈帧按深度池化复用

    private readonly List<TrackingFrame> _framePool = new();

    public ReactiveRuntime()
{
}

    private int _depth;
    public TrackingFrame Top; // 栈顶帧（= 备池[_depth-1]）
    /// 追踪帧入栈：从备池取帧并清空
    public TrackingFrame PushFrame(ReactiveCell observer)
    {
        // The pool grows only when the stack goes deeper than it has ever been; otherwise frames
        // are reused, so nesting n levels allocates at most n frames.
        if (_depth == _framePool.Count)
        {
            _framePool.Add(new TrackingFrame());
        }
        var f = _framePool[_depth++];
        f.Observer = observer;
        f.Sources.Clear();
        f.Versions.Clear();
        Top = f;
        return f;
    }
    /// 追踪帧出栈：清空并回池
    public void PopFrame()
    {
        var f = _framePool[--_depth];
        f.Observer = null;
        f.Sources.Clear();
        f.Versions.Clear();
        Top = _depth > 0 ? _framePool[_depth - 1] : null;
    }

    /// 当前正在运行的观察者（若有）
    public ReactiveCell CurrentObserver => Top?.Observer;
    /// 登记一次读取：记录源及其当前版本
    public void Track(ReactiveCell source)
    {
        var f = Top;
        if (f == null || f.Observer == null) return; // 无帧或 Untrack 帧（Observer 为 null）时不登记
        f.Sources.Add(source);
        // Sources and Versions are parallel lists: index i in each describes the same read, and a
        // source read twice appears twice.
        f.Versions.Add(source._version);
    }

    // --- 接线 / FinishTracking ---

    // FinishTracking 的临时边表（复用）
    private readonly List<Edge> _edgeScratch = new();

    /// 帧出栈前提交边集：与上次的源集合做差分，新源建边、消失的源摘边。
    /// 源序列与上次完全一致时只刷新版本快照。返回 true 表示某个源在读取之后版本又变了
    public bool FinishTracking(ReactiveCell observer, TrackingFrame frame)
    {
        var old = observer._deps;
        var sources = frame.Sources;
        var versions = frame.Versions;
        // Fast path: the same count and the same sources in the same order, compared by reference,
        // mean no edge needs linking or unlinking.
        if (old != null && old.Count == sources.Count)
        {
            bool same = true;
            for (int i = 0; i < old.Count; i++)
            {
                if (!ReferenceEquals(old[i].Source, sources[i])) { same = false; break; }
            }
            if (same)
            {
                bool stale = false;
                for (int i = 0; i < old.Count; i++)
                {
                    var e = old[i];
                    e.Version = versions[i];
                    // For example, a source read at version 4 and written to version 5 before this
                    // commit makes the result true.
                    if (e.Source._version != e.Version) stale = true;
                }
                return stale;
            }
        }
        // 标记路径：先给旧源打旧标记，再按新源序列逐一处理
        long oldMark = ++_markCounter;
        // Each call takes two fresh counter values, so marks left by earlier calls never match. A
        // source carrying oldMark belonged to the previous edge set, and its _markEdge points at
        // that edge for reuse.
        if (old != null)
        {
            foreach (var e in old)
            {
                e.Source._mark = oldMark;
                e.Source._markEdge = e;
            }
        }
        long newMark = ++_markCounter;
        bool linked = observer.IsLinked;
        var scratch = _edgeScratch;
        scratch.Clear();
        bool changed = false;
        for (int k = 0; k < sources.Count; k++)
        {
            var src = sources[k];
            if (src._mark == newMark) continue; // 同一源重复读取
            Edge edge;
            if (src._mark == oldMark)
            {
                edge = src._markEdge;          // 沿用旧边
                edge.Version = versions[k];
            }
            else
            {
                edge = new Edge(src, observer, versions[k]);
                // Only an observer that is itself linked hangs new edges on its sources. An
                // unlinked computed keeps them unlinked until OnBecameObserved.
                if (linked) Link(edge);
            }
            src._mark = newMark;
            src._markEdge = null;
            scratch.Add(edge);
            if (src._version != edge.Version) changed = true;
        }
        if (old != null)
        {
            foreach (var e in old)
            {
                if (e.Source._mark != newMark) // 本次不再读取的源
                {
                    e.Source._markEdge = null;
                    if (e.Linked) Unlink(e);
                }
            }
        }
        // This copies scratch because scratch is cleared and reused by the next call.
        if (old == null) observer._deps = new List<Edge>(scratch);
        else
        {
            old.Clear();
            old.AddRange(scratch);
        }
        scratch.Clear();
        return changed;
    }

    /// 把边挂入源的订阅者链表；源从无订阅变为有订阅时通知 Computed
    public static void Link(Edge e)
{
    if (e.Linked) return;
    var src = e.Source;
    var wasUnobserved = src._subs == null;
    e.Prev = null; e.Next = src._subs;
    if (src._subs != null) src._subs.Prev = e;
    src._subs = e;
    e.Linked = true;
    // A computed that gains its first subscriber links its own edges in turn, so linking cascades
    // up a chain of unobserved computeds.
    if (wasUnobserved && src is IComputedCell c) c.OnBecameObserved();
}

    /// 把边从源的订阅者链表摘除；源失去最后一个订阅者时通知 Computed
    public static void Unlink(Edge e)
{
    if (!e.Linked) return;
    var src = e.Source;
    if (e.Prev != null) e.Prev.Next = e.Next; else src._subs = e.Next;
    if (e.Next != null) e.Next.Prev = e.Prev;
    e.Prev = e.Next = null;
    e.Linked = false;
    if (src._subs == null && src is IComputedCell c) c.OnBecameUnobserved();
}

    /// 摘除观察者的全部入边（销毁路径）
public static void UnlinkAll(ReactiveCell observer)
{
    var old = observer._deps;
    if (old == null) return;
    foreach (var e in old) if (e.Linked) Unlink(e);
    observer._deps = null;
}

// --- 推送标记 ---
private long _markCounter;
private readonly List<ReactiveCell> _propagateStack = new(); // 推送标记栈（线程绑定，复用）

    /// 从写入的 State 出发标记：直接订阅者为 Dirty，更远的下游为 Check（显式栈，非递归）
public void Propagate(ReactiveCell source)
{
    GlobalVersion++;
    var st = _propagateStack;
    // Nested Propagate calls share the stack. Each call pops only down to the height it started
    // from, leaving entries from an outer call untouched.
    int stop = st.Count; // 可重入：仅处理本次调用压入的部分
    for (Edge e = source._subs; e != null; e = e.Next)
        Mark(e.Target, CellStatus.Dirty, st);
    while (st.Count > stop)
    {
        var c = st[^1];
        st.RemoveAt(st.Count - 1);
        for (Edge e = c._subs; e != null; e = e.Next)
            Mark(e.Target, CellStatus.Check, st);
    }
}
    private static void Mark(ReactiveCell target, CellStatus level, List<ReactiveCell> stack)
    {
        if (target._status >= level) return; // 已有同级或更高标记
        // A cell already above Unverified was stacked or scheduled by an earlier mark, so only its
        // status is raised and it is not added again.
        var wasClean = target._status <= CellStatus.Unverified;
        target._status = level;
        if (!wasClean) return;               // 已在队列/栈中，不重复加入
        if (target is IComputedCell)
            stack.Add(target);            // Computed 不入队：继续向下游传播，等拉取时裁决
        else
            target.Schedule();            // Effect 落副作用队列
    }

    // --- 裁决 ---
    /// 逐边检查：源 Refresh 后若任一源版本号对不上记录快照 ⇒ 依赖实质改变
    public static bool DependenciesChanged(ReactiveCell observer)
{
    var deps = observer._deps;
    if (deps == null) return false; // 从未采集过：视为无依赖
    for (int i = 0; i < deps.Count; i++)
    {
        var e = deps[i];
        // Refreshing before comparing lets verification pass through intermediate computeds. A
        // computed that recomputed to an equal value keeps its version, so this observer is not
        // rerun. The loop stops at the first changed edge.
        e.Source.Refresh(); // 源为 Computed 时递归裁决
        if (e.Source._version != e.Version) return true;
    }
    return false;
}

    /// 观察者的一次裁决：Dirty 必须运行，Check 需逐边验证
public static bool ShouldRun(ReactiveCell observer)
{
    switch (observer._status)
    {
        case CellStatus.Dirty: return true;
        case CellStatus.Check:
            if (DependenciesChanged(observer)) return true;
            observer._status = CellStatus.Clean;                     // 依赖未变：回到干净
            return false;
        default:
            return false;
    }
}

    // --- 副作用队列 ---
    public int BatchDepth;
    public int ComputingDepth; // Computed 计算期间写 State 的检测
    private readonly List<ReactiveCell> _pendingEffects = new(); // 待执行副作用
    private bool _flushing;

    public void EnqueueEffect(ReactiveCell effect) => _pendingEffects.Add(effect);

    public const int MaxEffectIterations = 1000; // 副作用之间循环写入的轮数上限

    /// 刷新副作用队列：批处理快照执行，重入写入排队到下一轮
public void FlushEffects()
{
    if (_flushing) return; // 已在刷新中，新入队的在当前循环继续处理
    _flushing = true;
    try
    {
        int guard = 0;
        while (_pendingEffects.Count > 0)
        {
            // The guard counts rounds, not effects. Each pass of the loop runs one snapshot, so
            // exceeding the limit means effects kept re-queuing one another.
            if (++guard > MaxEffectIterations)
            {
                _pendingEffects.Clear();
                throw new InvalidOperationException("AW1005: 副作用之间的 State 写入形成了循环（超过 " + MaxEffectIterations + " 轮仍未稳定）。检查副作用是否写入了自己读取的 State。");
            }
            // The queue is copied and then cleared, so effects enqueued during this round form the
            // next round instead of extending the list being iterated.
            var snapshot = _pendingEffects.ToArray();
            _pendingEffects.Clear();
            for (int k = 0; k < snapshot.Length; k++)
            {
                try { ((EffectCell)snapshot[k]).RunIfNeeded(); }
                catch
                {
                    // 当前副作用抛出：本轮尚未执行的副作用放回队列，再向上抛出
                    for (int m = k + 1; m < snapshot.Length; m++) _pendingEffects.Add(snapshot[m]);
                    throw;
                }
            }
        }
    }
    finally { _flushing = false; }
}
}
