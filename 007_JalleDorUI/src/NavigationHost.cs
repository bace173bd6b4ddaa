/*
 * A component that renders a navigation stack it owns. Build creates one page container per stack
 * entry, keyed by the entry's Key so pages keep their identity as the stack changes, and shows
 * only the current one. Both the stack's Navigated event and the invalidate callback handed over
 * on mount trigger a rebuild. OnMount attaches the stack, subscribes to the back-button service
 * and pushes InitialRoute when the stack is empty; OnUnmount removes the subscription and
 * detaches. Platform back requests are forwarded to the stack, and faults from the returned task
 * are observed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// UI 树内的导航宿主组件。它为栈中每个 <see cref="NavigationEntry"/> 生成页面容器，只显示当前页，
/// 其余页面隐藏并设为 inert；栈非空时把 <see cref="Navigator"/> 作为上下文提供给子树。
/// <para>
/// 参数通过公开属性注入（<see cref="Routes"/>/<see cref="InitialRoute"/>/<see cref="BackButtonService"/> 等）。
/// 挂载时接入导航栈并订阅平台返回事件，卸载时解除。
/// </para>
/// </summary>
public sealed class NavigationHost : Component
{
    private readonly NavigationStack _navigator;
    /// <summary>
    /// Both delegates are created once, so Attach and Detach, and the BackRequested += and -=
    /// calls, receive the same instances.
    /// </summary>
    private readonly Action _invalidateNavigation;
    private readonly Action _platformBackRequested;
    private IBackButtonService? _backButtonService;

    public NavigationHost()
    {
        _navigator = new NavigationStack(null);
        _invalidateNavigation = Invalidate;
        _platformBackRequested = OnPlatformBackRequested;
        // Every completed navigation schedules a rebuild of this host.
        _navigator.Navigated += _ => Invalidate();
    }

    public Navigator Navigator => _navigator;

    /// <summary>路由表。</summary>
    public RouteTable? Routes { get => _navigator.Routes; set => _navigator.Routes = value; }

    /// <summary>首页路由；挂载时栈为空则压入。</summary>
    public string? InitialRoute { get; set; }

    /// <summary>平台返回服务；挂载后赋值会卸载旧订阅并订阅新服务，Null 时不订阅。</summary>
    public IBackButtonService? BackButtonService
    {
        get => _backButtonService;
        set
        {
            // Assigning the current service again does nothing, which avoids a double
            // subscription.
            if (ReferenceEquals(_backButtonService, value))
            {
                return;
            }

            // Before mount, no handler is attached because OnMount subscribes later, so the swap
            // touches events only while mounted.
            if (_mounted && _backButtonService is not null)
            {
                _backButtonService.BackRequested -= _platformBackRequested;
            }

            _backButtonService = value;

            if (_mounted && _backButtonService is not null)
            {
                _backButtonService.BackRequested += _platformBackRequested;
            }
        }
    }

    // 宿主根元素的属性。
    public string? Id { get; set; }
    public ClassValue Class { get; set; }
    public StyleValue Style { get; set; }

    protected override Node Build()
    {
        NavigationEntry? current = _navigator.CurrentEntry;
        IReadOnlyList<NavigationEntry> stack = _navigator.Stack;
        NodeList pages = new(stack.Count);
        // Every entry gets a page host, not just the current one, so hidden pages keep their
        // component state. For example, a stack of three renders three containers, and only the
        // one equal to CurrentEntry is visible.
        for (int i = 0; i < stack.Count; i++)
        {
            NavigationEntry entry = stack[i];
            pages.Add(new NavigationPageHost
            {
                Key = entry.Key,
                Entry = entry,
                IsCurrent = ReferenceEquals(entry, current),
            });
        }

        var host = new Div { Id = Id, Class = HostClass(Class), Style = Style, Children = pages };
        host.Attributes["part"] = "host";
        // The Navigator context is provided only when the stack has at least one entry; an empty
        // host renders a bare div.
        return stack.Count > 0 ? Context.Provide<Navigator>(_navigator, host) : host;
    }

    protected override void OnMount()
    {
        // The stack is attached before InitialRoute is pushed below.
        _navigator.Attach(_root?.Dispatcher, _invalidateNavigation);
        if (_backButtonService is not null)
        {
            _backButtonService.BackRequested += _platformBackRequested;
        }

        // InitialRoute is pushed only when the stack is empty, so a remount with existing entries
        // keeps them.
        if (_navigator.Stack.Count == 0 && !string.IsNullOrEmpty(InitialRoute))
        {
            _extraBuildAllowed = true;
            _navigator.Push(InitialRoute!, null);
        }
    }

    protected override void OnUnmount()
    {
        if (_backButtonService is not null)
        {
            _backButtonService.BackRequested -= _platformBackRequested;
        }

        _navigator.Detach(_invalidateNavigation);
    }

    /// <summary>
    /// Routes and BackButtonService compare by reference, so a new but equivalent route table
    /// counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        NavigationHost o = (NavigationHost)other;
        return ReferenceEquals(Routes, o.Routes)
            && string.Equals(InitialRoute, o.InitialRoute, StringComparison.Ordinal)
            && ReferenceEquals(BackButtonService, o.BackButtonService)
            && string.Equals(Id, o.Id, StringComparison.Ordinal)
            && Class == o.Class
            && Style == o.Style;
    }

    protected override void AdoptProps(Component other)
    {
        NavigationHost o = (NavigationHost)other;
        Routes = o.Routes;
        InitialRoute = o.InitialRoute;
        // Assignment goes through the property setter, so a mounted host moves its back-button
        // subscription to the new service.
        BackButtonService = o.BackButtonService;
        Id = o.Id;
        Class = o.Class;
        Style = o.Style;
    }

    /// <summary>
    /// The result always includes aw-navigation-host; for example, extra "dark" yields
    /// "aw-navigation-host dark".
    /// </summary>
    private static ClassValue HostClass(ClassValue extra)
        => extra.IsEmpty ? new ClassValue("aw-navigation-host") : new ClassValue("aw-navigation-host " + extra.Text);

    // 观察返回任务的异常，避免其成为未观察的任务异常。
    private void OnPlatformBackRequested()
    {
        // Reading t.Exception in an OnlyOnFaulted continuation marks the fault as observed.
        // Successful or cancelled back tasks run no continuation.
        _navigator.OnBackRequested().ContinueWith(
            static t => t.Exception,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    // 单个栈条目的页面容器；非当前页隐藏并设为 inert。
    private sealed class NavigationPageHost : Component
    {
        public required NavigationEntry Entry { get; set; }
        public bool IsCurrent { get; set; }

        protected override Node Build()
        {
            var page = new Div { Children = { Entry.Page } };
            page.Attributes["part"] = "page";
            if (IsCurrent)
            {
                page.Attributes["data-current"] = "";
            }
            else
            {
                // Non-current pages stay in the tree but are removed from display, from assistive
                // technology (aria-hidden) and from interaction (inert).
                page.Style = "display:none";
                page.Attributes["aria-hidden"] = "true";
                page.Attributes["inert"] = "";
            }
            return page;
        }

        protected override void OnUnmount()
        {
            // The page is disposed only when its entry is Destroyed; an unmount for any other
            // reason leaves the page alive.
            if (Entry.LifecycleState == NavigationLifecycleState.Destroyed
                && Entry.Page is IDisposable disposablePage)
            {
                disposablePage.Dispose();
            }
        }

        protected override bool PropsEqual(Component other)
        {
            NavigationPageHost o = (NavigationPageHost)other;
            // Entry compares by reference, and a change in IsCurrent alone is enough to rebuild
            // the container.
            return ReferenceEquals(Entry, o.Entry) && IsCurrent == o.IsCurrent;
        }

        protected override void AdoptProps(Component other)
        {
            NavigationPageHost o = (NavigationPageHost)other;
            Entry = o.Entry;
            IsCurrent = o.IsCurrent;
        }
    }
}
