using System;
using System.Collections.Generic;

using JalleDor.Css;
using JalleDor.Css.Animation;
using JalleDor.Css.Selectors;
using JalleDor.Graphics;
using JalleDor.Text;

namespace JalleDor.UI;

// CSS animations and transitions. Each animated element owns a CssAnimationState held in an
// AnimationEntry. ResolveStyle composes animations and transitions over the element's base style;
// between restyles AnimationTickPass advances running animations and applies the new style directly
// when no inherited, display or decoration change requires a full restyle.
//
// TIMING. The per-frame pass observes the frame's time once, so every animation samples the same
// instant. After a frame, a wake is scheduled on the root's clock for the earliest time at which any
// animation's style can next change.
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter {
	/// <summary>
	/// Frame time in seconds of the root's clock, or 0 when there is no clock.
	/// </summary>
	private double _animationTime;
	/// <summary>
	/// Handle of the scheduled wake, or null when none is pending.
	/// </summary>
	private IDisposable? _animationWake;
	// The animator used by this pipeline. It is created on first use, so a document without
	// animations pays nothing for the engine.
	private CssAnimator? _animator;
	// True while any animation is due to present a new value at the current frame time.
	private bool _hasRunningAnimations;
	private InputElement? _caretBlinkInput;
	private IDisposable? _caretBlinkTimer;
	private long _caretBlinkVersion;
	private TimeSpan? _caretBlinkInterval;
	public const int MaxContainerQueryPasses = 2;
	private bool _countersDirty;
	private JalleDor.Css.Values.CssCounterStyleRegistry? _counterStylesSeen;
	internal const string ListItemCounter = "list-item";
	private Element? _counterUser;
	private Func<JalleDor.Css.Values.CssContentItem, string>? _counterResolver;
	private long _scanNum;
	private bool _scanFirst;
	private readonly JalleDor.Css.Cascade.StyleEngine _engine;
	private readonly PipelineObserver _observer;
	private readonly HitTester _hitTester;
	private const int MaxInlineStyleCacheEntries = 2048;
	private UIRoot? _root;
	private long _frameVersion;
	private readonly bool _includeDefaultStyleSheet;
	internal Action<Element>? ComputedStyleChanged;
	private UIRoot? _componentSheetsRoot;
	private bool _viewportRestyle;
	private bool _forceParagraphRebuild;
	private bool _fontMetricsRestyle;
	private int _resolvedInputGeneration;
	public const int MaxLayoutCompletedRounds = 3;
	private bool _effectsSeen;
	private HitSpace? _hitSpace;
	private int _transformDepth;
	private long _hitQuery;
	private const int MaxMapSteps = 100000;
	private InlinePseudo? _segPseudo;
	private bool _letterPending;
	private bool _gutterChanged;
	private bool _inlineFormatting;
	private JalleDor.Css.Cascade.CascadeStyleSheet? _inlineSheet;
	private Element? _flowContainer;
	private InlineFlow? _flow;
	private ComputedStyle? _flowStyle;
	private ParagraphStyle? _flowParagraphStyle;
	private bool _flowDirty;
	private bool _flowForce;
	private bool _flowCarry;
	private bool _flowBlockSeen;
	private bool _flowHadSplit;
	private Element? _flowLastBlock;
	private int _flowAnonIndex;
	private int _flowParagraphs;
	private GeneratedContentElement? _flowMarker;
	private Element? _flowMarkerHost;
	private ParagraphBuilder? _seg;
	private AnonymousBlockElement? _segAnon;
	private int _segSlot;
	private bool _segDirty;
	private bool _segContent;
	private Element? _segKeyBlock;
	private Element? _segKeyFirst;
	private bool _decorateInline;
	private float _decoBasis;
	private bool _decoPercent;
	private const int MaxPooledLayerFrames = 64;
	private int _suppressLayerPush;
	private JalleDor.Scene.LayerDescription? _layerTree;
	private JalleDor.Scene.SceneFrame? _sceneFrame;
	private JalleDor.Scene.SceneDiffResult? _lastSceneDiff;
	private JalleDor.Scene.LayerTreeResult? _lastLayerTreeResult;
	private const int SyntheticRun = 1;
	private const int SyntheticScroll = 2;
	private const int SyntheticGroupContent = 3;
	private const int SyntheticClip = 5;
	private JalleDor.Layout.LayoutNode? _lastLayoutRoot;
	private JalleDor.Platform.SizeToContent _contentSizeMode;
	private double? _contentMinWidth;
	private double? _contentMinHeight;
	private double? _contentMaxWidth;
	private double? _contentMaxHeight;
	private Size _contentSizeTarget;
	private bool _hasContentSizeTarget;
	private const int SharedLayoutStyleSets = 128;
	private ParagraphBuilder? _paragraphBuilder;
	private const int MaxSharedParagraphLength = 256;
	private const int MaxSharedParagraphs = 512;
	private float _maxFontSize;
	private DecorationInfo _paragraphDecoration;
	private bool _recordRanges;
	private bool _geometryStale;
	private bool _walkAllGeometry;
	internal const float MarkerImagePadding = 7f;
	private const int MaxUnitDepth = 24;
	private const int MaxEscapeSteps = 4000000;
	private int _next3DContextId;
	private bool _has3DHits;
	internal const int MinMonotonicChildren = 16;
	private DrawingContext _dc;
	private Rect _hitClip;
	private RoundRect _hitClipShape;
	private int _suppress;
	private Element? _clipScope;
	private int _unitDepth;
	private int _recordedUnits;
	private int _reusedUnits;
	private const int MaxPooledDrawingContexts = 32;
	private long _paintSideEffectSerial;
	private long _absoluteContentSerial;
	private long _fixedBackgroundSerial;
	private long _layeringSerial;
	private bool _escapeEverywhere;
	private Rect _damage;
	private const int MaxDamageRects = 4;
	private bool _damageRectsCollapsed;
	private Rect? _lastDamage;
	private Rect[]? _lastDamageRects;
	private Rect _cull;
	private const float GlyphExtentEm = 1.6f;
	private const float GlyphOverhangEm = 0.3f;
	private IReadOnlySet<Element>? _snapshotExclude;
	private bool _pruneGenerated;
	internal const int MaxGeneratedText = 4096;
	internal const int UserScrollX = 1;
	internal const int UserScrollY = 2;
	internal const int ScrollContainerX = 4;
	internal const int ScrollContainerY = 8;
	private ScrollManager? _scrollManager;
	private bool _scrollRepaint;
	private bool _scrollInkFull;
	private JalleDor.Platform.ScrollbarStyle _scrollbarStyle;
	private bool _lastPointerWasTouch;
	private ScrollShiftCandidate _shiftCandidate;
	private bool _shiftMultiple;
	private bool _allowScrollShift;
	private bool _scrollbarVisualChanged;
	private const int MaxPaintedOverRects = 8;
	private const int MaxScrollbarDeferSteps = 1000000;
	private bool _tableLayout;
	private JalleDor.Css.Cascade.CascadeStyleSheet? _tableSheet;
	private TextLayout? _inlineMaskLayout;
	private RenderBox? _inlineMaskBox;
	private TextRange _inlineMaskRange;

	public CssAnimator Animator => _animator ??= new CssAnimator(_engine);

	// The number of elements that currently hold animation state.
	public int AnimatedElementCount => _cssAnimations.Count;

	public bool HasRunningAnimations => _hasRunningAnimations;

	// The animated state of an element, or null while nothing animates it.
	public CssAnimationState? GetAnimationState(Element element) {
		if (element == null) throw new ArgumentNullException(nameof(element));
		return _cssAnimations.TryGetValue(element, out AnimationEntry? entry) ? entry.State : null;
	}

	// The frame time the current frame's animations run on. Observed once per frame so every
	// animation in a frame samples the same instant.
	private void BeginAnimationFrame(UIRoot root) {
		UIClock? clock = root.Clock;
		// Without a clock, animations run in instant mode on a frame time of zero.
		Animator.Instant = clock is null;
		_animationTime = clock is null ? 0 : clock.Now.TotalSeconds;
		// The tick pass runs before any restyle of the frame and only when some element holds
		// animation state.
		if (_cssAnimations.Count > 0) AnimationTickPass();
	}

	// Resolves the element's base style and composes its CSS animations and transitions over it.
	private ComputedStyle ResolveStyle(Element e, RenderBox box, ComputedStyle parent) {
		CssAnimator animator = Animator;
		RenderBox element = box.GetView(this);
		ComputedStyle style = animator.ResolveBase(element, parent, PseudoElementKind.None);
		// Only elements with running animation state or a declared animation walk the per-element
		// effects path: nothing else can be animated.
		_cssAnimations.TryGetValue(e, out AnimationEntry? entry);
		// An element with no entry and no animation declarations returns its base style unchanged.
		if (entry == null && !CssAnimator.HasAnimationDeclarations(style)) return style;
		CssAnimationState? state = entry?.State;
		// The scratch list is cleared first so that only events raised for this element are queued
		// under it.
		_animationEventScratch.Clear();
		// Whether an ancestor hides the element decides if its transitions keep running.
		ComputedStyle composed = animator.Animate(element, style, parent, PseudoElementKind.None, box.Style, IsParentRendered(e), ref state, _animationTime, _animationEventScratch);
		// A null state means nothing animates the element any more, so its entry is dropped. A new
		// or updated entry is marked due at the current time, and EndAnimationFrame then computes
		// its real wake time.
		if (state == null) { if (entry != null) _cssAnimations.Remove(e); }
		else if (entry == null) _cssAnimations[e] = new AnimationEntry(state) { WakeAt = _animationTime };
		else { entry.State = state; entry.WakeAt = _animationTime; }
		QueueAnimationEvents(e);
		return composed;
	}

	// An element under an ancestor with display: none is not rendered.
	private static bool IsParentRendered(Element e) {
		// Ancestors that have no render box or style yet are treated as rendered. The styles read
		// are the ones currently on the boxes.
		for (Element? a = e.Parent; a != null; a = a.Parent) {
			ComputedStyle? ancestor = a.Render?.Style;
			if (ancestor != null && ancestor.Display == JalleDor.Css.Values.CssDisplay.None) return false;
		}
		return true;
	}

	private void QueueAnimationEvents(Element e) {
		foreach (CssAnimationEvent transition in _animationEventScratch) _pendingAnimationEvents.Add(new KeyValuePair<Element, CssAnimationEvent>(e, transition));
		_animationEventScratch.Clear();
	}

	// Every animated element that is due is advanced once per frame; its style is replaced only when an
	// animation or a transition actually produced a new value.
	private void AnimationTickPass() {
		CssAnimator animator = Animator;
		_animationScratch.Clear();
		_ticked.Clear();
		// Keys are copied first because the loop below removes entries, and removing from the
		// dictionary while enumerating it would throw.
		foreach (KeyValuePair<Element, AnimationEntry> entry in _cssAnimations) _animationScratch.Add(entry.Key);
		foreach (Element e in _animationScratch) {
			if (!_cssAnimations.TryGetValue(e, out AnimationEntry? slot)) continue;
			// An element that has left the tree or moved to another root has its animations
			// cancelled and its state dropped.
			if (!e.IsAttached || !ReferenceEquals(e.Root, _root)) {
				animator.Cancel(slot.State, _animationTime, null);
				_cssAnimations.Remove(e);
				continue;
			}
			// Entries that are not yet due are skipped. So is everything while a full restyle is
			// pending, because that restyle resolves the animated styles anyway.
			if (slot.WakeAt > _animationTime || _fullRestyle) continue;
			RenderBox? box = e.Render;
			if (box?.Style is not ComputedStyle previous) continue;
			if (AncestorOrSelfNeedsRestyle(e) || !IsParentRendered(e)) {
				// A restyle is pending or the element is hidden: let the restyle resolve the
				// animated style instead.
				if (e is not GeneratedContentElement) e.MarkDirty(ElementDirtyFlags.Style);
				continue;
			}
			_animationEventScratch.Clear();
			ComputedStyle current = animator.Tick(slot.State, _animationTime, _animationEventScratch);
			if (e is GeneratedContentElement generated) {
				// Events of generated content are reported on the originating element.
				QueueAnimationEvents(generated.Originating);
			}
			else {
				QueueAnimationEvents(e);
			}
			// The animator returns the same instance when nothing changed. In that case nothing is
			// applied, and the entry is dropped once its state is empty.
			if (ReferenceEquals(current, previous)) { if (slot.State.IsEmpty) _cssAnimations.Remove(e); continue; }
			// Generated content applies its new style directly, without restyling.
			if (e is GeneratedContentElement) { _ticked.Add((e, box, previous, current, slot)); continue; }
			// Inherited, display and decoration changes cannot be applied to this box alone, so
			// they fall back to a full restyle of the element.
			if (InheritedChanged(previous, current) || current.Display != previous.Display || DecorationChanged(previous, current)) {
				e.MarkDirty(ElementDirtyFlags.Style);
				continue;
			}
			_ticked.Add((e, box, previous, current, slot));
		}
		// Applying is deferred until every element has been ticked. An element ticked later in the
		// first loop may have marked an ancestor dirty after this one was collected, so the
		// pending-restyle check is repeated here.
		foreach ((Element e, RenderBox box, ComputedStyle previous, ComputedStyle current, AnimationEntry slot) in _ticked) {
			if (AncestorOrSelfNeedsRestyle(e)) {
				if (e is not GeneratedContentElement) e.MarkDirty(ElementDirtyFlags.Style);
				continue;
			}
			if (e is GeneratedContentElement generated) {
				ApplyGeneratedStyle(generated, box, current);
				if (slot.State.IsEmpty) _cssAnimations.Remove(e);
				continue;
			}
			// The new style is stored before observers and the style diff run, so they see the
			// current style on the box.
			box.Style = current;
			ComputedStyleChanged?.Invoke(e);
			ApplyStyleDifference(e, box, ComputedStyle.Diff(previous, current), previous, current);
			if (AffectsLayering(previous, current)) LayeringChanged();
			UpdatePseudoElements(e, box);
			if (slot.State.IsEmpty) _cssAnimations.Remove(e);
		}
		_ticked.Clear();
		// Drop the animator's per-frame caches.
		animator.ClearFrameCaches();
	}

	// Whether the element or any of its ancestors has a pending style invalidation, in which case the
	// ticked style is discarded in favour of a restyle.
	private static bool AncestorOrSelfNeedsRestyle(Element e) {
		// The element itself is checked too, along with its ancestors' subtree and child restyle
		// requests.
		for (Element? a = e; a != null; a = a.Parent) {
			if ((a.DirtyFlags & ElementDirtyFlags.Style) != 0) return true;
			if (a.Render is RenderBox ab && (ab.RestyleSubtree || ab.RestyleChildren)) return true;
		}
		return false;
	}

	// Wakes happen only at computed instants: each animation reports, once it has been advanced for
	// this frame, the next time at which its style can differ from now, and the earliest of them is
	// scheduled on the root's clock.
	private void EndAnimationFrame(UIRoot root) {
		// Queued animation events are dispatched at the end of the frame.
		if (_pendingAnimationEvents.Count > 0) DispatchAnimationEvents(root);
		_hasRunningAnimations = false;
		// With no animated elements left, any scheduled wake is cancelled.
		if (_cssAnimations.Count == 0) { CancelAnimationWake(); return; }
		CssAnimator animator = Animator;
		double next = double.PositiveInfinity;
		_animationScratch.Clear();
		foreach (KeyValuePair<Element, AnimationEntry> entry in _cssAnimations) {
			Element e = entry.Key;
			// Detached or re-rooted elements are only collected here. They are removed after the
			// loop because the dictionary is being enumerated.
			if (!e.IsAttached || !ReferenceEquals(e.Root, root)) { _animationScratch.Add(e); continue; }
			AnimationEntry slot = entry.Value;
			slot.WakeAt = animator.NextUpdateTime(slot.State, _animationTime);
			// A wake time at or before the current frame means the animation must present again
			// next frame, so it counts as running and is left out of the timer minimum.
			if (slot.WakeAt <= _animationTime) _hasRunningAnimations = true;
			else if (slot.WakeAt < next) next = slot.WakeAt;
		}
		foreach (Element e in _animationScratch) {
			if (_cssAnimations.TryGetValue(e, out AnimationEntry? slot)) animator.Cancel(slot.State, _animationTime, null);
			_cssAnimations.Remove(e);
		}
		// No wake is scheduled when nothing is waiting on a future time or the root has no clock.
		if (double.IsPositiveInfinity(next) || root.Clock is not UIClock clock) { CancelAnimationWake(); return; }
		// If a wake is already scheduled for exactly this time, it is kept rather than cancelled
		// and rescheduled.
		if (_animationWake != null && _animationWakeAt == next) return;
		CancelAnimationWake();
		_animationWakeAt = next;
		// The clock may have moved past the wake time while the frame ran, so the delay is clamped
		// at zero. For example, a wake at 2.5 s with the clock at 2.6 s fires with no delay rather
		// than a negative one.
		_animationWake = clock.Schedule(TimeSpan.FromSeconds(Math.Max(0, next - clock.Now.TotalSeconds)), OnAnimationWake);
	}

	private void CancelAnimationWake() {
		_animationWake?.Dispose();
		_animationWake = null;
		_animationWakeAt = double.PositiveInfinity;
	}

	// Requests a new frame when an animation has become due. If the host defers work, the next
	// frame observes the later clock time and every animation samples that same instant.
	private void OnAnimationWake() {
		// The wake has fired, so the handle is only cleared and not disposed.
		_animationWake = null;
		_animationWakeAt = double.PositiveInfinity;
		UIRoot? root = _root;
		if (root?.Clock is not UIClock clock) return;
		double now = clock.Now.TotalSeconds;
		foreach (KeyValuePair<Element, AnimationEntry> entry in _cssAnimations) {
			// One due entry on this root is enough to request a frame, so the loop stops at the
			// first one.
			if (entry.Value.WakeAt > now || !ReferenceEquals(entry.Key.Root, root)) continue;
			_hasRunningAnimations = true;
			root.OnElementDirty();
			break;
		}
	}

	// Dispatches the queued animation and transition events to their targets that are still attached
	// to the root.
	private void DispatchAnimationEvents(UIRoot root) {
		// The queue is copied and cleared before dispatch, so events queued by handlers during
		// dispatch stay queued and the loop's enumeration is not disturbed.
		KeyValuePair<Element, CssAnimationEvent>[] pending = _pendingAnimationEvents.ToArray();
		_pendingAnimationEvents.Clear();
		foreach (KeyValuePair<Element, CssAnimationEvent> queued in pending) {
			Element e = queued.Key;
			if (!e.IsAttached || !ReferenceEquals(e.Root, root)) continue;
			CssAnimationEvent transition = queued.Value;
			// For a pseudo-element, the name is its lowercased enum name prefixed with "::". It is
			// empty for the element itself.
			string pseudo = transition.PseudoElement == PseudoElementKind.None ? string.Empty : "::" + transition.PseudoElement.ToString().ToLowerInvariant();
			switch (transition.Type) {
				case CssAnimationEventType.AnimationStart:
					root.Input.Dispatch(e, new AnimationEvent("animationstart", transition.Name, transition.ElapsedTime, pseudo), EventKind.AnimationStart);
					break;
				case CssAnimationEventType.AnimationIteration:
					root.Input.Dispatch(e, new AnimationEvent("animationiteration", transition.Name, transition.ElapsedTime, pseudo), EventKind.AnimationIteration);
					break;
				case CssAnimationEventType.AnimationEnd:
					root.Input.Dispatch(e, new AnimationEvent("animationend", transition.Name, transition.ElapsedTime, pseudo), EventKind.AnimationEnd);
					break;
				case CssAnimationEventType.AnimationCancel:
					root.Input.Dispatch(e, new AnimationEvent("animationcancel", transition.Name, transition.ElapsedTime, pseudo), EventKind.AnimationCancel);
					break;
				case CssAnimationEventType.TransitionRun:
					root.Input.Dispatch(e, new TransitionEvent("transitionrun", transition.Name, transition.ElapsedTime, pseudo), EventKind.TransitionRun);
					break;
				case CssAnimationEventType.TransitionStart:
					root.Input.Dispatch(e, new TransitionEvent("transitionstart", transition.Name, transition.ElapsedTime, pseudo), EventKind.TransitionStart);
					break;
				case CssAnimationEventType.TransitionEnd:
					root.Input.Dispatch(e, new TransitionEvent("transitionend", transition.Name, transition.ElapsedTime, pseudo), EventKind.TransitionEnd);
					break;
				case CssAnimationEventType.TransitionCancel:
					root.Input.Dispatch(e, new TransitionEvent("transitioncancel", transition.Name, transition.ElapsedTime, pseudo), EventKind.TransitionCancel);
					break;
			}
		}
	}

	// Sets the reduced-motion media preference and restyles when the change affects the styles.
	public bool SetPrefersReducedMotion(bool value) {
		JalleDor.Css.Media.MediaEnvironment media = _engine.Environment.Media;
		if (media.PrefersReducedMotion == value) return false;
		media.PrefersReducedMotion = value;
		// The preference is stored even when no restyle follows, which happens when no style
		// depends on it.
		if (!_engine.EnvironmentChanged()) return false;
		StyleSheetsChanged();
		return true;
	}

	// Sets the preferred colour scheme (dark or light) and restyles.
	internal bool SetPrefersDark(bool value) {
		var media = _engine.Environment.Media;
		var scheme = value ? JalleDor.Css.Media.MediaColorScheme.Dark : JalleDor.Css.Media.MediaColorScheme.Light;
		if (media.ColorScheme == scheme) return false;
		media.ColorScheme = scheme;
		// Values depending on the colour scheme (such as light-dark()) live in the cascade's
		// per-environment tables and must be discarded with the change.
		_engine.EnvironmentChanged();
		StyleSheetsChanged();
		return true;
	}

	// The primary and any-pointer capabilities for pointer media queries, delivered by the platform
	// instance that owns the surface.
	public bool SetPointerCapabilities(JalleDor.Platform.PointerCapability primary, JalleDor.Platform.PointerCapability any) {
		var media = _engine.Environment.Media;
		var p = ToMediaCapability(primary);
		var a = ToMediaCapability(any);
		if (media.Pointer == p && media.AnyPointer == a) return false;
		media.Pointer = p;
		media.AnyPointer = a;
		if (!_engine.EnvironmentChanged()) return false;
		StyleSheetsChanged();
		return true;
	}

	public JalleDor.Platform.PointerCapability PrimaryPointerCapability => FromMediaCapability(_engine.Environment.Media.Pointer);
	public JalleDor.Platform.PointerCapability AnyPointerCapability => FromMediaCapability(_engine.Environment.Media.AnyPointer);

	private static JalleDor.Css.Media.MediaPointerCapability ToMediaCapability(JalleDor.Platform.PointerCapability value) => value switch {
		JalleDor.Platform.PointerCapability.Fine => JalleDor.Css.Media.MediaPointerCapability.Fine,
		JalleDor.Platform.PointerCapability.Coarse => JalleDor.Css.Media.MediaPointerCapability.Coarse,
		_ => JalleDor.Css.Media.MediaPointerCapability.None,
	};
	private static JalleDor.Platform.PointerCapability FromMediaCapability(JalleDor.Css.Media.MediaPointerCapability value) => value switch {
		JalleDor.Css.Media.MediaPointerCapability.Fine => JalleDor.Platform.PointerCapability.Fine,
		JalleDor.Css.Media.MediaPointerCapability.Coarse => JalleDor.Platform.PointerCapability.Coarse,
		_ => JalleDor.Platform.PointerCapability.None,
	};

	// Forced colours mode, which also sets the contrast preference; and the OS accent colour.
	internal bool SetForcedColors(bool highContrast) {
		var media = _engine.Environment.Media;
		var contrast = highContrast ? JalleDor.Css.Media.MediaContrastPreference.More : JalleDor.Css.Media.MediaContrastPreference.NoPreference;
		if (media.ForcedColors == highContrast && media.PrefersContrast == contrast) return false;
		media.ForcedColors = highContrast;
		media.PrefersContrast = contrast;
		// System colours depend on forced colours mode, so a document using them restyles even when
		// no media query result changed.
		if (!_engine.EnvironmentChanged() && !_engine.UsesSystemColors) return false;
		StyleSheetsChanged();
		return true;
	}
	internal bool SetAccentColor(Color? accent) {
		var env = _engine.Environment;
		if (Nullable.Equals(env.AccentColor, accent)) return false;
		env.AccentColor = accent;
		// Only system colours react to the OS accent.
		if (!_engine.UsesSystemColors) return false;
		_engine.EnvironmentChanged();
		StyleSheetsChanged();
		return true;
	}

	// The font scale of the style environment (1 is unscaled).
	public double RootFontScale => _engine.Environment.FontScale;

	public bool SetRootFontScale(double scale) {
		var env = _engine.Environment;
		double prior = env.FontScale;
		env.FontScale = scale;
		// The comparison uses the value read back from the environment after storing it, so a
		// scale the setter changes is judged by what was stored. Equals also treats NaN as equal
		// to NaN.
		if (env.FontScale.Equals(prior)) return false;
		_engine.EnvironmentChanged();
		StyleSheetsChanged();
		return true;
	}

	private void AddInputText(InputElement input, ComputedStyle style, TextStyle ts, ParagraphBuilder builder) {
		var display = input.DisplayText;
		if (display.Length > 0) {
			// Password text is always painted masked, and composition is not shown separately for
			// it.
			if (input.IsPassword) { builder.AddText(TextEditing.Mask(display)); return; }
			if (!input.IsComposing) { builder.AddText(display); return; }
			// Composition text is spliced into the display text at CompositionStart. For example,
			// "abcdef" with start 2 and composition "cd" adds "ab", then "cd" underlined, then
			// "ef". This requires the composition range to lie within the display text.
			int start = input.CompositionStart, end = start + input.CompositionText.Length;
			if (start > 0) builder.AddText(display.AsSpan(0, start));
			builder.PushStyle(Underlined(ts));
			builder.AddText(input.CompositionText);
			builder.Pop();
			if (end < display.Length) builder.AddText(display.AsSpan(end));
		}
		else if (!string.IsNullOrEmpty(input.Placeholder)) {
			builder.PushStyle(PlaceholderTextStyle(input, style));
			builder.AddText(input.Placeholder);
			builder.Pop();
		}
		else builder.AddText("\u200B");
	}

	/// <summary>
	/// A copy of the style with an underline added and the decoration style forced to solid, used
	/// for composition text.
	/// </summary>
	private static TextStyle Underlined(TextStyle s) => new() {
		FontFamilies = s.FontFamilies, FontSize = s.FontSize, FontWeight = s.FontWeight, FontStyle = s.FontStyle,
		FontStretch = s.FontStretch,
		Color = s.Color, Foreground = s.Foreground, Decoration = s.Decoration | TextDecorationLine.Underline,
		DecorationColor = s.DecorationColor, DecorationStyle = TextDecorationStyle.Solid, DecorationThickness = s.DecorationThickness,
		LetterSpacing = s.LetterSpacing, WordSpacing = s.WordSpacing, LineHeight = s.LineHeight,
		TextTransform = s.TextTransform, Locale = s.Locale, Features = s.Features, Variation = s.Variation,
	};

	private void PaintInput(RenderBox b, ComputedStyle style, TextParagraph para, InputElement input)
		=> PaintInputCore(_dc, b, style, para, input, 0, 0);

	private void PaintInputCore(DrawingContext dc, RenderBox b, ComputedStyle style, TextParagraph para, InputElement input, float shiftX, float shiftY) {
		var layout = para.Layout;
		// The 0.01 slack keeps text whose measured width equals the content width from wrapping
		// under float rounding.
		layout.Layout(b.ContentWidth + 0.01f);
		var display = input.DisplayText;
		bool pw = input.IsPassword, hasText = display.Length > 0, focused = input.IsFocused;
		int focus, selStart, selEnd;
		// During composition the caret sits at the end of the composition selection, and the
		// selection collapses onto it.
		if (input.IsComposing) { focus = input.CompositionStart + input.CompositionSelectionEnd; selStart = selEnd = focus; }
		else { focus = input.SelectionFocus; selStart = input.SelectionStart; selEnd = input.SelectionEnd; }
		// The caret index is mapped into the painted text, which can differ from the logical text
		// when masked. Empty text always uses index 0.
		int focDisplay = hasText ? TextEditing.ToDisplay(display, focus, pw) : 0;
		var caret = layout.GetCaretRect(new TextPosition(focDisplay, TextAffinity.Downstream));
		float contentW = b.ContentWidth, textW = hasText ? layout.Width : 0f;
		float scrollX = input.ScrollX;
		if (textW <= contentW) scrollX = 0;
		else {
			// The extra pixel leaves room for the caret after the last glyph. With textW 300 and
			// contentW 200, maxS is 101, so a caret at x = 300 paints at 199.
			float maxS = textW - contentW + 1f;
			// The caret is kept at least one pixel inside the right edge and never left of the
			// left edge. The result is then clamped to the range 0 to maxS.
			if (caret.X - scrollX > contentW - 1f) scrollX = caret.X - contentW + 1f;
			if (caret.X - scrollX < 0) scrollX = caret.X;
			scrollX = Math.Max(0, Math.Min(scrollX, maxS));
		}
		input.ScrollX = scrollX;
		var geom = b.Geometry;
		float textY;
		bool contentScrollable = false;
		if (input.IsMultiline) {
			// Vertical scroll: while focused, keep the caret within the visible content height.
			float scrollY = input.ScrollY, maxY = Math.Max(layout.Height, caret.Bottom);
			if (focused) {
				if (caret.Top < scrollY) { scrollY = caret.Top; }
				if (caret.Bottom > scrollY + b.ContentHeight) { scrollY = caret.Bottom - b.ContentHeight; }
			}
			// If the text is shorter than the content box, the upper bound goes negative and the
			// outer Max pins the scroll to 0.
			input.ScrollY = Math.Max(0, Math.Min(scrollY, maxY - b.ContentHeight));
			textY = geom.ContentY - Snap(input.ScrollY);
			contentScrollable = maxY > b.ContentHeight + 0.5f;
		} else textY = Snap(geom.Fraction + Math.Max(0, (b.ContentHeight - layout.Height) / 2f));
		var origin = new Point(geom.ContentX - Snap(scrollX), textY);
		// Clipping is needed only when text can extend past the content box.
		bool clip = contentScrollable || scrollX > 0 || textW > contentW + 0.5f;
		if (clip) {
			dc.Save();
			var bw = BoxPainter.GetBorderWidths(style, _scale);
			// The clip is the box inside its borders.
			dc.ClipRect(Rect.FromLTRB(b.Border.Left + bw.Left + shiftX, b.Border.Top + bw.Top + shiftY,
				b.Border.Right - bw.Right + shiftX, b.Border.Bottom - bw.Bottom + shiftY), true);
		}
		dc.Save();
		dc.Translate(b.Border.X + origin.X + shiftX, b.Border.Y + origin.Y + shiftY);
		if (focused && hasText && selStart != selEnd) {
			int ds = TextEditing.ToDisplay(display, selStart, pw), de = TextEditing.ToDisplay(display, selEnd, pw);
			_inputRects.Clear();
			layout.GetSelectionRects(new TextRange(ds, de), _inputRects);
			var selBg = SelectionHighlight(input) ?? SelectionColor;
			foreach (var r in _inputRects) dc.FillRect(r, selBg);
		}
		// Text is painted after the selection background so it lies on top.
		if (!para.IsEmpty) layout.Paint(dc, default);
		var fg = style.ResolveColor(style.Color);
		if (focused && hasText && selStart != selEnd) {
			var selFg = SelectionTextColor(input);
			if (selFg is { } sfg && sfg != fg) {
				var paint = new JalleDor.Graphics.Paint(sfg);
				// Inside each selection rectangle the text is painted again in the selection text
				// colour, but only if that colour differs from the normal one.
				foreach (var r in _inputRects) { dc.Save(); dc.ClipRect(r, true); layout.Paint(dc, default, paint); dc.Restore(); }
			}
		}
		// One caret or underline unit spans a whole number of device pixels, at least one. At
		// scale 2 it is 0.5 × 2 = 1 unit (2 device pixels). At scale 1.5 it is 2 / 1.5 ≈ 1.33
		// units (2 device pixels). At scale 0.5 it is 2 units (1 device pixel).
		float devPixelLen = 1f / _scale * Math.Max(1f, MathF.Round(_scale));
		bool caretWanted = focused && !input.ReadOnly && selStart == selEnd;
		// The caret blinks only while a collapsed caret is shown outside composition.
		UpdateCaretBlink(input, caretWanted && !input.IsComposing);
		// The selected conversion clause is never underlined in password fields.
		if (input.IsComposing && !pw && input.CompositionSelectionStart != input.CompositionSelectionEnd) {
			int s = input.CompositionStart + input.CompositionSelectionStart, e = input.CompositionStart + input.CompositionSelectionEnd;
			_inputRects.Clear();
			layout.GetSelectionRects(new TextRange(s, e), _inputRects);
			// The selected conversion clause is underlined two device pixels thick in the text colour.
			float solidH = 2f * devPixelLen;
			foreach (var r in _inputRects) dc.FillRect(new Rect(r.X, r.Bottom - solidH, r.Width, solidH), fg);
		}
		// The caret takes the computed caret color, with auto meaning "match the text" (the
		// initial value).
		float caretX = Snap(caret.X);
		var caretColor = style.CaretColor.IsAuto ? fg : style.ResolveColor(style.CaretColor.Color);
		// CaretVisible gives the blink phase, and a transparent caret colour paints nothing.
		if (caretWanted && input.CaretVisible && !caretColor.IsTransparent) dc.FillRect(new Rect(caretX, caret.Y, devPixelLen, caret.Height), caretColor);
		dc.Restore();
		if (clip) dc.Restore();
		input.TextOriginLocal = origin;
		// The caret geometry is recorded in the same local coordinates as the text origin,
		// including the horizontal scroll.
		input.CaretLocal = new Rect(origin.X + caretX, origin.Y + caret.Y, devPixelLen, caret.Height);
		input.PaintedText = hasText ? layout.Text : "";
		input.HasPaintedGeometry = true;
	}
}
