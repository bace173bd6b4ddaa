using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Threading;

namespace JalleDor.Headless;

/// <summary>
/// Deterministic headless backend. The framework runs its normal frame logic
/// (layout, animation, dispatched work) on explicit <see cref="RunFrame"/>
/// calls with a SIMULATED clock — no window, no native toolkit, no wall-clock
/// time. This makes the full framework exercisable in plain unit/integration
/// tests and in automation.
/// </summary>
/// <remarks>
/// <para>
/// Each <see cref="RunFrame"/> drains host-dispatched work, advances the clock
/// by <see cref="FrameInterval"/>, delivers the frame to every window, then
/// drains again.
/// </para>
/// <para>
/// Tests simulating input between frames feed pointer, key, wheel,
/// pan, resize and focus events to <see cref="HeadlessWindow"/> directly
/// (it implements the backend-side host contract).
/// </para>
/// </remarks>
public sealed class HeadlessPlatform : PlatformBackend
{
    private readonly HeadlessDispatcher _dispatcher = new();
    private readonly List<HeadlessWindow> _windows = new();
    private readonly HeadlessClipboard _clipboard = new();
    private readonly HeadlessScreens _screens = new();
    private readonly HeadlessStorageProvider _storage = new(null);
    private readonly HeadlessLauncher _launcher = new();
    private readonly HeadlessPlatformSettings _settings = new();
    private readonly HeadlessAppearancePreference _appearance = new();
    private readonly HeadlessReducedMotionPreference _reducedMotion = new();
    private readonly HeadlessMenuBar _appMenuBar = new();
    private readonly HeadlessTrayIconProvider _trayIcons = new();
    private readonly HeadlessNotificationService _notifications = new();
    private bool _exit;
    /// <summary>
    /// Starts at zero, so the first frame any window receives is at FrameInterval, not zero.
    /// </summary>
    private TimeSpan _time;

    /// <summary>
    /// Gets or sets what <see cref="SupportsMultipleUiThreads"/> reports.
    /// </summary>
    public bool SimulateMultipleUiThreads { get; set; } = true;

    /// <inheritdoc />
    public override string Name => "Headless";

    /// <inheritdoc />
    public override IDispatcher Dispatcher => _dispatcher;

    /// <inheritdoc />
    public override bool SupportsMultipleUiThreads => SimulateMultipleUiThreads;

    /// <summary>Gets the live windows, in creation order.</summary>
    public IReadOnlyList<HeadlessWindow> Windows => _windows;

    /// <summary>
    /// How far the simulated clock advances per <see cref="RunFrame"/>.
    /// Defaults to one 60 Hz frame.
    /// </summary>
    public TimeSpan FrameInterval { get; set; } = TimeSpan.FromTicks(166_666);

    /// <summary>Gets or sets the scale applied to windows that don't specify one.</summary>
    public double DefaultScale { get; set; } = 1.0;

    /// <summary>Gets or sets the default scrollbar style.</summary>
    public ScrollbarStyle DefaultScrollbarStyle { get; set; }

    /// <summary>Gets or sets the <see cref="HeadlessKeyboardLayout"/> new windows start with.</summary>
    public HeadlessKeyboardLayout DefaultKeyboardLayout { get; set; }
        = HeadlessKeyboardLayout.UnitedStates;

    /// <inheritdoc />
    public override Clipboard Clipboard => _clipboard;

    /// <summary>
    /// Gets the deterministic in-memory clipboard (also returned by
    /// <see cref="Clipboard"/>). Seed and inspect it directly
    /// in tests.
    /// </summary>
    public HeadlessClipboard HeadlessClipboard => _clipboard;

    /// <inheritdoc />
    public override Screens Screens => _screens;

    /// <summary>
    /// Gets the mutable headless screen enumeration (also returned by
    /// <see cref="Screens"/>). Seed monitors and inspect it directly in tests.
    /// </summary>
    public HeadlessScreens HeadlessScreens => _screens;

    /// <inheritdoc />
    public override StorageProvider StorageProvider => _storage;

    /// <summary>
    /// Gets the headless persistent-storage service (also returned by
    /// <see cref="StorageProvider"/>). Seed and inspect it directly in tests.
    /// </summary>
    public HeadlessStorageProvider HeadlessStorageProvider => _storage;

    /// <inheritdoc />
    public override Launcher Launcher => _launcher;

    /// <summary>
    /// Gets the headless system gateway (also returned by
    /// <see cref="Launcher"/>). Seed and inspect it directly in tests.
    /// </summary>
    public HeadlessLauncher HeadlessLauncher => _launcher;

    /// <summary>
    /// Gets the headless host-settings provider (also reachable via
    /// <see cref="GetService"/>). Seed it directly in tests.
    /// </summary>
    public HeadlessPlatformSettings HeadlessSettings => _settings;

    /// <summary>
    /// Gets the headless host appearance-preference provider (also reachable
    /// via <see cref="GetService"/>). Seed it directly in tests.
    /// </summary>
    public HeadlessAppearancePreference AppearancePreference => _appearance;

    /// <summary>
    /// Gets the headless host reduced-motion provider (also reachable via
    /// <see cref="GetService"/>). Seed it directly in tests.
    /// </summary>
    public HeadlessReducedMotionPreference ReducedMotionPreference => _reducedMotion;

    /// <summary>
    /// Gets the headless application-wide menu bar (also reachable via
    /// <see cref="GetService"/>). Inspect it directly in tests.
    /// </summary>
    public HeadlessMenuBar AppMenuBar => _appMenuBar;

    /// <summary>
    /// Gets the headless tray-icon provider (also reachable via
    /// <see cref="GetService"/>). Inspect it directly in tests.
    /// </summary>
    public HeadlessTrayIconProvider TrayIcons => _trayIcons;

    /// <inheritdoc />
    public override NotificationService Notifications => _notifications;

    /// <summary>
    /// Gets the headless notification service (also returned by
    /// <see cref="Notifications"/>). Seed permission, inspect
    /// <see cref="HeadlessNotificationService.History"/> and simulate
    /// activation/dismissal directly in tests.
    /// </summary>
    public HeadlessNotificationService HeadlessNotifications => _notifications;

    /// <inheritdoc />
    public override T? GetService<T>() where T : class
    {
        // Checks run in a fixed order and the first match wins. A type several services share,
        // such as object, resolves to the clipboard.
        if (_clipboard is T c) return c;
        if (_screens is T s) return s;
        if (_storage is T st) return st;
        if (_launcher is T l) return l;
        if (_notifications is T n) return n;
        if (_settings is T se) return se;
        if (_appearance is T ap) return ap;
        if (_reducedMotion is T rm) return rm;
        if (_appMenuBar is T mb) return mb;
        if (_trayIcons is T ti) return ti;
        return null;
    }

    /// <inheritdoc />
    public override WindowImpl CreateWindow(WindowOptions? options)
    {
        // Null options fall back to defaults. DefaultScale and DefaultKeyboardLayout are read only
        // here, so changing them later affects only windows created afterwards.
        var win = new HeadlessWindow(this, options ?? new WindowOptions(), DefaultScale)
        {
            KeyboardLayout = DefaultKeyboardLayout,
        };
        _windows.Add(win);
        return win;
    }

    /// <summary>
    /// Does nothing for a window that is not in the list.
    /// </summary>
    internal void Remove(HeadlessWindow w) => _windows.Remove(w);

    /// <summary>
    /// Runs exactly one deterministic frame: drains dispatched work, advances
    /// the simulated clock by <see cref="FrameInterval"/>, delivers the frame
    /// to each window, and drains the work those frames posted.
    /// </summary>
    public void RunFrame()
    {
        // Drain before advancing so work posted between frames, such as from simulated input, runs
        // at the previous frame's time and its effects are visible to this frame's delivery.
        _dispatcher.Drain();
        // This is the only place the simulated clock moves, so wall-clock time never matters. With
        // the default 166_666 ticks, 60 frames reach 9_999_960 ticks, 40 ticks (4 µs) short of one
        // second.
        _time += FrameInterval;
        // Snapshot the list because delivering a frame may close a window, which calls Remove, or
        // create one. Changing _windows while iterating it directly would throw. Windows created
        // during this loop first get a frame on the next RunFrame.
        foreach (var w in _windows.ToArray())
        {
            w.DeliverFrame(_time);
        }
        // The second drain runs everything the frames posted, so a test sees those effects as soon
        // as RunFrame returns, not one frame later.
        _dispatcher.Drain();
    }

    /// <summary>
    /// Runs a simple host loop of <see cref="RunFrame"/> calls until
    /// <see cref="Exit"/> (or, with
    /// <see cref="PlatformBackend.ExitOnLastWindowClose"/>, until the last
    /// window closes). When nothing requested a frame and no work is queued,
    /// the loop idles on the dispatcher so a posted action wakes it.
    /// </summary>
    public override void Run()
    {
        // Cleared on entry so Run can be started again after an earlier Exit ended it.
        _exit = false;
        // Without ExitOnLastWindowClose the loop continues with zero windows, idling on the
        // dispatcher until Exit.
        while (!_exit && (!ExitOnLastWindowClose || _windows.Count > 0))
        {
            RunFrame();

            bool anyFrameRequested = false;
            foreach (var w in _windows)
            {
                anyFrameRequested |= w.FrameRequested;
            }

            if (!anyFrameRequested && !_dispatcher.HasWork)
            {
                // The 16 ms wait is real time and bounds how long the loop sleeps without a Wake.
                // The simulated clock still advances only by FrameInterval per iteration, however
                // long this waits.
                _dispatcher.WaitForWork(TimeSpan.FromMilliseconds(16));
            }
        }
    }

    /// <inheritdoc />
    public override void Exit()
    {
        _exit = true;
        // Pulses the dispatcher so a Run that is idling in WaitForWork re-checks _exit at once
        // instead of waiting for the timeout.
        _dispatcher.Wake();
    }
}

/// <summary>
/// Headless <see cref="IDispatcher"/>: a thread-safe queue that
/// <see cref="HeadlessPlatform.RunFrame"/> drains on the calling thread.
/// <see cref="Wake"/> pulses a wait so <c>Run</c>'s idle loop reacts to
/// posts immediately.
/// </summary>
internal sealed class HeadlessDispatcher : IDispatcher
{
    private readonly Queue<Action> _queue = new();
    private readonly object _lock = new();
    /// <summary>
    /// Captured when the dispatcher is constructed, which is during HeadlessPlatform's field
    /// initialization. CheckAccess is true only on the thread that created the platform.
    /// </summary>
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    /// <inheritdoc />
    public bool CheckAccess() => Environment.CurrentManagedThreadId == _threadId;

    /// <inheritdoc />
    public void Post(Action action)
    {
        lock (_lock)
        {
            _queue.Enqueue(action);
            // Monitor.PulseAll must be called while holding the lock. It wakes a WaitForWork
            // caller immediately instead of leaving it to its timeout.
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>Requests a wake-up without enqueueing anything.</summary>
    public void Wake()
    {
        lock (_lock)
        {
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>Whether any actions are queued.</summary>
    public bool HasWork
    {
        get
        {
            lock (_lock)
            {
                return _queue.Count > 0;
            }
        }
    }

    /// <summary>Waits until work is queued or the timeout elapses.</summary>
    public void WaitForWork(TimeSpan timeout)
    {
        lock (_lock)
        {
            // The count is checked under the same lock Post enqueues under, so a post that lands
            // after HasWork was read skips the wait instead of being missed. Monitor.Wait releases
            // the lock while blocked and reacquires it before returning.
            if (_queue.Count == 0)
            {
                Monitor.Wait(_lock, timeout);
            }
        }
    }

    /// <summary>Runs queued actions (including ones they post) until empty.</summary>
    public void Drain()
    {
        // Each action is dequeued under the lock and run outside it. Actions posted while draining
        // therefore run in this same Drain, so an action that always re-posts itself keeps Drain
        // from ever returning.
        while (true)
        {
            Action action;
            lock (_lock)
            {
                if (_queue.Count == 0)
                {
                    break;
                }
                action = _queue.Dequeue();
            }

            // Outside the lock so the action may Post freely.
            action();
        }
    }
}

/// <summary>
/// Headless <see cref="NativeViewSlot"/>: records every
/// <see cref="UpdateLayout"/> call so tests can assert the
/// bridge asked for the right native layout and whether it was issued inside
/// a transaction, and can simulate the native control reporting focus/blur back
/// (<see cref="SimulateNativeFocus"/>, <see cref="SimulateNativeBlur"/>,
/// <see cref="SimulateNativeFocusExit"/> — each delivered through the exact
/// same <see cref="NativeViewEvents"/> channel real backends use).
/// </summary>
public sealed class HeadlessNativeViewSlot : NativeViewSlot
{
    private readonly HeadlessNativeViewHostManager _owner;
    private readonly List<NativeViewLayout> _history = new();

    internal HeadlessNativeViewSlot(HeadlessNativeViewHostManager owner, NativeViewHandle handle)
    {
        _owner = owner;
        Handle = handle;
    }

    /// <inheritdoc />
    public override NativeViewHandle Handle { get; }

    /// <summary>Gets the most recently applied layout.</summary>
    public NativeViewLayout? LastLayout => _history.Count > 0 ? _history[^1] : null;

    /// <summary>Gets every layout applied since creation, oldest first.</summary>
    public IReadOnlyList<NativeViewLayout> LayoutHistory => _history;

    /// <summary>Gets how many times <see cref="UpdateLayout"/> was called.</summary>
    public int UpdateCount => _history.Count;

    /// <summary>
    /// Gets whether the last <see cref="UpdateLayout"/> call happened while an
    /// <c>IWindowHost.UpdateNativeViews</c> transaction was open
    /// (<see cref="HeadlessNativeViewHostManager.InTransaction"/>).
    /// </summary>
    public bool LastUpdateInTransaction { get; private set; }

    /// <summary>Gets how many times <see cref="Focus"/> was called on this slot.</summary>
    public int FocusCount { get; private set; }

    /// <summary>Gets how many times <see cref="Blur"/> was called on this slot.</summary>
    public int BlurCount { get; private set; }

    /// <summary>
    /// Gets whether this slot currently has native focus — set by
    /// <see cref="Focus"/>/<see cref="Blur"/> and by
    /// <see cref="SimulateNativeFocus"/>/<see cref="SimulateNativeBlur"/>.
    /// </summary>
    public bool IsFocused { get; private set; }

    /// <summary>Gets whether <see cref="Dispose"/> has been called.</summary>
    public bool IsDisposed { get; private set; }

    /// <inheritdoc />
    public override void UpdateLayout(in NativeViewLayout layout)
    {
        // Layout updates on a disposed slot throw. Focus, Blur and the Simulate methods return
        // silently instead.
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(HeadlessNativeViewSlot));
        }

        // Only the transaction state of the most recent call is kept, not one per history entry.
        LastUpdateInTransaction = _owner.InTransaction;
        _history.Add(layout);
    }

    /// <inheritdoc />
    public override void Focus()
    {
        if (IsDisposed)
        {
            return;
        }

        // Focus and Blur only record state and counts and raise no NativeViewEvents. Only the
        // Simulate methods report back through Events. The count increases even when the slot is
        // already focused.
        IsFocused = true;
        FocusCount++;
    }

    /// <inheritdoc />
    public override void Blur()
    {
        if (IsDisposed)
        {
            return;
        }

        IsFocused = false;
        BlurCount++;
    }

    /// <summary>
    /// Simulates the native control gaining focus (e.g. because the user
    /// clicked it): marks the slot focused and
    /// delivers <see cref="NativeViewEvents.OnNativeFocused"/> through the
    /// same channel a real backend would.
    /// </summary>
    public void SimulateNativeFocus()
    {
        if (IsDisposed)
        {
            return;
        }

        IsFocused = true;
        // With no Events attached, only IsFocused changes.
        Events?.OnNativeFocused();
    }

    /// <summary>
    /// Simulates the native control losing focus: marks the slot unfocused
    /// and delivers <see cref="NativeViewEvents.OnNativeBlurred"/>.
    /// </summary>
    public void SimulateNativeBlur()
    {
        if (IsDisposed)
        {
            return;
        }

        IsFocused = false;
        Events?.OnNativeBlurred();
    }

    /// <summary>
    /// Simulates the native control asking to move focus out of itself
    /// (<paramref name="forward"/> <c>true</c> = onward, <c>false</c> = back):
    /// marks the slot unfocused and delivers
    /// <see cref="NativeViewEvents.OnNativeFocusExitRequested"/>.
    /// </summary>
    public void SimulateNativeFocusExit(bool forward = true)
    {
        if (IsDisposed)
        {
            return;
        }

        IsFocused = false;
        Events?.OnNativeFocusExitRequested(forward);
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        // Dispose clears focus but keeps layout history and counts for inspection. Repeated calls
        // do nothing.
        IsFocused = false;
    }
}

/// <summary>
/// Headless <see cref="NotificationService"/>: permission is seedable
/// (<see cref="Permission"/>/<see cref="RequestedPermissionResult"/>) so tests
/// can exercise both the "allowed" and "denied" paths deterministically, no
/// notification IPC is involved, and 
/// <see cref="SimulateActivate"/>/<see cref="SimulateDismiss"/> feed the exact
/// same events a real platform notification service raises.
/// </summary>
public sealed class HeadlessNotificationService : NotificationService
{
    private readonly List<HeadlessNotificationRecord> _history = new();
    private readonly Dictionary<string, HeadlessNotificationRecord> _active =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, NotificationChannel> _channels =
        new(StringComparer.Ordinal);
    private int _nextId;

    /// <summary>
    /// Gets or sets the permission <see cref="GetPermissionAsync"/> and
    /// <see cref="ShowAsync"/> report. <see cref="NotificationPermission.Granted"/>
    /// by default.
    /// </summary>
    public NotificationPermission Permission { get; set; }
        = NotificationPermission.Granted;

    /// <summary>
    /// Gets or sets what <see cref="RequestPermissionAsync"/> transitions a
    /// <see cref="NotificationPermission.NotDetermined"/> permission to.
    /// </summary>
    public NotificationPermission RequestedPermissionResult { get; set; }
        = NotificationPermission.Granted;

    /// <inheritdoc />
    public override NotificationCapabilities Capabilities =>
        NotificationCapabilities.Actions | NotificationCapabilities.Icon |
        NotificationCapabilities.Channels | NotificationCapabilities.Silent;

    /// <summary>
    /// Gets every notification ever shown, in order (including ones since
    /// dismissed — <see cref="HeadlessNotificationRecord.IsActive"/> reports
    /// the current state).
    /// </summary>
    public IReadOnlyList<HeadlessNotificationRecord> History => _history;

    /// <summary>Gets the notifications currently active and not yet dismissed.</summary>
    public IReadOnlyCollection<HeadlessNotificationRecord> ActiveNotifications => _active.Values;

    /// <summary>Gets the registered channels, by id.</summary>
    public IReadOnlyDictionary<string, NotificationChannel> Channels => _channels;

    /// <inheritdoc />
    public override Task<NotificationPermission> GetPermissionAsync() =>
        Task.FromResult(Permission);

    /// <inheritdoc />
    public override Task<NotificationPermission> RequestPermissionAsync()
    {
        // Only NotDetermined changes. Granted or Denied is returned as it stands, so a seeded
        // Denied stays denied.
        if (Permission == NotificationPermission.NotDetermined)
        {
            Permission = RequestedPermissionResult;
        }
        return Task.FromResult(Permission);
    }

    /// <inheritdoc />
    public override Task RegisterChannelAsync(NotificationChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // Registering an existing id replaces the earlier channel.
        _channels[channel.Id] = channel;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task<string?> ShowAsync(
        NotificationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once, before permission or recording, so a cancelled call leaves
        // History unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        // Without Granted permission nothing is recorded or made active, and the caller gets a
        // null id.
        if (Permission != NotificationPermission.Granted)
        {
            return Task.FromResult<string?>(null);
        }

        // A null, empty or whitespace id gets a generated one. Interlocked.Increment returns the
        // incremented value, so the first is "headless-notif-1", then "-2". The counter advances
        // only for generated ids and only when permission allows showing.
        string id = string.IsNullOrWhiteSpace(request.Id)
            ? $"headless-notif-{Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture)}"
            : request.Id;

        // Re-showing a still-active id replaces it: the old record is marked
        // inactive.
        if (_active.TryGetValue(id, out HeadlessNotificationRecord? previous))
        {
            // Replacement raises no Dismissed event. The old record stays in History, marked
            // inactive, and the new record takes over the id.
            previous.IsActive = false;
        }

        var record = new HeadlessNotificationRecord(id, request);
        _history.Add(record);
        _active[id] = record;
        return Task.FromResult<string?>(id);
    }

    /// <inheritdoc />
    public override Task CloseAsync(string notificationId)
    {
        if (string.IsNullOrEmpty(notificationId))
        {
            return Task.CompletedTask;
        }

        // Closing an unknown or already-dismissed id raises nothing. A real close reports
        // Programmatic, unlike SimulateDismiss's default of User.
        if (_active.Remove(notificationId, out HeadlessNotificationRecord? record))
        {
            record.IsActive = false;
            OnDismissed(new NotificationDismissedEventArgs(
                notificationId, NotificationDismissReason.Programmatic));
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task ClearAllAsync()
    {
        // With nothing active, no Dismissed events are raised.
        if (_active.Count == 0)
        {
            return Task.CompletedTask;
        }

        // Iterate a copy of the keys because removing from the dictionary during enumeration would
        // throw. The Remove check also skips ids that a Dismissed handler already closed.
        foreach (string id in new List<string>(_active.Keys))
        {
            if (_active.Remove(id, out HeadlessNotificationRecord? record))
            {
                record.IsActive = false;
                OnDismissed(new NotificationDismissedEventArgs(
                    id, NotificationDismissReason.Programmatic));
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Simulates the user clicking <paramref name="notificationId"/>'s body
    /// (<paramref name="actionId"/> <c>null</c>) or one of its buttons. The
    /// record stays in <see cref="ActiveNotifications"/>; returns <c>false</c>
    /// when no active notification has that id.
    /// </summary>
    public bool SimulateActivate(string notificationId, string? actionId = null)
    {
        if (!_active.TryGetValue(notificationId, out HeadlessNotificationRecord? record))
        {
            return false;
        }

        // Activation leaves the record active and passes back the payload stored when it was
        // shown.
        OnActivated(new NotificationActivatedEventArgs(
            notificationId, actionId, record.Payload));
        return true;
    }

    /// <summary>
    /// Simulates the platform reporting that <paramref name="notificationId"/>
    /// has gone away for <paramref name="reason"/>.
    /// </summary>
    public bool SimulateDismiss(
        string notificationId,
        NotificationDismissReason reason = NotificationDismissReason.User)
    {
        // A successful dismissal removes the record from ActiveNotifications but keeps it in
        // History.
        if (!_active.Remove(notificationId, out HeadlessNotificationRecord? record))
        {
            return false;
        }

        record.IsActive = false;
        OnDismissed(new NotificationDismissedEventArgs(notificationId, reason));
        return true;
    }
}

/// <summary>
/// One recorded <see cref="HeadlessNotificationService.ShowAsync"/> call (or
/// its still-live state, if <see cref="IsActive"/>).
/// </summary>
public sealed class HeadlessNotificationRecord
{
    /// <summary>Gets the id the call resolved to.</summary>
    public string Id { get; }

    /// <summary>Gets the lead line.</summary>
    public string Title { get; }

    /// <summary>Gets the second, lower-emphasis line.</summary>
    public string Subtitle { get; }

    /// <summary>Gets the main message text.</summary>
    public string Body { get; }

    /// <summary>Gets the channel the call targeted (may be empty).</summary>
    public string ChannelId { get; }

    /// <summary>Gets how prominently the platform should present this one.</summary>
    public NotificationUrgency Urgency { get; }

    /// <summary>Gets whether the platform was asked for a silent presentation.</summary>
    public bool Silent { get; }

    /// <summary>Gets the requested visibility limit, if any.</summary>
    public TimeSpan? Expiration { get; }

    /// <summary>Gets the caller-defined payload returned on activation.</summary>
    public string? Payload { get; }

    /// <summary>
    /// Gets whether an icon was supplied (its bytes aren't retained — a test
    /// only needs to know whether one was asked for).
    /// </summary>
    public bool HasIcon { get; }

    /// <summary>Gets the buttons shown (empty when none were given).</summary>
    public IReadOnlyList<NotificationAction> Actions { get; }

    /// <summary>
    /// Gets whether this record is still active (shown and not yet dismissed
    /// or closed).
    /// </summary>
    public bool IsActive { get; internal set; } = true;

    /// <summary>Initializes a new instance of the <see cref="HeadlessNotificationRecord"/> class.</summary>
    public HeadlessNotificationRecord(string id, NotificationRequest request)
    {
        Id = id;
        Title = request.Title;
        Subtitle = request.Subtitle;
        Body = request.Body;
        ChannelId = request.ChannelId;
        Urgency = request.Urgency;
        Silent = request.Silent;
        Expiration = request.Expiration;
        Payload = request.Payload;
        // Only whether an icon was given is kept.
        HasIcon = request.Icon is not null;
        // Copying into a list owned by the record means later changes to the request's Actions
        // collection do not change which actions were recorded.
        var actions = new List<NotificationAction>(request.Actions.Count);
        for (int i = 0; i < request.Actions.Count; i++)
        {
            actions.Add(request.Actions[i]);
        }
        Actions = actions;
    }
}
