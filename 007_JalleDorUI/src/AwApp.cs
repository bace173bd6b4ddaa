/*
 * Builds and runs a UI host for a root node, and models a top-level window whose host is created
 * on first show through the running application's lifetime. Window keeps its settings in
 * WindowOptions until it is shown, then forwards changes to the host's platform window and copies
 * platform state events back into those options and into its own events. Owned and modal windows
 * form a tree: showing with an owner adds the child to the owner's list and, for dialogs, pushes
 * it through ModalStackCoordinator. Closing works through the children newest-first, runs the
 * closing handlers, commits any dialog result and completes the dialog task in OnHostClosed.
 * WindowPlacement carries bounds for saving, and WindowManager adds key lookup and bulk closing
 * over an abstract window list.
 */
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// 应用入口:把平台后端、布局、场景与应用宿主装配起来。
/// </summary>
public static class AwApp
{
    /// <summary>
    /// Creates the platform window, wraps it in a UIHost, adds the style sheets, shows the window
    /// and mounts root, in that order. A null options argument is replaced by default
    /// WindowOptions, and the same resolved instance goes to both the platform and the host.
    /// </summary>
    public static UIHost CreateHost(PlatformBackend platform, WindowOptions options, RenderBackend backend, TextEngine textEngine, Node root, params StyleSheet[] styleSheets)
    {
        if (platform is null) throw new ArgumentNullException(nameof(platform));
        if (root is null) throw new ArgumentNullException(nameof(root));
        var resolvedOptions = options ?? new WindowOptions();
        var window = platform.CreateWindow(resolvedOptions);
        var host = new UIHost(window, backend, textEngine, platform.Dispatcher, platform.GetService<PlatformSettings>(), resolvedOptions);
        // Both a null params array and null entries inside it are skipped, so callers can pass
        // sheets that are optional.
        if (styleSheets is not null)
        {
            foreach (var styleSheet in styleSheets)
            {
                if (styleSheet is null) continue;
                host.AddStyleSheet(styleSheet);
            }
        }
        // The window is shown before root is mounted, so the node tree is attached to a host whose
        // window is already visible.
        window.Show();
        host.Mount(root);
        return host;
    }

    /// <summary>
    /// Single-window entry point: closing the host exits the platform, and platform.Run then takes
    /// over control.
    /// </summary>
    public static void Run(PlatformBackend platform, WindowOptions options, RenderBackend backend, TextEngine textEngine, Node root, params StyleSheet[] styleSheets)
    {
        var host = CreateHost(platform, options, backend, textEngine, root, styleSheets);
        // Subscribed before Run so that closing the only host always ends the platform loop.
        host.Closed += _ => platform.Exit();
        platform.Run();
    }
}

/// <summary>
/// 平台无关的 JalleDor-owned 顶层窗口模型。视图数据仍是节点树与样式表。
/// </summary>
public sealed class Window
{
    /// <summary>
    /// Children shown with this window as owner, added in ShowCore and removed in the child's
    /// OnHostClosed. Closing this window closes them first.
    /// </summary>
    private readonly List<Window> _ownedWindows = new();
    /// <summary>
    /// Modal dialogs stacked on this window. ModalStackCoordinator manages the list, and
    /// IsModalBlocked is true while it is non-empty.
    /// </summary>
    private readonly List<Window> _modalChildren = new();
    private Node? _content;
    private UIHost? _host;
    private Window? _owner;
    /// <summary>
    /// Last bounds seen while the state was Normal. GetPlacement returns them while the window is
    /// maximized or otherwise not Normal.
    /// </summary>
    private Point _restorePosition;
    private Size _restoreSize;
    /// <summary>
    /// False until bounds have been captured or applied. Until then GetPlacement reports the live
    /// bounds even in a non-Normal state.
    /// </summary>
    private bool _hasRestoreBounds;
    private bool _shown;
    private bool _closed;
    private bool _isModal;
    /// <summary>
    /// True only while this window has pushed itself onto its owner's modal stack, so
    /// ReleaseModalLock pops it exactly once.
    /// </summary>
    private bool _modalLockHeld;
    /// <summary>
    /// Kept apart from the value so that Close(null) still commits a null DialogResult rather than
    /// leaving the previous one.
    /// </summary>
    private bool _hasPendingDialogResult;
    private object? _pendingDialogResult;
    /// <summary>
    /// Completed in OnHostClosed with DialogResult. It is set only during ShowDialogAsync.
    /// </summary>
    private TaskCompletionSource<object?>? _dialogTcs;
    /// <summary>
    /// Closes the dialog when the caller's token is cancelled. It is disposed and reset in
    /// OnHostClosed.
    /// </summary>
    private CancellationTokenRegistration _dialogCtRegistration;

    public Window() : this(new WindowOptions())
    {
    }

    /// <summary>
    /// 窗口自有的 StyleSheet 列表 —— 仅在本窗口的 Host 级联链内生效,
    /// 不影响应用或其他窗口的样式。
    /// </summary>
    public IList<StyleSheet> Styles { get; } = new List<StyleSheet>();

    public Window(WindowOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public WindowOptions Options { get; }

    public string? Key { get; set; }

    public object? Tag { get; set; }

    /// <summary>
    /// Before the window is shown, or after it closes, no host exists and no capability is
    /// reported.
    /// </summary>
    public WindowCapabilities Capabilities => _host?.Window.Capabilities ?? WindowCapabilities.None;

    public Node? Content
    {
        get => _content;
        set
        {
            // Content is mounted once in ShowCore, so a later assignment would never reach the
            // host. The setter refuses it instead.
            if (_shown) throw new InvalidOperationException("Content cannot be changed after the window is shown.");
            _content = value;
        }
    }

    public Window? Owner
    {
        get => _owner;
        set
        {
            if (_shown) throw new InvalidOperationException("Owner cannot be changed after the window is shown.");
            // Only direct self-ownership is rejected here. Longer cycles are left to
            // ModalStackCoordinator.ValidateOwnership when the window is shown.
            if (ReferenceEquals(value, this)) throw new InvalidOperationException("A window cannot be its own owner.");
            _owner = value;
        }
    }

    public IReadOnlyList<Window> OwnedWindows => _ownedWindows;

    public bool IsModal => _isModal;

    public bool IsModalBlocked => _modalChildren.Count > 0;

    public object? DialogResult { get; private set; }

    internal List<Window> ModalChildrenInternal => _modalChildren;

    public string Title
    {
        get => Options.Title;
        set
        {
            // A null title is stored as an empty string, so the getter never returns null.
            Options.Title = value ?? "";
            _host?.Window.SetTitle(Options.Title);
        }
    }

    public WindowDecorations Decorations
    {
        get => Options.Decorations;
        set
        {
            if (_shown) throw new InvalidOperationException("Decorations cannot be changed after the window is shown.");
            Options.Decorations = value;
        }
    }

    /// <summary>
    /// Reports the live client size once a host exists, otherwise the requested size from the
    /// options.
    /// </summary>
    public Size ClientSize => _host?.Window.ClientSize ?? Options.Size;

    public void Resize(Size clientSize)
    {
        Options.Size = clientSize;
        // The size becomes the restore size only in Normal state. Resizing while maximized does
        // not overwrite the bounds GetPlacement reports.
        if (WindowState == WindowState.Normal)
        {
            _restoreSize = clientSize;
            _hasRestoreBounds = true;
        }
        _host?.Window.SetClientSize(clientSize);
    }

    public double? MinWidth
    {
        get => Options.MinWidth;
        // Every constraint setter pushes all four limits together, so the host always receives the
        // full set and never only the one that changed.
        set { Options.MinWidth = value; SyncSizeConstraints(); }
    }

    public double? MinHeight
    {
        get => Options.MinHeight;
        set { Options.MinHeight = value; SyncSizeConstraints(); }
    }

    public double? MaxWidth
    {
        get => Options.MaxWidth;
        set { Options.MaxWidth = value; SyncSizeConstraints(); }
    }

    public double? MaxHeight
    {
        get => Options.MaxHeight;
        set { Options.MaxHeight = value; SyncSizeConstraints(); }
    }

    public bool Resizable
    {
        get => Options.Resizable;
        set
        {
            Options.Resizable = value;
            _host?.Window.SetResizable(value);
        }
    }

    public WindowStartupLocation StartupLocation
    {
        get => Options.StartupLocation;
        set
        {
            if (_shown) throw new InvalidOperationException("StartupLocation cannot be changed after the window is shown.");
            Options.StartupLocation = value;
        }
    }

    public SizeToContent SizeToContent
    {
        get => Options.SizeToContent;
        set
        {
            if (_shown) throw new InvalidOperationException("SizeToContent cannot be changed after the window is shown.");
            Options.SizeToContent = value;
        }
    }

    public bool ShowInTaskbar
    {
        get => Options.ShowInTaskbar;
        set
        {
            if (_shown) throw new InvalidOperationException("ShowInTaskbar cannot be changed after the window is shown.");
            Options.ShowInTaskbar = value;
        }
    }

    public bool ShowActivated
    {
        get => Options.ShowActivated;
        set
        {
            if (_shown) throw new InvalidOperationException("ShowActivated cannot be changed after the window is shown.");
            Options.ShowActivated = value;
        }
    }

    public bool CanActivate
    {
        get => Options.CanActivate;
        set
        {
            if (_shown) throw new InvalidOperationException("CanActivate cannot be changed after the window is shown.");
            Options.CanActivate = value;
        }
    }
    public Point Position
    {
        // Falls back from the live host position to the requested position, then to the default
        // point when neither is known.
        get => _host?.Window.Position ?? Options.Position ?? default;
        set
        {
            Options.Position = value;
            _host?.Window.SetPosition(value);
        }
    }

    public WindowState WindowState
    {
        // Reads the live state when shown. The setter writes the options first, so a state set
        // before showing is used at creation.
        get => _host?.Window.WindowState ?? Options.State;
        set
        {
            Options.State = value;
            _host?.Window.SetWindowState(value);
        }
    }

    public bool Topmost
    {
        get => _host?.Window.Topmost ?? Options.Topmost;
        set
        {
            Options.Topmost = value;
            if (_host is not null) _host.Window.Topmost = value;
        }
    }

    public Thickness SafeAreaInsets => _host?.Window.SafeAreaInsets ?? Thickness.Zero;

    public bool IsActive => _host?.Window.IsActive ?? false;

    public void Activate() => _host?.Window.Activate();

    /// <summary>
    /// 把已存在的窗口显式带回前台。已显示窗口会取消隐藏、从最小化还原并激活;
    /// 从未显示的窗口会走正常带内容显示流程。
    /// </summary>
    public void BringToFront()
    {
        if (_closed) return;
        if (!_shown)
        {
            Show();
            return;
        }

        // A hidden but shown window is made visible again, lifted out of Minimized, then
        // activated. This differs from Show(), which does not restore from Minimized.
        if (!IsVisible) _host?.Window.Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void RequestAttention(WindowAttentionKind kind = WindowAttentionKind.Informational) => _host?.Window.RequestAttention(kind);

    public Screens? Screens => _host?.Window.Screens;

    /// <summary>
    /// 当前窗口中心点所在或同当前 bounds 交叠最多的屏幕。
    /// 不会假想工作区;返回值可直接用于居中、约束或调用层上下文定位。
    /// </summary>
    public Screen? CurrentScreen
    {
        get
        {
            var screens = Screens;
            if (screens is null) return null;

            var position = Position;
            var size = ClientSize;
            // For position (100, 50) and size 800x600 the probe point is (500, 350). The screen
            // containing it wins outright.
            var center = new Point(position.X + size.Width / 2f, position.Y + size.Height / 2f);
            var fromCenter = screens.FromPoint(center);
            if (fromCenter is not null) return fromCenter;

            // Width and height are at least 1, so a zero-sized window still forms a rectangle that
            // can overlap a screen.
            var bounds = new Rect(position.X, position.Y, Math.Max(1f, size.Width), Math.Max(1f, size.Height));
            Screen? best = null;
            var bestArea = 0f;
            foreach (var screen in screens.All)
            {
                var intersection = bounds.Intersect(screen.Bounds);
                var area = intersection.Width * intersection.Height;
                // Strictly greater, so on equal overlap the first screen in All is kept. With no
                // overlap at all the primary screen is used.
                if (area > bestArea)
                {
                    bestArea = area;
                    best = screen;
                }
            }
            return best ?? screens.Primary;
        }
    }

    public void CenterOnScreen(Screen? screen = null)
    {
        if (_closed) return;
        // The explicit screen comes first, then the screen the window is on, then the primary
        // screen. Without any of these nothing moves.
        var target = screen ?? CurrentScreen ?? Screens?.Primary;
        if (target is null) return;

        var area = target.WorkingArea;
        var size = ClientSize;
        // Centers inside the working area. For area X=0, width 1920 and window width 800, x is
        // 560. A window wider than the area is clamped to the area's left edge rather than given a
        // negative offset.
        var x = area.X + Math.Max(0f, (area.Width - size.Width) / 2f);
        var y = area.Y + Math.Max(0f, (area.Height - size.Height) / 2f);
        Position = new Point(x, y);
    }

    /// <summary>
    /// 把本窗口中心对齐到 owner 的中心点;若没有可用 owner,则退回当前屏幕。
    /// </summary>
    public void CenterOnOwner()
    {
        if (_closed) return;
        // An owner that is missing or already closed falls back to centering on the window's own
        // screen.
        if (_owner is null || _owner.IsClosed)
        {
            CenterOnScreen();
            return;
        }

        var ownerPosition = _owner.Position;
        var ownerSize = _owner.ClientSize;
        var size = ClientSize;
        // The offset may be negative when this window is larger than its owner. EnsureOnScreen
        // then pulls it back into the owner's screen.
        Position = new Point(
            ownerPosition.X + (ownerSize.Width - size.Width) / 2f,
            ownerPosition.Y + (ownerSize.Height - size.Height) / 2f);
        EnsureOnScreen(_owner.CurrentScreen);
    }

    /// <summary>
    /// 把整个窗口 bounds 约束在屏幕工作区内。shown 窗口若后端不支持 Move,
    /// 此调用是无副作用 no-op,不会抛出。
    /// </summary>
    public void EnsureOnScreen(Screen? preferredScreen = null)
    {
        if (_closed) return;
        // Before showing, the method only adjusts the requested position. After showing, it does
        // nothing unless the backend reports client positioning.
        if (_shown && (Capabilities & WindowCapabilities.ClientPositioning) == 0) return;

        var target = preferredScreen ?? CurrentScreen ?? Screens?.Primary;
        if (target is null) return;
        var area = target.WorkingArea;
        var size = ClientSize;
        var position = Position;
        // maxX never drops below area.X, so a window wider than the area is pinned to the left
        // edge. For area 0..1920, width 800 and X 1500, maxX is 1120, so x becomes 1120.
        var maxX = Math.Max(area.X, area.Right - size.Width);
        var maxY = Math.Max(area.Y, area.Bottom - size.Height);
        var x = Math.Clamp(position.X, area.X, maxX);
        var y = Math.Clamp(position.Y, area.Y, maxY);
        var clamped = new Point(x, y);
        // Position is written only when clamping changed it, which avoids a redundant move on the
        // platform window.
        if (clamped != position) Position = clamped;
    }

    /// <summary>
    /// 返回可持久化的窗口摆放信息。最大化/全屏等非普通状态会返回最近的
    /// 普通 bounds,避免在下一次会话把瞬态窗口 bounds 当成用户选择。
    /// </summary>
    public WindowPlacement GetPlacement()
    {
        var state = WindowState;
        // Normal windows report their live bounds. So do windows whose restore bounds were never
        // captured, since there is nothing better to report.
        if (state == WindowState.Normal || !_hasRestoreBounds)
            return new WindowPlacement(Position, ClientSize, state);
        return new WindowPlacement(_restorePosition, _restoreSize, state);
    }

    public void ApplyPlacement(WindowPlacement placement, bool ensureOnScreen = true)
    {
        if (_closed) return;
        // The placement becomes the restore bounds straight away, so GetPlacement reports it even
        // if the window ends up maximized.
        _restorePosition = placement.Position;
        _restoreSize = placement.Size;
        _hasRestoreBounds = true;

        // Before showing, the placement only fills the options. Manual startup stops a centering
        // startup location from overriding the stored position.
        if (!_shown)
        {
            Options.StartupLocation = WindowStartupLocation.Manual;
            Options.Position = placement.Position;
            Options.Size = placement.Size;
            Options.State = placement.State;
            return;
        }

        // The window must be Normal first, so that Resize records the restore size and the
        // position applies to normal bounds. The saved state is set again last, on top of those
        // bounds.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        Resize(placement.Size);
        Position = placement.Position;
        if (ensureOnScreen) EnsureOnScreen();
        if (placement.State != WindowState.Normal) WindowState = placement.State;
    }

    public StorageProvider? StorageProvider => _host?.Window.StorageProvider;

    public Launcher? Launcher => _host?.Window.Launcher;

    public NotificationService? Notifications => _host?.Window.Notifications;

    public NativeMenuBar? MenuBar => _host?.MenuBar;

    public PlatformSettings? PlatformSettings => _host?.PlatformSettings;

    public event Action<Window>? StateChanged;

    public event Action<Window>? PositionChanged;

    public event Action<Window>? Activated;

    public event Action<Window>? Deactivated;

    public event Action<Window, bool>? IsActiveChanged;

    public UIHost? Host => _host;

    public bool IsShown => _shown;

    public bool IsVisible => _host?.Window.IsVisible ?? false;

    public bool IsClosed => _closed;

    public event Action<Window>? Opened;

    public event Action<Window>? Closed;

    /// <summary>旧兼容关闭通知;任一订阅者返回 false 即取消关闭。关闭拦截请使用 ClosingRequested。</summary>
    public event Func<bool>? Closing;

    /// <summary>标准关闭前通知;订阅者可设置 WindowClosingEventArgs.Cancel 取消。</summary>
    public event Action<WindowClosingEventArgs>? ClosingRequested;

    public void Show()
    {
        if (_closed) throw new InvalidOperationException("A closed window cannot be shown again.");
        // Calling Show again on a shown window only makes it visible again and activates it when
        // both activation options allow. The owner and modal status do not change.
        if (_shown)
        {
            _host?.Window.Show();
            if (Options.ShowActivated && Options.CanActivate) _host?.Window.Activate();
            return;
        }
        // Options.IsModal makes the window modal only when an owner exists, either on this window
        // or already in the options.
        ShowCore(_owner, Options.IsModal && (_owner is not null || Options.Owner is not null));
    }

    public void Show(Window owner)
    {
        if (_closed) throw new InvalidOperationException("A closed window cannot be shown again.");
        // Ownership is fixed at first show. A shown window is refused here rather than
        // re-parented.
        if (_shown) throw new InvalidOperationException("An already shown window cannot change its owner.");
        ModalStackCoordinator.ValidateOwnership(this, owner);
        _owner = owner;
        ShowCore(owner, false);
    }

    /// <summary>
    /// Shows the window as a modal child of owner; the task completes when the window closes.
    /// </summary>
    public Task ShowDialogAsync(Window owner, CancellationToken cancellationToken = default)
        => ShowDialogCoreAsync(owner, cancellationToken);

    /// <summary>
    /// As ShowDialogAsync, with the value passed to Close(object) as the result; a result of
    /// another type, or none, gives default.
    /// </summary>
    public async Task<TResult?> ShowDialogAsync<TResult>(Window owner, CancellationToken cancellationToken = default)
        => await ShowDialogCoreAsync(owner, cancellationToken).ConfigureAwait(false) is TResult result ? result : default;

    private Task<object?> ShowDialogCoreAsync(Window owner, CancellationToken cancellationToken)
    {
        if (_closed) throw new InvalidOperationException("A closed window cannot be shown again.");
        if (_shown) throw new InvalidOperationException("ShowDialogAsync cannot be called on a window that is already shown.");
        ModalStackCoordinator.ValidateOwnership(this, owner);
        // An already-cancelled token returns a cancelled task before anything is shown. Later
        // cancellation instead closes the window, and the task then completes normally with
        // DialogResult.
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<object?>(cancellationToken);

        _owner = owner;
        // Continuations run asynchronously, so code awaiting the dialog does not run inside
        // OnHostClosed while the window is still tearing down.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialogTcs = tcs;
        try
        {
            ShowCore(owner, true);
        }
        catch
        {
            // When showing fails, the stored source is dropped so a later close does not complete
            // a task whose caller already received the exception.
            _dialogTcs = null;
            throw;
        }

        // No registration is made if the window closed during ShowCore, because the task is
        // already complete.
        if (!_closed && cancellationToken.CanBeCanceled)
        {
            _dialogCtRegistration = cancellationToken.Register(static state =>
            {
                var self = (Window)state!;
                var dispatcher = self._host?.Dispatcher;
                // The token may fire on any thread. Close is marshalled to the host's dispatcher
                // when the caller lacks access, and called directly otherwise.
                if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Post(self.Close);
                else self.Close();
            }, this);
        }
        return tcs.Task;
    }

    private void ShowCore(Window? owner, bool isModal)
    {
        if (owner is not null)
        {
            ModalStackCoordinator.ValidateOwnership(this, owner);
            // The owner's host window is passed to the platform through Options.Owner, so the
            // owner is expected to have a host at this point.
            Options.Owner = owner.Host!.Window;
        }
        Options.IsModal = isModal;
        _isModal = isModal;
        // Windows can be shown only inside a running Application whose lifetime supplies a host
        // provider. Each missing link throws its own exception.
        var application = Application.Current ?? throw new InvalidOperationException("Window.Show requires a running Application; start the app through AwAppBuilder.Run<TApp>().");
        var lifetime = application.Lifetime ?? throw new InvalidOperationException("The running Application has no lifetime.");
        var provider = lifetime.WindowHostProvider ?? throw new InvalidOperationException("The current application does not have a desktop application lifetime.");
        var host = provider.CreateHost(this);
        _host = host;
        // Platform close requests go through RequestCloseFromPlatform, which runs owned-window and
        // closing checks before the platform proceeds.
        host.CloseRequested = RequestCloseFromPlatform;
        // Input reaching this window while a modal child is open is redirected to the topmost
        // modal.
        host.ModalInteractionAttempted = () => ModalStackCoordinator.ActivateTopmostModal(this);
        host.Closed += _ => OnHostClosed();
        host.WindowStateChanged += state =>
        {
            // Platform state changes are written back into Options, so the getters and
            // GetPlacement stay consistent after the host goes away.
            Options.State = state;
            if (state == WindowState.Normal) CaptureRestoreBounds();
            StateChanged?.Invoke(this);
        };
        host.WindowPositionChanged += position =>
        {
            Options.Position = position;
            // Moves are captured as restore bounds only in Normal state. Movement while maximized
            // leaves the saved bounds alone.
            if (WindowState == WindowState.Normal) CaptureRestoreBounds();
            PositionChanged?.Invoke(this);
        };
        host.WindowActivated += activated =>
        {
            // The lifetime is told about the activation before this window's own Activated or
            // Deactivated and IsActiveChanged events fire.
            Application.Current?.Lifetime?.OnWindowActivationChanged(this, activated);
            if (activated) Activated?.Invoke(this); else Deactivated?.Invoke(this);
            IsActiveChanged?.Invoke(this, activated);
        };

        // 样式按层级合流:应用级 StyleSheet(Application.Current.Styles)先加,
        // 窗口自有 StyleSheet(this.Styles)后加 —— 后出现者胜,
        // 窗口样式因而覆盖同名应用样式。
        foreach (var styleSheet in application.Styles) if (styleSheet is not null) host.AddStyleSheet(styleSheet);
        foreach (var styleSheet in Styles) if (styleSheet is not null) host.AddStyleSheet(styleSheet);
        // Content is mounted before OnHostReady and before the platform window is shown.
        if (_content is not null) host.Mount(_content);
        lifetime.OnHostReady(host);
        if (owner is not null)
        {
            // The window is listed under its owner before the modal push, so closing the owner
            // will find and close this child.
            owner._ownedWindows.Add(this);
            if (isModal)
            {
                ModalStackCoordinator.PushModal(owner, this);
                _modalLockHeld = true;
            }
        }
        lifetime.Register(this);
        // Set before the platform Show, so setters that refuse changes after showing already
        // reject them during Opened handlers.
        _shown = true;
        host.Window.Show();
        // The initial normal bounds are captured after showing, so a window maximized later still
        // has restore bounds.
        if (WindowState == WindowState.Normal) CaptureRestoreBounds();
        // A modal window is always activated, whatever ShowActivated says.
        if (isModal) host.Window.Activate();
        lifetime.NotifyOpened(this);
        Opened?.Invoke(this);
    }

    public void Hide()
    {
        if (_closed || !_shown) return;
        // A hidden modal would keep its owner blocked with no visible way to dismiss it, so hiding
        // is refused.
        if (_isModal) throw new InvalidOperationException("A modal window cannot be hidden; call Close() instead.");
        _host?.Window.Hide();
    }

    public void Close() => CloseCore(true, false, WindowCloseReason.Programmatic);

    /// <summary>
    /// The result is held as pending. It is committed only if no closing handler cancels, and is
    /// discarded otherwise. On an already closed window it is ignored.
    /// </summary>
    public void Close(object? dialogResult)
    {
        if (_closed) return;
        _pendingDialogResult = dialogResult;
        _hasPendingDialogResult = true;
        CloseCore(true, false, WindowCloseReason.Programmatic);
    }

    /// <summary>
    /// Returns false when there is no host or the platform window lacks the IWindowChrome feature.
    /// Otherwise the chrome action is started.
    /// </summary>
    public bool BeginDragMove()
    {
        var chrome = Chrome();
        if (chrome is null) return false;
        chrome.BeginDragMove();
        return true;
    }

    public bool BeginDragResize(WindowResizeEdge edge) => _host?.Window.BeginDragResize(edge) ?? false;

    public bool Minimize()
    {
        var chrome = Chrome();
        if (chrome is null) return false;
        chrome.Minimize();
        return true;
    }

    public bool ToggleMaximize()
    {
        var chrome = Chrome();
        if (chrome is null) return false;
        chrome.ToggleMaximize();
        return true;
    }

    public bool IsMaximized => Chrome()?.IsMaximized ?? false;

    private IWindowChrome? Chrome() => _host?.Window.GetFeature<IWindowChrome>();

    private void SyncSizeConstraints()
        => _host?.Window.SetSizeConstraints(Options.MinWidth, Options.MinHeight, Options.MaxWidth, Options.MaxHeight);

    /// <summary>
    /// Reads the live bounds from the platform window. Nothing is captured before showing or after
    /// closing.
    /// </summary>
    private void CaptureRestoreBounds()
    {
        if (_host is null || _closed) return;
        _restorePosition = _host.Window.Position;
        _restoreSize = _host.Window.ClientSize;
        _hasRestoreBounds = true;
    }

    private void ClearPendingDialogResult()
    {
        _hasPendingDialogResult = false;
        _pendingDialogResult = null;
    }

    private void CommitPendingDialogResult()
    {
        if (!_hasPendingDialogResult) return;
        DialogResult = _pendingDialogResult;
        ClearPendingDialogResult();
    }

    private void ReleaseModalLock(bool reactivateOwner)
    {
        if (!_modalLockHeld) return;
        _modalLockHeld = false;
        if (_owner is not null) ModalStackCoordinator.PopModal(_owner, this, reactivateOwner);
    }

    /// <summary>
    /// Works on a copy because each child removes itself from _ownedWindows as it closes. Children
    /// close newest-first.
    /// </summary>
    private bool CloseOwnedWindows(bool ignoreCancel, WindowCloseReason childReason)
    {
        if (_ownedWindows.Count == 0) return true;
        var owned = _ownedWindows.ToArray();
        for (var i = owned.Length - 1; i >= 0; i--)
        {
            var child = owned[i];
            if (child.IsClosed) continue;
            // A child that cancels stops the walk unless cancellation is being ignored.
            if (!child.CloseCore(true, ignoreCancel, childReason) && !ignoreCancel) return false;
        }
        // A normal close succeeds only if every child actually left the list. A forced close
        // always reports success.
        return ignoreCancel || _ownedWindows.Count == 0;
    }

    /// <summary>
    /// Returns whether the platform may go ahead with the close. Children are asked with
    /// OwnerWindowClosing and this window's handlers with UserClosing, and the modal lock is
    /// released before the platform closes the window.
    /// </summary>
    private bool RequestCloseFromPlatform()
    {
        if (_closed) return true;
        // A cancelled close drops any pending dialog result, so a later close does not report a
        // stale value.
        if (!CloseOwnedWindows(false, WindowCloseReason.OwnerWindowClosing)) { ClearPendingDialogResult(); return false; }
        if (!InvokeClosing(WindowCloseReason.UserClosing)) { ClearPendingDialogResult(); return false; }
        CommitPendingDialogResult();
        ReleaseModalLock(true);
        return true;
    }

    /// <summary>
    /// Returns false only when a child or a closing handler cancelled. With ignoreCancel both
    /// checks are bypassed and the close always goes through.
    /// </summary>
    internal bool CloseCore(bool anyWindowAlreadyPermitted, bool ignoreCancel, WindowCloseReason reason = WindowCloseReason.Programmatic)
    {
        if (_closed) return true;
        // Application shutdown passes its reason on to the children. Every other reason becomes
        // OwnerWindowClosing for them.
        var childReason = reason == WindowCloseReason.ApplicationShutdown ? WindowCloseReason.ApplicationShutdown : WindowCloseReason.OwnerWindowClosing;
        if (!CloseOwnedWindows(ignoreCancel, childReason)) { ClearPendingDialogResult(); return false; }
        if (!ignoreCancel && !InvokeClosing(reason)) { ClearPendingDialogResult(); return false; }
        CommitPendingDialogResult();
        var host = _host;
        // A window that was never shown has no platform window, so it goes straight to the closed
        // state.
        if (host is null)
        {
            OnHostClosed();
            return true;
        }
        // A forced close does not reactivate the owner.
        ReleaseModalLock(!ignoreCancel);
        // The host is marked as approved before the platform window is asked to close.
        host.CloseApproved = true;
        host.Window.Close();
        // The host's Closed handler attached in ShowCore may already have run OnHostClosed. If it
        // has not, the host is disposed and the window is finalized here.
        if (!_closed)
        {
            host.Dispose();
            OnHostClosed();
        }
        return true;
    }

    private bool InvokeClosing(WindowCloseReason reason)
    {
        // ClosingRequested handlers share one args object and run in order. The first one that
        // sets Cancel stops the rest and also skips the legacy handlers.
        var handlers = ClosingRequested;
        if (handlers is not null)
        {
            var args = new WindowClosingEventArgs(reason);
            foreach (var handler in handlers.GetInvocationList())
            {
                ((Action<WindowClosingEventArgs>)handler)(args);
                if (args.Cancel) return false;
            }
        }
        var legacy = Closing;
        if (legacy is null) return true;
        // Each legacy Closing handler runs in order, and the first to return false cancels the
        // close.
        foreach (var handler in legacy.GetInvocationList())
            if (!((Func<bool>)handler)()) return false;
        return true;
    }

    private void OnHostClosed()
    {
        // Runs at most once, whether it comes from the host's Closed event or from CloseCore.
        if (_closed) return;
        _closed = true;
        _shown = false;
        // The modal lock is released before the window leaves its owner's list, so the owner is
        // unblocked and reactivated.
        ReleaseModalLock(true);
        _dialogCtRegistration.Dispose();
        _dialogCtRegistration = default;
        if (_owner is not null) _owner._ownedWindows.Remove(this);
        var host = _host;
        _host = null;
        // The host's callbacks back into this window are cleared so a late platform callback
        // cannot reach a closed window.
        if (host is not null) { host.TopLevel = null; host.CloseRequested = null; host.ModalInteractionAttempted = null; }
        // 宿主窗口持有的可选特性状态须在此显式释放。
        (host?.Window as IDisposable)?.Dispose();
        // 由 lifetime 管理的窗口关闭时同步注销。
        Application.Current?.Lifetime?.Unregister(this);
        Closed?.Invoke(this);
        // The dialog task completes last, after the Closed handlers, and carries the committed
        // DialogResult, which may be null.
        var tcs = _dialogTcs;
        _dialogTcs = null;
        tcs?.TrySetResult(DialogResult);
    }
}

/// <summary>窗口摆放快照。同屏约束由 Window.EnsureOnScreen 处理。</summary>
public readonly struct WindowPlacement : IEquatable<WindowPlacement>
{
    public WindowPlacement(Point position, Size size, WindowState state)
    {
        Position = position;
        Size = size;
        State = state;
    }

    public Point Position { get; }
    public Size Size { get; }
    public WindowState State { get; }

    /// <summary>
    /// Value equality over position, size and state. It matches GetHashCode, which combines the
    /// same three fields.
    /// </summary>
    public bool Equals(WindowPlacement other)
        => Position.Equals(other.Position) && Size.Equals(other.Size) && State == other.State;

    public override bool Equals(object? obj) => obj is WindowPlacement other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Position, Size, State);

    public static bool operator ==(WindowPlacement left, WindowPlacement right) => left.Equals(right);

    public static bool operator !=(WindowPlacement left, WindowPlacement right) => !left.Equals(right);

    public override string ToString() => $"{State} @ {Position} ({Size.Width}x{Size.Height})";
}

/// <summary>关闭拦截参数。订阅者可设 Cancel 取消关闭;IsProgrammatic 保留为兼容语义。</summary>
public sealed class WindowClosingEventArgs
{
    public WindowClosingEventArgs(WindowCloseReason reason) { Reason = reason; }

    public WindowCloseReason Reason { get; }
    /// <summary>
    /// True for every reason other than UserClosing, including application shutdown and an owner
    /// closing.
    /// </summary>
    public bool IsProgrammatic => Reason != WindowCloseReason.UserClosing;
    public bool Cancel { get; set; }
}

/// <summary>窗口管理抽象。</summary>
public abstract class WindowManager
{
    // ----- 抽象面(各平台各自实现) -----

    public abstract bool SupportsMultipleWindows { get; }
    public abstract Window? MainWindow { get; }
    public abstract Window? ActiveWindow { get; }
    public abstract IReadOnlyList<Window> Windows { get; }

    public abstract Window? Find(string key);

    public abstract Window OpenOrActivate(string key, Func<Window> factory, Window? owner = null);

    public abstract void Show(Window window, Window? owner = null);

    public abstract Task ShowDialogAsync(Window window, Window? owner = null, CancellationToken cancellationToken = default);

    public abstract Task<TResult?> ShowDialogAsync<TResult>(Window window, Window? owner = null, CancellationToken cancellationToken = default);

    protected WindowManager() { }

    /// <summary>
    /// Independent UI threads are unsupported by default, which matches OpenOnNewThreadAsync
    /// throwing.
    /// </summary>
    public virtual bool SupportsIndependentWindowThreads => false;

    // ----- 具名事件(触发留给子类按语义挂接) -----

    public event Action<Window>? WindowOpened;
    public event Action<Window>? WindowClosed;
    public event Action<Window?>? ActiveWindowChanged;

    protected void RaiseWindowOpened(Window window) => WindowOpened?.Invoke(window);
    protected void RaiseWindowClosed(Window window) => WindowClosed?.Invoke(window);
    protected void RaiseActiveWindowChanged(Window? window) => ActiveWindowChanged?.Invoke(window);

    // ----- 多窗口查询/关闭 -----

    public virtual IReadOnlyList<Window> FindAll(Func<Window, bool> predicate)
    {
        // Reads Windows once, skips closed windows, and returns a new list, so callers may change
        // the result freely.
        if (predicate is null) throw new ArgumentNullException(nameof(predicate));
        var snapshot = Windows;
        var matches = new List<Window>();
        for (var i = 0; i < snapshot.Count; i++)
        {
            var window = snapshot[i];
            if (window.IsClosed) continue;
            if (predicate(window)) matches.Add(window);
        }
        return matches;
    }

    public virtual bool CloseByKey(string key)
    {
        var window = Find(key);
        if (window is null) return false;
        // Returns false when no window has the key, and also when a closing handler cancelled the
        // close.
        window.Close();
        return window.IsClosed;
    }

    /// <summary>
    /// 按业务 Key 查到已打开窗口并显式带到前台。找不到返回 false,不接收 factory;
    /// 需要在不存在时创建窗口的入口应使用 OpenOrActivate。
    /// </summary>
    public virtual bool TryActivate(string key)
    {
        var window = Find(key);
        if (window is null) return false;
        // BringToFront shows a window that was never shown, so a found but unshown window is
        // opened too.
        window.BringToFront();
        return true;
    }

    public virtual Task<IndependentWindowHandle> OpenOnNewThreadAsync(Func<Node> contentFactory, IndependentWindowOptions? options = null, CancellationToken cancellationToken = default)
        => throw new PlatformNotSupportedException("Independent UI thread windows are not supported on the current window manager or platform. Check WindowManager.SupportsIndependentWindowThreads before calling OpenOnNewThreadAsync.");

    public virtual bool CloseSecondaryWindows()
    {
        var main = MainWindow;
        var snapshot = Windows;
        // Windows is copied to an array first, so closing windows does not disturb the loop even
        // if the list changes underneath.
        var windows = new Window[snapshot.Count];
        for (var i = 0; i < snapshot.Count; i++) windows[i] = snapshot[i];
        // Windows close newest-first and the main window is skipped. The first window that stays
        // open, for example because a handler cancelled, stops the loop with false and leaves the
        // remaining older windows open.
        for (var i = windows.Length - 1; i >= 0; i--)
        {
            var window = windows[i];
            if (ReferenceEquals(window, main) || window.IsClosed) continue;
            window.Close();
            if (!window.IsClosed) return false;
        }
        return true;
    }
}
