/*
 * Runs a headless live preview of one user component: a compiled assembly, from a file or from raw
 * bytes, is loaded into a collectible load context, a preview variant is mounted in a headless
 * window, and each call returns the rendered frame as PNG with its size, scale, damage rectangle,
 * CSS cursor and any pending error. The load methods resolve the component type and hand off to
 * MountComponentType, which applies the variant's environment and mounts the tree inside an error
 * boundary. Input handlers move a manual UI clock by the real time between events, forward raw
 * events to the window and render. Inspection walks the live element tree, and hot-reload patches
 * are passed to the agent client. The error boundary, the root's UnhandledError event and
 * preview-host failures all write one shared error field, which the next RenderFrame reports and
 * then clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using JalleDor.Graphics;
using JalleDor.Headless;
using JalleDor.Imaging;
using JalleDor.Platform;
using JalleDor.Render;
using JalleDor.Text;
using JalleDor.Text.Testing;
using JalleDor.UI;
using JalleDor.UI.HotReload;
using JalleDor.PreviewWorker;
using JalleDor.HotReload.Agent;

namespace JalleDor.PreviewWorker;

/// <summary>
/// Keeps the same platform, window, renderer, text engine and UI host for its whole lifetime;
/// between loads only the user assembly, its load context and the mounted component are replaced,
/// and Dispose tears down all of them.
/// </summary>
public sealed class PreviewSession : IDisposable
{
    private readonly HeadlessPlatform _platform;
    private readonly HeadlessWindow _window;
    /// <summary>
    /// Becomes the root's clock in the constructor, so animation time moves only when StepAnimation
    /// or an input handler advances it, never by itself between calls.
    /// </summary>
    private readonly ManualUIClock _clock = new();
    /// <summary>
    /// Used only to measure the real gap between input events for AdvanceClockForInput.
    /// </summary>
    private readonly Stopwatch _wallClock = Stopwatch.StartNew();
    private readonly SoftwareRenderBackend _renderer;
    private readonly TextEngine _textEngine;
    private readonly UIHost _host;

    // Wall-clock timestamp (milliseconds) of the last input event. Each input event
    // advances the UI clock by the time elapsed since then, keeping animations in step
    // with the event cadence from the renderer process.
    private long _lastInputWallMs;

    /// <summary>
    /// Stays null when the test text engine is used, either on request or after a failed setup, and
    /// then font folders next to user assemblies are not registered.
    /// </summary>
    private readonly FontCollection _fontCollection;
    private CollectibleUserAssemblyContext _userAlc;
    private Assembly _userAssembly;
    /// <summary>
    /// Full path, last-write ticks and length together identify the loaded file;
    /// LoadAssemblyAndMount reuses the loaded assembly only when all three match, and a standalone
    /// load clears the path so the next file load always reloads.
    /// </summary>
    private string _loadedAssemblyPath;
    private long _loadedAssemblyTicks;
    private long _loadedAssemblyLength;
    /// <summary>
    /// Stays set even when a factory variant returns a plain node, so IsMounted can be true while
    /// _mountedComponent is null and GetProps returns nothing.
    /// </summary>
    private Type _componentType;
    private JalleDor.UI.Component _mountedComponent;
    private string _activeVariantId;
    /// <summary>
    /// Holds at most one message, so a later error overwrites an earlier one that has not been
    /// reported yet.
    /// </summary>
    private string _lastUnhandledError;
    /// <summary>
    /// Stops only input events from moving the clock; StepAnimation still advances it.
    /// </summary>
    private bool _animationsPaused;

    /// <summary>
    /// Width and height below 64 are raised to 64. The scale is clamped to 0.5–4.0 and applied
    /// through a second Resize only when it differs from 1 by more than 0.001, so a scale of 8
    /// gives 4.0 and 1.0004 is ignored.
    /// </summary>
    public PreviewSession(int width = 640, int height = 420, double scale = 1.0, bool useTestTextEngine = false)
    {
        // These AppContext switches are process-wide and are set before any host object is built;
        // nothing in this class turns them off again.
        AppContext.SetSwitch("JalleDor.UI.HotReload.Enabled", true);
        AppContext.SetSwitch("JalleDor.UI.DesignMode", true);

        _platform = new HeadlessPlatform();
        _window = (HeadlessWindow)_platform.CreateWindow(new WindowOptions
        {
            Size = new JalleDor.Foundation.Size(Math.Max(64, width), Math.Max(64, height)),
            Title = "JalleDor Live Preview",
        });
        if (Math.Abs(scale - 1.0) > 0.001)
        {
            _window.Resize(new JalleDor.Foundation.Size(Math.Max(64, width), Math.Max(64, height)), Math.Clamp(scale, 0.5, 4.0));
        }

        _renderer = new SoftwareRenderBackend();
        _textEngine = CreateTextEngine(useTestTextEngine, out _fontCollection);
        _host = new UIHost(_window, _renderer, _textEngine, _platform.Dispatcher, _platform.GetService<PlatformSettings>());
        // Replacing the root clock with the manual clock is what lets StepAnimation and the input
        // handlers control animation time.
        _host.Root.Clock = _clock;
        _host.ClearColor = new JalleDor.Foundation.Color(1f, 1f, 1f, 1f);
        // Only the message is kept; it waits for the next RenderFrame.
        _host.Root.UnhandledError += ex => _lastUnhandledError = ex.Exception.Message;
        JalleDor.Themes.Fluent.FluentThemeHostExtensions.UseFluentTheme(_host);
        // The window is shown before any component is mounted, so the first frames render only the
        // white clear color.
        _window.Show();
    }

    public UIHost Host => _host;
    public HeadlessWindow Window => _window;
    public HeadlessPlatform Platform => _platform;
    public bool IsMounted => _mountedComponent != null || _componentType != null;

    #region Lifecycle

    /// <summary>
    /// Throws FileNotFoundException for a blank or missing path. The assembly is reloaded only when
    /// the full path (case-insensitive), write time or length changed; otherwise the loaded
    /// assembly is reused and only the type lookup and mount run again. Fonts and themes are set up
    /// only on a reload.
    /// </summary>
    public IReadOnlyList<PreviewVariantDescriptor> LoadAssemblyAndMount(string assemblyPath, string componentTypeName, string variantId = null)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath) || !System.IO.File.Exists(assemblyPath))
            throw new FileNotFoundException("Target assembly not found. Build the project once to enable live preview.", assemblyPath);

        var fullPath = Path.GetFullPath(assemblyPath);
        var fi = new FileInfo(fullPath);
        var ticks = fi.LastWriteTimeUtc.Ticks;
        var len = fi.Length;

        if (_userAssembly == null ||
            !string.Equals(_loadedAssemblyPath, fullPath, StringComparison.OrdinalIgnoreCase) ||
            _loadedAssemblyTicks != ticks ||
            _loadedAssemblyLength != len)
        {
            // Unloading first detaches the old tree and drops its hot-reload state before the new
            // context exists.
            UnloadUserAssembly();
            _userAlc = new CollectibleUserAssemblyContext(fullPath);
            // Loading from an in-memory copy instead of from the path means the loader keeps no
            // handle on the file, so the project can be rebuilt while the preview runs.
            var dllBytes = File.ReadAllBytes(fullPath);
            var pdbPath = Path.ChangeExtension(fullPath, ".pdb");
            // A missing .pdb is allowed; the assembly then loads without symbols.
            byte[] pdbBytes = File.Exists(pdbPath) ? File.ReadAllBytes(pdbPath) : null;
            using var dllStream = new MemoryStream(dllBytes, writable: false);
            using var pdbStream = pdbBytes != null ? new MemoryStream(pdbBytes, writable: false) : null;
            _userAssembly = pdbStream != null ? _userAlc.LoadFromStream(dllStream, pdbStream) : _userAlc.LoadFromStream(dllStream);
            _loadedAssemblyPath = fullPath;
            _loadedAssemblyTicks = ticks;
            _loadedAssemblyLength = len;

            // Auto-register fonts bundled alongside the assembly.
            RegisterFontsFromDirectory(Path.Combine(Path.GetDirectoryName(fullPath) ?? string.Empty, "Fonts"));

            // Initialize App class (for theme registration, etc.)
            InitializeUserAssemblyThemes(_userAssembly, _userAlc);
        }

        // An exact full-name match comes first; if it misses, the first Component-derived type
        // whose simple name matches (ordinal, in GetTypes order) is used. SafeGetTypes lets this
        // fallback work on assemblies whose types load only in part.
        _componentType = _userAssembly.GetType(componentTypeName, throwOnError: false)
            ?? SafeGetTypes(_userAssembly).FirstOrDefault(t => string.Equals(t.Name, componentTypeName, StringComparison.Ordinal) && typeof(JalleDor.UI.Component).IsAssignableFrom(t));
        if (_componentType == null)
            throw new InvalidOperationException($"Component type '{componentTypeName}' was not found in '{Path.GetFileName(fullPath)}'.");

        return MountComponentType(_componentType, variantId);
    }

    /// <summary>
    /// Always unloads and reloads, with no caching by content. An empty pdb array counts as no
    /// symbols, fonts are registered only when a probe directory is given, and Application theme
    /// setup is not run here.
    /// </summary>
    public IReadOnlyList<PreviewVariantDescriptor> LoadStandaloneBytesAndMount(byte[] dllBytes, byte[] pdbBytes, string componentTypeName, string variantId = null, string probeDirectory = null)
    {
        if (dllBytes == null || dllBytes.Length == 0)
            throw new ArgumentException("Standalone assembly bytes must not be empty.", nameof(dllBytes));

        // Unloading runs before the synthetic path is built, so a failure later in this method
        // leaves no user assembly loaded.
        UnloadUserAssembly();
        // Provide a synthetic path so the collectible context can resolve sibling assemblies via probe.
        var synthPath = !string.IsNullOrWhiteSpace(probeDirectory)
            ? System.IO.Path.Combine(probeDirectory, "standalone.dll")
            : System.IO.Path.Combine(AppContext.BaseDirectory, "standalone.dll");
        _userAlc = new CollectibleUserAssemblyContext(synthPath);
        using var dllStream = new MemoryStream(dllBytes, writable: false);
        using var pdbStream = pdbBytes != null && pdbBytes.Length > 0 ? new MemoryStream(pdbBytes, writable: false) : null;
        _userAssembly = pdbStream != null ? _userAlc.LoadFromStream(dllStream, pdbStream) : _userAlc.LoadFromStream(dllStream);
        // Clearing the path makes the next LoadAssemblyAndMount take the reload branch for any
        // file, because a null path never equals a full path.
        _loadedAssemblyPath = null;

        if (!string.IsNullOrWhiteSpace(probeDirectory))
            RegisterFontsFromDirectory(System.IO.Path.Combine(probeDirectory, "Fonts"));

        // If the name misses, the first non-abstract Component type in the assembly is used
        // whatever its name, which is looser than the simple-name fallback for files.
        _componentType = _userAssembly.GetType(componentTypeName, throwOnError: false)
            ?? _userAssembly.GetTypes().FirstOrDefault(t => typeof(JalleDor.UI.Component).IsAssignableFrom(t) && !t.IsAbstract);

        if (_componentType == null)
            throw new InvalidOperationException($"Standalone component type '{componentTypeName}' not found.");

        return MountComponentType(_componentType, variantId);
    }

    /// <summary>
    /// Picks the variant whose id matches variantId (ordinal); an empty id or an id with no match
    /// selects the first variant. The environment is applied, the root node is built, optionally
    /// wrapped by the assembly's preview host, mounted and run for one frame. All discovered
    /// descriptors are returned so the caller can offer the other variants.
    /// </summary>
    public IReadOnlyList<PreviewVariantDescriptor> MountComponentType(Type componentType, string variantId = null)
    {
        _componentType = componentType ?? throw new ArgumentNullException(nameof(componentType));
        _lastUnhandledError = null;

        var discovered = DiscoverVariants(componentType);
        var variant = !string.IsNullOrEmpty(variantId)
            ? discovered.FirstOrDefault(v => string.Equals(v.Descriptor.Id, variantId, StringComparison.Ordinal))
            : discovered.FirstOrDefault();
        // The list holds value tuples, so a FirstOrDefault miss yields a tuple with a null
        // Descriptor; DiscoverVariants always returns at least one entry, so index 0 exists.
        if (variant.Descriptor == null) variant = discovered[0];
        _activeVariantId = variant.Descriptor.Id;

        // Font scale and text direction are passed as null, so they keep whatever the last
        // ApplyEnvironment call set; the frame that call renders is discarded.
        ApplyEnvironment(variant.Descriptor.Width, variant.Descriptor.Height, variant.Descriptor.Scale,
            variant.Descriptor.Dark, variant.Descriptor.HighContrast, variant.Descriptor.ReducedMotion,
            null, null);

        JalleDor.UI.Node rawRoot;
        // A factory is a static parameterless method; a null or non-Node result becomes an empty
        // Div, and props are editable only when the returned node is itself a Component.
        if (variant.Factory != null)
        {
            rawRoot = variant.Factory.Invoke(null, null) as JalleDor.UI.Node ?? new JalleDor.UI.Div();
            _mountedComponent = rawRoot as JalleDor.UI.Component;
        }
        else
        {
            // Needs a parameterless constructor; Activator throws otherwise, and that exception
            // leaves this method.
            var instance = Activator.CreateInstance(componentType);
            _mountedComponent = instance as JalleDor.UI.Component;
            rawRoot = (JalleDor.UI.Node)_mountedComponent ?? new JalleDor.UI.Div();
        }

        // Runs after the error field was cleared, so a preview-host failure is still reported by
        // the next RenderFrame.
        var host = ApplyAssemblyPreviewHost(componentType.Assembly, rawRoot);

        // Errors thrown while rendering the tree show the fallback box, and their message is
        // reported once by the next RenderFrame. A new key makes each mount a new boundary, so an
        // earlier mount's error is not kept.
        _host.Mount(new ErrorBoundary
        {
            Key = new object(),
            Fallback = ex =>
            {
                // Records the message as well as drawing the red box, so the caller gets both the
                // image and the text.
                _lastUnhandledError = ex.Message;
                return new Div
                {
                    Style = "padding: 16px; background: #fee2e2; color: #991b1b; border-radius: 8px;",
                    Children = new NodeList { new JalleDor.UI.Text { Content = "Preview Error: " + ex.Message } }
                };
            },
            Children = new NodeList { host }
        });
        // One platform frame lays out and paints the new tree, but no PNG is produced here;
        // callers get pixels from a later RenderFrame.
        _platform.RunFrame();
        return discovered.Select(v => v.Descriptor).ToList();
    }

    #endregion

    #region Properties + Editor

    /// <summary>
    /// Lists public instance properties that are both readable and writable and have no indexer,
    /// skipping those declared directly on Node or Component. Only string, bool, int, double and
    /// enum types are listed, so a nullable int is left out. A getter that throws gives a null
    /// value instead of failing the whole list.
    /// </summary>
    public IReadOnlyList<PreviewPropDescriptor> GetProps()
    {
        if (_mountedComponent is null) return Array.Empty<PreviewPropDescriptor>();
        var list = new List<PreviewPropDescriptor>();
        foreach (var prop in _mountedComponent.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || !prop.CanWrite) continue;
            if (prop.GetIndexParameters().Length > 0) continue;
            if (prop.DeclaringType == typeof(JalleDor.UI.Node) || prop.DeclaringType == typeof(JalleDor.UI.Component)) continue;
            var type = prop.PropertyType;
            if (type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(double) || type.IsEnum)
            {
                object value = null;
                try { value = prop.GetValue(_mountedComponent); } catch { }
                list.Add(new PreviewPropDescriptor(prop.Name, type.Name, value?.ToString()));
            }
        }
        return list;
    }

    /// <summary>
    /// An unknown or read-only property name changes nothing and just renders the current state.
    /// Bad input falls back through ConvertPropValue: "abc" for an int property stores 0, and "yes"
    /// for a bool stores false.
    /// </summary>
    public PreviewFrameOutput SetProp(string name, string rawValue)
    {
        if (_mountedComponent is null) return RenderFrame();
        var prop = _mountedComponent.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (prop is null || !prop.CanWrite) return RenderFrame();

        var converted = ConvertPropValue(prop.PropertyType, rawValue);
        prop.SetValue(_mountedComponent, converted);
        // A metadata update for the component's type is signalled after the setter and before the
        // frame is rendered.
        HotReloadManager.NotifyMetadataUpdated(new[] { _mountedComponent.GetType() });
        return RenderFrame();
    }

    /// <summary>
    /// Each null argument leaves that setting unchanged. Width and height take effect only when
    /// both are given and are clamped to 64–3840 and 64–2160; scale is clamped to 0.5–4.0 and falls
    /// back to the current render scale. For example width 5000, height 30 and a null scale give
    /// 3840×64 at the current scale. A scale without a size keeps the current client size.
    /// </summary>
    public PreviewFrameOutput ApplyEnvironment(int? width, int? height, double? scale, bool? dark, bool? highContrast, bool? reducedMotion, double? fontScale, bool? rtl)
    {
        if (width.HasValue && height.HasValue)
        {
            _window.Resize(new JalleDor.Foundation.Size(Math.Clamp(width.Value, 64, 3840), Math.Clamp(height.Value, 64, 2160)), Math.Clamp(scale ?? _window.RenderScale, 0.5, 4.0));
        }
        else if (scale.HasValue)
        {
            _window.Resize(_window.ClientSize, Math.Clamp(scale.Value, 0.5, 4.0));
        }

        if (dark.HasValue)
        {
            // The platform preference, the Fluent palette, the root attribute and the clear color
            // are all switched together, so the theme and the background behind the page stay in
            // step.
            _platform.AppearancePreference.PrefersDark = dark.Value;
            // Re-seed Fluent token palette at the root so descendant component
            // styles re-resolve (otherwise tokens were cached as Color literals).
            JalleDor.Themes.Fluent.FluentTheme.SetVariant(_host.Root, dark.Value ? JalleDor.Themes.Fluent.FluentThemeVariant.Dark : JalleDor.Themes.Fluent.FluentThemeVariant.Light);
            // Light mode removes the override (null) instead of setting "light".
            _host.Root.RootElement.SetAttributeOverride("data-aw-theme", dark.Value ? "dark" : null);
            _host.ClearColor = dark.Value
                ? new JalleDor.Foundation.Color(0.09f, 0.09f, 0.11f, 1f)
                : new JalleDor.Foundation.Color(1f, 1f, 1f, 1f);
        }

        if (highContrast.HasValue)
        {
            _platform.HeadlessSettings.SetHighContrast(highContrast.Value);
        }

        if (reducedMotion.HasValue)
        {
            _platform.ReducedMotionPreference.PrefersReducedMotion = reducedMotion.Value;
        }

        if (fontScale.HasValue)
        {
            // Font scale is clamped to 0.5–3.0, so 5 becomes 3.
            _host.SetRootFontScale(Math.Clamp(fontScale.Value, 0.5, 3.0));
        }

        if (rtl.HasValue)
        {
            // Unlike the theme attribute, dir is always set explicitly, to "ltr" as well as "rtl",
            // and is never removed.
            _host.Root.RootElement.SetAttributeOverride("dir", rtl.Value ? "rtl" : "ltr");
        }

        return RenderFrame();
    }

    /// <summary>
    /// Negative deltas count as 0, so the clock never moves backwards; this works even while
    /// animations are paused for input.
    /// </summary>
    public PreviewFrameOutput StepAnimation(double deltaMs)
    {
        _clock.Advance(TimeSpan.FromMilliseconds(Math.Max(0, deltaMs)));
        return RenderFrame();
    }

    public void SetAnimationsPaused(bool paused)
    {
        _animationsPaused = paused;
    }

    /// <summary>
    /// The step is clamped to 1–5000 ms: two events in the same millisecond still move time by 1
    /// ms, and a 20-second idle gap counts as 5 s. The first event measures from session creation,
    /// because the last-input time starts at 0. While paused the timestamp is not updated, so the
    /// first event after resuming gets the paused gap, capped at 5000 ms.
    /// </summary>
    private void AdvanceClockForInput()
    {
        if (_animationsPaused) return;
        var now = _wallClock.ElapsedMilliseconds;
        var delta = Math.Clamp(now - _lastInputWallMs, 1, 5000);
        _lastInputWallMs = now;
        _clock.Advance(TimeSpan.FromMilliseconds(delta));
    }

    #endregion

    #region Input

    private static KeyModifiers BuildModifiers(bool shift, bool ctrl, bool alt, bool meta)
    {
        var mods = KeyModifiers.None;
        if (shift) mods |= KeyModifiers.Shift;
        if (ctrl) mods |= KeyModifiers.Control;
        if (alt) mods |= KeyModifiers.Alt;
        if (meta) mods |= KeyModifiers.Meta;
        return mods;
    }

    /// <summary>
    /// Unknown kind strings are treated as a move. Button 0, 1 and 2 map to left, middle and right;
    /// any other value means no changed button. Every event uses pointer id 1 with mouse type and
    /// is stamped with the clock time after it has been advanced.
    /// </summary>
    public PreviewFrameOutput HandlePointer(string kind, double x, double y, int button, int buttons, bool shift = false, bool ctrl = false, bool alt = false, bool meta = false)
    {
        AdvanceClockForInput();
        var position = new JalleDor.Foundation.Point((float)x, (float)y);
        var rawKind = kind switch
        {
            "down" => RawPointerEventType.Down,
            "up" => RawPointerEventType.Up,
            "leave" => RawPointerEventType.Leave,
            "enter" => RawPointerEventType.Enter,
            _ => RawPointerEventType.Move,
        };
        var changedButton = button switch
        {
            0 => PointerButtons.Left,
            1 => PointerButtons.Middle,
            2 => PointerButtons.Right,
            _ => PointerButtons.None,
        };
        // Only the low 8 bits of the mask are kept, so 257 becomes 1. Its bits are read directly
        // as PointerButtons flags.
        var allButtons = (PointerButtons)(byte)buttons;
        var modifiers = BuildModifiers(shift, ctrl, alt, meta);
        var raw = new RawPointerEvent(rawKind, PointerType.Mouse, 1, position, changedButton, allButtons, modifiers, _clock.Now);
        _window.SendPointer(in raw);
        return RenderFrame();
    }

    public PreviewFrameOutput HandleWheel(double x, double y, double deltaY, double deltaX, bool shift = false, bool ctrl = false, bool alt = false, bool meta = false)
    {
        AdvanceClockForInput();
        var modifiers = BuildModifiers(shift, ctrl, alt, meta);
        // A wheel delta of 120 counts as one notch, so deltaY 240 scrolls two notches and -60
        // scrolls half a notch back. Vertical is passed before horizontal, in the same order as
        // this method's parameters.
        _window.WheelNotches(new JalleDor.Foundation.Point((float)x, (float)y), (float)(deltaY / 120.0), (float)(deltaX / 120.0), modifiers);
        return RenderFrame();
    }

    /// <summary>
    /// Null or empty text sends nothing, but the clock still advances and a frame is still
    /// rendered.
    /// </summary>
    public PreviewFrameOutput HandleTextInput(string text)
    {
        AdvanceClockForInput();
        if (!string.IsNullOrEmpty(text))
        {
            _window.TypeText(text);
        }
        return RenderFrame();
    }

    /// <summary>
    /// Any kind other than "up" is sent as a key press. Names that MapPhysicalKey does not know
    /// send no event, though the clock still advances; the original key name travels with the
    /// event.
    /// </summary>
    public PreviewFrameOutput HandleKey(string kind, string keyName, bool shift, bool ctrl, bool alt, bool meta)
    {
        AdvanceClockForInput();
        var modifiers = BuildModifiers(shift, ctrl, alt, meta);
        var physical = MapPhysicalKey(keyName);
        if (physical != PhysicalKey.Unknown)
        {
            var rawKind = kind == "up" ? RawKeyEventType.Up : RawKeyEventType.Down;
            var raw = new RawKeyEvent(rawKind, physical, modifiers, false, 0, _clock.Now, keyName);
            _window.SendKey(in raw);
        }
        return RenderFrame();
    }

    #endregion

    #region Inspect

    /// <summary>
    /// Hit-tests in the pipeline's coordinates. A miss returns a result with Found false and every
    /// number zero, the same shape HighlightElement uses for no match.
    /// </summary>
    public PreviewInspectResult InspectAt(double x, double y)
    {
        var pipeline = _host.Pipeline;
        var hit = pipeline.HitTest(new JalleDor.Foundation.Point((float)x, (float)y));
        if (hit == null)
            return new PreviewInspectResult(false, null, null, null, null, 0, 0, 0, 0, null, null, null, 0, 0, 0, 0, 0, 0, 0, 0, null);

        return BuildInspectResult(hit);
    }

    /// <summary>
    /// DevTools-style selection: locate an element by id, or by tag / component
    /// name and the first given class, rather than by a point hit-test.
    /// </summary>
    public PreviewInspectResult HighlightElement(string tag, string id, string className, int occurrenceIndex = 0)
    {
        // No root element, meaning nothing has been mounted, is reported as not found.
        var root = _host.Root.RootElement;
        if (root == null)
            return new PreviewInspectResult(false, null, null, null, null, 0, 0, 0, 0, null, null, null, 0, 0, 0, 0, 0, 0, 0, 0, null);

        // 1. Exact id wins first.
        if (!string.IsNullOrEmpty(id))
        {
            // The first element in depth-first pre-order whose id matches wins, even if it has no
            // size; with no id match the tag and class search runs.
            var byId = FindElement(root, e => string.Equals(e.Id, id, StringComparison.Ordinal));
            if (byId != null) return BuildInspectResult(byId);
        }

        // 2. Tag + class matching, limited to elements with a non-empty box.
        var matches = new List<Element>();
        // A tag matches the element tag or the owning component's type name, both
        // case-insensitive. Only the first class in className is checked, elements owned by the
        // error boundary itself are skipped, and an element is kept when its width or its height
        // is above zero.
        CollectElements(root, e =>
        {
            if (e.Owner is JalleDor.UI.ErrorBoundary) return false;

            if (!string.IsNullOrEmpty(tag) &&
                !string.Equals(e.Tag, tag, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(e.Owner?.GetType().Name, tag, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.IsNullOrEmpty(className))
            {
                var primary = className.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                if (!string.IsNullOrEmpty(primary) && !e.Classes.Contains(primary))
                    return false;
            }

            var rect = e.GetBoundingClientRect();
            return rect.Width > 0 || rect.Height > 0;
        }, matches);

        // This second pass runs only when the first found nothing and a tag was given; it drops
        // the class, size and error-boundary filters and matches on tag alone.
        if (matches.Count == 0 && !string.IsNullOrEmpty(tag))
            CollectElements(root, e => string.Equals(e.Tag, tag, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Owner?.GetType().Name, tag, StringComparison.OrdinalIgnoreCase), matches);

        if (matches.Count == 0)
            return new PreviewInspectResult(false, null, null, null, null, 0, 0, 0, 0, null, null, null, 0, 0, 0, 0, 0, 0, 0, 0, null);

        // Matches are in document pre-order, and an out-of-range index is clamped: with 3 matches
        // an index of 7 selects the last one and -1 selects the first.
        var index = Math.Clamp(occurrenceIndex, 0, matches.Count - 1);
        return BuildInspectResult(matches[index]);
    }

    /// <summary>
    /// The root is depth 0, and nodes at maxDepth are returned with an empty child list, so the
    /// default of 16 shows 17 levels at most.
    /// </summary>
    public PreviewVisualNode GetVisualTree(int maxDepth = 16)
    {
        var root = _host.Root.RootElement;
        return root == null ? null : BuildVisualNode(root, 0, maxDepth);
    }

    private static PreviewVisualNode BuildVisualNode(Element el, int depth, int maxDepth)
    {
        var rect = el.GetBoundingClientRect();
        var owner = el.Owner;
        var children = new List<PreviewVisualNode>();
        if (depth < maxDepth)
        {
            foreach (var child in el.Children)
            {
                // Whitespace-only text nodes are left out, so formatting text between tags does
                // not clutter the tree.
                if (child is TextNodeElement tn && string.IsNullOrWhiteSpace(tn.Text))
                    continue;
                children.Add(BuildVisualNode(child, depth + 1, maxDepth));
            }
        }
        
        return new PreviewVisualNode(
            el.Tag, el.Id, el.Classes.Count > 0 ? string.Join(" ", el.Classes) : string.Empty,
            owner?.GetType().Name, owner?.GetType().GetCustomAttribute<ComponentSourceAttribute>()?.Path,
            rect.X, rect.Y, rect.Width, rect.Height, children);
    }

    /// <summary>
    /// Margins count only when they are a length or percentage, so auto gives 0. Percentage margins
    /// and padding are resolved against this element's own bounding width: 10% on a 200-wide box
    /// gives 20. Text preview comes from text elements or text nodes only.
    /// </summary>
    private static PreviewInspectResult BuildInspectResult(Element hit)
    {
        var rect = hit.GetBoundingClientRect();
        var owner = hit.Owner;
        var ownerName = owner?.GetType().Name;
        var src = owner?.GetType().GetCustomAttribute<ComponentSourceAttribute>()?.Path;
        var cls = hit.Classes.Count > 0 ? string.Join(" ", hit.Classes) : string.Empty;
        var cs = hit.ComputedStyle;
        var w = rect.Width > 0 ? rect.Width : 0f;
        var marginTop = cs is not null && cs.MarginTop.IsLengthPercentage ? cs.MarginTop.Value.Resolve(w) : 0f;
        var marginRight = cs is not null && cs.MarginRight.IsLengthPercentage ? cs.MarginRight.Value.Resolve(w) : 0f;
        var marginBottom = cs is not null && cs.MarginBottom.IsLengthPercentage ? cs.MarginBottom.Value.Resolve(w) : 0f;
        var marginLeft = cs is not null && cs.MarginLeft.IsLengthPercentage ? cs.MarginLeft.Value.Resolve(w) : 0f;
        var paddingTop = cs is not null ? cs.PaddingTop.Resolve(w) : 0f;
        var paddingRight = cs is not null ? cs.PaddingRight.Resolve(w) : 0f;
        var paddingBottom = cs is not null ? cs.PaddingBottom.Resolve(w) : 0f;
        var paddingLeft = cs is not null ? cs.PaddingLeft.Resolve(w) : 0f;

        string preview = hit is TextElement text ? text.Content
            : hit is TextNodeElement textNode ? textNode.Text
            : null;
        // Long text is cut to 60 characters plus an ellipsis, so a 75-character string comes back
        // as 61 characters.
        if (preview is not null && preview.Length > 60) preview = preview.Substring(0, 60) + "…";

        return new PreviewInspectResult(
            Found: true,
            Tag: hit.Tag,
            Classes: cls,
            ComponentName: ownerName,
            SourcePath: src,
            X: rect.X,
            Y: rect.Y,
            Width: rect.Width,
            Height: rect.Height,
            Display: cs?.Display.ToString(),
            Background: cs?.BackgroundColor.ToString(),
            Id: hit.Id,
            MarginTop: marginTop,
            MarginRight: marginRight,
            MarginBottom: marginBottom,
            MarginLeft: marginLeft,
            PaddingTop: paddingTop,
            PaddingRight: paddingRight,
            PaddingBottom: paddingBottom,
            PaddingLeft: paddingLeft,
            TextPreview: preview);
    }

    /// <summary>
    /// An assembly-level attribute may name a PreviewHost subtype, which is created with its
    /// parameterless constructor, configures the root and wraps the node; a null wrap keeps the
    /// original node. Any failure is recorded as an error and the unwrapped node is mounted
    /// instead.
    /// </summary>
    private JalleDor.UI.Node ApplyAssemblyPreviewHost(Assembly asm, JalleDor.UI.Node rootNode)
    {
        try
        {
            var attr = asm.GetCustomAttribute<JalleDorPreviewHostAttribute>();
            if (attr != null && typeof(PreviewHost).IsAssignableFrom(attr.HostType))
            {
                if (Activator.CreateInstance(attr.HostType) is PreviewHost customHost)
                {
                    customHost.ConfigureRoot(_host.Root);
                    return customHost.Wrap(rootNode) ?? rootNode;
                }
            }
        }
        catch (Exception ex)
        {
            _lastUnhandledError = "PreviewHost error: " + ex.Message;
        }
        return rootNode;
    }

    /// <summary>
    /// Searches depth-first in pre-order and stops at the first match, so a parent is preferred to
    /// its children.
    /// </summary>
    private static Element FindElement(Element root, Func<Element, bool> predicate)
    {
        if (predicate(root)) return root;
        foreach (var child in root.Children)
        {
            var found = FindElement(child, predicate);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Appends in pre-order without clearing the list; HighlightElement's second pass relies on the
    /// list still being empty when it runs.
    /// </summary>
    private static void CollectElements(Element root, Func<Element, bool> predicate, List<Element> results)
    {
        if (predicate(root)) results.Add(root);
        foreach (var child in root.Children)
            CollectElements(child, predicate, results);
    }

    #endregion

    #region Hot reload patches

    public PreviewFrameOutput ApplyStylePatch(string key, string css, bool isAppSheet = false, string componentTypeName = null, bool isGlobal = false)
    {
        // The mounted assembly's type: a remount leaves the earlier assemblies' same-named types loaded.
        var componentType = componentTypeName is null ? null : _userAssembly?.GetType(componentTypeName, throwOnError: false);
        // Type stays null when no name is given, no assembly is loaded or the name is not in the
        // mounted assembly.
        HotReloadAgentClient.ApplyStylePatch(key, css, isAppSheet, componentTypeName, isGlobal, componentType);
        return RenderFrame();
    }

    /// <summary>
    /// The target type is looked up in the mounted assembly by full name, and the mounted component
    /// type is used when that lookup misses but its full name matches. The pending error is cleared
    /// before rendering, so the frame reports only errors raised after the patch.
    /// </summary>
    public PreviewFrameOutput ApplyComponentPatch(string targetTypeName, string patchId, byte[] dllBytes, byte[] pdbBytes, string scopedCss, string globalCss, bool overrideStyles)
    {
        Type targetType = _userAssembly?.GetType(targetTypeName, throwOnError: false);
        if (targetType is null
            && _componentType is not null
            && string.Equals(_componentType.FullName, targetTypeName, StringComparison.Ordinal))
        {
            targetType = _componentType;
        }

        var result = HotReloadAgentClient.ApplyComponentPatch(targetTypeName, patchId, dllBytes, pdbBytes, scopedCss, globalCss, overrideStyles, targetType);
        _lastUnhandledError = null;
        var frame = RenderFrame();
        // A failed patch puts its own error on the frame, replacing any render error from the same
        // frame.
        return result.Ok ? frame : frame with { Error = result.Error };
    }

    #endregion

    #region Render

    /// <summary>
    /// Runs a platform frame, then encodes the framebuffer as PNG, or an empty array when there is
    /// none, in which case the size comes from the client size. The pending error is read and
    /// cleared here, so each error is reported by one frame only. The elapsed time covers both the
    /// frame and the encoding.
    /// </summary>
    public PreviewFrameOutput RenderFrame()
    {
        var sw = Stopwatch.StartNew();
        _platform.RunFrame();
        var fb = _window.Framebuffer;
        var png = fb is not null ? PngCodec.Encode(fb) : Array.Empty<byte>();
        var damage = _host.LastDamage;
        var cursorCss = MapCursorCss(_window.Cursor);
        var err = _lastUnhandledError;
        _lastUnhandledError = null;
        return new PreviewFrameOutput(
            fb?.Width ?? (int)_window.ClientSize.Width,
            fb?.Height ?? (int)_window.ClientSize.Height,
            _window.RenderScale,
            png,
            cursorCss,
            sw.ElapsedMilliseconds,
            damage?.X, damage?.Y, damage?.Width, damage?.Height,
            err);
    }

    #endregion

    #region Internal helpers

    /// <summary>
    /// Each static parameterless method returning a Node type gives one variant per preview
    /// attribute, with the method as its factory; class attributes follow with no factory. The
    /// running count in each id keeps repeats unique: a method Small with two attributes and one
    /// class attribute give "method:Small:0", "method:Small:1" and "class:2". With no attributes a
    /// single "default" variant of 640×420 at scale 1 is returned.
    /// </summary>
    private static List<(PreviewVariantDescriptor Descriptor, MethodInfo Factory)> DiscoverVariants(Type componentType)
    {
        var results = new List<(PreviewVariantDescriptor, MethodInfo)>();

        // Method-based variants
        foreach (var method in componentType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (method.GetParameters().Length != 0) continue;
            if (!typeof(JalleDor.UI.Node).IsAssignableFrom(method.ReturnType)) continue;
            foreach (var attr in method.GetCustomAttributes<JalleDorPreviewAttribute>())
            {
                var name = string.IsNullOrWhiteSpace(attr.Name) ? method.Name : attr.Name;
                var id = $"method:{method.Name}:{results.Count}";
                results.Add((new PreviewVariantDescriptor(id, name, attr.Width, attr.Height, attr.Scale, attr.Dark, attr.HighContrast, attr.ReducedMotion), method));
            }
        }

        // Class-level variants
        foreach (var attr in componentType.GetCustomAttributes<JalleDorPreviewAttribute>())
        {
            var name = string.IsNullOrWhiteSpace(attr.Name) ? componentType.Name : attr.Name;
            var id = $"class:{results.Count}";
            results.Add((new PreviewVariantDescriptor(id, name, attr.Width, attr.Height, attr.Scale, attr.Dark, attr.HighContrast, attr.ReducedMotion), null));
        }

        if (results.Count == 0)
        {
            results.Add((new PreviewVariantDescriptor("default", componentType.Name, 640, 420, 1.0, false, false, false), null));
        }

        return results;
    }

    /// <summary>
    /// Returns the test engine on request. Otherwise it uses system fonts plus a Fonts folder
    /// beside the worker, and any failure falls back to the test engine with a null collection.
    /// </summary>
    private static TextEngine CreateTextEngine(bool useTestEngine, out FontCollection fontCollection)
    {
        fontCollection = null;
        if (useTestEngine)
        {
            return new TestTextEngine();
        }
        try
        {
            fontCollection = new FontCollection() { SystemFonts = SystemFonts.Default };
            var extensionFonts = Path.Combine(AppContext.BaseDirectory, "Fonts");
            RegisterFontsInCollection(fontCollection, extensionFonts);
            return new DefaultTextEngine(fontCollection);
        }
        catch
        {
            return new TestTextEngine();
        }
    }

    private void RegisterFontsFromDirectory(string dir)
    {
        // Does nothing under the test engine, because there is no collection to add to.
        if (_fontCollection is not null) RegisterFontsInCollection(_fontCollection, dir);
    }

    /// <summary>
    /// A missing directory is ignored. The .ttf files are registered before the .otf files, both
    /// searched recursively. A file that fails is skipped, and a failure while listing files ends
    /// the scan silently, keeping what was already registered.
    /// </summary>
    private static void RegisterFontsInCollection(FontCollection fonts, string dir)
    {
        if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
        {
            return;
        }
        try
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(dir, "*.ttf", System.IO.SearchOption.AllDirectories))
            {
                try { fonts.RegisterFile(file); } catch { }
            }
            foreach (var file in System.IO.Directory.EnumerateFiles(dir, "*.otf", System.IO.SearchOption.AllDirectories))
            {
                try { fonts.RegisterFile(file); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// For nullable types an empty string gives null. A null string becomes empty. Numbers parse
    /// with the invariant culture, so "1.5" gives 1.5 while "1,5" fails and gives 0.0, and any
    /// failed parse gives the type's zero. Bool is true only for text bool.TryParse reads as true.
    /// Enums accept names case-insensitively, or numbers. Any other type, or a bad enum name, gives
    /// null.
    /// </summary>
    private static object ConvertPropValue(Type targetType, string raw)
    {
        var underlying = Nullable.GetUnderlyingType(targetType);
        if (underlying != null)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            targetType = underlying;
        }

        if (targetType == typeof(string))
            return raw ?? string.Empty;
        if (targetType == typeof(bool))
            return bool.TryParse(raw, out var b) && b;
        if (targetType == typeof(int))
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        if (targetType == typeof(long))
            return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0L;
        if (targetType == typeof(float))
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
        if (targetType == typeof(double))
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
        if (targetType == typeof(decimal))
            return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 0m;
        if (targetType.IsEnum && !string.IsNullOrEmpty(raw))
        {
            try { return Enum.Parse(targetType, raw, ignoreCase: true); } catch { }
        }
        return null;
    }

    /// <summary>
    /// Any cursor shape not listed here becomes "default".
    /// </summary>
    private static string MapCursorCss(JalleDor.Platform.CursorShape shape) => shape switch
    {
        JalleDor.Platform.CursorShape.Hand => "pointer",
        JalleDor.Platform.CursorShape.IBeam => "text",
        JalleDor.Platform.CursorShape.Crosshair => "crosshair",
        JalleDor.Platform.CursorShape.ResizeVertical => "ns-resize",
        JalleDor.Platform.CursorShape.ResizeHorizontal => "ew-resize",
        JalleDor.Platform.CursorShape.NotAllowed => "not-allowed",
        JalleDor.Platform.CursorShape.Wait => "wait",
        JalleDor.Platform.CursorShape.None => "none",
        _ => "default",
    };

    /// <summary>
    /// Letters and digits are mapped by their offset from KeyA or Digit0, which needs those enum
    /// values to run contiguously; 'c' and 'C' both give KeyA + 2. Shifted symbols share a key with
    /// their unshifted pair, so '?' and '/' both give Slash. Longer names accept DOM names and
    /// alternative spellings, and anything unknown gives Unknown.
    /// </summary>
    private static PhysicalKey MapPhysicalKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return PhysicalKey.Unknown;
        if (key.Length == 1)
        {
            var c = key[0];
            if (c >= 'a' && c <= 'z') return (PhysicalKey)((ushort)PhysicalKey.KeyA + (c - 'a'));
            if (c >= 'A' && c <= 'Z') return (PhysicalKey)((ushort)PhysicalKey.KeyA + (c - 'A'));
            if (c >= '0' && c <= '9') return (PhysicalKey)((ushort)PhysicalKey.Digit0 + (c - '0'));
            return c switch
            {
                ' ' => PhysicalKey.Space,
                '-' or '_' => PhysicalKey.Minus,
                '+' or '=' => PhysicalKey.Equal,
                '[' or '{' => PhysicalKey.BracketLeft,
                ']' or '}' => PhysicalKey.BracketRight,
                '\\' or '|' => PhysicalKey.Backslash,
                ':' or ';' => PhysicalKey.Semicolon,
                '"' or '\'' => PhysicalKey.Quote,
                '`' or '~' => PhysicalKey.Backquote,
                ',' or '<' => PhysicalKey.Comma,
                '.' or '>' => PhysicalKey.Period,
                '/' or '?' => PhysicalKey.Slash,
                _ => PhysicalKey.Unknown,
            };
        }
        return key switch
        {
            "Enter" or "Return" => PhysicalKey.Enter,
            "Backspace" or "Back" => PhysicalKey.Backspace,
            "Tab" => PhysicalKey.Tab,
            "Escape" => PhysicalKey.Escape,
            "Space" => PhysicalKey.Space,
            "ArrowLeft" or "Left" => PhysicalKey.ArrowLeft,
            "ArrowRight" or "Right" => PhysicalKey.ArrowRight,
            "ArrowUp" or "Up" => PhysicalKey.ArrowUp,
            "ArrowDown" or "Down" => PhysicalKey.ArrowDown,
            "Delete" => PhysicalKey.Delete,
            "Insert" => PhysicalKey.Insert,
            "Home" => PhysicalKey.Home,
            "End" => PhysicalKey.End,
            "Prior" or "PageUp" => PhysicalKey.PageUp,
            "Next" or "PageDown" => PhysicalKey.PageDown,
            "Shift" or "ShiftLeft" => PhysicalKey.ShiftLeft,
            "ShiftRight" => PhysicalKey.ShiftRight,
            "Control" or "ControlLeft" => PhysicalKey.ControlLeft,
            "ControlRight" => PhysicalKey.ControlRight,
            "Alt" or "AltLeft" => PhysicalKey.AltLeft,
            "AltRight" => PhysicalKey.AltRight,
            "Meta" or "MetaLeft" => PhysicalKey.MetaLeft,
            "MetaRight" => PhysicalKey.MetaRight,
            "F1" => PhysicalKey.F1,
            "F2" => PhysicalKey.F2,
            "F3" => PhysicalKey.F3,
            "F4" => PhysicalKey.F4,
            "F5" => PhysicalKey.F5,
            "F6" => PhysicalKey.F6,
            "F7" => PhysicalKey.F7,
            "F8" => PhysicalKey.F8,
            "F9" => PhysicalKey.F9,
            "F10" => PhysicalKey.F10,
            "F11" => PhysicalKey.F11,
            "F12" => PhysicalKey.F12,
            _ => PhysicalKey.Unknown,
        };
    }

    /// <summary>
    /// When some types fail to load, the types that did load are returned instead of throwing.
    /// </summary>
    private static Type[] SafeGetTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
    }

    /// <summary>
    /// Calls ShadcnTheme.Register() when the user assembly references JalleDor.Shadcn, then
    /// constructs the first non-abstract Application subclass with a public parameterless
    /// constructor and calls Initialize on it. Every failure is swallowed, so a broken theme setup
    /// never blocks the mount.
    /// </summary>
    private static void InitializeUserAssemblyThemes(Assembly userAssembly, CollectibleUserAssemblyContext alc)
    {
        // Explicitly invoke theme registration from the JalleDor.Shadcn dependency when the
        // user assembly references it (so we get a fresh public API call even when
        // the library is already loaded in the default context).
        try
        {
            foreach (var refName in userAssembly.GetReferencedAssemblies())
            {
                if (string.Equals(refName.Name, "JalleDor.Shadcn", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Goes through this context's Load override, which hands back the Default
                        // context's copy of "JalleDor." assemblies.
                        var asm = alc.LoadFromAssemblyName(refName);
                        var themeType = asm.GetType("JalleDor.Shadcn.ShadcnTheme", throwOnError: false);
                        themeType?.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
                    }
                    catch
                    {
                    }
                    // Only the first matching reference is tried, whether or not registration
                    // worked.
                    break;
                }
            }

            // Also walk the App class in the user assembly (e.g. sample_app's Application).
            Type[] types;
            try { types = userAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (t.IsAbstract) continue;
                if (typeof(JalleDor.UI.Application).IsAssignableFrom(t))
                {
                    var ctor = t.GetConstructor(Type.EmptyTypes);
                    if (ctor is not null)
                    {
                        try
                        {
                            (ctor.Invoke(null) as JalleDor.UI.Application)?.Initialize();
                        }
                        catch
                        {
                            // Swallow; initialization failures surface as theme drift only.
                        }
                        // The loop stops after the first Application type that has a usable
                        // constructor; types without one are skipped and the search goes on.
                        break;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The steps run in a fixed order: the tree is detached, the per-type overrides and patches for
    /// the assembly are dropped, a full metadata update is signalled, the fields are reset and the
    /// context is unloaded. Unloading a collectible context finishes only once nothing references
    /// its types, which is why the earlier steps come first. With no assembly loaded, the
    /// assembly-specific steps are skipped.
    /// </summary>
    private void UnloadUserAssembly()
    {
        // Detach the live UI tree before unloading so no element/style instance keeps
        // referencing types from the about-to-be-evicted AssemblyLoadContext.
        try { _host.Mount(new JalleDor.UI.Div()); } catch { /* ignore */ }
        if (_userAssembly is not null)
        {
            // Drop any per-type/per-assembly hot-reload overrides the worker holds. These
            // referenced types inside the evicted ALC; without this they stay alive and
            // accumulate on each source edit.
            foreach (var t in SafeGetTypes(_userAssembly))
                JalleDor.UI.HotReload.HotReloadRegistry.RemoveOverride(t);
            HotReloadAgentClient.UnloadPatchesForAssembly(_userAssembly);
            // A full reload makes the root forget the component sheets registered for its types.
            HotReloadManager.NotifyMetadataUpdated(null);
        }
        _mountedComponent = null;
        _componentType = null;
        _userAssembly = null;
        _loadedAssemblyPath = null;
        // Resetting the ticks and length along with the path makes the next file load take the
        // reload branch.
        _loadedAssemblyTicks = 0;
        _loadedAssemblyLength = 0;
        if (_userAlc is not null)
        {
            try { _userAlc.Unload(); } catch { /* ignore */ }
            _userAlc = null;
        }
    }

    public void Dispose()
    {
        // Unloading first detaches the user tree before the host, renderer and window are
        // disposed; each dispose failure is ignored so the later ones still run.
        UnloadUserAssembly();
        try { _host.Dispose(); } catch { }
        try { _renderer.Dispose(); } catch { }
        try { _window.Dispose(); } catch { }
    }

    #endregion

    /// <summary>
    /// Collectible, so a reload can release the previous user assembly; it is named after the
    /// assembly's file name.
    /// </summary>
    private sealed class CollectibleUserAssemblyContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;
        private readonly string _probeDirectory;

        public CollectibleUserAssemblyContext(string assemblyPath)
            : base("JalleDor.PreviewUser." + Path.GetFileNameWithoutExtension(assemblyPath), isCollectible: true)
        {
            _probeDirectory = Path.GetDirectoryName(assemblyPath);
            // The resolver needs a real file; for a standalone synthetic path with no file there
            // it is null, and only the sibling probe below applies.
            _resolver = File.Exists(assemblyPath) ? new AssemblyDependencyResolver(assemblyPath) : null;
        }

        /// <summary>
        /// Names starting with "JalleDor." resolve to the Default context's copy so framework types
        /// have one identity; otherwise typeof(Component) checks in this worker would reject user
        /// types. An already loaded copy is preferred, then a Default load, and only if both fail
        /// does normal resolution run.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is { } name && name.StartsWith("JalleDor.", StringComparison.Ordinal))
            {
                foreach (var loaded in AssemblyLoadContext.Default.Assemblies)
                {
                    if (string.Equals(loaded.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                        return loaded;
                }

                try { return AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName); } catch { }
            }

            // The resolver is tried first, then a .dll with the requested simple name in the probe
            // directory, whatever version was asked for.
            var path = _resolver?.ResolveAssemblyToPath(assemblyName);
            if (path is null && !string.IsNullOrEmpty(_probeDirectory) && !string.IsNullOrEmpty(assemblyName.Name))
            {
                var sibling = Path.Combine(_probeDirectory, assemblyName.Name + ".dll");
                if (File.Exists(sibling))
                    path = sibling;
            }

            if (path is not null && File.Exists(path))
            {
                // Copied into memory like the main assembly, so dependency files are not held open
                // either. Returning null hands resolution back to the runtime's default behaviour.
                using var source = new MemoryStream(File.ReadAllBytes(path), writable: false);
                return LoadFromStream(source);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver?.ResolveUnmanagedDllToPath(unmanagedDllName);
            // Native libraries are found only through the resolver; zero leaves the search to the
            // runtime.
            return path is not null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}
