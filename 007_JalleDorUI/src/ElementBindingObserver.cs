/*
 * A reactive cell that runs a string getter while tracking what it reads, then writes the result
 * to its element's class list, inline style or text. On a dependency change, Schedule hands the
 * observer to the element's root; _next and _queued are its queue link and queued flag. Attach and
 * detach relink or unlink dependency edges, so only elements attached to the tree stay subscribed.
 * ApplyValue remembers the last written value and skips identical writes.
 */
using System;
using System.Runtime.ExceptionServices;

namespace JalleDor.UI;

/// <summary>
/// 元素属性动态绑定的响应式观察者:自动跟踪取值器读取的依赖,并在依赖变化时把新值
/// 应用到 <see cref="Target"/> 指定的元素属性(类、样式或文本)。<br/>
/// 由元素持有与释放。
/// </summary>
internal sealed class ElementBindingObserver : ReactiveCell
{
    private readonly Element _element;
    private readonly ElementBindingTarget _target;

    /// <summary>绑定队列的链表指针。</summary>
    internal ElementBindingObserver? _next;

    public ElementBindingObserver(Element element, ElementBindingTarget target, Func<string?> getter)
    {
        _element = element;
        _target = target;
        _getter = getter;
    }

    public Element Element => _element;

    public ElementBindingTarget Target => _target;

    public Func<string?> Getter => _getter;

    private Func<string?> _getter;
    private string? _lastValue;
    private bool _hasLastValue;

    /// <summary>入队标记。</summary>
    internal bool _queued;

    /// <summary>
    /// 元素挂在树上时才参与依赖链接。
    /// </summary>
    internal override bool IsLinked => _element.IsAttached;

    internal override void Schedule()
    {
        // A detached element has no Root, so scheduling does nothing.
        _element.Root?.ScheduleBinding(this);
    }

    /// <summary>更新取值器:委托不同时立即求值并写属性;相同时只在已脏且需要运行时重算。</summary>
    public void UpdateGetter(Func<string?> getter)
    {
        // Delegate Equals compares target and method. An equal getter keeps its dependencies, and
        // a cell is recomputed only when it is dirty and the runtime says it should run.
        if (Equals(_getter, getter))
        {
            if (_status != CellStatus.Clean && ReactiveRuntime.ShouldRun(this))
            {
                EvaluateAndApply();
            }
            return;
        }
        _getter = getter;
        EvaluateAndApply();
    }

    /// <summary>
    /// 立即求值、登记依赖并写属性。
    /// 求值期间依赖发生变化时(<see cref="ReactiveRuntime.FinishTracking"/> 的结果)再次入队。
    /// </summary>
    public void EvaluateAndApply()
    {
        _status = CellStatus.Clean;
        var runtime = ReactiveRuntime.Current;
        var frame = runtime.PushFrame(this);
        string? value = null;
        Exception? failure = null;
        bool hadUnmanagedChanges = false;
        try
        {
            value = _getter();
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            // Tracking is finished and the frame popped even when the getter throws, keeping the
            // runtime's frame stack balanced.
            hadUnmanagedChanges = runtime.FinishTracking(this, frame);
            runtime.PopFrame();
        }

        if (failure != null)
        {
            var root = _element.Root;
            if (root != null)
            {
                // With a root, the error is reported against the owning component in the build
                // phase; without one it is rethrown with its original stack trace.
                root.ReportError(failure, _element.Owner, ErrorPhase.Build);
            }
            else
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            // A failed evaluation leaves the element's property as it was.
            return;
        }

        ApplyValue(value);

        // 求值期间依赖有变动:标脏并重新入队,下轮刷新时再求值。
        if (hadUnmanagedChanges)
        {
            var root = _element.Root;
            if (root != null)
            {
                _status = CellStatus.Dirty;
                root.ScheduleBinding(this);
            }
        }
    }

    /// <summary>
    /// 按目标应用值:Class 写类列表;Style 写内联样式;TextContent 写文本。与上次应用的值相同时跳过。
    /// </summary>
    private void ApplyValue(string? value)
    {
        // The comparison is ordinal and two nulls match, so a repeated null also skips.
        if (_hasLastValue && string.Equals(_lastValue, value, StringComparison.Ordinal))
        {
            return;
        }

        // The value is recorded even when nothing is written, as for TextContent on an element
        // that is neither text type.
        _hasLastValue = true;
        _lastValue = value;

        switch (_target)
        {
            case ElementBindingTarget.Class:
                _element.SetClasses(new ClassValue(value));
                break;
            case ElementBindingTarget.Style:
                _element.SetInlineStyle(new StyleValue(value).Text);
                break;
            case ElementBindingTarget.TextContent:
                if (_element is TextElement text)
                {
                    text.SetContent(value);
                }
                else if (_element is TextNodeElement textNode)
                {
                    // A text node receives an empty string for null.
                    textNode.SetText(value ?? "");
                }
                break;
        }
    }

    /// <summary>元素挂上树时调用:尚未求值则立即求值;否则重新链接依赖,有变化时入队。</summary>
    public void OnAttached(UIRoot root)
    {
        // No recorded dependencies means the getter has never run.
        if (_deps == null)
        {
            // 尚未求值:立即求值并写属性
            EvaluateAndApply();
            return;
        }

        // 重新链接依赖;脱离期间依赖版本有变化时入队重算
        bool needsRefresh = _status != CellStatus.Clean;
        for (int i = 0; i < _deps.Count; i++)
        {
            var edge = _deps[i];
            ReactiveRuntime.Link(edge);
            // edge.Version is the source version seen at the last read, so a mismatch means the
            // source changed while detached.
            if (edge.Source._version != edge.Version)
            {
                needsRefresh = true;
            }
        }

        if (needsRefresh)
        {
            _status = CellStatus.Dirty;
            root.ScheduleBinding(this);
        }
    }

    /// <summary>元素脱离树时调用:断开依赖链接。</summary>
    public void OnDetached()
    {
        // Cleared so the observer is not treated as still queued after leaving the tree.
        _queued = false;
        // 清除已应用值缓存,使重新挂上后再次写值
        _hasLastValue = false;
        _lastValue = null;
        var deps = _deps;
        if (deps == null)
        {
            return;
        }
        for (int i = 0; i < deps.Count; i++)
        {
            var edge = deps[i];
            // Only linked edges are unlinked; the list is kept so OnAttached can relink without
            // evaluating again.
            if (edge.Linked)
            {
                ReactiveRuntime.Unlink(edge);
            }
        }
    }

    /// <summary>元素析构时释放。</summary>
    public void Dispose()
    {
        _queued = false;
        // Disposal drops every edge, unlike OnDetached, which keeps them for relinking.
        ReactiveRuntime.UnlinkAll(this);
    }
}
