/*
 * Holds the focus rules for one scope apart from any UI: what to focus on mount, what to restore
 * on unmount, where focus leaving a trapped scope goes, and how Tab wraps at the ends. Callers
 * pass in the current focus and tab order, then act on the returned target themselves.
 * FocusScopeStack orders scopes so that only the top one is unpaused. HandleTab, OnFocusIn and
 * OnFocusedElementRemoved return nothing while the scope is paused.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Controls.Primitives;

/// <summary>供 Trap 与 RovingFocus 共用的焦点候选记录；实际 UI 运行时再提供 tabbable 集合。</summary>
public readonly struct FocusCandidate<T>
{
    public FocusCandidate(T target, bool isVisible = true, bool isLink = false)
    {
        Target = target;
        IsVisible = isVisible;
        IsLink = isLink;
    }

    public T Target { get; }
    public bool IsVisible { get; }
    public bool IsLink { get; }
}

/// <summary>Tab 处理结果：Radix 的 `preventDefault` 与目标焦点值可以分离。</summary>
public readonly struct FocusTabResult<T>
{
    internal FocusTabResult(bool preventDefault, bool hasTarget, T? target)
    {
        PreventDefault = preventDefault;
        HasTarget = hasTarget;
        Target = target;
    }

    public bool PreventDefault { get; }
    public bool HasTarget { get; }
    public T? Target { get; }
    /// <summary>
    /// Everything false and no target, so the caller lets Tab behave normally.
    /// </summary>
    public static FocusTabResult<T> Default => default;
}

/// <summary>
/// 焦点作用域的引用身份对应官方 `FocusScopeAPI`，值类型保留为栈中的稳定引用；Trapped/Loop 是运行时布尔契约。
/// 可空容器表示无父级或无候选容器；选择或 Tab 目标为空表示对应 Radix 的 `null` 返回。
/// 事件 DOM 由具体 `JalleDor.Controls` 捕获层提供，避免基础实体虚构不存在的运行时服务。
/// </summary>
public sealed class FocusScopeModel<T> where T : class
{
    public FocusScopeModel(T container) => Container = container ?? throw new ArgumentNullException(nameof(container));
    public T Container { get; }
    public bool Loop { get; set; }
    public bool Trapped { get; set; }
    public bool IsPaused { get; internal set; }
    public T? PreviouslyFocused { get; private set; }
    public T? LastFocusedInside { get; private set; }

    /// <summary>记录挂载前焦点；若当前焦点已在内侧或 autoFocus 被阻止则不移动焦点。</summary>
    public T? Mount(T? currentFocus, bool currentFocusIsInside,
        IReadOnlyList<FocusCandidate<T>>? candidates, bool preventAutoFocus = false)
    {
        PreviouslyFocused = currentFocus;
        // Focus already inside becomes the last inside element and nothing moves.
        // PreviouslyFocused is still recorded for the restore.
        if (currentFocusIsInside) { LastFocusedInside = currentFocus; return null; }
        if (preventAutoFocus) return null;

        T? target = null;
        if (candidates is not null)
        {
            foreach (var candidate in candidates)
            {
                // Hidden candidates and links are skipped. If none remain, the container itself is
                // the target.
                if (!candidate.IsVisible || candidate.IsLink || candidate.Target is null) continue;
                target = candidate.Target;
                break;
            }
        }
        target ??= Container;
        LastFocusedInside = target;
        return target;
    }

    /// <summary>卸载时返回应尝试恢复的原焦点；阻止恢复时仍保留调用点的决策。</summary>
    public T? Unmount(bool preventRestore = false) => preventRestore ? null : PreviouslyFocused;

    /// <summary>focusin 的外侧进入若呈现 Trap，则把焦点引回最近的内侧目标或容器。</summary>
    public T? OnFocusIn(T? target, bool isInside)
    {
        // Focus inside only updates the remembered element.
        if (isInside) { LastFocusedInside = target; return null; }
        if (!Trapped || IsPaused) return null;
        // Example: the scope is trapped, the last inside focus was a button, and focus jumps
        // outside. The button is returned, or the container if nothing was remembered.
        return LastFocusedInside ?? Container;
    }

    /// <summary>已聚焦项被移除时交回容器；仅在激活且非暂停的 Trap 中恢复。</summary>
    public T? OnFocusedElementRemoved() => Trapped && !IsPaused ? Container : null;

    /// <summary>Tab 环绕与 Trap 首尾循环共用模型。</summary>
    public FocusTabResult<T> HandleTab(T? focused, bool shift, IReadOnlyList<T>? tabbables)
    {
        // Tab is not intercepted when the scope neither loops nor traps, when it is paused, or
        // when nothing is focused.
        if ((!Loop && !Trapped) || IsPaused || focused is null) return FocusTabResult<T>.Default;

        if (tabbables is null || tabbables.Count == 0)
        {
            // With no tabbables, Tab is swallowed only while the container itself holds focus.
            return focused == Container
                ? new FocusTabResult<T>(true, false, null)
                : FocusTabResult<T>.Default;
        }

        T first = tabbables[0];
        T last = tabbables[tabbables.Count - 1];
        // Example with tabbables [a, b, c]: Tab on c suppresses the key and targets a when Loop is
        // set; without Loop, focus stays on c. Shift+Tab on a, or on the container, targets c
        // under Loop.
        if (!shift && focused == last)
            return new FocusTabResult<T>(true, Loop, Loop ? first : null);
        if (shift && focused == first)
            return new FocusTabResult<T>(true, Loop, Loop ? last : null);
        if (shift && focused == Container)
            return new FocusTabResult<T>(true, Loop, Loop ? last : null);
        return FocusTabResult<T>.Default;
    }
}

/// <summary>
/// 拥有只读视图的可变焦点栈；不变量为 Active=Scopes[Count-1]，Add 保持唯一且 MRU，
/// 其余条目 IsPaused=true。ReadOnlyList 包装只读 List，修改接口只有 Add/AddBelow/Remove。
/// </summary>
public sealed class FocusScopeStack<T> where T : class
{
    /// <summary>
    /// Ordered bottom to top; the last entry is the active scope.
    /// </summary>
    private readonly List<FocusScopeModel<T>> _scopes = [];
    public IReadOnlyList<FocusScopeModel<T>> Scopes => _scopes;
    public FocusScopeModel<T>? Active => _scopes.Count == 0 ? null : _scopes[^1];

    /// <summary>添加或迁移到栈顶；旧 Active 原地暂停，同一个作用域不会重复出现。</summary>
    public void Add(FocusScopeModel<T> scope)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        FocusScopeModel<T>? previous = Active;
        // The old top is paused before the scope moves up. Removing it first keeps each scope in
        // the list once.
        if (previous is not null && !ReferenceEquals(previous, scope)) previous.IsPaused = true;
        _scopes.Remove(scope);
        _scopes.Add(scope);
        scope.IsPaused = false;
    }

    /// <summary>
    /// 将作用域插到目标条目下方并暂停；目标缺失时退化为 <see cref="Add"/>。
    /// 使用实例引用比较，与配对前后插入的辅助锚节点一起组成模型分区。
    /// </summary>
    public void AddBelow(FocusScopeModel<T> scope, FocusScopeModel<T> above)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        if (above is null) throw new ArgumentNullException(nameof(above));
        if (ReferenceEquals(scope, above))
            throw new ArgumentException("作用域不能放在自身之下。", nameof(above));

        int insertion = _scopes.IndexOf(above);
        // Example: for stack [A, B, C], AddBelow(A, C) finds C at 2 and A at 0. Removing A makes
        // the insertion index 1, giving [B, A, C] with A paused.
        if (insertion < 0) { Add(scope); return; }

        int existing = _scopes.IndexOf(scope);
        if (existing >= 0)
        {
            _scopes.RemoveAt(existing);
            if (existing < insertion) insertion--;
        }
        _scopes.Insert(insertion, scope);
        // The inserted scope always sits below another entry and is never the top, so it is
        // paused.
        scope.IsPaused = true;
    }

    /// <summary>移除条目并恢复新的 Active；移除本来就不存在的作用域是无操作。</summary>
    public void Remove(FocusScopeModel<T> scope)
    {
        if (!_scopes.Remove(scope)) return;
        // The removed scope is unpaused, and whichever scope is now on top resumes.
        scope.IsPaused = false;
        Active?.IsPaused = false;
    }
}
