using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Protocol;
using JalleDor.Diagnostics.Transport;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Threading;
using JalleDor.UI.HotReload;

namespace JalleDor.UI;

/// <summary>How <see cref="UIHost.EnableDevTools"/> exposes a host to DevTools clients.</summary>
public sealed class UIDevToolsOptions
{
    /// <summary>TCP port of the WebSocket server; 0 lets the OS choose (see <see cref="UIDevTools.Port"/>).</summary>
    public int Port { get; set; }

    /// <summary>
    /// Binds the server to loopback only (the default). Otherwise it listens on every address and
    /// clients must pair with <see cref="PairingToken"/>.
    /// </summary>
    public bool LoopbackOnly { get; set; } = true;

    /// <summary>
    /// The token clients pass to App.hello. Required from clients whenever it is set; when the
    /// server is not loopback-only and none is given, a random one is made.
    /// </summary>
    public string? PairingToken { get; set; }
}

/// <summary>
/// DevTools joined to a running <see cref="UIHost"/>: a <see cref="DevToolsAgent"/> with one
/// <see cref="DevToolsTarget"/> whose inspector seams are the UI's element inspectors, served over
/// a WebSocket. The host composes its overlay into each frame, routes pointer and key input to it
/// while the inspect mode picks, and calls <see cref="AfterFrame"/> once per frame.
/// </summary>
public sealed class UIDevTools : IDisposable
{
    private readonly UIHost _host;
    private readonly ElementInspectableTree _tree;
    private readonly ElementStyleInspector _styles;
    private readonly ElementOverlayHost _overlay;
    private readonly ElementRenderInspector _render;
    private readonly ElementPerfInspector _perf;
    private readonly ClassCandidateObserver _classes;
    private readonly WebSocketServerTransport _server;
    private bool _disposed;

    public UIDevTools(UIHost host, UIDevToolsOptions options, IDispatcher? dispatcher)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        options ??= new UIDevToolsOptions();
        var token = options.PairingToken;
        if (token is null && !options.LoopbackOnly)
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        var info = new DevToolsAppInfo
        {
            Name = Assembly.GetEntryAssembly()?.GetName().Name ?? "JalleDor App",
            RenderBackend = host.BackendName,
            HotReload = HotReloadFeature.IsEnabled,
        };
        Agent = new DevToolsAgent(new DevToolsAgentOptions { Dispatcher = dispatcher, PairingToken = token, AppInfo = info });

        var root = host.Root;
        var pipeline = host.Pipeline;
        _tree = new ElementInspectableTree(root, pipeline);
        _styles = new ElementStyleInspector(root, pipeline, _tree);
        _overlay = new ElementOverlayHost(_tree, pipeline, root.Input, host.OnOverlayChanged);
        _render = new ElementRenderInspector(_tree, pipeline, host.Backend);
        _perf = new ElementPerfInspector(host);
        Target = new DevToolsTarget("main", info.Name, host.Window.ClientSize, (float)pipeline.Scale)
        {
            Tag = host,
            Dispatcher = dispatcher,
            Tree = _tree,
            Styles = _styles,
            Overlay = _overlay,
            Render = _render,
            Perf = _perf,
            Resources = new ElementResourceInspector(pipeline, pipeline.TextEngine),
            Components = new ElementComponentInspector(root, _tree),
        };
        Agent.AddTarget(Target);

        // Class names entering or leaving the live tree are handed to whoever listens (a utility
        // CSS compiler, for example).
        _classes = new ClassCandidateObserver(root,
            added => ClassesReferenced?.Invoke(added),
            removed => ClassesUnreferenced?.Invoke(removed));
        root.AddObserver(_classes);

        _server = new WebSocketServerTransport(new WebSocketServerOptions
        {
            Port = options.Port,
            Address = options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any,
        });
        Agent.Attach(_server);
        _server.Start();
    }

    /// <summary>The agent; register console commands or attach further transports through it.</summary>
    public DevToolsAgent Agent { get; }

    /// <summary>This host's target.</summary>
    public DevToolsTarget Target { get; }

    /// <summary>The port the WebSocket server listens on.</summary>
    public int Port => _server.LocalEndPoint?.Port ?? 0;

    /// <summary>The token clients must pair with, or null when none is required.</summary>
    public string? PairingToken => Agent.Options.PairingToken;

    /// <summary>Class names newly referenced by the live tree, reported after a frame.</summary>
    public event Action<IReadOnlyList<string>>? ClassesReferenced;

    /// <summary>Class names no longer referenced by the live tree, reported after a frame.</summary>
    public event Action<IReadOnlyList<string>>? ClassesUnreferenced;

    /// <summary>Whether the overlay draws anything (a highlight, the pick hover, rulers...).</summary>
    public bool HasOverlay => !_disposed && _overlay.HasContent;

    /// <summary>Changes whenever the overlay's content does.</summary>
    public int OverlayVersion => _overlay.Version;

    /// <summary>The frame with the overlay drawn over it.</summary>
    public DisplayList Compose(DisplayList frame)
    {
        using var dc = new DrawingContext(64);
        dc.DrawDisplayList(frame);
        _overlay.Paint(dc);
        return dc.Finish();
    }

    /// <summary>
    /// While the inspect mode picks, the pointer belongs to DevTools: moving hovers the element
    /// under it, a press picks that element and ends the mode. Otherwise the pointer passes on.
    /// </summary>
    public bool HandlePointer(in RawPointerEvent e)
    {
        if (_disposed || _overlay.Mode != InspectMode.Pick) return false;
        var id = _tree.GetNodeAt(e.Position, ignorePointerEvents: true);
        var element = id == 0 ? null : _tree.Find(id);
        switch (e.Type)
        {
            case RawPointerEventType.Down:
                _overlay.SetInspectMode(InspectMode.None);
                if (element != null)
                {
                    _overlay.Highlight(element);
                    _overlay.NotifyNodePicked(id);
                }
                break;
            case RawPointerEventType.Leave:
                _overlay.SetPickHover(null);
                break;
            default:
                _overlay.SetPickHover(element);
                break;
        }
        return true;
    }

    /// <summary>Escape cancels the inspect mode; other keys, and any key outside it, pass on.</summary>
    public bool HandleKey(in RawKeyEvent e)
    {
        if (_disposed || _overlay.Mode != InspectMode.Pick || e.Key != PhysicalKey.Escape) return false;
        if (e.Type == RawKeyEventType.Down)
        {
            _overlay.SetInspectMode(InspectMode.None);
            _overlay.NotifyInspectModeCanceled();
        }
        return true;
    }

    /// <summary>
    /// Per-frame work on the UI thread: the target's geometry, the frame and layout-pass
    /// notifications, class candidates, then the agent's coalesced events.
    /// </summary>
    public void AfterFrame()
    {
        if (_disposed) return;
        Target.Size = _host.Window.ClientSize;
        Target.Scale = (float)_host.Pipeline.Scale;
        var frame = _host.LastFrame;
        if (Agent.Perf.IsEnabled) Agent.Perf.NotifyFrame(Target, _perf.CaptureFrame());
        if (Agent.Layout.IsEnabled)
        {
            var p = frame.Pipeline;
            Agent.Layout.NotifyLayoutPass(Target, frame.Frame, p.LayoutMs, p.LayoutRan,
                p.LayoutRan ? _host.Pipeline.LastLayoutNodeCount : 0);
        }
        _classes.Flush();
        Agent.FlushFrame();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _host.Root.RemoveObserver(_classes);
        Agent.RemoveTarget(Target.Id);
        Agent.Dispose();
        _server.Dispose();
        _overlay.Dispose();
        _render.Dispose();
        _styles.Dispose();
        _tree.Dispose();
    }
}
