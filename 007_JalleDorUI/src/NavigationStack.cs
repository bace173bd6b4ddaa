/*
 * Keeps the app's page stack as a list of entries, each holding a component built by a route
 * factory and a completion source that is settled when the entry is removed. Every public
 * operation brackets itself with BeginOperation and EndOperation, so a second navigation started
 * before the first ends throws. Push and Pop finish synchronously, while GoBack, Replace and
 * PopToRoot first await the top page's CanNavigateAway guard through RunGuarded. The Complete
 * methods change the list, publish an array snapshot for other threads, move lifecycle states,
 * raise page callbacks and events, and finally call the invalidation hook that Attach wired from
 * the host.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>The app's page stack: a list of live entries with result-capable push and pop. Push constructs a route's component and returns a task that
/// its pop completes; the platform back gesture pops the current page.
/// </summary>
/// <remarks>
///     <para>Every public navigation method - <see cref="Push(string, object)" />, <see cref="Pop(object)" />,
///     <see cref="GoBack" />, <see cref="Replace(string, object)" />, <see cref="PopToRoot" />, <see cref="OnBackRequested" /> -
///     must run on the attached UI dispatcher's thread, when one is attached; only <see cref="Stack" /> is
///     thread-safe. Reentrant calls during a navigation operation throw
///     <see cref="NavigationException" />.</para>
///     <para>Completion tasks are faulted if guard or completion work throws while navigation is awaiting it.</para>
/// </remarks>
public sealed class NavigationStack : Navigator
{
    /// <summary>
    /// Changed only by the Complete methods; index 0 is the root and the last element is the
    /// current page.
    /// </summary>
    private readonly List<NavigationEntry> _entries = new();
    /// <summary>
    /// Null until Attach; while null, VerifyAccess does nothing and guard results settle on
    /// whichever thread completes the guard.
    /// </summary>
    private IDispatcher? _dispatcher;
    private Action? _invalidate;
    /// <summary>
    /// UpdateSnapshot replaces this with a fresh array, so readers of Stack on other threads never
    /// see a list mid-change.
    /// </summary>
    private IReadOnlyList<NavigationEntry> _snapshot = Array.Empty<NavigationEntry>();
    /// <summary>
    /// Cached completed tasks that GoBack and OnBackRequested reuse instead of allocating one per
    /// call.
    /// </summary>
    private static readonly Task<bool> s_true = Task.FromResult(true);
    private static readonly Task<bool> s_false = Task.FromResult(false);

    /// <summary>Creates a navigation stack built from the route table.</summary>
    /// <param name="routes">Routes to be used.</param>
    public NavigationStack(RouteTable? routes = null) => _routes = routes ?? new RouteTable();

    /// <summary>Routes of navigation stack.</summary>
    public RouteTable Routes
    {
        get => _routes;
        // A null table is refused, so _routes is never null after construction.
        set => _routes = value ?? throw new ArgumentNullException(nameof(value));
    }
    private RouteTable _routes = new();

    /// <summary>The live entries, bottom to top.</summary>
    /// <remarks>Thread-safe: navigation publishes a fresh snapshot at its mutation points (never open to partial mutation), so it is safe to poll from
    /// outside the dispatcher thread.</remarks>
    public override IReadOnlyList<NavigationEntry> Stack => _snapshot;

    /// <summary>
    /// Reads the live list, not the snapshot, so it belongs on the dispatcher thread.
    /// </summary>
    public override NavigationEntry? CurrentEntry => _entries.Count == 0 ? null : _entries[_entries.Count - 1];

    /// <summary>
    /// Needs at least two entries, since going back must reveal a page beneath the top.
    /// </summary>
    public override bool CanGoBack => _entries.Count > 1;

    /// <summary>
    /// Set by BeginOperation and cleared by EndOperation; guarded operations keep it set until the
    /// guard settles, which is what rejects overlapping calls.
    /// </summary>
    private bool _operationInProgress;
    /// <summary>
    /// Pre-incremented, so the first key is 1, and every created entry takes a key, even one whose
    /// navigation is later cancelled.
    /// </summary>
    private long _nextKey;

    public override event Action<NavigatingEventArgs>? Navigating;
    public override event Action<NavigationEventArgs>? NavigatedFrom;
    public override event Action<NavigationEventArgs>? Navigated;
    public override event Action<BackRequestedEventArgs>? BackRequested;

    /// <summary>
    /// Builds the entry before raising Navigating so handlers can see the target, and the finally
    /// clears the operation flag even when CreateEntry throws for an unknown route, a bad parameter
    /// or a null factory result.
    /// </summary>
    public override Task<object?> Push(string route, object? args = null)
    {
        BeginOperation();
        try
        {
            NavigationEntry entry = CreateEntry(route, args, out _);
            NavigatingEventArgs navigating = new(NavigationKind.Push, CurrentEntry, entry, route, args);
            if (!RaiseNavigating(navigating))
            {
                // The entry never joined the stack, so its completion is cancelled here instead of
                // by DestroyEntry, and the caller gets an already-cancelled task.
                entry.Completion.TrySetCanceled();
                return entry.Completion.Task;
            }
            CompletePush(navigating, entry);
            return entry.Completion.Task;
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Boxes the typed argument and runs the same validation as the untyped overload.
    /// </summary>
    public override Task<object?> Push<TArgs>(string route, TArgs args) => Push(route, (object?)args);

    /// <summary>
    /// Unlike GoBack, skips the CanNavigateAway guard and may remove the root, leaving the stack
    /// empty; the event's target is then null.
    /// </summary>
    public override void Pop(object? result = null)
    {
        BeginOperation();
        try
        {
            NavigationEntry top = CurrentEntry ?? throw new NavigationException("Cannot pop from an empty navigation stack.");
            NavigationEntry? below = _entries.Count > 1 ? _entries[_entries.Count - 2] : null;
            NavigatingEventArgs navigating = new(NavigationKind.Pop, top, below, below?.Route, null);
            // A vetoed pop returns quietly, leaving the top entry's Push task pending.
            if (!RaiseNavigating(navigating)) return;
            CompletePop(navigating, result, completeWithResult: true);
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// No try/finally here because on the guarded path the operation must stay open until
    /// RunGuarded's Settle ends it, so each early return and the catch end it explicitly.
    /// </summary>
    public override Task<bool> GoBack()
    {
        BeginOperation();
        NavigatingEventArgs navigating;
        try
        {
            // With zero or one entry there is nothing to reveal, so it returns false without
            // raising Navigating.
            if (!CanGoBack)
            {
                EndOperation();
                return s_false;
            }

            NavigationEntry top = CurrentEntry!;
            NavigationEntry below = _entries[_entries.Count - 2];
            navigating = new NavigatingEventArgs(NavigationKind.Back, top, below, below.Route);
            if (!RaiseNavigating(navigating))
            {
                EndOperation();
                return s_false;
            }

            // A declining guard resolves the task to this false; an approving one pops and
            // delivers null to the popped entry's Push task.
            return RunGuarded(navigating, false, () =>
            {
                CompletePop(navigating, null, completeWithResult: true);
                return true;
            });
        }
        catch
        {
            EndOperation();
            throw;
        }
    }

    /// <summary>
    /// The replacement is created before permission is asked, so a missing route or bad parameter
    /// throws synchronously to the caller.
    /// </summary>
    public override Task Replace(string route, object? args = null)
    {
        BeginOperation();
        NavigatingEventArgs navigating;
        NavigationEntry replacement;
        try
        {
            NavigationEntry current = CurrentEntry ?? throw new NavigationException("Cannot replace the top page of an empty navigation stack.");
            replacement = CreateEntry(route, args, out _);
            navigating = new NavigatingEventArgs(NavigationKind.Replace, current, replacement, route, args);
            if (!RaiseNavigating(navigating))
            {
                // On a veto the replacement is discarded and its unobserved completion cancelled,
                // while the returned task still succeeds.
                replacement.Completion.TrySetCanceled();
                EndOperation();
                return Task.CompletedTask;
            }

            // The bool result is lost to the plain Task return type, so a declining guard just
            // leaves the stack unchanged with no signal.
            return RunGuarded(navigating, false, () =>
            {
                CompleteReplace(navigating, replacement);
                return true;
            });
        }
        catch
        {
            EndOperation();
            throw;
        }
    }

    /// <summary>
    /// Returns a completed task with no events when zero or one entry exists.
    /// </summary>
    public override Task PopToRoot()
    {
        BeginOperation();
        NavigatingEventArgs navigating;
        try
        {
            if (_entries.Count <= 1)
            {
                EndOperation();
                return Task.CompletedTask;
            }

            NavigationEntry top = CurrentEntry!;
            NavigationEntry root = _entries[0];
            navigating = new NavigatingEventArgs(NavigationKind.PopToRoot, top, root, root.Route);
            if (!RaiseNavigating(navigating))
            {
                EndOperation();
                return Task.CompletedTask;
            }

            return RunGuarded(navigating, false, () =>
            {
                CompletePopToRoot(navigating);
                return true;
            });
        }
        catch
        {
            EndOperation();
            throw;
        }
    }

    /// <summary>
    /// Checks the thread but does not begin an operation itself; unless a BackRequested handler
    /// sets Handled, it falls through to GoBack, which does.
    /// </summary>
    public override Task<bool> OnBackRequested()
    {
        VerifyAccess();
        BackRequestedEventArgs args = new();
        BackRequested?.Invoke(args);
        return args.Handled ? s_true : GoBack();
    }

    /// <summary>
    /// Order matters: the old top leaves the foreground before the list changes, and the snapshot
    /// is published before OnNavigatedTo so handlers polling Stack already see the new entry.
    /// </summary>
    private void CompletePush(NavigatingEventArgs navigating, NavigationEntry entry)
    {
        NavigationEntry? current = CurrentEntry;
        if (current is not null) LeaveForeground(current, navigating);
        _entries.Add(entry);
        UpdateSnapshot();
        entry.LifecycleState = NavigationLifecycleState.Active;
        EnterForeground(entry, navigating, returning: false);
        InvalidateHost();
    }

    /// <summary>
    /// The popped entry's Push task gets the result before the page beneath resumes, and the same
    /// result travels in the args to OnNavigatedBackTo; if the root itself was popped, only
    /// Navigated fires.
    /// </summary>
    private void CompletePop(NavigatingEventArgs navigating, object? result, bool completeWithResult)
    {
        NavigationEntry top = CurrentEntry!;
        NavigationEntry? below = _entries.Count > 1 ? _entries[_entries.Count - 2] : null;
        LeaveForeground(top, navigating);
        _entries.RemoveAt(_entries.Count - 1);
        DestroyEntry(top, result, completeWithResult);
        UpdateSnapshot();
        if (below is not null)
        {
            below.LifecycleState = NavigationLifecycleState.Active;
            NavigationEventArgs args = CompletedArgs(navigating, result);
            EnterForeground(below, args, returning: true);
        }
        else
        {
            Navigated?.Invoke(CompletedArgs(navigating, result));
        }
        InvalidateHost();
    }

    /// <summary>
    /// The old top is destroyed without a result, so anyone awaiting its Push sees cancellation,
    /// and the new entry enters as a fresh navigation rather than a return.
    /// </summary>
    private void CompleteReplace(NavigatingEventArgs navigating, NavigationEntry replacement)
    {
        NavigationEntry top = CurrentEntry!;
        LeaveForeground(top, navigating);
        _entries.RemoveAt(_entries.Count - 1);
        DestroyEntry(top, null, completeWithResult: false);
        _entries.Add(replacement);
        UpdateSnapshot();
        replacement.LifecycleState = NavigationLifecycleState.Active;
        EnterForeground(replacement, navigating, returning: false);
        InvalidateHost();
    }

    /// <summary>
    /// Only the top page gets OnNavigatedFrom; the others are removed from the top down and
    /// destroyed without callbacks, cancelling their Push tasks. Example: [A, B, C] removes C, then
    /// B, and A returns to the foreground.
    /// </summary>
    private void CompletePopToRoot(NavigatingEventArgs navigating)
    {
        NavigationEntry top = CurrentEntry!;
        NavigationEntry root = _entries[0];
        LeaveForeground(top, navigating);
        for (int index = _entries.Count - 1; index >= 1; index--)
        {
            NavigationEntry entry = _entries[index];
            _entries.RemoveAt(index);
            DestroyEntry(entry, null, completeWithResult: false);
        }
        UpdateSnapshot();
        root.LifecycleState = NavigationLifecycleState.Active;
        EnterForeground(root, navigating, returning: true);
        InvalidateHost();
    }

    /// <summary>
    /// Sets Backgrounded before the callbacks, so even an entry about to be destroyed passes
    /// through that state, and the args carry no result.
    /// </summary>
    private void LeaveForeground(NavigationEntry entry, NavigatingEventArgs navigating)
    {
        entry.LifecycleState = NavigationLifecycleState.Backgrounded;
        NavigationEventArgs args = CompletedArgs(navigating, result: null);
        entry.Page.InvokeOnNavigatedFrom(args);
        NavigatedFrom?.Invoke(args);
    }

    /// <summary>
    /// The returning flag picks OnNavigatedBackTo, used by pop and pop-to-root, over OnNavigatedTo,
    /// used by push and replace; Navigated always follows the page callback.
    /// </summary>
    private void EnterForeground(NavigationEntry entry, NavigationEventArgs args, bool returning)
    {
        if (returning) entry.Page.InvokeOnNavigatedBackTo(args);
        else entry.Page.InvokeOnNavigatedTo(args);
        Navigated?.Invoke(args);
    }

    /// <summary>
    /// Copies the pending event's fields into a completed-event object that also carries the
    /// result.
    /// </summary>
    private static NavigationEventArgs CompletedArgs(NavigatingEventArgs args, object? result) =>
        new(args.Kind, args.SourceEntry, args.TargetEntry, args.TargetRoute, args.Parameter, result);

    /// <summary>
    /// The TrySet calls leave an already settled completion as it is.
    /// </summary>
    private static void DestroyEntry(NavigationEntry entry, object? result, bool completeWithResult)
    {
        entry.LifecycleState = NavigationLifecycleState.Destroyed;
        if (completeWithResult) entry.Completion.TrySetResult(result);
        else entry.Completion.TrySetCanceled();
    }

    /// <summary>Runs a navigation's guard and, when it resolves to proceed, its completion; the operation holds throughout, completions are routed through the owning
    /// dispatcher so continuations run on its thread, and guard/completion failures fault the returned task.</summary>
    private Task<T> RunGuarded<T>(NavigatingEventArgs args, T cancelledValue, Func<T> complete)
    {
        // Asks the page being left, the current top, for permission; a null task becomes a
        // NavigationException, and a synchronous throw ends the operation before rethrowing.
        Task<bool> guard;
        try
        {
            guard = CurrentEntry?.Page.InvokeCanNavigateAway(args)
                    ?? throw new NavigationException("Component.CanNavigateAway returned null.");
        }
        catch
        {
            EndOperation();
            throw;
        }

        // RunContinuationsAsynchronously keeps code awaiting the returned task from running inline
        // inside Settle.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The continuation runs on whatever thread completed the guard; it settles inline when
        // already on the dispatcher or when none is attached, otherwise it posts Settle so that
        // complete() changes the stack on the UI thread.
        guard.ContinueWith(t =>
        {
            if (_dispatcher is null || _dispatcher.CheckAccess()) Settle();
            else _dispatcher.Post(Settle);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return completion.Task;

        void Settle()
        {
            // The outcome is captured first and the task settled only after EndOperation, so code
            // that starts another navigation after awaiting this task does not hit the in-progress
            // check.
            T value = default!;
            Exception? failure = null;
            IEnumerable<Exception>? failures = null;
            bool cancelled = false;
            try
            {
                // A cancelled guard cancels the result, a faulted one forwards its inner
                // exceptions, true runs the completion, and false yields cancelledValue.
                if (guard.IsCanceled) cancelled = true;
                else if (guard.IsFaulted) failures = guard.Exception!.InnerExceptions;
                else value = guard.Result ? complete() : cancelledValue;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                EndOperation();
            }
            if (failure is not null) completion.TrySetException(failure);
            else if (failures is not null) completion.TrySetException(failures);
            else if (cancelled) completion.TrySetCanceled();
            else completion.TrySetResult(value);
        }
    }

    /// <summary>
    /// Handlers veto by setting Cancel; with no handlers the navigation proceeds.
    /// </summary>
    private bool RaiseNavigating(NavigatingEventArgs args)
    {
        Navigating?.Invoke(args);
        return !args.Cancel;
    }

    /// <summary>
    /// The thread check comes first, so a call from the wrong thread throws without touching the
    /// flag.
    /// </summary>
    private void BeginOperation()
    {
        VerifyAccess();
        if (_operationInProgress)
            throw new NavigationException("A navigation operation is already in progress; wait for its Task to complete before navigating again.");
        _operationInProgress = true;
    }

    private void EndOperation() => _operationInProgress = false;

    /// <summary>
    /// Does nothing when detached, so a stack used without a host accepts calls from any thread.
    /// </summary>
    private void VerifyAccess() => _dispatcher?.VerifyAccess();

    /// <summary>The host wires the UI dispatcher and an invalidation hook; stacks rely on this rather than observing navigator mutation directly.</summary>
    internal void Attach(IDispatcher dispatcher, Action invalidate)
    {
        _dispatcher = dispatcher;
        _invalidate = invalidate;
    }

    internal void Detach(Action invalidate)
    {
        // A detach carrying a hook that is no longer current is ignored, so an earlier host cannot
        // unwire a later attachment.
        if (!ReferenceEquals(_invalidate, invalidate)) return;
        _dispatcher = null;
        _invalidate = null;
    }

    private void InvalidateHost() => _invalidate?.Invoke();

    /// <summary>
    /// Resolution and parameter validation throw before the factory runs; the component gets a
    /// fresh numeric Key, which the entry also uses as its key.
    /// </summary>
    private NavigationEntry CreateEntry(string route, object? parameter, out RouteTable.RouteDefinition definition)
    {
        definition = _routes.Resolve(route);
        definition.ValidateParameter(parameter);
        Component component = definition.Factory(parameter)
                              ?? throw new NavigationException($"The factory of route '{route}' returned null.");
        object key = component.Key = ++_nextKey;
        return new NavigationEntry(key, route, parameter, component);
    }

    /// <summary>
    /// Copies into a new array on every change, at a cost linear in stack depth.
    /// </summary>
    private void UpdateSnapshot() => _snapshot = _entries.ToArray();
}
