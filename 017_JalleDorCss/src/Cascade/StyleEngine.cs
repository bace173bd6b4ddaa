/*
 * Keeps style sheets with their origins and, after any sheet change marks it dirty, compiles them
 * into selector indexes, media, container and scope gates, per-origin layer trees, keyframes
 * candidates and the @property and @counter-style registries. Resolving a style matches an element
 * against those indexes and turns every matched declaration into a sort-keyed candidate. The
 * candidates are sorted ascending so the last one for a property wins, revert chains are followed,
 * and values are computed into a StyleBuilder in a fixed order: custom properties, direction,
 * colour scheme and font, font-size, line-height, then every other longhand. Environment changes
 * are detected by comparing the media gate results and a tuple of directly read environment values
 * with those saved at the last compile or check. Animation helpers reuse the same cascade with
 * animated values injected early or written over a finished style.
 */
using JalleDor.Css.Animation;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// The cascade: holds the style sheets by origin, compiles their rules (layers, @media,
/// @container, @scope, @supports, @starting-style, @keyframes, @property, @counter-style) into
/// selector indexes, and resolves an element's computed style: matching, importance, layers,
/// specificity, scope proximity and order, custom properties and var(), inheritance, and
/// revert / revert-layer.
/// </summary>
public sealed class StyleEngine
{
    // Origin-and-importance levels, weakest first. Animations sit between 2 and 4, transitions
    // above 6 (CSS Cascade 5 §6.1).
    private const int LevelUserAgent = 0;
    private const int LevelAuthor = 1;
    private const int LevelDevTools = 2;
    private const int LevelImportantAuthor = 4;
    private const int LevelImportantDevTools = 5;
    private const int LevelImportantUserAgent = 6;
    /// <summary>
    /// Size of every per-longhand array (winners, declared flags, fixup tables); ids at or above it
    /// get no slot and never win in the main loop.
    /// </summary>
    private const int LonghandCount = 237;

    /// <summary>
    /// Built once per process from the property table: true for an inherited longhand stored in a
    /// group that does not start from the parent, false for all logical ids, which are always
    /// mapped to physical ones before use.
    /// </summary>
    private static readonly bool[] s_inheritFromParent = BuildInheritanceFixups(inherit: true);
    private static readonly bool[] s_resetToInitial = BuildInheritanceFixups(inherit: false);

    /// <summary>
    /// Insertion order matters: Compile numbers rules with one running counter across sheets, so a
    /// later sheet's rule gets a higher Order and wins ties within an origin.
    /// </summary>
    private readonly List<CascadeStyleSheet> _sheets = new();
    /// <summary>
    /// Starts true so the first read of any compiled state triggers Compile; only Invalidate sets
    /// it again.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Passed to every gate evaluation so a gate can reuse its cached result until the number
    /// changes; bumped by RefreshMedia and EnvironmentChanged.
    /// </summary>
    private int _mediaGeneration;

    // Compiled state, rebuilt by Compile.
    private RuleSet _rules = new();
    private RuleSet _starting = new();
    /// <summary>
    /// Every media gate created during the last compile, in creation order, so the boolean arrays
    /// from EvaluateGates line up index by index between calls.
    /// </summary>
    private readonly List<MediaGate> _gates = new();
    private readonly Dictionary<string, List<KeyframesCandidate>> _keyframes = new(StringComparer.Ordinal);
    /// <summary>
    /// One root layer node per origin, created when the first sheet of that origin is compiled;
    /// named and anonymous layers hang below it.
    /// </summary>
    private readonly Dictionary<CascadeOrigin, LayerNode> _layers = new();
    private CustomPropertyRegistry _registry = new();
    private CssCounterStyleRegistry _counterStyles = CssCounterStyleRegistry.Predefined;
    private HasInvalidationSet _hasInvalidation = HasInvalidationSet.Empty;
    private bool _hasContainerQueries;
    /// <summary>
    /// Shared sequence for rules, keyframes and counter-style candidates, reset to zero at each
    /// compile; it is the last tie-breaker before the declaration index.
    /// </summary>
    private int _order;
    private MediaGate _always = new(MediaQueryList.Empty, null);

    // Environment signature for EnvironmentChanged.
    private bool[] _gateResults = Array.Empty<bool>();
    /// <summary>
    /// Together with the gate results, the baseline EnvironmentChanged compares against; boxed
    /// value tuples compare field by field through Equals.
    /// </summary>
    private object? _environmentKey;

    /// <summary>
    /// Sticky: once any resolution reads a system colour it stays true until the next compile
    /// resets it.
    /// </summary>
    private bool _usesSystemColors;
    private bool _usesFontMetrics;
    private readonly StyleComputer _computer;
    private readonly VariableResolver _resolver = new();
    /// <summary>
    /// True while a resolution or ComputeDeclarations runs; a nested call sees it and builds its
    /// own computer and resolver instead of overwriting the shared ones' state mid-resolution.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Nesting depth of open batches; only the outermost BeginRecalcBatch creates the :has() cache
    /// and only the last Dispose drops it.
    /// </summary>
    private int _batchDepth;
    private HasMatchCache? _batchHasCache;
    /// <summary>
    /// The most recent root style; RootStyleOf falls back to it when the tree's top element has no
    /// current style yet, so root-relative font units still have a reference.
    /// </summary>
    private ComputedStyle? _lastRootStyle;

    public StyleEngine(CssEnvironment? environment = null)
    {
        // Without an environment a fresh default CssEnvironment is used; the shared StyleComputer
        // is bound to it for the engine's lifetime.
        Environment = environment ?? new CssEnvironment();
        _computer = new StyleComputer(Environment);
    }

    /// <summary>The environment media queries, viewport units, env() and system colours read.</summary>
    public CssEnvironment Environment { get; }

    /// <summary>The sheets in the order they were added; within one origin later sheets win ties.</summary>
    public IReadOnlyList<CascadeStyleSheet> StyleSheets => _sheets;

    /// <summary>Bumped whenever a sheet or the environment changes what styles resolve to.</summary>
    public int InputGeneration { get; private set; }

    /// <summary>Bumped on every recompile and on every environment change (keyframes may change).</summary>
    public int CompileGeneration { get; private set; }

    /// <summary>The <c>@property</c> registrations of the current sheets.</summary>
    public CustomPropertyRegistry Registry { get { EnsureCompiled(); return _registry; } }

    /// <summary>The <c>@counter-style</c> rules of the current sheets over the predefined styles.</summary>
    public CssCounterStyleRegistry CounterStyles { get { EnsureCompiled(); return _counterStyles; } }

    /// <summary>The <c>:has()</c> dependence of the current sheets.</summary>
    public HasInvalidationSet HasInvalidation { get { EnsureCompiled(); return _hasInvalidation; } }

    /// <summary>True when any sheet holds an <c>@container</c> rule.</summary>
    public bool HasContainerQueries { get { EnsureCompiled(); return _hasContainerQueries; } }

    /// <summary>True once a resolved style used a system colour (so accent or forced-colour changes restyle).</summary>
    public bool UsesSystemColors => _usesSystemColors;

    /// <summary>
    /// Compilation is deferred: the sheet only marks the engine dirty and bumps InputGeneration,
    /// and the next resolve or compiled-state read rebuilds everything.
    /// </summary>
    public CascadeStyleSheet AddStyleSheet(StyleSheet sheet, CascadeOrigin origin = CascadeOrigin.Author)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        var added = new CascadeStyleSheet(sheet, origin);
        _sheets.Add(added);
        Invalidate();
        return added;
    }

    /// <summary>
    /// Returns false without invalidating when the sheet is not in the list, so callers can tell a
    /// no-op apart from a change.
    /// </summary>
    public bool RemoveStyleSheet(CascadeStyleSheet sheet)
    {
        if (!_sheets.Remove(sheet))
            return false;
        Invalidate();
        return true;
    }

    /// <summary>Puts <paramref name="replacement"/> in the place of <paramref name="sheet"/>, keeping its origin; null when the sheet is unknown.</summary>
    public CascadeStyleSheet? ReplaceStyleSheet(CascadeStyleSheet sheet, StyleSheet replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        int index = _sheets.IndexOf(sheet);
        if (index < 0)
            return null;
        // The new wrapper takes the old one's slot, so its rules keep the same position in the
        // running Order among sheets of that origin.
        var replaced = new CascadeStyleSheet(replacement, sheet.Origin);
        _sheets[index] = replaced;
        Invalidate();
        return replaced;
    }

    /// <summary>
    /// Bumps only InputGeneration; CompileGeneration moves when Compile actually runs.
    /// </summary>
    private void Invalidate()
    {
        _dirty = true;
        InputGeneration++;
    }

    /// <summary>
    /// Re-reads the environment. True when a media or container-independent query result, or an
    /// environment value styles read directly (font scale, colour scheme, safe-area insets,
    /// viewport overrides, font metrics), changed since the last call; a plain size change that
    /// flips no query returns false.
    /// </summary>
    public bool EnvironmentChanged()
    {
        // Compiling first guarantees the gate list exists, so the comparison below is against the
        // current compile's gates.
        EnsureCompiled();
        // A new generation invalidates every gate's cached result, forcing EvaluateGates to re-run
        // each media query.
        _mediaGeneration++;
        bool[] results = EvaluateGates();
        object key = EnvironmentKey();
        // A length mismatch counts as a change; after a recompile the baseline was refreshed by
        // Compile, so only real flips are reported.
        bool changed = !results.AsSpan().SequenceEqual(_gateResults) || !Equals(key, _environmentKey);
        _gateResults = results;
        _environmentKey = key;
        if (changed)
        {
            InputGeneration++;
            CompileGeneration++;
        }

        return changed;
    }

    /// <summary>True when some resolved style measured font metrics; the metrics cache is dropped.</summary>
    public bool FontMetricsChanged()
    {
        // Returns whether anything used metrics since the previous call and resets the flag, so a
        // second call with no resolutions in between returns false.
        _computer.MetricsCache.Clear();
        bool used = _usesFontMetrics;
        _usesFontMetrics = false;
        return used;
    }

    /// <summary>Shares one <c>:has()</c> cache across a restyle pass until disposed.</summary>
    public IDisposable BeginRecalcBatch()
    {
        EnsureCompiled();
        // Post-increment: the cache is created only when the depth goes from zero to one; nested
        // batches share it.
        if (_batchDepth++ == 0)
            _batchHasCache = new HasMatchCache();
        return new Batch(this);
    }

    /// <summary>
    /// Disposal is idempotent through _done, so disposing one handle twice never lowers the depth
    /// twice.
    /// </summary>
    private sealed class Batch(StyleEngine owner) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            if (--owner._batchDepth == 0)
                owner._batchHasCache = null;
        }
    }

    public ComputedStyle Resolve(StyleElement element, ComputedStyle? parent)
        => Resolve(element, parent, PseudoElementKind.None, null);

    public ComputedStyle Resolve(StyleElement element, ComputedStyle? parent, PseudoElementKind pseudoElement)
        => Resolve(element, parent, pseudoElement, null);

    public ComputedStyle Resolve(StyleElement element, ComputedStyle? parent, StyleMatchRecord? record)
        => Resolve(element, parent, PseudoElementKind.None, record);

    /// <summary>
    /// The computed style of <paramref name="element"/> (or of its pseudo-element) given its
    /// parent's computed style (null at the root; for a pseudo-element, the element's own
    /// style). <paramref name="record"/>, when given, receives the matched rules and declarations.
    /// </summary>
    public ComputedStyle Resolve(StyleElement element, ComputedStyle? parent, PseudoElementKind pseudoElement, StyleMatchRecord? record)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Cleared first so a reused record holds only this resolution's rules and declarations.
        record?.Clear();
        return ResolveCore(element, parent, pseudoElement, startingStyle: false, record, null, null);
    }

    /// <summary>
    /// The base style for animations: the cascade without animations and transitions, recording
    /// in <paramref name="levels"/> the properties whose winning declaration ranks above
    /// animations. <paramref name="early"/> replaces font-size, line-height and custom properties
    /// by animated values before the rest is computed.
    /// </summary>
    internal ComputedStyle ResolveForAnimation(StyleElement element, ComputedStyle? parent, PseudoElementKind pseudoElement,
        bool startingStyle, CascadeLevelSink? levels, EarlyAnimatedValues? early = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Cleared first so the sink holds only properties from this resolution.
        levels?.Clear();
        return ResolveCore(element, parent, pseudoElement, startingStyle, null, levels, early);
    }

    /// <summary>True when an <c>@starting-style</c> rule applies to the element.</summary>
    internal bool HasStartingStyle(StyleElement element, PseudoElementKind pseudoElement)
    {
        EnsureCompiled();
        // Avoids matching work when no sheet holds @starting-style rules.
        if (_starting.IsEmpty)
            return false;
        var matches = new List<Match>();
        // The element's current style is passed as the parent for gate evaluation; the result only
        // tells whether any starting rule passed matching and its gates.
        CollectMatches(_starting, element, element.CurrentStyle, pseudoElement, matches, out _);
        return matches.Count > 0;
    }

    /// <summary>The element's style with its <c>@starting-style</c> rules applied.</summary>
    internal ComputedStyle ResolveStartingStyle(StyleElement element, ComputedStyle? parent, PseudoElementKind pseudoElement)
        => ResolveForAnimation(element, parent, pseudoElement, true, null);

    /// <summary>The winning <c>@keyframes</c> of that name (last by origin, layer and order, among active media).</summary>
    public CssKeyframes? FindKeyframes(string name)
    {
        EnsureCompiled();
        // Called here because keyframe lookups may arrive without a preceding resolve that would
        // have refreshed the media generation.
        RefreshMedia();
        if (!_keyframes.TryGetValue(name, out var list))
            return null;
        KeyframesCandidate? best = null;
        foreach (var c in list)
        {
            // Candidates whose media do not currently match are skipped, so a later definition
            // inside an inactive @media never hides an earlier active one.
            if (!c.Media.Evaluate(_mediaGeneration, Environment.Media))
                continue;
            if (best is null || CompareKeyframes(c, best) > 0)
                best = c;
        }

        if (best is null)
            return null;
        // The parsed keyframes are built lazily once per candidate and cached on it; a recompile
        // creates new candidates and so drops the cache.
        return best.Compiled ??= new CssKeyframes(best.Rule, best.Sheet._diagnostics);
    }

    /// <summary>
    /// Origin first, then layer rank, then source order; importance plays no part, and a greater
    /// result means the first candidate wins.
    /// </summary>
    private static int CompareKeyframes(KeyframesCandidate a, KeyframesCandidate b)
    {
        if (a.Sheet.Origin != b.Sheet.Origin) return a.Sheet.Origin.CompareTo(b.Sheet.Origin);
        if (a.Layer.Rank != b.Layer.Rank) return a.Layer.Rank.CompareTo(b.Layer.Rank);
        return a.Order.CompareTo(b.Order);
    }

    /// <summary>Drops per-frame state (the shared <c>:has()</c> cache outside a batch).</summary>
    internal void ClearAnimationFrameCaches()
    {
        // Inside a batch the shared cache outlives the frame; it is only dropped when no batch is
        // open.
        if (_batchDepth == 0)
            _batchHasCache = null;
    }

    /// <summary>A copy of <paramref name="style"/> with the animated values written over it.</summary>
    internal ComputedStyle ApplyComputedValues(ComputedStyle style, List<KeyValuePair<CssPropertyId, AnimatedValue>> values)
    {
        // With no animated values the input object itself is returned, so reference equality still
        // signals an unchanged style.
        if (values.Count == 0)
            return style;
        var b = new StyleBuilder();
        // Starts from the source style's groups; the animated setters then replace only the groups
        // they touch.
        b.ResetGroupsFrom(style);
        foreach (var kv in values)
            AnimationDispatch.SetAnimatedValue(b, kv.Key, kv.Value);
        // Animated border or outline widths and styles are re-snapped and zeroed with the same
        // rules as the cascade.
        FixUpBorderWidths(b, DevicePixelRatio);
        return Finish(b, style);
    }

    /// <summary>A copy of <paramref name="style"/> with animated opacity and transform (the compositor-only fast path).</summary>
    internal ComputedStyle ApplyCompositedValues(ComputedStyle style, bool hasOpacity, float opacity, bool hasTransform, CssTransformList? transform)
    {
        if (!hasOpacity && !hasTransform)
            return style;
        var b = new StyleBuilder();
        b.ResetGroupsFrom(style);
        // Each group is made mutable only when its value actually differs, so unchanged groups
        // stay shared with the source.
        if (hasOpacity && b.Effects.Opacity != opacity)
            b.MutableEffects().Opacity = opacity;
        if (hasTransform && !Equals(b.Transform.Transform, transform))
            b.MutableTransform().Transform = transform!;
        return Finish(b, style);
    }

    /// <summary>
    /// Carries over the values the builder groups do not hold and marks the result as an animated
    /// sample, which makes ResolveCore refuse to reuse it as the element's previous style.
    /// </summary>
    private static ComputedStyle Finish(StyleBuilder b, ComputedStyle source)
    {
        b.CustomProperties = source.CustomProperties;
        b.RootFontSize = source.RootFontSize;
        b.RootLineHeight = source.RootLineHeight;
        b.Flags = source.Flags;
        return new ComputedStyle(b) { IsAnimatedSample = true };
    }

    /// <summary>
    /// <paramref name="baseStyle"/> with one keyframe's declarations computed on top, in the
    /// element's context (used for the computed value of each keyframe).
    /// </summary>
    internal ComputedStyle ComputeDeclarations(StyleElement element, ComputedStyle baseStyle, ComputedStyle? parent, ParsedDeclaration[] declarations)
    {
        EnsureCompiled();
        // A nested call (for example while ResolveCore is running) gets fresh objects so the
        // shared computer and resolver keep their in-progress state.
        var computer = _busy ? new StyleComputer(Environment) : _computer;
        var resolver = _busy ? new VariableResolver() : _resolver;
        bool wasBusy = _busy;
        _busy = true;
        try
        {
            var b = new StyleBuilder();
            b.ResetGroupsFrom(baseStyle);
            // The computer is primed from the base style's font, colour scheme and line height,
            // because the keyframe's values must resolve relative units against the element's own
            // context.
            computer.Begin(parent, parent is null);
            computer.Element = element;
            computer.ColorScheme = baseStyle.TextGroup.ColorScheme;
            computer.SetFont(baseStyle.FontGroup.FontFamily, baseStyle.FontGroup.FontWeight, baseStyle.FontGroup.FontStyle);
            computer.FontSize = baseStyle.FontSize;
            computer.RootFontSize = baseStyle.RootFontSize;
            computer.LineHeight = baseStyle.FontGroup.LineHeight.Resolve(baseStyle.FontSize);
            computer.RootLineHeight = baseStyle.RootLineHeight;

            // Keyframe custom properties are declared over the base style's map with its own map,
            // so they can feed var() in the keyframe's other declarations.
            resolver.Begin(baseStyle.CustomProperties, Environment, _registry, computer, ownMap: true);
            foreach (var d in declarations)
                if (d.IsCustom && d.Value is not null)
                    resolver.Declare(d.CustomName!, d.Value);
            b.CustomProperties = resolver.BuildMap();

            // At the root there is no parent, so inherit and unset on inherited properties fall
            // back to initial values.
            var inheritFrom = parent ?? ComputedStyle.Initial;
            var state = new ApplyState(this, b, computer, resolver, inheritFrom);
            // font-size first, so em units in the other declarations use the new size.
            foreach (var d in declarations)
            {
                if (!d.IsCustom && d.Id == CssPropertyId.FontSize && d.Value is not null)
                {
                    state.Apply(d.Id, d.Value);
                    computer.FontSize = b.Font.FontSize;
                }
            }

            foreach (var d in declarations)
            {
                if (d.IsCustom || d.Value is null || d.Id == CssPropertyId.FontSize)
                    continue;
                // Logical ids are mapped through the base style's direction, since keyframes
                // cannot change direction here.
                state.Apply(MapLogical(d.Id, b.Text.Direction), d.Value);
            }

            FixUpBorderWidths(b, DevicePixelRatio);
            b.RootFontSize = baseStyle.RootFontSize;
            b.RootLineHeight = baseStyle.RootLineHeight;
            // Flags raised while computing the keyframe are added to the base flags, so
            // dependencies such as font metrics stay recorded.
            b.Flags = baseStyle.Flags | computer.Flags;
            return new ComputedStyle(b);
        }
        finally
        {
            _busy = wasBusy;
        }
    }

    /// <summary>
    /// Border and outline widths compute to 0 when their style is none or hidden (outline: none),
    /// and, with a positive <paramref name="devicePixelRatio"/>, snap as border widths: below one
    /// device pixel round up to one, otherwise down to whole device pixels.
    /// </summary>
    internal static void FixUpBorderWidths(StyleBuilder builder, int devicePixelRatio)
    {
        // Example with a ratio of 2: a width of 0.3 gives 0.6 device pixels, rounded up to 1, so
        // 0.5; a width of 1.7 gives 3.4, floored to 3, so 1.5. Zero or negative widths and a
        // non-positive ratio pass through unchanged.
        float Snap(float w)
        {
            if (devicePixelRatio <= 0 || w <= 0) return w;
            float px = w * devicePixelRatio;
            return (px < 1 ? 1 : MathF.Floor(px)) / devicePixelRatio;
        }

        static bool Hidden(CssLineStyle s) => s is CssLineStyle.None or CssLineStyle.Hidden;

        var border = builder.Border;
        float top = Hidden(border.BorderTopStyle) ? 0 : Snap(border.BorderTopWidth);
        float right = Hidden(border.BorderRightStyle) ? 0 : Snap(border.BorderRightWidth);
        float bottom = Hidden(border.BorderBottomStyle) ? 0 : Snap(border.BorderBottomWidth);
        float left = Hidden(border.BorderLeftStyle) ? 0 : Snap(border.BorderLeftWidth);
        // Border sides are only written when they differ, so an unchanged border group stays
        // shared rather than copied.
        if (top != border.BorderTopWidth) builder.MutableBorder().BorderTopWidth = top;
        if (right != border.BorderRightWidth) builder.MutableBorder().BorderRightWidth = right;
        if (bottom != border.BorderBottomWidth) builder.MutableBorder().BorderBottomWidth = bottom;
        if (left != border.BorderLeftWidth) builder.MutableBorder().BorderLeftWidth = left;

        var effects = builder.Effects;
        // Only an outline style of none zeroes the outline width here; any other style is just
        // snapped.
        float outline = effects.OutlineStyle == CssLineStyle.None ? 0 : Snap(effects.OutlineWidth);
        if (outline != effects.OutlineWidth) builder.MutableEffects().OutlineWidth = outline;
    }

    /// <summary>The blockified display: inline-level becomes block-level, table parts become block.</summary>
    private static void Blockify(StyleBuilder builder)
    {
        // The range arm covers every display value declared between TableRowGroup and
        // TableCaption, so it depends on that enum order; values not listed keep their display.
        var display = builder.Box.Display switch
        {
            CssDisplay.InlineFlex => CssDisplay.Flex,
            CssDisplay.InlineGrid => CssDisplay.Grid,
            CssDisplay.InlineTable => CssDisplay.Table,
            CssDisplay.WebkitInlineBox => CssDisplay.WebkitBox,
            CssDisplay.Inline or CssDisplay.InlineBlock or (>= CssDisplay.TableRowGroup and <= CssDisplay.TableCaption) => CssDisplay.Block,
            var d => d,
        };
        if (display != builder.Box.Display) builder.MutableBox().Display = display;
    }

    /// <summary>
    /// Media resolution rounded to a whole ratio and never below 1: 1.5 rounds to 2 (Math.Round
    /// rounds halves to even), 0.4 rounds to 0 and is raised to 1.
    /// </summary>
    private int DevicePixelRatio => (int)Math.Max(1, Math.Round(Environment.Media.Resolution));

    // ------------------------------------------------------------------ compile

    /// <summary>Rules of one kind (normal or @starting-style), split by whether they sit in @scope.</summary>
    private sealed class RuleSet
    {
        /// <summary>
        /// Plain rules are fully matched through the index; scoped ones are only collected as
        /// candidates and then matched per scope root, because :scope binds to a different element
        /// each time.
        /// </summary>
        public readonly SelectorIndex<CompiledRule> Plain = new();
        public readonly SelectorIndex<CompiledRule> Scoped = new();
        public bool IsEmpty => Plain.Count == 0 && Scoped.Count == 0;
    }

    /// <summary>
    /// The nested context a rule is compiled under; each at-rule builds a new one with one slot
    /// replaced and passes it down, so gates chain from outer to inner.
    /// </summary>
    private readonly struct Context(LayerNode layer, MediaGate media, ContainerGate? container, ScopeGate? scope, bool starting)
    {
        public LayerNode Layer { get; } = layer;
        public MediaGate Media { get; } = media;
        public ContainerGate? Container { get; } = container;
        public ScopeGate? Scope { get; } = scope;
        public bool Starting { get; } = starting;
    }

    /// <summary>
    /// Every public entry point that reads compiled state calls this first; compiling is
    /// all-or-nothing.
    /// </summary>
    private void EnsureCompiled()
    {
        if (_dirty)
            Compile();
    }

    private void Compile()
    {
        // Cleared before compiling so a reentrant read during compilation does not start a second
        // compile.
        _dirty = false;
        _rules = new RuleSet();
        _starting = new RuleSet();
        _gates.Clear();
        _keyframes.Clear();
        _layers.Clear();
        _registry = new CustomPropertyRegistry();
        _hasContainerQueries = false;
        _order = 0;
        _always = new MediaGate(MediaQueryList.Empty, null);
        _usesSystemColors = false;
        var hasBuilder = new HasInvalidationSet.Builder();
        // Counter-style candidates evaluate their media gates lazily with the engine's current
        // generation, so a later media change switches the active style without a recompile.
        var counterRules = new CounterStyleRules(gate => gate.Evaluate(_mediaGeneration, Environment.Media), () => _mediaGeneration);

        // Sheets of one origin cascade in the order they were added.
        foreach (var sheet in _sheets)
        {
            // The root layer for an origin is shared by all its sheets, so layers named in several
            // sheets of one origin merge into one node.
            if (!_layers.TryGetValue(sheet.Origin, out var root))
                _layers[sheet.Origin] = root = new LayerNode(null, null);
            // Each sheet starts outside any layer, media, container or scope, and not in
            // @starting-style.
            CompileRules(sheet, sheet.Sheet.Rules, new Context(root, _always, null, null, false), hasBuilder, counterRules);
            sheet.Parsed = true;
        }

        // Ranks are assigned only after all sheets are read, because a later @layer statement or
        // block can add layers that change the ordering.
        foreach (var root in _layers.Values)
            root.AssignRanks();
        _registry.Seal();
        _rules.Plain.Freeze();
        _rules.Scoped.Freeze();
        _starting.Plain.Freeze();
        _starting.Scoped.Freeze();
        _hasInvalidation = hasBuilder.Build();
        _counterStyles = counterRules.Count > 0 ? CssCounterStyleRegistry.WithRules(counterRules) : CssCounterStyleRegistry.Predefined;
        // Compile bumps CompileGeneration but not InputGeneration; Invalidate has already counted
        // the input change.
        CompileGeneration++;
        // Recording the gate results and environment key now makes the next EnvironmentChanged
        // report only changes after this compile.
        _gateResults = EvaluateGates();
        _environmentKey = EnvironmentKey();
    }

    private void CompileRules(CascadeStyleSheet sheet, IReadOnlyList<CssRule> rules, Context ctx,
        HasInvalidationSet.Builder has, CounterStyleRules counters)
    {
        foreach (var rule in rules)
        {
            switch (rule)
            {
                case CssStyleRule style:
                    // A style rule with no valid selector list adds no declarations, but its
                    // nested rules are still compiled.
                    if (style.Selectors is { } selectors)
                        AddRule(sheet, style, selectors, style.Declarations, ctx, has);
                    // Nested rules compile in the same context; their selectors are presumably
                    // already resolved against the parent, since the context is not changed.
                    CompileRules(sheet, style.ChildRules, ctx, has, counters);
                    break;
                case CssNestedDeclarationsRule nested:
                    // Bare declarations inside a nested rule take the parent rule's selectors, so
                    // they match the same elements and get their own Order, later than earlier
                    // siblings.
                    if (nested.ParentStyleRule.Selectors is { } parentSelectors)
                        AddRule(sheet, nested, parentSelectors, nested.Declarations, ctx, has);
                    break;
                case CssMediaRule media:
                    // The new gate chains to the enclosing media gate, so an inner rule only
                    // applies when every surrounding @media matches.
                    CompileRules(sheet, media.Rules, new Context(ctx.Layer, Gate(media.Media, ctx.Media), ctx.Container, ctx.Scope, ctx.Starting), has, counters);
                    break;
                case CssSupportsRule supports:
                    // @supports is decided once at compile time: a non-matching block is dropped
                    // entirely and no gate is created.
                    if (supports.Matches)
                        CompileRules(sheet, supports.Rules, ctx, has, counters);
                    break;
                case CssContainerRule container:
                    _hasContainerQueries = true;
                    // Container queries depend on layout and are evaluated per element at match
                    // time; the flag lets callers know container-dependent restyles may be needed.
                    CompileRules(sheet, container.Rules, new Context(ctx.Layer, ctx.Media, new ContainerGate(container, ctx.Container), ctx.Scope, ctx.Starting), has, counters);
                    break;
                case CssScopeRule scope:
                    // Scope start and end selectors are added to the :has() invalidation data,
                    // because they can decide whether scoped rules apply.
                    if (scope.Start is { } start) has.Add(start);
                    if (scope.End is { } end) has.Add(end);
                    CompileRules(sheet, scope.Rules, new Context(ctx.Layer, ctx.Media, ctx.Container, new ScopeGate(scope, ctx.Scope), ctx.Starting), has, counters);
                    break;
                case CssStartingStyleRule starting:
                    // Only the starting flag changes; AddRule then routes these rules into the
                    // starting set.
                    CompileRules(sheet, starting.Rules, new Context(ctx.Layer, ctx.Media, ctx.Container, ctx.Scope, true), has, counters);
                    break;
                case CssLayerBlockRule layer:
                    // Each unnamed @layer block gets its own anonymous layer, while a named block
                    // reuses an existing layer of that name under the current parent.
                    var node = layer.Name is null ? ctx.Layer.CreateAnonymous() : ctx.Layer.GetOrCreate(layer.Name);
                    CompileRules(sheet, layer.Rules, new Context(node, ctx.Media, ctx.Container, ctx.Scope, ctx.Starting), has, counters);
                    break;
                case CssLayerStatementRule statement:
                    // A statement only creates layers in order, fixing their relative rank before
                    // any block of that name appears.
                    foreach (var name in statement.Names)
                        ctx.Layer.GetOrCreate(name);
                    break;
                case CssKeyframesRule keyframes:
                    if (!_keyframes.TryGetValue(keyframes.Name, out var list))
                        _keyframes[keyframes.Name] = list = new List<KeyframesCandidate>(1);
                    // Each definition keeps its sheet, layer, media and its own Order so
                    // FindKeyframes can rank definitions of one name.
                    list.Add(new KeyframesCandidate(keyframes, sheet, ctx.Layer, ctx.Media, _order++));
                    break;
                case CssPropertyRule property:
                    // An @property without an initial value registers with null, leaving the
                    // initial behaviour to the registry.
                    _registry.Register(new RegisteredCustomProperty(property.Name, property.Syntax, property.Inherits,
                        property.InitialValue is { } initial ? new CustomPropertyValue(initial, false) : null));
                    break;
                case CssCounterStyleRule { Style: not null } counterStyle: // an invalid rule defines no style
                    // Rules outside any @media store a null gate instead of the always gate, so
                    // the candidate needs no evaluation.
                    counters.Add(new CounterStyleRules.Candidate(counterStyle.Style, sheet.Origin, ctx.Layer,
                        ReferenceEquals(ctx.Media, _always) ? null : ctx.Media, _order++));
                    break;
            }
        }
    }

    private MediaGate Gate(MediaQueryList media, MediaGate parent)
    {
        // Every gate is also recorded in _gates so EvaluateGates can snapshot all query results in
        // one pass.
        var gate = new MediaGate(media, parent);
        _gates.Add(gate);
        return gate;
    }

    private void AddRule(CascadeStyleSheet sheet, CssRule rule, SelectorList selectors, IReadOnlyList<CssDeclaration> declarations,
        Context ctx, HasInvalidationSet.Builder has)
    {
        // The parsed block is cached per rule object on the sheet, so a recompile after another
        // sheet changes reuses earlier parses.
        if (!sheet.Blocks.TryGetValue(rule, out var block))
            sheet.Blocks[rule] = block = PropertyDeclarationBlock.Parse(declarations, sheet._diagnostics);
        // Rules with no declarations at all are dropped; rules whose declarations were all
        // rejected stay so inspection can still report the rejections.
        if (block.IsEmpty && block.Rejected.Length == 0)
            return;
        var compiled = new CompiledRule(rule, selectors, block, sheet, ctx.Layer, ctx.Media)
        {
            Container = ctx.Container,
            Scope = ctx.Scope,
            Order = _order++,
        };
        // Starting-style rules go to their own set; ResolveCore only consults it when asked for
        // the starting style.
        var set = ctx.Starting ? _starting : _rules;
        (ctx.Scope is null ? set.Plain : set.Scoped).Add(selectors, compiled);
        has.Add(selectors);
    }

    private bool[] EvaluateGates()
    {
        // Results are taken in the fixed order of _gates, which is what makes the positional
        // comparison in EnvironmentChanged valid.
        var results = new bool[_gates.Count];
        for (int i = 0; i < results.Length; i++)
            results[i] = _gates[i].Evaluate(_mediaGeneration, Environment.Media);
        return results;
    }

    /// <summary>
    /// Media gates cache their result per generation; a media value changed without a call to
    /// EnvironmentChanged still starts a new generation here.
    /// </summary>
    private void RefreshMedia()
    {
        var m = Environment.Media;
        // The nested tuple compares field by field once boxed, so any one media value changing
        // starts a new generation; the first call always does, since the stored snapshot starts as
        // null.
        var snapshot = (m.MediaType, m.Width, m.Height, m.Resolution, m.FontSize, m.ColorScheme, m.Hover, m.AnyHover, m.Pointer, m.AnyPointer,
            (m.PrefersReducedMotion, m.ForcedColors, m.PrefersContrast, m.InvertedColors, m.PrefersReducedTransparency, m.ColorGamut,
            m.HighDynamicRange, m.Scripting, m.DisplayMode));
        if (!snapshot.Equals(_mediaSnapshot))
        {
            _mediaSnapshot = snapshot;
            _mediaGeneration++;
        }
    }

    private object? _mediaSnapshot;

    /// <summary>
    /// Values styles read directly rather than through media queries; a change in any of them
    /// restyles even when no query result flips.
    /// </summary>
    private object EnvironmentKey()
    {
        var e = Environment;
        return (e.FontScale, e.Media.ColorScheme, e.SafeAreaInsetTop, e.SafeAreaInsetRight, e.SafeAreaInsetBottom, e.SafeAreaInsetLeft,
            (e.SmallViewportWidthOverride, e.SmallViewportHeightOverride, e.LargeViewportWidthOverride, e.LargeViewportHeightOverride),
            e.FontMetrics);
    }

    // ------------------------------------------------------------------ matching

    /// <summary>A matched rule with the scope proximity it matched at.</summary>
    private readonly struct Match(CompiledRule rule, ComplexSelector selector, int proximity)
    {
        public CompiledRule Rule { get; } = rule;
        public ComplexSelector Selector { get; } = selector;
        public int Proximity { get; } = proximity;
    }

    private void CollectMatches(RuleSet set, StyleElement element, ComputedStyle? parent, PseudoElementKind pseudo,
        List<Match> into, out bool evaluatedHas)
    {
        // The budget reset lets one cached :has() store serve many elements in a batch without one
        // element exhausting it.
        var hasCache = _batchHasCache;
        hasCache?.ResetBudget();
        var entries = new List<SelectorIndex<CompiledRule>.Entry>();
        // Plain rules match with no scope root and get int.MaxValue proximity, which the
        // comparison ranks below any scoped match.
        set.Plain.CollectMatches(element, entries, pseudo, hasCache, null, out evaluatedHas);
        foreach (var entry in entries)
        {
            if (GatesPass(entry.Value, element, parent, pseudo))
                into.Add(new Match(entry.Value, entry.Selector, int.MaxValue));
        }

        if (set.Scoped.Count == 0)
            return;
        entries.Clear();
        // Candidates share the index's rightmost filtering but are not yet matched, since each
        // needs the :scope root bound.
        set.Scoped.CollectCandidates(element, entries, pseudo);
        foreach (var entry in entries)
        {
            // A scoped rule matches with :scope bound to the nearest scope root it is in scope of.
            int proximity = 0;
            bool matched = false;
            // Roots come nearest first, so the first root the selector matches under gives the
            // smallest hop count; farther roots are not tried.
            foreach (var (root, hops) in ScopeRoots(entry.Value.Scope!, element, hasCache))
            {
                if (SelectorMatcher.Matches(entry.Selector, element, pseudo, hasCache, root, out bool has))
                {
                    evaluatedHas |= has;
                    matched = true;
                    proximity = hops;
                    break;
                }
            }

            // Gates run only after scope matching succeeds, so container gates of unmatched scoped
            // rules never mark the style as container-dependent.
            if (matched && GatesPass(entry.Value, element, parent, pseudo))
                into.Add(new Match(entry.Value, entry.Selector, proximity));
        }
    }

    /// <summary>
    /// The scope roots of <paramref name="gate"/> the element is in scope of, nearest first, with
    /// the number of hops from the element: ancestors-or-self matching the scope start (the top of
    /// the tree when there is none) that are within the enclosing scope, with no scope-end match
    /// between them and the element.
    /// </summary>
    private static IEnumerable<(StyleElement Root, int Hops)> ScopeRoots(ScopeGate gate, StyleElement element, HasMatchCache? hasCache)
    {
        // For a nested @scope, the enclosing scope's roots are computed first (eagerly into a
        // list) and every candidate root must lie inside one of them.
        var parentRoots = gate.Parent is null ? null : ScopeRoots(gate.Parent, element, hasCache).Select(r => r.Root).ToList();
        int hops = 0;
        // Hops counts ancestor steps from the element: 0 for the element itself, 1 for its parent,
        // and so on; it rises even for skipped candidates.
        for (StyleElement? candidate = element; candidate != null; candidate = candidate.Parent, hops++)
        {
            bool isRoot;
            StyleElement? outer = null;
            if (parentRoots is not null)
            {
                // The root must lie inside an enclosing scope: at or below one of its roots.
                outer = parentRoots.FirstOrDefault(r => IsInclusiveAncestor(r, candidate));
                if (outer is null)
                    continue;
            }

            // Without a start selector the root is the top of the tree, or, when nested, the
            // enclosing scope root itself.
            if (gate.Start is null)
                isRoot = candidate.Parent is null || (outer is not null && ReferenceEquals(candidate, outer));
            else
                isRoot = outer is null
                    ? SelectorMatcher.Matches(gate.Start, candidate)
                    : SelectorMatcher.MatchesInScope(gate.Start, candidate, outer, hasCache);
            if (!isRoot)
                continue;

            // An end match strictly below the candidate root (or on the element) cuts the element
            // out of this root's scope, and the walk tries the next root further up.
            if (gate.End is { } end && LimitedBetween(end, element, candidate, hasCache))
                continue;
            yield return (candidate, hops);
        }
    }

    /// <summary>
    /// Linear walk from the element upward; an element counts as its own ancestor.
    /// </summary>
    private static bool IsInclusiveAncestor(StyleElement ancestor, StyleElement element)
    {
        for (StyleElement? e = element; e != null; e = e.Parent)
            if (ReferenceEquals(e, ancestor)) return true;
        return false;
    }

    /// <summary>True when the element or an ancestor below <paramref name="root"/> is a scope limit.</summary>
    private static bool LimitedBetween(SelectorList end, StyleElement element, StyleElement root, HasMatchCache? hasCache)
    {
        // The root itself is never tested as a limit; the walk stops on reaching it.
        for (StyleElement? e = element; e != null && !ReferenceEquals(e, root); e = e.Parent)
            if (SelectorMatcher.MatchesInScope(end, e, root, hasCache)) return true;
        return false;
    }

    private bool GatesPass(CompiledRule rule, StyleElement element, ComputedStyle? parent, PseudoElementKind pseudo)
    {
        // Media is checked first and is cheap because of the per-generation cache; a rule failing
        // it never touches container state.
        if (!rule.Media.Evaluate(_mediaGeneration, Environment.Media))
            return false;
        for (var gate = rule.Container; gate != null; gate = gate.Parent)
        {
            // Set before evaluating, so a container gate that fails still marks the style as
            // depending on its container: a size change could make it pass.
            _containerDependent = true;
            if (!gate.Evaluate(element, pseudo != PseudoElementKind.None, parent!, Environment, _registry))
                return false;
        }

        return true;
    }

    private bool _containerDependent;

    // ------------------------------------------------------------------ cascade

    /// <summary>One declaration that entered the cascade, with its sort keys.</summary>
    private struct Candidate
    {
        public ParsedDeclaration Declaration;
        /// <summary>
        /// Origin-and-importance level from LevelOf; the strongest sort key.
        /// </summary>
        public int Level;
        /// <summary>
        /// True only for the style attribute; within one level it beats every non-attached
        /// candidate regardless of layer or specificity.
        /// </summary>
        public bool Attached;
        /// <summary>
        /// Layer rank, negated for important declarations so the layer order reverses for them.
        /// </summary>
        public int Layer;
        public Specificity Specificity;
        /// <summary>
        /// Hops to the scope root; int.MaxValue for unscoped rules, and smaller wins.
        /// </summary>
        public int Proximity;
        /// <summary>
        /// The rule's compile order; -1 for presentational hints and int.MaxValue for the style
        /// attribute.
        /// </summary>
        public int Order;
        /// <summary>
        /// Position within the rule's normal or important list, so a later declaration of the same
        /// property in one block wins.
        /// </summary>
        public int Index;
        public CascadeOrigin Origin;
        public LayerNode? LayerNode;
        /// <summary>
        /// Index into the inspection rule list, or -1 when no record is kept or the block has no
        /// record.
        /// </summary>
        public int RuleIndex;
        /// <summary>
        /// Starts as the declared id and is overwritten with the physical id once direction is
        /// known, so revert comparisons use the mapped property.
        /// </summary>
        public CssPropertyId Id;
    }

    private static int Compare(in Candidate a, in Candidate b)
    {
        // Ascending order, weakest first: after sorting, the highest index holding a property is
        // its winner.
        if (a.Level != b.Level) return a.Level.CompareTo(b.Level);
        // The style attribute sorts after any non-attached candidate of the same level.
        if (a.Attached != b.Attached) return a.Attached ? 1 : -1;
        if (a.Layer != b.Layer) return a.Layer.CompareTo(b.Layer);
        int s = a.Specificity.CompareTo(b.Specificity);
        if (s != 0) return s;
        // Nearer scope roots win; unscoped rules have the largest proximity.
        if (a.Proximity != b.Proximity) return b.Proximity.CompareTo(a.Proximity);
        if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
        return a.Index.CompareTo(b.Index);
    }

    /// <summary>
    /// Any origin other than user agent and dev tools takes the author levels.
    /// </summary>
    private static int LevelOf(CascadeOrigin origin, bool important) => (origin, important) switch
    {
        (CascadeOrigin.UserAgent, false) => LevelUserAgent,
        (CascadeOrigin.UserAgent, true) => LevelImportantUserAgent,
        (CascadeOrigin.DevTools, false) => LevelDevTools,
        (CascadeOrigin.DevTools, true) => LevelImportantDevTools,
        (_, false) => LevelAuthor,
        _ => LevelImportantAuthor,
    };

    private ComputedStyle ResolveCore(StyleElement element, ComputedStyle? parent, PseudoElementKind pseudo, bool startingStyle,
        StyleMatchRecord? record, CascadeLevelSink? levels, EarlyAnimatedValues? early)
    {
        // Compilation and the media generation are brought up to date before matching so gate
        // results reflect the current environment.
        EnsureCompiled();
        RefreshMedia();
        // Reset per resolution; GatesPass sets it when any matched rule carries a container gate.
        _containerDependent = false;

        // 1. Matching.
        var matches = new List<Match>();
        // Starting-style matches are appended to the same list, so they sort against normal rules
        // by the same keys.
        CollectMatches(_rules, element, parent, pseudo, matches, out bool evaluatedHas);
        if (startingStyle && !_starting.IsEmpty)
        {
            CollectMatches(_starting, element, parent, pseudo, matches, out bool startingHas);
            evaluatedHas |= startingHas;
        }

        // 2. Declarations with their sort keys.
        var candidates = new List<Candidate>();
        // Rule records are only gathered when the caller wants inspection data; otherwise every
        // rule index is -1.
        var ruleRecords = record is null ? null : new List<MatchedRule>();
        for (int m = 0; m < matches.Count; m++)
        {
            var match = matches[m];
            var rule = match.Rule;
            int ruleIndex = -1;
            if (ruleRecords is not null)
            {
                ruleIndex = ruleRecords.Count;
                ruleRecords.Add(RecordOf(rule, match.Selector));
            }

            // All rules share the same origin levels; specificity comes from the selector that
            // matched, not the rule's most specific one.
            AddBlock(candidates, rule.Block, rule.Origin, attached: false, rule.Layer, match.Selector.Specificity, match.Proximity, rule.Order, ruleIndex);
        }

        if (pseudo == PseudoElementKind.None)
        {
            if (element.PresentationalHints is { } hints)
            {
                // Hints and the style attribute only apply to the element itself, never to its
                // pseudo-elements.
                int ruleIndex = AddInlineRecord(ruleRecords, "presentational hints", isInline: false);
                // Hints sit below every author rule: weakest layer, no specificity.
                AddBlock(candidates, hints.Block, CascadeOrigin.Author, attached: false, null, default, int.MaxValue, -1, ruleIndex, layerOverride: int.MinValue + 1);
            }

            if (element.InlineStyle is { } inline)
            {
                int ruleIndex = AddInlineRecord(ruleRecords, "style attribute", isInline: true);
                // Proximity and Order are maxed so the style attribute also wins any later
                // tie-breaks; the attached flag already ranks it first within its level.
                AddBlock(candidates, inline.Block, CascadeOrigin.Author, attached: true, null, default, int.MaxValue, int.MaxValue, ruleIndex);
            }
        }

        // Sorting once lets every later step find winners by index alone; each revert walks lower
        // indexes of the same list.
        candidates.Sort((x, y) => Compare(x, y));

        // 3. Set up the computation; direction first, since logical properties map through it.
        bool isRoot = pseudo == PseudoElementKind.None && (parent is null || element.IsRoot);
        // At the root there is no parent style, so the initial style serves as the inheritance
        // source.
        var inheritFrom = parent ?? ComputedStyle.Initial;
        // Remembered so the finally block restores the outer state when this call is nested.
        bool reentrant = _busy;
        var computer = reentrant ? new StyleComputer(Environment) : _computer;
        var resolver = reentrant ? new VariableResolver() : _resolver;
        _busy = true;
        try
        {
            var b = new StyleBuilder();
            // The builder starts with groups taken from the parent and the initial style; the
            // fixup tables below correct properties whose group starts from the wrong source.
            b.ResetGroups(inheritFrom, ComputedStyle.Initial);
            computer.Begin(parent, isRoot);
            computer.Element = element;
            computer.Containers = new ElementContainerSource(element, pseudo != PseudoElementKind.None, parent);

            // Index of the winning candidate per longhand, -1 meaning none.
            var winners = new int[LonghandCount];
            Array.Fill(winners, -1);
            var customWinners = new Dictionary<string, int>(StringComparer.Ordinal);
            // A forward pass keeps overwriting, so each entry ends at the highest-ranked candidate
            // for its name.
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.Declaration.IsCustom)
                    customWinners[c.Declaration.CustomName!] = i;
                else if (c.Declaration.Id == CssPropertyId.Direction)
                    winners[(int)CssPropertyId.Direction] = i;
            }

            // Custom properties.
            resolver.Begin(parent?.CustomProperties ?? _registry.InitialMap, Environment, _registry, computer);
            // A snapshot is iterated because the loop writes the reverted winner back into the
            // dictionary.
            foreach (var (name, index) in customWinners.ToList())
            {
                // Reverting a custom property walks to a lower candidate of the same name; -1
                // leaves the inherited or initial value in the resolver.
                int w = Revert(candidates, index, c => c.Declaration.IsCustom && c.Declaration.CustomName == name);
                customWinners[name] = w;
                if (w < 0)
                    continue;
                // Animated custom values replace declarations ranking below important author,
                // since animations sit between normal and important levels.
                if (early?.Custom is { } animated && animated.ContainsKey(name) && candidates[w].Level < LevelImportantAuthor)
                    continue;
                resolver.Declare(name, candidates[w].Declaration.Value!);
            }

            // Animated values also apply to custom properties no rule declared or whose
            // declarations were reverted away.
            if (early?.Custom is { } customs)
                foreach (var (name, value) in customs)
                    if (!customWinners.TryGetValue(name, out int w) || w < 0 || candidates[w].Level < LevelImportantAuthor)
                        resolver.Declare(name, value);
            b.CustomProperties = resolver.BuildMap();

            var state = new ApplyState(this, b, computer, resolver, inheritFrom);
            var declared = new bool[LonghandCount];

            // Direction (never logical) decides the logical-to-physical mapping.
            int dirWinner = winners[(int)CssPropertyId.Direction];
            // Direction is resolved before all other longhands because logical properties map to
            // physical ones through it.
            if (dirWinner >= 0)
            {
                dirWinner = Revert(candidates, dirWinner, c => !c.Declaration.IsCustom && c.Declaration.Id == CssPropertyId.Direction);
                if (dirWinner >= 0)
                {
                    state.Apply(CssPropertyId.Direction, candidates[dirWinner].Declaration.Value!);
                    declared[(int)CssPropertyId.Direction] = true;
                }
            }

            // From here on the mapping is fixed; winners are recomputed from scratch using mapped
            // ids, so logical and physical declarations for one side compete in the sorted order.
            var direction = b.Text.Direction;
            Array.Fill(winners, -1);
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.Declaration.IsCustom)
                    continue;
                var id = MapLogical(c.Declaration.Id, direction);
                // Written back into the list because Candidate is a struct; the revert predicate
                // below reads the mapped id.
                c.Id = id;
                candidates[i] = c;
                // Properties that do not apply to ::marker are ignored for marker pseudo-elements
                // and fall to inheritance or initial values.
                if (pseudo == PseudoElementKind.Marker && !MarkerProperties.Applies(id))
                    continue;
                // Later candidates overwrite earlier ones, so the highest-ranked mapped
                // declaration wins per physical property.
                if ((int)id < LonghandCount)
                    winners[(int)id] = i;
            }

            // Example: an author color: revert over a user-agent color: blue moves the winner to
            // the blue declaration; with nothing lower, -1 leaves color to the fixups.
            for (int id = 0; id < LonghandCount; id++)
            {
                if (winners[id] >= 0 && IsRevert(candidates[winners[id]]))
                {
                    var pid = (CssPropertyId)id;
                    winners[id] = Revert(candidates, winners[id], c => !c.Declaration.IsCustom && c.Id == pid);
                }
            }

            // Records properties whose winner is important author or stronger, which animations
            // must not override.
            if (levels is not null)
            {
                for (int id = 0; id < LonghandCount; id++)
                    if (winners[id] >= 0 && candidates[winners[id]].Level >= LevelImportantAuthor)
                        levels.AboveAnimation.Add((CssPropertyId)id);
            }

            // Early properties: colour scheme, then the font (font-size needs the family for
            // font-relative units), then line-height.
            ApplyWinner(state, candidates, winners, declared, CssPropertyId.ColorScheme);
            // The computer needs the colour scheme before any colour-valued property is computed.
            computer.ColorScheme = b.Text.ColorScheme;
            ApplyWinner(state, candidates, winners, declared, CssPropertyId.FontFamily);
            ApplyWinner(state, candidates, winners, declared, CssPropertyId.FontWeight);
            ApplyWinner(state, candidates, winners, declared, CssPropertyId.FontStyle);
            computer.SetFont(b.Font.FontFamily, b.Font.FontWeight, b.Font.FontStyle);
            // Root-relative units use the top element's style; at the root itself the font just
            // applied is its own root font.
            var rootStyle = isRoot ? null : RootStyleOf(element);
            if (rootStyle is not null)
                computer.SetRootFont(rootStyle.FontFamily, rootStyle.FontWeight, rootStyle.FontStyle);
            else
                computer.SetRootFont(b.Font.FontFamily, b.Font.FontWeight, b.Font.FontStyle);

            ApplyWinner(state, candidates, winners, declared, CssPropertyId.FontSize);
            // An animated font-size is used unless the declared winner ranks at or above important
            // author.
            if (early?.FontSize is float animatedSize && (winners[(int)CssPropertyId.FontSize] < 0 || candidates[winners[(int)CssPropertyId.FontSize]].Level < LevelImportantAuthor))
                b.MutableFont().FontSize = animatedSize;
            computer.FontSize = b.Font.FontSize;
            if (isRoot)
                computer.RootFontSize = b.Font.FontSize;

            ApplyWinner(state, candidates, winners, declared, CssPropertyId.LineHeight);
            if (early?.LineHeight is LineHeight animatedLine && (winners[(int)CssPropertyId.LineHeight] < 0 || candidates[winners[(int)CssPropertyId.LineHeight]].Level < LevelImportantAuthor))
                b.MutableFont().LineHeight = animatedLine;
            // Line height is resolved against the final font size, so a number line height of 1.5
            // with a 20px font gives 30.
            computer.LineHeight = b.Font.LineHeight.Resolve(b.Font.FontSize);
            if (isRoot)
                computer.RootLineHeight = computer.LineHeight;

            // 4. Everything else, in property order.
            for (int id = 0; id < LonghandCount; id++)
            {
                // Properties already applied above are skipped so they are not computed twice.
                if (!declared[id])
                    ApplyWinner(state, candidates, winners, declared, (CssPropertyId)id);
            }

            // Undeclared properties: inherited ones stored in reset groups take the parent's
            // value, reset ones stored in inherited groups take the initial value.
            for (int id = 0; id < LonghandCount; id++)
            {
                if (declared[id]) continue;
                // Only undeclared properties are fixed up; declared ones were computed from their
                // winning value.
                if (s_inheritFromParent[id]) b.CopyFrom((CssPropertyId)id, inheritFrom);
                else if (s_resetToInitial[id]) b.CopyFrom((CssPropertyId)id, ComputedStyle.Initial);
            }

            FixUpBorderWidths(b, DevicePixelRatio);
            // CSS Display 3 §2.7: children of flex and grid containers and absolutely positioned
            // boxes are blockified (007 restyles children when a parent starts or stops doing it).
            if (parent?.Display is CssDisplay.Flex or CssDisplay.InlineFlex or CssDisplay.Grid or CssDisplay.InlineGrid
                    or CssDisplay.WebkitBox or CssDisplay.WebkitInlineBox
                || b.Position.Position is CssPosition.Absolute or CssPosition.Fixed)
                Blockify(b);
            // Non-root elements inherit the root font size through the parent; with no parent the
            // environment default is used.
            b.RootFontSize = isRoot ? b.Font.FontSize : parent?.RootFontSize ?? (float)Environment.DefaultFontSize;
            // Fallback line height is 1.2 times the root font size: 16 gives 19.2.
            b.RootLineHeight = isRoot ? (float)computer.LineHeight : parent?.RootLineHeight ?? b.RootFontSize * 1.2f;
            var flags = computer.Flags;
            if (evaluatedHas) flags |= ComputedStyleFlags.DependsOnHas;
            if (_containerDependent) flags |= ComputedStyleFlags.DependsOnContainer;
            if (resolver.UsedEnvironment) flags |= ComputedStyleFlags.DependsOnEnvironment;
            b.Flags = flags;
            // Both usage flags accumulate across resolutions rather than reflecting only this one.
            _usesSystemColors |= computer.UsedSystemColors;
            _usesFontMetrics |= (flags & ComputedStyleFlags.DependsOnFontMetrics) != 0;

            if (record is not null)
                FillRecord(record, ruleRecords!, candidates, winners, customWinners, matches, element);

            // Same result as the element's current style: hand back that very object.
            var previous = pseudo == PseudoElementKind.None && !startingStyle && early is null ? element.CurrentStyle : null;
            ComputedStyle result;
            // The previous style is reused only when every group and custom-property map is the
            // same object and the root values and flags match, so callers can detect no change by
            // reference.
            if (previous is not null && !previous.IsAnimatedSample && b.ShareEqualGroups(previous)
                && ReferenceEquals(previous.CustomProperties, b.CustomProperties)
                && previous.RootFontSize == b.RootFontSize && previous.RootLineHeight == b.RootLineHeight && previous.Flags == b.Flags)
                result = previous;
            else
                result = new ComputedStyle(b);
            // Only the element's own root style is remembered, so pseudo-element styles never
            // become the fallback root.
            if (isRoot && pseudo == PseudoElementKind.None)
                _lastRootStyle = result;
            return result;
        }
        finally
        {
            // Restoring the saved value instead of false keeps an outer resolution marked busy
            // after a nested one ends.
            _busy = reentrant;
        }
    }

    private void AddBlock(List<Candidate> into, PropertyDeclarationBlock block, CascadeOrigin origin, bool attached,
        LayerNode? layer, Specificity specificity, int proximity, int order, int ruleIndex, int? layerOverride = null)
    {
        // Unlayered rules rank above every layer for normal declarations and below for important
        // ones; the inline style counts as unlayered.
        int rank = layerOverride ?? layer?.Rank ?? int.MaxValue - 1;
        // Rank for a layer is its node rank; hints use int.MinValue + 1 so negating it for
        // important still fits (int.MaxValue), whereas negating int.MinValue would overflow.
        // Example: rank 3 gives 3 normal and -3 important, so an unlayered important declaration
        // at -(int.MaxValue - 1) loses to it.
        for (int pass = 0; pass < 2; pass++)
        {
            bool important = pass == 1;
            var list = important ? block.Important : block.Normal;
            for (int i = 0; i < list.Length; i++)
            {
                into.Add(new Candidate
                {
                    Declaration = list[i],
                    Level = LevelOf(origin, important),
                    Attached = attached,
                    Layer = important ? -rank : rank,
                    Specificity = specificity,
                    Proximity = proximity,
                    Order = order,
                    Index = i,
                    Origin = origin,
                    LayerNode = layer,
                    RuleIndex = ruleIndex,
                    Id = list[i].Id,
                });
            }
        }
    }

    /// <summary>
    /// Only revert and revert-layer are followed; inherit, initial and unset are handled when the
    /// value is applied.
    /// </summary>
    private static bool IsRevert(in Candidate c)
        => c.Declaration.Value is CssWideKeywordValue { Keyword: CssWideKeyword.Revert or CssWideKeyword.RevertLayer };

    /// <summary>
    /// Follows revert and revert-layer from the winner at <paramref name="index"/> down the sorted
    /// candidates of the same property; -1 when nothing is left (the property is then unset).
    /// </summary>
    private static int Revert(List<Candidate> candidates, int index, Func<Candidate, bool> sameProperty)
    {
        // Loops because the candidate it falls back to may itself be a revert, in which case the
        // walk continues from there.
        while (index >= 0 && candidates[index].Declaration.Value is CssWideKeywordValue { Keyword: CssWideKeyword.Revert or CssWideKeyword.RevertLayer } keyword)
        {
            var from = candidates[index];
            bool layerOnly = keyword.Keyword == CssWideKeyword.RevertLayer;
            int next = -1;
            for (int i = index - 1; i >= 0; i--)
            {
                var c = candidates[i];
                if (!sameProperty(c))
                    continue;
                // revert rolls back to an earlier origin; revert-layer to an earlier layer of
                // the same origin and importance (the style attribute counts as a layer above all
                // others), or, with none left, to an earlier origin.
                bool earlierOrigin = c.Origin < from.Origin;
                // From the style attribute, revert-layer falls back to the nearest non-attached
                // declaration at the same level; from a layered rule, to a candidate at the same
                // level in a lower-ranked layer, skipping other candidates of the same layer.
                bool earlierLayer = c.Level == from.Level && (from.Attached ? !c.Attached : c.Layer < from.Layer);
                if (earlierOrigin || (layerOnly && earlierLayer))
                {
                    next = i;
                    break;
                }
            }

            // -1 when no earlier origin or layer declares the property, ending the loop with no
            // winner.
            index = next;
        }

        return index;
    }

    private static void ApplyWinner(ApplyState state, List<Candidate> candidates, int[] winners, bool[] declared, CssPropertyId id)
    {
        int w = winners[(int)id];
        // Marked declared first and undone when there is no winner, so the fixup pass still
        // handles properties a revert emptied.
        declared[(int)id] = true;
        if (w < 0)
        {
            // Not declared: the reset/inherit fixup handles it unless a revert emptied it.
            declared[(int)id] = false;
            return;
        }

        // A null declared value is applied as unset.
        state.Apply(id, candidates[w].Declaration.Value ?? CssWideKeywordValue.Unset);
    }

    private ComputedStyle? RootStyleOf(StyleElement element)
    {
        // Walks to the top of the ancestor chain; that element's current style stands for the
        // root.
        StyleElement top = element;
        for (var e = element.Parent; e != null; e = e.Parent)
            top = e;
        // Falls back to the most recent root style when the top element has not been styled yet.
        return top.CurrentStyle ?? _lastRootStyle;
    }

    /// <summary>The physical property a logical inline-axis property sets (horizontal writing mode).</summary>
    internal static CssPropertyId MapLogical(CssPropertyId id, CssDirection direction)
    {
        // Example: margin-inline-start maps to margin-left in ltr and margin-right in rtl; every
        // other id passes through unchanged.
        bool rtl = direction == CssDirection.Rtl;
        return id switch
        {
            CssPropertyId.MarginInlineStart => rtl ? CssPropertyId.MarginRight : CssPropertyId.MarginLeft,
            CssPropertyId.MarginInlineEnd => rtl ? CssPropertyId.MarginLeft : CssPropertyId.MarginRight,
            CssPropertyId.PaddingInlineStart => rtl ? CssPropertyId.PaddingRight : CssPropertyId.PaddingLeft,
            CssPropertyId.PaddingInlineEnd => rtl ? CssPropertyId.PaddingLeft : CssPropertyId.PaddingRight,
            CssPropertyId.InsetInlineStart => rtl ? CssPropertyId.Right : CssPropertyId.Left,
            CssPropertyId.InsetInlineEnd => rtl ? CssPropertyId.Left : CssPropertyId.Right,
            CssPropertyId.BorderInlineStartWidth => rtl ? CssPropertyId.BorderRightWidth : CssPropertyId.BorderLeftWidth,
            CssPropertyId.BorderInlineStartStyle => rtl ? CssPropertyId.BorderRightStyle : CssPropertyId.BorderLeftStyle,
            CssPropertyId.BorderInlineStartColor => rtl ? CssPropertyId.BorderRightColor : CssPropertyId.BorderLeftColor,
            CssPropertyId.BorderInlineEndWidth => rtl ? CssPropertyId.BorderLeftWidth : CssPropertyId.BorderRightWidth,
            CssPropertyId.BorderInlineEndStyle => rtl ? CssPropertyId.BorderLeftStyle : CssPropertyId.BorderRightStyle,
            CssPropertyId.BorderInlineEndColor => rtl ? CssPropertyId.BorderLeftColor : CssPropertyId.BorderRightColor,
            CssPropertyId.BorderStartStartRadius => rtl ? CssPropertyId.BorderTopRightRadius : CssPropertyId.BorderTopLeftRadius,
            CssPropertyId.BorderStartEndRadius => rtl ? CssPropertyId.BorderTopLeftRadius : CssPropertyId.BorderTopRightRadius,
            CssPropertyId.BorderEndStartRadius => rtl ? CssPropertyId.BorderBottomRightRadius : CssPropertyId.BorderBottomLeftRadius,
            CssPropertyId.BorderEndEndRadius => rtl ? CssPropertyId.BorderBottomLeftRadius : CssPropertyId.BorderBottomRightRadius,
            CssPropertyId.ScrollMarginInlineStart => rtl ? CssPropertyId.ScrollMarginRight : CssPropertyId.ScrollMarginLeft,
            CssPropertyId.ScrollMarginInlineEnd => rtl ? CssPropertyId.ScrollMarginLeft : CssPropertyId.ScrollMarginRight,
            CssPropertyId.ScrollPaddingInlineStart => rtl ? CssPropertyId.ScrollPaddingRight : CssPropertyId.ScrollPaddingLeft,
            CssPropertyId.ScrollPaddingInlineEnd => rtl ? CssPropertyId.ScrollPaddingLeft : CssPropertyId.ScrollPaddingRight,
            _ => id,
        };
    }

    private static bool[] BuildInheritanceFixups(bool inherit)
    {
        // Runs during static initialisation, so the property table must be ready before the engine
        // type is first used.
        var result = new bool[LonghandCount];
        for (int i = 0; i < LonghandCount; i++)
        {
            var p = CssProperties.Get((CssPropertyId)i);
            // Properties without a group and logical properties get no fixup; logical ones are
            // always mapped away before storage.
            if (p.Group is not { } group || MapLogical(p.Id, CssDirection.Ltr) != p.Id)
                continue;
            bool inheritedGroup = group is CssPropertyGroup.Font or CssPropertyGroup.Text or CssPropertyGroup.Interaction;
            // Font, Text and Interaction groups start from the parent, so a reset property stored
            // there must be reset to initial, while an inherited property in any other group must
            // be copied from the parent.
            result[i] = inherit ? p.Inherited && !inheritedGroup : !p.Inherited && inheritedGroup;
        }

        return result;
    }

    /// <summary>Computes one declared value onto the builder, substituting var()/env()/attr() first.</summary>
    private sealed class ApplyState(StyleEngine engine, StyleBuilder builder, StyleComputer computer, VariableResolver resolver, ComputedStyle inheritFrom)
    {
        /// <summary>
        /// Shorthand reparses cached per pending value so every longhand of one shorthand reuses a
        /// single substitution and parse.
        /// </summary>
        private Dictionary<PendingSubstitutionValue, List<PropertyValue>?>? _shorthands;

        public void Apply(CssPropertyId id, CssValue value)
        {
            // A value invalid at computed-value time becomes unset.
            value = Substitute(id, value) ?? CssWideKeywordValue.Unset;
            if (value is CssWideKeywordValue wide)
            {
                // unset, or a revert keyword that reaches here, inherits only for inherited
                // properties; initial never inherits.
                bool inherit = wide.Keyword == CssWideKeyword.Inherit
                    || (wide.Keyword != CssWideKeyword.Initial && CssProperties.Get(id).Inherited);
                builder.CopyFrom(id, inherit ? inheritFrom : ComputedStyle.Initial);
                return;
            }

            builder.Apply(id, value, computer);
        }

        /// <summary>The value with references substituted and reparsed; null when invalid at computed-value time.</summary>
        private CssValue? Substitute(CssPropertyId id, CssValue value)
        {
            switch (value)
            {
                case UnparsedValue unparsed:
                {
                    // Unparsed values carry var() or similar references; after substitution the
                    // property is reparsed and the entry for this id is taken.
                    var output = Reparse(CssProperties.Get(id), unparsed.Tokens);
                    return output?.Find(v => v.Id == id).Value;
                }
                case PendingSubstitutionValue pending:
                {
                    // Created on first use, since most resolutions see no pending shorthand
                    // values.
                    _shorthands ??= new();
                    if (!_shorthands.TryGetValue(pending, out var output))
                        _shorthands[pending] = output = Reparse(CssProperties.Get(pending.Shorthand), pending.Value.Tokens);
                    return output?.Find(v => v.Id == id).Value;
                }
                default:
                    return value;
            }
        }

        private List<PropertyValue>? Reparse(CssProperty property, IReadOnlyList<CssComponentValue> tokens)
        {
            // The token budget bounds how far substitution may expand, so deeply nested or
            // recursive var() chains stop instead of growing without limit.
            int budget = VariableResolver.MaxTokens;
            var substituted = resolver.Substitute(tokens, ref budget);
            if (substituted is null)
                return null;
            var output = new List<PropertyValue>();
            // The output is rejected if the property fails to parse or references remain after
            // substitution.
            return PropertyParsers.TryParseValue(property, substituted, output) && !PropertyParsers.ContainsReferences(substituted, 0) ? output : null;
        }
    }

    /// <summary>cq* units: the nearest size-container ancestor (or, for a pseudo-element, the element).</summary>
    private sealed class ElementContainerSource(StyleElement element, bool includeSelf, ComputedStyle? parent) : ContainerLengthSource
    {
        public override bool TryGetWidth(out double width)
        {
            // Width only: the flag pair selects the inline axis here and the block axis in
            // TryGetHeight; a NaN size counts as no container.
            bool found = ContainerGate.TryFindContainer(element, includeSelf, parent!, null, true, false, true, out _, out _, out width, out _);
            return found && !double.IsNaN(width);
        }

        public override bool TryGetHeight(out double height)
        {
            bool found = ContainerGate.TryFindContainer(element, includeSelf, parent!, null, false, true, true, out _, out _, out _, out height);
            return found && !double.IsNaN(height);
        }
    }

    // ------------------------------------------------------------------ inspection

    private static MatchedRule RecordOf(CompiledRule rule, ComplexSelector selector)
    {
        // The media chain is gathered from the rule's gate upward, then the always gate's empty
        // list is removed, so only real @media conditions are reported.
        var media = new List<MediaQueryList>();
        rule.Media.CollectChain(media);
        media.RemoveAll(m => ReferenceEquals(m, MediaQueryList.Empty));
        // Nested declarations report their parent's selector text; other sources fall back to the
        // matched selector's string form.
        string text = rule.Source switch
        {
            CssStyleRule s => s.SelectorText,
            CssNestedDeclarationsRule n => n.ParentStyleRule.SelectorText,
            _ => selector.ToString() ?? string.Empty,
        };
        // Layer names are only reported for named or anonymous layers, never for the origin root.
        return new MatchedRule(rule.Source, text, selector, selector.Specificity, rule.Origin, false,
            rule.Layer.IsRoot ? null : rule.Layer.DisplayName, media, rule.Sheet, rule.Order);
    }

    /// <summary>
    /// Hints and the style attribute are recorded as pseudo-rules with no source rule or sheet and
    /// the largest order, so they sort as the newest entries.
    /// </summary>
    private static int AddInlineRecord(List<MatchedRule>? records, string text, bool isInline)
    {
        if (records is null)
            return -1;
        records.Add(new MatchedRule(null!, text, null!, default, CascadeOrigin.Author, isInline, null,
            Array.Empty<MediaQueryList>(), null!, int.MaxValue));
        return records.Count - 1;
    }

    private static void FillRecord(StyleMatchRecord record, List<MatchedRule> rules, List<Candidate> candidates, int[] winners,
        Dictionary<string, int> customWinners, List<Match> matches, StyleElement element)
    {
        // Rules in ascending priority of their first declaration; rules without declarations keep
        // their match order at the front.
        var seen = new HashSet<int>();
        // Rules are listed in ascending order of their weakest declaration, since candidates are
        // already sorted ascending.
        foreach (var c in candidates)
            if (c.RuleIndex >= 0 && seen.Add(c.RuleIndex))
                record.Rules.Add(rules[c.RuleIndex]);
        // Rules that contributed no candidate are inserted at the front.
        for (int i = 0; i < rules.Count; i++)
            if (seen.Add(i))
                record.Rules.Insert(0, rules[i]);

        // Only final winners, after reverts, count as active; every other declaration is reported
        // as overridden.
        var winnerSet = new HashSet<int>();
        foreach (int w in winners) if (w >= 0) winnerSet.Add(w);
        foreach (int w in customWinners.Values) if (w >= 0) winnerSet.Add(w);
        // Walks from the strongest candidate down, so declarations are listed highest priority
        // first; hint and inline candidates are skipped only when recording is off.
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            var c = candidates[i];
            if (c.RuleIndex < 0) continue;
            var d = c.Declaration;
            bool active = winnerSet.Contains(i);
            record.Decls.Add(new DeclarationMatch(rules[c.RuleIndex], d.Source, d.IsCustom ? d.CustomName! : CssProperties.Get(d.Id).Name,
                d.IsCustom ? null : d.Id, active ? DeclarationStatus.Active : DeclarationStatus.Overridden,
                active ? string.Empty : "overridden by a declaration of higher priority"));
        }

        // Declarations that failed to parse.
        foreach (var match in matches)
        {
            // A rule is looked up by its source and matched selector, because one rule can be
            // recorded once per selector that matched.
            int index = rules.FindIndex(r => ReferenceEquals(r.Rule, match.Rule.Source) && ReferenceEquals(r.MatchedSelector, match.Selector));
            if (index < 0) continue;
            foreach (var rejected in match.Rule.Block.Rejected)
                record.Decls.Add(new DeclarationMatch(rules[index], rejected.Source, rejected.Source.Name, null, rejected.Status, rejected.Reason ?? string.Empty));
        }
    }
}
